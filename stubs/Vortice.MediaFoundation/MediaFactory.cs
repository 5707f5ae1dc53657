/*
 * A stand-in for the Vortice.MediaFoundation package, which the registry here does not serve.
 * MediaFactory starts Media Foundation and makes its objects through the exports of mfplat.dll
 * and mfreadwrite.dll, wrapping each pointer they return. MFGet/SetAttributeSize and
 * MFGet/SetAttributeRatio are inline helpers in mfapi.h, not exports: they pack two 32-bit values
 * into one UINT64 attribute, the first in the upper half.
 */
using System.Runtime.InteropServices;
using NAudio.MediaFoundation;
using SharpGen.Runtime;
using Vortice.Direct3D11;

namespace Vortice.MediaFoundation;

/// <summary>The Media Foundation functions the program calls.</summary>
public static class MediaFactory
{
    /// <summary>Starts Media Foundation; the light version leaves out the sockets library.</summary>
    public static Result MFStartup(bool useLightVersion = false)
        => MFStartup(MediaFoundationInterop.MF_VERSION, useLightVersion ? 1 : 0);   // MFSTARTUP_LITE : MFSTARTUP_FULL

    public static IMFAttributes MFCreateAttributes(int initialSize)
    {
        ((Result)MFCreateAttributes(out nint attributes, initialSize)).CheckError();
        return new IMFAttributes(attributes);
    }

    public static IMFMediaType MFCreateMediaType()
    {
        ((Result)MFCreateMediaType(out nint type)).CheckError();
        return new IMFMediaType(type);
    }

    /// <summary>A buffer in system memory of the given size, with a current length of 0.</summary>
    public static IMFMediaBuffer MFCreateMemoryBuffer(int maxLength)
    {
        ((Result)MFCreateMemoryBuffer(maxLength, out nint buffer)).CheckError();
        return new IMFMediaBuffer(buffer);
    }

    public static IMFSample MFCreateSample()
    {
        ((Result)MFCreateSample(out nint sample)).CheckError();
        return new IMFSample(sample);
    }

    /// <summary>A writer for a file, its container chosen by the attributes or the file's extension.</summary>
    public static IMFSinkWriter MFCreateSinkWriterFromURL(string url, ComObject? byteStream, IMFAttributes? attributes)
    {
        ((Result)MFCreateSinkWriterFromURL(url, byteStream?.NativePointer ?? 0, attributes?.NativePointer ?? 0, out nint writer)).CheckError();
        return new IMFSinkWriter(writer);
    }

    public static IMFSourceReader MFCreateSourceReaderFromURL(string url, IMFAttributes? attributes)
    {
        ((Result)MFCreateSourceReaderFromURL(url, attributes?.NativePointer ?? 0, out nint reader)).CheckError();
        return new IMFSourceReader(reader);
    }

    public static IMFDXGIDeviceManager MFCreateDXGIDeviceManager()
    {
        ((Result)MFCreateDXGIDeviceManager(out uint resetToken, out nint manager)).CheckError();
        return new IMFDXGIDeviceManager(manager, resetToken);
    }

    /// <summary>A media buffer over a Direct3D surface, so the encoder reads the texture on the GPU.</summary>
    public static IMFMediaBuffer MFCreateDXGISurfaceBuffer(Guid riid, ID3D11Texture2D surface, int subresourceIndex, bool bottomUpWhenLinear)
    {
        ((Result)MFCreateDXGISurfaceBuffer(riid, surface.NativePointer, subresourceIndex, bottomUpWhenLinear, out nint buffer)).CheckError();
        return new IMFMediaBuffer(buffer);
    }

    /// <summary>Reads a width and height, fails when the attribute is missing.</summary>
    public static Result MFGetAttributeSize(IMFAttributes attributes, Guid key, out uint width, out uint height)
        => Unpack(attributes.GetUInt64(key, out ulong packed), packed, out width, out height);

    /// <summary>Reads a numerator and denominator, fails when the attribute is missing.</summary>
    public static Result MFGetAttributeRatio(IMFAttributes attributes, Guid key, out uint numerator, out uint denominator)
        => Unpack(attributes.GetUInt64(key, out ulong packed), packed, out numerator, out denominator);

    public static void MFSetAttributeSize(IMFAttributes attributes, Guid key, uint width, uint height)
        => attributes.SetUInt64(key, (ulong)width << 32 | height);

    public static void MFSetAttributeRatio(IMFAttributes attributes, Guid key, uint numerator, uint denominator)
        => attributes.SetUInt64(key, (ulong)numerator << 32 | denominator);

    /// <summary>Splits a packed UINT64, giving zeros when the read failed.</summary>
    private static Result Unpack(Result read, ulong packed, out uint high, out uint low)
    {
        (high, low) = read.Success ? ((uint)(packed >> 32), (uint)packed) : (0u, 0u);
        return read;
    }

    [DllImport("mfplat.dll", EntryPoint = "MFStartup")]
    private static extern int MFStartup(int version, int flags);
    [DllImport("mfplat.dll", EntryPoint = "MFCreateAttributes")]
    private static extern int MFCreateAttributes(out nint attributes, int initialSize);
    [DllImport("mfplat.dll", EntryPoint = "MFCreateMediaType")]
    private static extern int MFCreateMediaType(out nint type);
    [DllImport("mfplat.dll", EntryPoint = "MFCreateMemoryBuffer")]
    private static extern int MFCreateMemoryBuffer(int maxLength, out nint buffer);
    [DllImport("mfplat.dll", EntryPoint = "MFCreateSample")]
    private static extern int MFCreateSample(out nint sample);
    [DllImport("mfplat.dll", EntryPoint = "MFCreateDXGIDeviceManager")]
    private static extern int MFCreateDXGIDeviceManager(out uint resetToken, out nint manager);
    [DllImport("mfplat.dll", EntryPoint = "MFCreateDXGISurfaceBuffer")]
    private static extern int MFCreateDXGISurfaceBuffer(in Guid riid, nint surface, int subresourceIndex, bool bottomUpWhenLinear, out nint buffer);
    [DllImport("mfreadwrite.dll", EntryPoint = "MFCreateSinkWriterFromURL", CharSet = CharSet.Unicode)]
    private static extern int MFCreateSinkWriterFromURL(string url, nint byteStream, nint attributes, out nint writer);
    [DllImport("mfreadwrite.dll", EntryPoint = "MFCreateSourceReaderFromURL", CharSet = CharSet.Unicode)]
    private static extern int MFCreateSourceReaderFromURL(string url, nint attributes, out nint reader);
}
