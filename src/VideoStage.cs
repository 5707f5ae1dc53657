/*
 * Shows the current frame inside a canvas sized to fit the control, with the image scaled and
 * shifted so only the crop window is visible, and a text layer and black dimming rectangle on top
 * at the same size. Arrange redoes this layout whenever the edit, cropping mode, source frame or
 * control size changes. In cropping mode it hands the frame to CropView instead. The mouse
 * handlers turn a press and release into Clicked, or with Placing on, into Placed points
 * normalized to the frame.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using CalvaVex.Editing;

namespace CalvaVex {
    /// <summary>
    /// The editing surface: the current frame under the edit's turn, flip and crop,
    /// with its words and dimming on top.
    /// </summary>
    internal sealed class VideoStage : Border {
        private readonly Canvas _frame = new();
        private readonly Image _image = new() { Stretch = Stretch.Fill };
        private readonly WordsLayer _words = new() { IsHitTestVisible = false };
        private readonly Rectangle _dark = new() { Fill = Brushes.Black, IsHitTestVisible = false };
        public CropView Crop { get; } = new();
        private BitmapSource? _bmp;
        private VideoEdit? _edit;
        private bool _cropping;
        private bool _placing;
        private bool _down;

        public event Action? Clicked;
        public event Action<Point>? Placed;

        /// <summary>Lays the frame and the crop view over each other, centred, and hooks the mouse.</summary>
        public VideoStage() {
            Background = Brushes.Black;
            Cursor = Cursors.Hand;
            // The canvas clips to the visible frame, so the picture outside the crop is hidden.
            _frame.ClipToBounds = true;
            _frame.HorizontalAlignment = HorizontalAlignment.Center;
            _frame.VerticalAlignment = VerticalAlignment.Center;
            _frame.Children.Add(_image);
            _frame.Children.Add(_words);
            _frame.Children.Add(_dark);
            _dark.Opacity = 0;
            Crop.Visibility = Visibility.Collapsed;
            Child = new Grid { Children = { _frame, Crop } };
            SizeChanged += OnSize;
            MouseLeftButtonDown += Down;
            MouseMove += Move;
            MouseLeftButtonUp += Up;
        }

        private void Place(Point p) {
            // Nothing is reported until the frame is laid out wider than 1 unit, which avoids
            // dividing by a zero width; points outside the frame are clamped to its edges.
            if (_frame.ActualWidth > 1) Placed?.Invoke(new Point(
                Math.Clamp(p.X / _frame.ActualWidth, 0, 1),
                Math.Clamp(p.Y / _frame.ActualHeight, 0, 1)));
        }

        /// <summary>The edit whose turn, flip, crop and words are shown.</summary>
        public VideoEdit? Edit {
            get => _edit;
            set {
                _edit = value;
                Arrange();
            }
        }

        public bool Cropping {
            get => _cropping;
            set {
                _cropping = value;
                Crop.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
                _frame.Visibility = value ? Visibility.Collapsed : Visibility.Visible;
                Arrange();
            }
        }

        /// <summary>While on, a click or drag reports the spot under the pointer through <see cref="Placed"/>.</summary>
        public bool Placing {
            get => _placing;
            set {
                _placing = value;
                Cursor = value ? Cursors.Cross : Cursors.Hand;
            }
        }

        /// <summary>Feed the current frame in.</summary>
        public void SetSource(BitmapSource bmp) {
            // True for the first frame or a change of pixel size; SourceChanged fires only then,
            // after Arrange, so same-sized frames don't raise it.
            bool sized = _bmp is null || _bmp.PixelWidth != bmp.PixelWidth || _bmp.PixelHeight != bmp.PixelHeight;
            _bmp = bmp;
            _image.Source = bmp;
            Arrange();
            if (sized) SourceChanged?.Invoke();
        }

        public event Action? SourceChanged;

        /// <summary>
        /// Needs Edit set. A quarter turn inverts the aspect: 0.5625 turned 90 gives about 1.78.
        /// </summary>
        public double TurnedAspect => _edit!.Turn % 180 == 0 ? SourceAspect : 1 / SourceAspect;

        /// <summary>Width / height of the source frame.</summary>
        public double SourceAspect { get; set; }

        /// <summary>Overlays at the given source position; dims to <paramref name="bright"/> (1..0).</summary>
        public void At(double source, double bright) {
            _words.Show(_edit!.LayersAt(source));
            // bright 1 gives opacity 0 (no dimming); bright 0 gives solid black.
            _dark.Opacity = 1 - bright;
        }

        private void Arrange() {
            BitmapSource? bmp = _bmp;
            // Layout waits until there is a frame and the control is at least 20×20 units.
            if (bmp is null || ActualWidth < 20 || ActualHeight < 20) return;
            if (_cropping) {
                Crop.Turn = _edit!.Turn;
                Crop.Flip = _edit!.Flip;
                Crop.Aspect = TurnedAspect;
                Crop.Show(bmp, _edit.Crop?.ToRect() ?? CropMath.Whole);
                return;
            }

            // With no crop, the whole picture is shown.
            CropBox box = _edit!.Crop ?? new CropBox(0, 0, 1, 1);
            double fit = TurnedAspect * box.W / box.H; // aspect of the cropped, turned picture
            // The frame keeps width / height = fit inside the control: with fit 2 and an 800×600
            // control, w = min(800, 1200) = 800 and h = 400.
            double w = Math.Min(ActualWidth, ActualHeight * fit), h = w / fit;
            _frame.Width = w; _frame.Height = h;

            // The image is the turned and flipped picture shown whole; the crop
            // is only how much of it you see.
            Turned(_image, _edit.Turn, _edit.Flip, w / box.W, h / box.H);
            // Shifts the crop's top-left to the frame's origin: box.X 0.25 with an image 1600 wide
            // gives a left of -400.
            Canvas.SetLeft(_image, -box.X * w / box.W);
            Canvas.SetTop(_image, -box.Y * h / box.H);
            // The overlays match the visible frame, so text and dimming cover only the crop
            // window.
            foreach (FrameworkElement fe in new FrameworkElement[] { _words, _dark }) { fe.Width = w; fe.Height = h; }
            _words.InvalidateVisual();
        }

        /// <summary>The picture under the authored turn and mirror, laid out so the
        /// picture fills (width × height) however it was turned.</summary>
        internal static void Turned(FrameworkElement e, int turn, bool flip, double width, double height) {
            TransformGroup g = new();
            // Children apply in order, so the mirror comes after the turn and flips the turned
            // picture across the screen's horizontal.
            g.Children.Add(new RotateTransform(turn));
            g.Children.Add(new ScaleTransform(flip ? -1 : 1, 1));
            // A LayoutTransform makes layout reserve the rotated bounds.
            e.LayoutTransform = g;
            // Width and height are set before rotation, so they are swapped for 90 and 270 to fill
            // width × height once turned.
            bool swap = turn % 180 != 0;
            e.Width = Math.Max(0, swap ? height : width);
            e.Height = Math.Max(0, swap ? width : height);
        }

        private void OnSize(object s, SizeChangedEventArgs e) => Arrange();

        private void Down(object s, MouseButtonEventArgs e) {
            // In cropping mode the mouse belongs to CropView; _down stays false, so Up ignores the
            // release.
            if (_cropping) return;
            _down = true;
            // Without Placing, the press only arms a click for Up.
            if (!_placing) return;
            CaptureMouse();
            Place(e.GetPosition(_frame));
        }
        /// <summary>
        /// Drag points are reported only while the button is down and the mouse captured.
        /// </summary>
        private void Move(object s, MouseEventArgs e) { if (_placing && _down && IsMouseCaptured) Place(e.GetPosition(_frame)); }
        private void Up(object s, MouseButtonEventArgs e) {
            if (!_down) return;
            _down = false;
            ReleaseMouseCapture();
            if (!_placing && !_cropping) Clicked?.Invoke();
        }

        /// <summary>Draws the text layers over the frame.</summary>
        private sealed class WordsLayer : FrameworkElement {
            private List<TextLayer> _layers = new();
            public void Show(List<TextLayer> layers) {
                // Compares element by element; the same layers in the same order cause no repaint.
                if (_layers.SequenceEqual(layers)) return; // skip the re-laying-out
                _layers = layers;
                InvalidateVisual();
            }
            protected override void OnRender(DrawingContext dc) {
                // Drawn at this element's Width and Height, which Arrange sets to the frame size.
                foreach (TextLayer t in _layers) DecorRenderer.DrawText(dc, t, Width, Height);
            }
        }
    }
}
