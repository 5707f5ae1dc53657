/*
 * The adjust window: a slider each for a video's brightness, contrast, saturation, hue and gamma,
 * which LibVLC's adjust filter applies while the slider moves. There is only ever one, owned by the
 * main window; pointing it at another panel (Target) shows that panel's values. _filling keeps the
 * sliders' own change events from writing back while they are being set from the panel.
 */
using System.Windows;
using System.Windows.Controls;
using LibVLCSharp.Shared;

namespace CalvaVex;

/// <summary>Brightness, contrast, colour and gamma of the selected video.</summary>
internal sealed class AdjustWindow : Window
{
    /// <summary>Each value's range and its untouched value, as VLC's adjust filter takes them.</summary>
    private static readonly (VideoAdjustOption Option, string Name, double Min, double Max, double Normal)[] Rows =
    [
        (VideoAdjustOption.Brightness, "Brightness", 0, 2, 1),
        (VideoAdjustOption.Contrast, "Contrast", 0, 2, 1),
        (VideoAdjustOption.Saturation, "Colour (saturation)", 0, 3, 1),
        (VideoAdjustOption.Hue, "Hue (degrees)", -180, 180, 0),
        (VideoAdjustOption.Gamma, "Gamma", 0.1, 4, 1),
    ];

    private readonly Slider[] _sliders = new Slider[Rows.Length];
    private readonly TextBlock _name = ToolUi.Label("", heading: true);
    private VideoPanel _target;
    private bool _filling;

    public AdjustWindow(MainWindow main, VideoPanel panel)
    {
        _target = panel;
        ToolUi.SetUp(this, main, "Adjust the picture", 420, 360);
        Owner = main;
        ResizeMode = ResizeMode.NoResize;
        var root = new StackPanel { Margin = new Thickness(16) };
        root.Children.Add(_name);
        for (int i = 0; i < Rows.Length; i++)
        {
            var (option, name, min, max, _) = Rows[i];
            var slider = ToolUi.Slider(min, max, Rows[i].Normal, 220);
            slider.ValueChanged += (_, e) => { if (!_filling) _target.Adjust(option, (float)e.NewValue); };
            _sliders[i] = slider;
            var label = ToolUi.Inline(name);
            label.Width = 140;
            root.Children.Add(ToolUi.Row(label, slider));
        }
        root.Children.Add(ToolUi.Row(ToolUi.Button("Reset", Reset), ToolUi.Button("Close", Close, primary: true)));
        Content = root;
        Target = panel;
    }

    /// <summary>The video the sliders act on; setting it shows its values.</summary>
    public VideoPanel Target
    {
        get => _target;
        set
        {
            _target = value;
            _name.Text = value.IsImage ? "Pictures can't be adjusted here — select a video" : value.TitleText.Text;
            _filling = true;
            for (int i = 0; i < Rows.Length; i++)
            {
                _sliders[i].Value = value.AdjustValue(Rows[i].Option);
                _sliders[i].IsEnabled = !value.IsImage;
            }
            _filling = false;
        }
    }

    /// <summary>Every value back to untouched, and the filter off.</summary>
    private void Reset()
    {
        _target.Adjust(VideoAdjustOption.Enable, null);
        Target = _target;
    }
}
