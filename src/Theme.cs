/*
 * Keeps one set of shared colour brushes and recolours them for a dark or light palette, with
 * "System" following the Windows app-theme setting. Apply is the entry point: it resolves the
 * mode, recolours the shared brushes through Set, then copies each brush into a window's resources
 * under its Map name. The title bar is switched to match. PinDark works apart from the shared
 * brushes, so later mode switches never reach the brushes it places. Map is the one table tying
 * each resource name to its brush and to its two colours.
 */
using System;
using System.Linq;
using System.Windows.Controls;
using Microsoft.Win32;
using System.Windows;
using System.Windows.Media;
namespace CalvaVex;

/// <summary>
/// The app's colours: three modes — Dark, Light and System (the last follows
/// Windows' app theme).
/// 
/// Every mode uses the same NAMES (Window, Text, ...). Switching a mode
/// recolours the shared brushes and puts fresh copies of them into a window's
/// resources under those names.
/// </summary>
static class Theme
{
    /// <summary>True while the light palette is in force.</summary>
    public static bool IsLight { get; private set; }

    /// <summary>
    /// Native DWM call used by DarkTitleBar; its int result is not read here.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(nint hwnd, int attr, ref int value, int size);

    /// <summary>Names of the shared brushes that are frozen, comma-separated.</summary>
    internal static string FrozenOnes() =>
        string.Join(",", Map.Where(m => m.Live.IsFrozen).Select(m => m.Name));

    /// <summary>
    /// These instances are recoloured in place by Set, so code holding them directly sees every
    /// mode change without being handed new brushes.
    /// </summary>
    public static readonly SolidColorBrush
        Window = new(), Bar = new(), Line = new(), Text = new(),
        SubText = new(), Field = new(), FieldBorder = new(), Hover = new(),
        Pressed = new(), Selected = new(), SelectedText = new(),
        SelectedInactive = new(), Stage = new(), StageHint = new(),
        StageIcon = new(), Button = new(), Raised = new(), Border = new(),
        Sunken = new(), Separator = new(), Panel = new(), Control = new();

    /// <summary>Resource name, shared brush, dark colour, light colour.</summary>
    static readonly (string Name, SolidColorBrush Live, uint Dark, uint Light)[] Map =
    {
        ("Window",           Window,           0x1A1A1A, 0xF3F3F3),
        ("Bar",              Bar,              0x252526, 0xFAFAFA),
        ("Line",             Line,             0x333333, 0xDADADA),
        ("Text",             Text,             0xE6E6E6, 0x1F1F1F),
        ("SubText",          SubText,          0xAAAAAA, 0x5E5E5E),
        ("Field",            Field,            0x1E1E1E, 0xFFFFFF),
        ("FieldBorder",      FieldBorder,      0x3C3C3C, 0xC4C4C4),
        ("Hover",            Hover,            0x3C3C3C, 0xE6E6E6),
        ("Pressed",          Pressed,          0x505050, 0xD2D2D2),
        ("Selected",         Selected,         0x094771, 0xCCE4F7),
        ("SelectedText",     SelectedText,     0xFFFFFF, 0x000000),
        ("SelectedInactive", SelectedInactive, 0x37373D, 0xE4E4E4),
        ("Stage",            Stage,            0x111111, 0xDCDCDC),
        ("StageHint",        StageHint,        0x666666, 0x6A6A6A),
        ("StageIcon",        StageIcon,        0x333333, 0xB8B8B8),
        ("Button",           Button,           0x333333, 0xE8E8E8),
        ("Raised",           Raised,           0x2E2E2E, 0xEDEDED),
        ("Border",           Border,           0x454545, 0xCFCFCF),
        ("Sunken",           Sunken,           0x181818, 0xF0F0F0),
        ("Separator",        Separator,        0x444444, 0xD0D0D0),
        ("Panel",            Panel,            0x1A1A1A, 0xF4F5F7),
        ("Control",          Control,          0x232323, 0xFFFFFF)
    };

    /// <summary>
    /// Shifts and byte casts split the low 24 bits: 0x094771 gives R=0x09, G=0x47, B=0x71, and any
    /// bits above 0xFFFFFF are dropped by the casts.
    /// </summary>
    static Color C(uint v) => Color.FromRgb((byte)(v >> 16), (byte)(v >> 8), (byte)v);   // 0xRRGGBB → Color

    static Theme()
    {
        // Starts every shared brush on the dark colours, so they hold a palette even before any
        // window calls Apply.
        Set(false);
    }

    /// <summary>Dark or light colours on the shared brushes.</summary>
    static void Set(bool light)
    {
        IsLight = light;
        // Walks Map once, so every named brush gets the colour of the chosen column.
        foreach (var (_, live, d, l) in Map)
            live.Color = C(light ? l : d);
    }

    /// <summary>
    /// Dresses a window in one of the three palettes: a fresh copy of each
    /// brush goes into its resources under the brush's name, and the title
    /// bar follows.
    /// </summary>
    public static void Apply(Window main, string mode)
    {
        // Only the exact strings "Light" and "System" can give light; any other value, including
        // null, falls to the discard arm and gives dark.
        bool light = mode switch
        {
            "Light"  => true,
            "System" => WindowsUsesLight(),
            _        => false
        };
        // Must run before the copy loop, because Fresh reads each shared brush's current colour.
        Set(light);
        foreach (var (key, live, _, _) in Map)
            main.Resources[key] = Fresh(live);
        DarkTitleBar(main, !light);
    }

    /// <summary>
    /// Pins the dark palette on one element, whatever the app's mode: a frozen
    /// dark brush under each of Map's names in its resources.
    /// </summary>
    public static void PinDark(FrameworkElement e)
    {
        // Brushes placed on the element itself win over ones higher in the tree for lookups inside
        // it, so this subtree stays dark whatever Apply later puts on the window.
        foreach (var (key, _, d, _) in Map)
        {
            var brush = new SolidColorBrush(C(d));
            // A frozen brush cannot be changed afterwards.
            brush.Freeze();
            e.Resources[key] = brush;
        }
    }

    /// <summary>An unfrozen copy of a brush's current colour.</summary>
    public static SolidColorBrush Fresh(SolidColorBrush b) => new(b.Color);

    /// <summary>
    /// The Windows app theme (Win10 1809+): true when apps use the light
    /// theme, false when it is dark, unset or unreadable.
    /// </summary>
    public static bool WindowsUsesLight()
    {
        try
        {
            // A missing value yields the default 0, and a missing key yields null; neither matches
            // "is int v && v == 1", so both read as dark.
            return Registry.GetValue(
                @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Themes\Personalize",
                "AppsUseLightTheme", 0) is int v && v == 1;
        }
        catch { return false; }
    }

    /// <summary>Dark or light title bar through DWM attribute 20, once the window has a handle.</summary>
    public static void DarkTitleBar(Window w, bool dark)
    {
        var hwnd = new System.Windows.Interop.WindowInteropHelper(w).Handle;
        // Before the window is shown there is no handle, so the call reruns from
        // SourceInitialized, when one exists; each such deferred call adds its own handler.
        if (hwnd == nint.Zero) { w.SourceInitialized += (_, _) => DarkTitleBar(w, dark); return; }
        // The attribute takes an int flag: 1 for a dark bar, 0 for a light one.
        int v = dark ? 1 : 0;
        DwmSetWindowAttribute(hwnd, 20, ref v, sizeof(int));
    }
}
