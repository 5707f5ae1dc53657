/*
 * Lets the user choose one monitor to record and returns it as a selection covering that whole
 * screen, or null on cancel. With zero or one monitor it answers at once. Otherwise it opens one
 * overlay window per monitor, numbered left to right, and completes a TaskCompletionSource from
 * the first click, number key, Escape or window close. A shared done flag lets only the first
 * outcome count, and that outcome closes every overlay.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace CalvaVex.Recording;

// Screen-picking UI: a full-screen, semi-transparent window with a big number is shown on each
// screen — hover one to highlight it, click it or press its number (1-9) to record that screen,
// Esc to cancel.
internal static class ScreenPicker
{
    public static Task<RegionSelection?> PickAsync()
    {
        // Sorting by Left, then Top, makes the on-screen numbers and the number keys run left to
        // right.
        var screens = CaptureInterop.Monitors().OrderBy(m => m.Bounds.Left).ThenBy(m => m.Bounds.Top).ToList();
        // No monitors gives null, and a single monitor is chosen without showing any overlay.
        if (screens.Count <= 1)
            return Task.FromResult<RegionSelection?>(screens.Count == 1
                ? new RegionSelection(screens[0], screens[0].Bounds)
                : null);

        var tcs = new TaskCompletionSource<RegionSelection?>();
        var windows = new List<Window>();
        var done = false;

        void Done(int? index)
        {
            // Ignores repeat calls, including the re-entry with null when the Close calls below
            // raise Closed. It also ignores numbers past the last screen, such as key 5 (index 4)
            // with three screens.
            if (done || index >= screens.Count) return;
            done = true;
            foreach (var w in windows) w.Close();
            tcs.TrySetResult(index is { } i ? new RegionSelection(screens[i], screens[i].Bounds) : null);
        }

        for (var n = 0; n < screens.Count; n++)
        {
            // Copies the loop variable so each handler keeps its own screen index rather than the
            // final value of n.
            int number = n;
            // Highlight border shown when the mouse is over that screen's overlay.
            var frame = new Border { BorderBrush = ToolUi.Accent,
                                     BorderThickness = new Thickness(0) };
            var panel = new StackPanel { HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                                         VerticalAlignment = VerticalAlignment.Center };
            panel.Children.Add(new TextBlock { Text = $"{number + 1}", Foreground = Brushes.White,
                FontSize = 130, FontWeight = FontWeights.SemiBold, HorizontalAlignment = System.Windows.HorizontalAlignment.Center });
            panel.Children.Add(new TextBlock { Text = "Click to record this screen", Foreground = Brushes.White,
                FontSize = 26, HorizontalAlignment = System.Windows.HorizontalAlignment.Center });
            panel.Children.Add(new TextBlock { Text = $"{screens[n].Bounds.Width} × {screens[n].Bounds.Height}   ·   Esc cancels",
                Foreground = Brushes.LightGray, FontSize = 15, Margin = new Thickness(0, 8, 0, 0),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center });
            frame.Child = panel;

            var w = new Window { WindowStyle = WindowStyle.None, AllowsTransparency = true,
                                 Background = new SolidColorBrush(Color.FromArgb(176, 16, 16, 16)), Topmost = true,
                                 ShowInTaskbar = false, ResizeMode = ResizeMode.NoResize, Cursor = Cursors.Hand,
                                 Title = "Choose the screen to record", Content = frame };
            w.MouseEnter += (_, _) => frame.BorderThickness = new Thickness(8);
            w.MouseLeave += (_, _) => frame.BorderThickness = new Thickness(0);
            w.MouseLeftButtonUp += (_, _) => Done(number);
            w.KeyDown += (_, e) =>
            {
                // The Key values for 1 to 9 are consecutive on both rows, so subtracting D1 or
                // NumPad1 gives a zero-based index: pressing 3 gives 2.
                if (e.Key == Key.Escape) Done(null);
                else if (e.Key is >= Key.D1 and <= Key.D9) Done(e.Key - Key.D1);
                else if (e.Key is >= Key.NumPad1 and <= Key.NumPad9) Done(e.Key - Key.NumPad1);
            };
            w.Closed += (_, _) => Done(null);   // any route that closes the window still resolves
            windows.Add(w);
        }

        // Show each window, then place it over its screen in physical pixels.
        for (var i = 0; i < windows.Count; i++)
        {
            var b = screens[i].Bounds;
            windows[i].Show();
            NativeWindow.PlacePixels(windows[i], b.Left, b.Top, b.Width, b.Height, false);
        }
        // Activates the overlay under the cursor so it receives the number and Escape keys; if the
        // cursor is on none, FindIndex gives -1 and the first overlay is used.
        var mouse = CaptureInterop.CursorPosition();
        var idx = screens.FindIndex(m => mouse.X >= m.Bounds.Left && mouse.X < m.Bounds.Right &&
                                         mouse.Y >= m.Bounds.Top && mouse.Y < m.Bounds.Bottom);
        windows[Math.Max(0, idx)].Activate();
        // The task completes only through Done.
        return tcs.Task;
    }
}
