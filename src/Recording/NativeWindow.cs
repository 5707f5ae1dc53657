/*
 * The Win32 window calls the recording overlays need and WPF doesn't offer: extended styles
 * (click-through, no activation, no Alt+Tab entry), placing and stacking a window in device
 * pixels with SetWindowPos, and reading a window's rectangle. PlacePixels sets a window's exact
 * pixel bounds without activating it, and places it again when crossing to a monitor of another
 * DPI made WPF resize it on the way.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace CalvaVex.Recording;

/// <summary>Win32 helpers for the overlay windows, in device pixels.</summary>
internal static class NativeWindow
{
    public const int WS_EX_TRANSPARENT = 0x20;
    public const int WS_EX_TOOLWINDOW = 0x80;
    public const int WS_EX_NOACTIVATE = 0x08000000;
    public const uint SWP_NOZORDER = 0x4;
    public const uint SWP_NOACTIVATE = 0x10;
    public static readonly IntPtr HWND_TOPMOST = new(-1);
    private const int GWL_STYLE = -16, GWL_EXSTYLE = -20;

    [DllImport("user32.dll", SetLastError = true)]
    public static extern bool SetWindowPos(IntPtr hwnd, IntPtr insertAfter, int x, int y, int width, int height, uint flags);

    [DllImport("user32.dll")]
    public static extern bool GetWindowRect(IntPtr hwnd, out CaptureInterop.RECT rect);

    [DllImport("user32.dll", EntryPoint = "GetWindowLongPtrW")]
    private static extern IntPtr GetWindowLongPtr(IntPtr hwnd, int index);

    [DllImport("user32.dll", EntryPoint = "SetWindowLongPtrW")]
    private static extern IntPtr SetWindowLongPtr(IntPtr hwnd, int index, IntPtr value);

    [DllImport("user32.dll")]
    private static extern bool AdjustWindowRectEx(ref CaptureInterop.RECT rect, uint style, bool menu, uint exStyle);

    /// <summary>Adds <paramref name="style"/> (WS_EX_*) to the window's extended styles.</summary>
    public static void AddExStyle(IntPtr hwnd, int style) =>
        SetWindowLongPtr(hwnd, GWL_EXSTYLE, (IntPtr)((long)GetWindowLongPtr(hwnd, GWL_EXSTYLE) | (uint)style));

    /// <summary>Puts the window at exactly these screen pixels, keeping its place in the z-order
    /// and without activating it. With <paramref name="overlapped"/> the pixels are its inside
    /// and the frame of an overlapped (titled) window is added around them.</summary>
    public static void PlacePixels(Window window, int x, int y, int w, int h, bool overlapped)
    {
        var hwnd = new WindowInteropHelper(window).EnsureHandle();
        var want = new CaptureInterop.RECT { Left = x, Top = y, Right = x + w, Bottom = y + h };
        if (overlapped)
            AdjustWindowRectEx(ref want, (uint)(long)GetWindowLongPtr(hwnd, GWL_STYLE), false,
                (uint)(long)GetWindowLongPtr(hwnd, GWL_EXSTYLE));
        // Moving onto a monitor of another DPI resizes the window to WPF's own idea of its size on
        // the way, so a second pass at the new DPI puts it right.
        for (int pass = 0; pass < 2; pass++)
        {
            SetWindowPos(hwnd, IntPtr.Zero, want.Left, want.Top, want.Width, want.Height, SWP_NOZORDER | SWP_NOACTIVATE);
            if (GetWindowRect(hwnd, out var got) && got.Left == want.Left && got.Top == want.Top
                && got.Width == want.Width && got.Height == want.Height) return;
        }
    }
}
