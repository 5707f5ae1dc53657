/*
 * Shows camera frames in a bordered view that is either a circle or a rounded rectangle, with a
 * move cursor. A grid stacks a dark backing, the image and a message text. Show sets the picture
 * and clears the message, and Message replaces the text. UpdateShape runs on every size change and
 * whenever Round is set, and keeps the border's corner radius and the grid's clip matched.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace CalvaVex.Recording;


/// <summary>
///     A live-camera view: a circle or a rounded rectangle, with a message shown until the first
///     frame arrives.
/// </summary>
internal sealed class WebcamView : Border
{
    private readonly Image _image = new()
    {
        Stretch               = Stretch.UniformToFill,  // cover — the clip below does the shaping
    };

    private readonly Grid    _clip = new();
    private readonly TextBlock _note = new()
    {
        Foreground          = Brushes.White,
        TextWrapping        = TextWrapping.Wrap,
        TextAlignment       = TextAlignment.Center,
        VerticalAlignment   = VerticalAlignment.Center,
        Margin              = new(10),
        FontSize            = 12,
    };

    /// <summary>
    /// The initializer writes the backing field without running the setter, so the first shape is
    /// applied on the first SizeChanged.
    /// </summary>
    public bool Round
    {
        get;
        set
        {
            field = value;
            UpdateShape();
        }
    } = true;

    /// <summary>Flips the camera picture horizontally.</summary>
    public bool Mirror
    {
        // RenderTransformOrigin is set to the centre in the constructor, so the flip happens in
        // place.
        set => _image.RenderTransform = value ? new ScaleTransform(-1, 1) : Transform.Identity;
    }

    public WebcamView()
    {
        _image.RenderTransformOrigin = new(0.5, 0.5);

        // Later children draw on top, so the message sits over the image and the backing shows
        // until a frame arrives.
        _clip.Children.Add(new Border { Background = new SolidColorBrush(Color.FromRgb(32, 32, 32)) });
        _clip.Children.Add(_image);
        _clip.Children.Add(_note);

        Child          = _clip;
        BorderBrush    = new SolidColorBrush(Color.FromArgb(204, 255, 255, 255));
        BorderThickness = new(3);
        Cursor         = Cursors.SizeAll;

        SizeChanged += (_, _) => UpdateShape();

        _note.Text = "Starting the camera…";
    }

    public void Show(ImageSource s)
    {
        _image.Source = s;
        _note.Text    = "";
    }

    public void Message(string text) => _note.Text = text;

    private void UpdateShape()
    {
        var w = ActualWidth;
        var h = ActualHeight;

        // ActualWidth is 0 before layout, so nothing is shaped until SizeChanged fires.
        if (w <= 0)
            return;

        // Example: at 200×200 with Round set, the radius is 100. At 300×200 without it, the radius
        // is 200×0.08 = 16.
        var radius = Round ? Math.Min(w, h) / 2 : Math.Min(w, h) * 0.08;
        CornerRadius = new(radius);

        // clip the dark backing + image to the same rounded shape, inside the border
        const double borderPx  = 3;
        const double clipShave = borderPx * 2;

        // The clip is shrunk by the 3-pixel border on each side and its radius reduced by 3. So
        // 300×200 gives a 294×194 clip with radius 13.
        var cw = Math.Max(0, w - clipShave);
        var ch = Math.Max(0, h - clipShave);

        _clip.Clip = new RectangleGeometry(new(0, 0, cw, ch),
                                           Math.Max(0, radius - borderPx), Math.Max(0, radius - borderPx));
    }
}
