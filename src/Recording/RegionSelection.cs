namespace CalvaVex.Recording;

/// <summary>
///     A monitor and a rectangle on it.
/// </summary>
internal readonly record struct RegionSelection(CaptureInterop.Monitor Monitor,
                                                CaptureInterop.RECT    Region);
