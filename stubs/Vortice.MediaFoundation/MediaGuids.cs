/*
 * A stand-in for the Vortice.MediaFoundation package, which the registry here does not serve.
 * This file holds the attribute keys, format GUIDs and enums of the Windows SDK headers (mfapi.h,
 * mfidl.h, mfreadwrite.h, mfobjects.h) that the program names. Where NAudio.Wasapi already
 * declares a value it is handed on from there; the rest carry the headers' own values. Video
 * subtypes are FOURCC GUIDs: the code in the first four bytes over the media subtype base.
 */
using NAudio.MediaFoundation;

namespace Vortice.MediaFoundation;

/// <summary>Major types, the MF_MT_MAJOR_TYPE values.</summary>
public static class MediaTypeGuids
{
    public static readonly Guid Video = MediaTypes.MFMediaType_Video;
    public static readonly Guid Audio = MediaTypes.MFMediaType_Audio;
}

/// <summary>Video subtypes, the MF_MT_SUBTYPE values of video types.</summary>
public static class VideoFormatGuids
{
    public static readonly Guid H264 = FourCC(0x34363248);   // "H264"
    public static readonly Guid Hevc = FourCC(0x43564548);   // "HEVC"
    public static readonly Guid NV12 = FourCC(0x3231564E);   // "NV12"
    /// <summary>D3DFMT_X8R8G8B8: 32-bit BGRX, read as BGRA.</summary>
    public static readonly Guid Rgb32 = FourCC(22);

    /// <summary>
    /// The FOURCC or format code over the base {xxxxxxxx-0000-0010-8000-00AA00389B71}.
    /// </summary>
    private static Guid FourCC(uint code) => new(code, 0x0000, 0x0010, 0x80, 0x00, 0x00, 0xAA, 0x00, 0x38, 0x9B, 0x71);
}

/// <summary>Audio subtypes, the MF_MT_SUBTYPE values of audio types.</summary>
public static class AudioFormatGuids
{
    public static readonly Guid Aac = AudioSubtypes.MFAudioFormat_AAC;
    public static readonly Guid Pcm = AudioSubtypes.MFAudioFormat_PCM;
}

/// <summary>Media type attributes (MF_MT_*).</summary>
public static class MediaTypeAttributeKeys
{
    public static readonly Guid MajorType = MediaFoundationAttributes.MF_MT_MAJOR_TYPE;
    public static readonly Guid Subtype = MediaFoundationAttributes.MF_MT_SUBTYPE;
    public static readonly Guid InterlaceMode = new("e2724bb8-e676-4806-b4b2-a8d6efb44ccd");
    /// <summary>Width in the upper 32 bits and height in the lower: see MediaFactory.MFSetAttributeSize.</summary>
    public static readonly Guid FrameSize = new("1652c33d-d6b2-4012-b834-72030849a37d");
    /// <summary>Numerator over denominator, packed like FrameSize.</summary>
    public static readonly Guid FrameRate = new("c459a2e8-3d2c-4e44-b132-fee5156c7bb0");
    public static readonly Guid PixelAspectRatio = new("c6376a1e-8d0a-4027-be45-6d9a0ad39bb6");
    public static readonly Guid AvgBitrate = MediaFoundationAttributes.MF_MT_AVG_BITRATE;
    public static readonly Guid AudioNumChannels = MediaFoundationAttributes.MF_MT_AUDIO_NUM_CHANNELS;
    public static readonly Guid AudioSamplesPerSecond = MediaFoundationAttributes.MF_MT_AUDIO_SAMPLES_PER_SECOND;
    public static readonly Guid AudioBitsPerSample = MediaFoundationAttributes.MF_MT_AUDIO_BITS_PER_SAMPLE;
    public static readonly Guid AudioAvgBytesPerSecond = MediaFoundationAttributes.MF_MT_AUDIO_AVG_BYTES_PER_SECOND;
    public static readonly Guid AudioBlockAlignment = MediaFoundationAttributes.MF_MT_AUDIO_BLOCK_ALIGNMENT;
    /// <summary>Bytes from one row to the next, held as a UINT32 that is negative for bottom-up rows.</summary>
    public static readonly Guid DefaultStride = new("644b4e48-1e02-4516-b0eb-c01ca9d49ac6");
    /// <summary>Clockwise degrees to turn the stored picture to show it upright.</summary>
    public static readonly Guid VideoRotation = new("c380465d-2271-428c-9b83-ecea3b4a85c1");
    public static readonly Guid YuvMatrix = new("3e23d450-2c75-4d25-a00e-b91670d12327");
}

/// <summary>Transcode attributes (MF_TRANSCODE_*).</summary>
public static class TranscodeAttributeKeys
{
    public static readonly Guid TranscodeContainertype = MediaFoundationAttributes.MF_TRANSCODE_CONTAINERTYPE;
}

/// <summary>Container types for TranscodeContainertype.</summary>
public static class TranscodeContainerTypeGuids
{
    public static readonly Guid Mpeg4 = TranscodeContainerTypes.MFTranscodeContainerType_MPEG4;
    /// <summary>Fragmented MP4, which stays playable up to the last fragment if writing stops early.</summary>
    public static readonly Guid Fmpeg4 = TranscodeContainerTypes.MFTranscodeContainerType_FMPEG4;
}

/// <summary>Sink writer attributes (MF_READWRITE_*, MF_SINK_WRITER_*).</summary>
public static class SinkWriterAttributeKeys
{
    public static readonly Guid ReadwriteEnableHardwareTransforms = MediaFoundationAttributes.MF_READWRITE_ENABLE_HARDWARE_TRANSFORMS;
    public static readonly Guid DisableThrottling = MediaFoundationAttributes.MF_SINK_WRITER_DISABLE_THROTTLING;
    /// <summary>The IMFDXGIDeviceManager whose device the encoders share.</summary>
    public static readonly Guid D3DManager = new("ec822da2-e1e9-4b29-a0d8-563c719f5269");
}

/// <summary>Source reader attributes (MF_SOURCE_READER_*).</summary>
public static class SourceReaderAttributeKeys
{
    /// <summary>Lets the reader convert and scale decoded video to the type asked for.</summary>
    public static readonly Guid EnableAdvancedVideoProcessing = new("0f81da2c-b537-4672-a8b2-a681b17307a3");
}

/// <summary>Presentation descriptor attributes (MF_PD_*).</summary>
public static class PresentationDescriptionAttributeKeys
{
    /// <summary>The presentation's length in 100 ns, a UINT64.</summary>
    public static readonly Guid Duration = MediaFoundationAttributes.MF_PD_DURATION;
}

/// <summary>The stream indexes that stand for more than one stream (MF_SOURCE_READER_*).</summary>
public enum SourceReaderIndex
{
    AllStreams = MediaFoundationInterop.MF_SOURCE_READER_ALL_STREAMS,
    MediaSource = MediaFoundationInterop.MF_SOURCE_READER_MEDIASOURCE,
}

/// <summary>MF_SOURCE_READER_CONTROL_FLAG.</summary>
public enum SourceReaderControlFlag
{
    None = 0,
}

/// <summary>MF_SOURCE_READER_FLAG, what ReadSample reports beside the sample.</summary>
[Flags]
public enum SourceReaderFlag
{
    Error = 0x1,
    EndOfStream = 0x2,
    CurrentMediaTypeChanged = 0x20,
}

/// <summary>MFVideoInterlaceMode, the MF_MT_INTERLACE_MODE values.</summary>
public enum VideoInterlaceMode
{
    Progressive = 2,
}

/// <summary>MFVideoTransferMatrix, the MF_MT_YUV_MATRIX values.</summary>
public enum VideoTransferMatrix
{
    Bt709 = 1,
}
