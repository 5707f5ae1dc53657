/*
 * A stand-in for the Vortice.MediaFoundation package, which the registry here does not serve.
 * Each class holds one Media Foundation COM pointer in a SharpGen ComObject, which releases it on
 * Dispose, and calls the interface's methods through their slots in its vtable, in the order the
 * Windows SDK headers declare them (slots 0-2 are IUnknown's). The calls go straight to the object,
 * without the runtime's COM wrappers, so an object made on one thread can be used on another, as
 * the recorder does. A failing HRESULT throws through Result.CheckError, except where a method
 * returns the Result itself.
 */
using System.Runtime.InteropServices;
using SharpGen.Runtime;

namespace Vortice.MediaFoundation;

/// <summary>IMFAttributes: a store of values keyed by GUID.</summary>
public unsafe class IMFAttributes(nint nativePtr) : ComObject(nativePtr)
{
    public void Set(Guid key, uint value) => ((Result)((delegate* unmanaged[Stdcall]<nint, Guid*, uint, int>)this[21])(NativePointer, &key, value)).CheckError();
    public void Set(Guid key, Guid value) => ((Result)((delegate* unmanaged[Stdcall]<nint, Guid*, Guid*, int>)this[24])(NativePointer, &key, &value)).CheckError();
    /// <summary>Stores a COM object, such as the DXGI device manager, under the key.</summary>
    public void Set(Guid key, ComObject value) => ((Result)((delegate* unmanaged[Stdcall]<nint, Guid*, nint, int>)this[27])(NativePointer, &key, value.NativePointer)).CheckError();

    public Guid GetGUID(Guid key)
    {
        Guid value;
        ((Result)((delegate* unmanaged[Stdcall]<nint, Guid*, Guid*, int>)this[10])(NativePointer, &key, &value)).CheckError();
        return value;
    }

    /// <summary>Fails without throwing when the key is missing, so callers can fall back.</summary>
    public Result GetUInt32(Guid key, out uint value)
    {
        fixed (uint* v = &value) return ((delegate* unmanaged[Stdcall]<nint, Guid*, uint*, int>)this[7])(NativePointer, &key, v);
    }

    internal Result GetUInt64(Guid key, out ulong value)
    {
        fixed (ulong* v = &value) return ((delegate* unmanaged[Stdcall]<nint, Guid*, ulong*, int>)this[8])(NativePointer, &key, v);
    }

    internal void SetUInt64(Guid key, ulong value) => ((Result)((delegate* unmanaged[Stdcall]<nint, Guid*, ulong, int>)this[22])(NativePointer, &key, value)).CheckError();
}

/// <summary>IMFMediaType: the attributes that describe a stream's format.</summary>
public class IMFMediaType(nint nativePtr) : IMFAttributes(nativePtr);

/// <summary>IMFSample: timed media buffers, with the sample's attributes.</summary>
public unsafe class IMFSample(nint nativePtr) : IMFAttributes(nativePtr)
{
    /// <summary>Presentation time in 100 ns.</summary>
    public long SampleTime
    {
        set => ((Result)((delegate* unmanaged[Stdcall]<nint, long, int>)this[36])(NativePointer, value)).CheckError();
    }

    /// <summary>Duration in 100 ns; a sample without one reads as 0.</summary>
    public long SampleDuration
    {
        get { long d = 0; return ((delegate* unmanaged[Stdcall]<nint, long*, int>)this[37])(NativePointer, &d) >= 0 ? d : 0; }
        set => ((Result)((delegate* unmanaged[Stdcall]<nint, long, int>)this[38])(NativePointer, value)).CheckError();
    }

    /// <summary>The sample's data as one buffer, joining its buffers when it has several.</summary>
    public IMFMediaBuffer ConvertToContiguousBuffer()
    {
        nint buffer;
        ((Result)((delegate* unmanaged[Stdcall]<nint, nint*, int>)this[41])(NativePointer, &buffer)).CheckError();
        return new IMFMediaBuffer(buffer);
    }

    /// <summary>The sample takes its own reference, so the caller may dispose the buffer.</summary>
    public void AddBuffer(IMFMediaBuffer buffer) => ((Result)((delegate* unmanaged[Stdcall]<nint, nint, int>)this[42])(NativePointer, buffer.NativePointer)).CheckError();
}

/// <summary>IMFMediaBuffer: a block of memory holding media data.</summary>
public unsafe class IMFMediaBuffer(nint nativePtr) : ComObject(nativePtr)
{
    /// <summary>Gives the start of the memory, its size and the length of valid data; Unlock ends the access.</summary>
    public void Lock(out nint buffer, out int maxLength, out int currentLength)
    {
        fixed (nint* b = &buffer) fixed (int* m = &maxLength) fixed (int* c = &currentLength)
            ((Result)((delegate* unmanaged[Stdcall]<nint, nint*, int*, int*, int>)this[3])(NativePointer, b, m, c)).CheckError();
    }

    public void Unlock() => ((Result)((delegate* unmanaged[Stdcall]<nint, int>)this[4])(NativePointer)).CheckError();

    /// <summary>The length of valid data, which a writer reads as the sample's size.</summary>
    public int CurrentLength
    {
        set => ((Result)((delegate* unmanaged[Stdcall]<nint, int, int>)this[6])(NativePointer, value)).CheckError();
    }
}

/// <summary>IMF2DBuffer: a buffer holding a picture, such as a DXGI surface buffer.</summary>
[Guid("7dc9d5f9-9ed9-44ec-9bbf-0600bb589fbb")]
public unsafe class IMF2DBuffer(nint nativePtr) : ComObject(nativePtr)
{
    /// <summary>The size the picture takes when its rows are packed one after another.</summary>
    public int ContiguousLength
    {
        get { int n; ((Result)((delegate* unmanaged[Stdcall]<nint, int*, int>)this[7])(NativePointer, &n)).CheckError(); return n; }
    }
}

/// <summary>IMFSinkWriter: encodes samples into a file.</summary>
public unsafe class IMFSinkWriter(nint nativePtr) : ComObject(nativePtr)
{
    /// <summary>Adds an output stream of the given (encoded) type and returns its index.</summary>
    public int AddStream(IMFMediaType type)
    {
        int index;
        ((Result)((delegate* unmanaged[Stdcall]<nint, nint, int*, int>)this[3])(NativePointer, type.NativePointer, &index)).CheckError();
        return index;
    }

    /// <summary>The type samples are written in; the writer puts an encoder between it and the output type.</summary>
    public void SetInputMediaType(int stream, IMFMediaType type, IMFAttributes? encodingParameters)
        => ((Result)((delegate* unmanaged[Stdcall]<nint, int, nint, nint, int>)this[4])(NativePointer, stream, type.NativePointer, encodingParameters?.NativePointer ?? 0)).CheckError();

    public void BeginWriting() => ((Result)((delegate* unmanaged[Stdcall]<nint, int>)this[5])(NativePointer)).CheckError();

    public void WriteSample(int stream, IMFSample sample)
        => ((Result)((delegate* unmanaged[Stdcall]<nint, int, nint, int>)this[6])(NativePointer, stream, sample.NativePointer)).CheckError();

    /// <summary>IMFSinkWriter::Finalize: drains the encoders and completes the file.</summary>
#pragma warning disable CS0465 // the interface's own name, not a destructor
    public void Finalize() => ((Result)((delegate* unmanaged[Stdcall]<nint, int>)this[11])(NativePointer)).CheckError();
#pragma warning restore CS0465
}

/// <summary>IMFSourceReader: reads and decodes the streams of a file.</summary>
public unsafe class IMFSourceReader(nint nativePtr) : ComObject(nativePtr)
{
    public void SetStreamSelection(int stream, bool selected)
        => ((Result)((delegate* unmanaged[Stdcall]<nint, int, int, int>)this[4])(NativePointer, stream, selected ? 1 : 0)).CheckError();
    public void SetStreamSelection(SourceReaderIndex stream, bool selected) => SetStreamSelection((int)stream, selected);

    /// <summary>The stream's format as stored; throws past the last stream or type.</summary>
    public IMFMediaType GetNativeMediaType(int stream, int typeIndex)
    {
        nint type;
        ((Result)((delegate* unmanaged[Stdcall]<nint, int, int, nint*, int>)this[5])(NativePointer, stream, typeIndex, &type)).CheckError();
        return new IMFMediaType(type);
    }

    /// <summary>The format the stream is decoded to.</summary>
    public IMFMediaType GetCurrentMediaType(int stream)
    {
        nint type;
        ((Result)((delegate* unmanaged[Stdcall]<nint, int, nint*, int>)this[6])(NativePointer, stream, &type)).CheckError();
        return new IMFMediaType(type);
    }

    /// <summary>Asks for the stream to be decoded to this format (it may be a partial type).</summary>
    public void SetCurrentMediaType(int stream, IMFMediaType type)
        => ((Result)((delegate* unmanaged[Stdcall]<nint, int, int*, nint, int>)this[7])(NativePointer, stream, null, type.NativePointer)).CheckError();

    /// <summary>Seeks to a time in 100 ns; reading resumes from the key frame before it.</summary>
    public void SetCurrentPosition(long position)
    {
        var timeFormat = Guid.Empty;   // GUID_NULL: 100 ns units
        var value = stackalloc byte[24];   // a PROPVARIANT holding VT_I8
        *(ushort*)value = 20;
        *(long*)(value + 8) = position;
        ((Result)((delegate* unmanaged[Stdcall]<nint, Guid*, byte*, int>)this[8])(NativePointer, &timeFormat, value)).CheckError();
    }

    /// <summary>
    /// Reads the next sample of a stream, or of whichever selected stream comes first. The sample
    /// is null at the end of a stream and whenever the flags report something instead of data.
    /// </summary>
    public IMFSample? ReadSample(int stream, SourceReaderControlFlag control, out int actualStream, out SourceReaderFlag flags, out long timestamp)
    {
        nint sample; int actual, f; long time;
        ((Result)((delegate* unmanaged[Stdcall]<nint, int, int, int*, int*, long*, nint*, int>)this[9])(NativePointer, stream, (int)control, &actual, &f, &time, &sample)).CheckError();
        (actualStream, flags, timestamp) = (actual, (SourceReaderFlag)f, time);
        return sample == 0 ? null : new IMFSample(sample);
    }
    public IMFSample? ReadSample(SourceReaderIndex stream, SourceReaderControlFlag control, out int actualStream, out SourceReaderFlag flags, out long timestamp)
        => ReadSample((int)stream, control, out actualStream, out flags, out timestamp);

    /// <summary>An attribute of a stream or, for MediaSource, of the presentation itself.</summary>
    public Variant GetPresentationAttribute(SourceReaderIndex stream, Guid key)
    {
        var value = stackalloc byte[24];   // an empty PROPVARIANT
        ((Result)((delegate* unmanaged[Stdcall]<nint, int, Guid*, byte*, int>)this[12])(NativePointer, (int)stream, &key, value)).CheckError();
        try { return new Variant(Marshal.GetObjectForNativeVariant((nint)value)); }
        finally { PropVariantClear(value); }
    }

    [DllImport("ole32.dll")]
    private static extern int PropVariantClear(byte* value);
}

/// <summary>IMFDXGIDeviceManager: shares a Direct3D device with Media Foundation's encoders.</summary>
public unsafe class IMFDXGIDeviceManager(nint nativePtr, uint resetToken) : ComObject(nativePtr)
{
    /// <summary>Hands over the device, with the token that came with the manager.</summary>
    public Result ResetDevice(Vortice.Direct3D11.ID3D11Device device)
        => ((delegate* unmanaged[Stdcall]<nint, nint, uint, int>)this[7])(NativePointer, device.NativePointer, resetToken);
}

/// <summary>A property value read out of a PROPVARIANT.</summary>
public readonly record struct Variant(object? Value);
