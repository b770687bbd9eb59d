// Stand-in for Win2D's CanvasControl (package not served): raises CreateResources once loaded and
// Draw on Invalidate or resize, then shows the recorded frame with a XAML Image.
using Microsoft.Graphics.Canvas.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.Foundation;
using Windows.UI;

namespace Microsoft.Graphics.Canvas.UI
{
    public sealed class CanvasCreateResourcesEventArgs : EventArgs
    {
    }
}

namespace Microsoft.Graphics.Canvas.UI.Xaml
{
    public sealed class CanvasDrawEventArgs : EventArgs
    {
        public CanvasDrawEventArgs(CanvasDrawingSession drawingSession) => DrawingSession = drawingSession;

        public CanvasDrawingSession DrawingSession { get; }
    }

    public sealed partial class CanvasControl : UserControl, ICanvasResourceCreator
    {
        private readonly Microsoft.UI.Xaml.Controls.Canvas _surface = new();
        private readonly Image _image = new() { Stretch = Stretch.Fill };
        private CanvasBitmap? _shownBitmap;
        private bool _resourcesCreated;

        public event TypedEventHandler<CanvasControl, CanvasDrawEventArgs>? Draw;
        public event TypedEventHandler<CanvasControl, CanvasCreateResourcesEventArgs>? CreateResources;

        public CanvasDevice? CustomDevice { get; set; }
        public CanvasDevice Device => CustomDevice ?? CanvasDevice.GetSharedDevice();
        public Color ClearColor { get; set; } = Color.FromArgb(0, 0, 0, 0);
        public Size Size => new(ActualWidth, ActualHeight);

        public CanvasControl()
        {
            _surface.Children.Add(_image);
            Content = _surface;
            Loaded += (_, _) =>
            {
                if (!_resourcesCreated)
                {
                    _resourcesCreated = true;
                    // Raised once only; Win2D raises it again after device loss, and its args can
                    // track async loading.
                    CreateResources?.Invoke(this, new CanvasCreateResourcesEventArgs());
                }
                Invalidate();
            };
            SizeChanged += (_, _) => Invalidate();
        }

        /// <summary>Draws a new frame now (on the UI thread).</summary>
        public void Invalidate()
        {
            // Draw is raised synchronously here; Win2D's Invalidate only schedules a redraw for
            // later.
            if (!_resourcesCreated) return;
            using var session = new CanvasDrawingSession();
            Draw?.Invoke(this, new CanvasDrawEventArgs(session));

            _surface.Background = new SolidColorBrush(session.ClearedColor ?? ClearColor);
            if (session.Image == null)
            {
                _image.Visibility = Visibility.Collapsed;
                return;
            }
            if (session.Image != _shownBitmap)
            {
                var source = new SoftwareBitmapSource();
                _ = source.SetBitmapAsync(session.Image.SoftwareBitmap);
                (_image.Source as SoftwareBitmapSource)?.Dispose();
                _image.Source = source;
                _shownBitmap = session.Image;
            }
            Microsoft.UI.Xaml.Controls.Canvas.SetLeft(_image, session.DestinationRect.X);
            Microsoft.UI.Xaml.Controls.Canvas.SetTop(_image, session.DestinationRect.Y);
            _image.Width = session.DestinationRect.Width;
            _image.Height = session.DestinationRect.Height;
            _image.Visibility = Visibility.Visible;
        }

        /// <summary>Releases the shown image and takes the control out of its parent panel.</summary>
        public void RemoveFromVisualTree()
        {
            (_image.Source as SoftwareBitmapSource)?.Dispose();
            _image.Source = null;
            _shownBitmap = null;
            (Parent as Panel)?.Children.Remove(this);
        }
    }
}
