/*
 * Small types the recorder shares with its settings and windows: which sound goes into a
 * recording, a rectangle in device pixels, and the COM marker for objects callable from any thread.
 */
using System.Runtime.InteropServices;

namespace CalvaVex.Recording;

/// <summary>Which sound a recording takes (stored in the settings by name).</summary>
public enum RecordingSound { ThisApp, AllSound, None }

/// <summary>A rectangle in device pixels.</summary>
public readonly record struct PixelRect(int X, int Y, int Width, int Height);

/// <summary>Marks a COM object as callable from any apartment (NAudio's own is not public).</summary>
[ComImport, Guid("94ea2b94-e9cc-49e0-c0ff-ee64ca8f5b90"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IAgileObject { }
