/*
 * Bridges native Windows handles and Direct3D objects to the Windows.Graphics.Capture projection.
 * Window and monitor handles become GraphicsCaptureItems through the activation factory's interop
 * interface. A Vortice D3D11 device becomes the WinRT IDirect3DDevice that capture needs, and
 * captured surfaces are turned back into D3D11 textures. The remaining members wrap Win32 and DWM
 * calls for window frame bounds, cursor position, the monitor list and excluding a window from
 * capture.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Windows.Graphics.Capture;
using Windows.Graphics.DirectX.Direct3D11;
using Vortice.Direct3D11;
using Vortice.DXGI;
using WinRT;

namespace CalvaVex.Recording;

/// <summary>
/// Interop for Windows.Graphics.Capture and D3D11.
/// </summary>
static class CaptureInterop
{
    // ---- WGC proper ------------------------------------------------------

    /// <summary>IGraphicsCaptureItemInterop — creates capture items for a window or
    /// a monitor.</summary>
    [ComImport]
    [Guid("3628E81B-3CAC-4C60-B7F4-23CE0E0C3356")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface IGraphicsCaptureItemInterop
    {
        /// <summary>
        /// Each method returns a raw interface pointer for the IID passed in; under default COM
        /// interop a failing HRESULT is thrown as an exception instead.
        /// </summary>
        IntPtr CreateForWindow([In] IntPtr window, [In] ref Guid iid);
        IntPtr CreateForMonitor([In] IntPtr monitor, [In] ref Guid iid);
    }

    /// <summary>
    /// Interface ID of GraphicsCaptureItem, requested from the interop create calls.
    /// </summary>
    private static readonly Guid GraphicsCaptureItemIid =
        new("79C3F95B-31F7-4EC2-A464-632EF5D30760");

    /// <summary>Item for an HWND.</summary>
    public static GraphicsCaptureItem ForWindow(IntPtr hwnd)
    {
        // The factory is fetched on every call and queried for the interop interface.
        var interop = ActivationFactory.Get("Windows.Graphics.Capture.GraphicsCaptureItem")
            .AsInterface<IGraphicsCaptureItemInterop>();
        var iid = GraphicsCaptureItemIid;
        var abi = interop.CreateForWindow(hwnd, ref iid);
        // The pointer from the create call carries its own reference, which is released in finally
        // once FromAbi has wrapped it, even if FromAbi throws.
        try { return GraphicsCaptureItem.FromAbi(abi); }
        finally { Marshal.Release(abi); }
    }

    /// <summary>Item for a monitor (<see cref="Monitors"/> handles) — the Full screen
    /// capture source, for any display including a secondary one.</summary>
    public static GraphicsCaptureItem ForMonitor(IntPtr hmonitor)
    {
        var interop = ActivationFactory.Get("Windows.Graphics.Capture.GraphicsCaptureItem")
            .AsInterface<IGraphicsCaptureItemInterop>();
        var iid = GraphicsCaptureItemIid;
        // Same ownership pattern as ForWindow: the raw pointer is released after wrapping.
        var abi = interop.CreateForMonitor(hmonitor, ref iid);
        try { return GraphicsCaptureItem.FromAbi(abi); }
        finally { Marshal.Release(abi); }
    }

    /// <summary>D3D11 device → WinRT IDirect3DDevice.</summary>
    public static IDirect3DDevice CreateWinRTDevice(ID3D11Device device)
    {
        // The DXGI interface is needed only for the native call and is disposed when the method
        // returns.
        using var dxgiDevice = device.QueryInterface<IDXGIDevice>();
        var err = CreateDirect3D11DeviceFromDXGIDevice(dxgiDevice.NativePointer, out var graphicsDevice);
        // A negative HRESULT throws before graphicsDevice is used; success passes through.
        Marshal.ThrowExceptionForHR(err);

        // The raw device pointer is released in finally after wrapping, including when FromAbi
        // throws.
        try { return MarshalInterface<IDirect3DDevice>.FromAbi(graphicsDevice); }
        finally { Marshal.Release(graphicsDevice); }
    }

    /// <summary>
    /// Returns an HRESULT directly rather than throwing, which is why the caller checks it.
    /// </summary>
    [DllImport("d3d11.dll", ExactSpelling = true)]
    private static extern int CreateDirect3D11DeviceFromDXGIDevice(
        nint dxgiDevice, out nint graphicsDevice);

    // ---- Frames ----------------------------------------------------------

    /// <summary>Direct3DSurface → ID3D11Texture2D. Frame lifetime is managed by WinRT.</summary>
    public static ID3D11Texture2D TextureFrom(IDirect3DSurface surface)
    {
        // The WinRT surface is queried for its DXGI access interface, which then hands out the
        // texture interface by IID.
        var access = surface.As<IDirect3DDxgiInterfaceAccess>();
        var iid = typeof(ID3D11Texture2D).GUID;
        return new(access.GetInterface(ref iid));
    }

    [ComImport]
    [Guid("A9B3D012-3DF2-4EE3-B8D1-8695F457D3C1")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IDirect3DDxgiInterfaceAccess
    {
        IntPtr GetInterface([In] ref Guid iid);
    }

    // ---- Frame bounds -----------------------------------------------------

    [DllImport("dwmapi.dll")]
    private static extern int DwmGetWindowAttribute(IntPtr hwnd, int attribute,
        out RECT value, int size);
    private const int DWMWA_EXTENDED_FRAME_BOUNDS = 9;

    /// <summary>DWMWA_EXTENDED_FRAME_BOUNDS as left/top/right/bottom.</summary>
    public struct RECT
    {
        public int Left, Top, Right, Bottom;
        /// <summary>
        /// Width and Height are plain differences: a window spanning 100 to 900 horizontally is 800
        /// wide.
        /// </summary>
        public int Width => Right - Left;
        public int Height => Bottom - Top;
    }

    /// <summary>Returns the window's extended frame bounds; throws on failure.</summary>
    public static RECT WindowFrameBounds(IntPtr hwnd)
    {
        // The size passed is 16 bytes for four ints; a failing HRESULT throws, so a returned rect
        // has always been filled in.
        Marshal.ThrowExceptionForHR(DwmGetWindowAttribute(hwnd, DWMWA_EXTENDED_FRAME_BOUNDS,
            out var rect, Marshal.SizeOf<RECT>()));
        return rect;
    }

    // ---- Input -----------------------------------------------------------

    /// <summary>Cursor position in screen pixels. Zeroed on failure.</summary>
    [DllImport("user32.dll")]
    private static extern bool GetCursorPos(out POINT p);
    [StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential)]
    public struct POINT { public int X, Y; }
    /// <summary>
    /// A failed call yields a default POINT at 0,0, which callers cannot tell apart from a cursor
    /// at the primary display's top-left.
    /// </summary>
    public static POINT CursorPosition()
        => GetCursorPos(out var p) ? p : new POINT();

    // ---- Monitors (the Full screen source) --------------------------------

    [DllImport("user32.dll")]
    private static extern bool GetMonitorInfo(IntPtr hmon, ref MONITORINFO info);
    [DllImport("user32.dll")]
    private static extern IntPtr MonitorFromPoint(POINT pt, uint flags);
    [DllImport("user32.dll")]
    private static extern bool EnumDisplayMonitors(IntPtr hdc, IntPtr clip,
        MonitorEnumProc proc, IntPtr data);
    /// <summary>
    /// Callback shape for EnumDisplayMonitors; returning false would stop the enumeration.
    /// </summary>
    private delegate bool MonitorEnumProc(IntPtr hmon, IntPtr hdc, ref RECT rect, IntPtr data);

    /// <summary>One display: <paramref name="Handle"/> feeds ForMonitor,
    /// <paramref name="Bounds"/> is physical screen pixels (origin at the primary's
    /// top-left).</summary>
    public record Monitor(IntPtr Handle, RECT Bounds);

    /// <summary>All displays in enumeration order.</summary>
    public static List<Monitor> Monitors()
    {
        var list = new List<Monitor>();
        // The lambda is used only during the synchronous EnumDisplayMonitors call, which invokes
        // it once per display before returning.
        EnumDisplayMonitors(IntPtr.Zero, IntPtr.Zero, (h, _, ref r, _) =>
        {
            // cbSize must be set before GetMonitorInfo: 40 bytes, four for cbSize, two 16-byte
            // rects and four for dwFlags.
            var info = new MONITORINFO { cbSize = Marshal.SizeOf<MONITORINFO>() };
            // monitor bounds, not work area: the work area EXCLUDES the taskbar,
            // which would clip exactly the region the user asked to record.
            list.Add(new(h, GetMonitorInfo(h, ref info) ? info.rcMonitor : r));
            // Returning true keeps the enumeration going through every display.
            return true;
        }, IntPtr.Zero);
        return list;
    }

    /// <summary>
    /// Matches the Win32 MONITORINFO layout; only rcMonitor is read.
    /// </summary>
    [StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct MONITORINFO
    {
        public int cbSize;
        public RECT rcMonitor;
        public RECT rcWork;
        public uint dwFlags;
    }

    /// <summary>WDA_EXCLUDEFROMCAPTURE (0x11): the compositor omits the window from
    /// captures while it stays on screen. Failure only logs; the window then records
    /// as before.</summary>
    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool SetWindowDisplayAffinity(IntPtr hwnd, uint affinity);
    public static void ExcludeFromCapture(IntPtr hwnd)
    {
        // SetLastError on the import keeps the Win32 error code of the failed call, so
        // GetLastWin32Error reports it here.
        if (!SetWindowDisplayAffinity(hwnd, 0x11))
            App.Log("ExcludeFromCapture failed: " + System.Runtime.InteropServices.Marshal.GetLastWin32Error());
    }
}
