/*
 * Shows a camera's video frame, fetched at start and then once a second, and lets the user draw a
 * polygon over it by left-clicking. Vertices are stored in frame pixel coordinates and converted
 * to canvas coordinates for drawing, so the overlay canvas is resized to the scaled image area
 * whenever the frame size or the host size changes. Clicking near the first vertex closes the
 * polygon once it has at least three points; after that, clicks are ignored until Clear. Each
 * change to the points or the closed state raises StateChanged, so a host can read Points,
 * FrameSize and CanSave.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Tasks;
using lc4.Models;
using lc4.Services.Api;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Shapes;
using Windows.Foundation;
using Windows.Storage.Streams;

namespace lc4.Views.Controls;

public sealed partial class DetectionAreaEditor : UserControl
{
    /// <summary>
    /// Measured in canvas units, because it is compared against distances between canvas-space
    /// points, not frame pixels.
    /// </summary>
    private const double CloseThreshold = 14;
    private const int MinPolygonPoints = 3;
    private static readonly SolidColorBrush AreaFill
        = new(Windows.UI.Color.FromArgb(0x66, 0xFF, 0x00, 0x00));
    private static readonly SolidColorBrush AreaStroke
        = new(Windows.UI.Color.FromArgb(0xFF, 0xFF, 0x30, 0x30));
    private static readonly SolidColorBrush VertexFill
        = new(Microsoft.UI.Colors.White);
    private static readonly SolidColorBrush FirstVertexFill
        = new(Microsoft.UI.Colors.Yellow);

    private readonly DispatcherTimer _timer = new()
    {
        Interval = TimeSpan.FromSeconds(1)
    };
    private readonly List<Point> _points = [];

    private bool _isClosed;
    /// <summary>
    /// Prevents overlapping fetches when a tick fires while an earlier frame request is still
    /// awaiting.
    /// </summary>
    private bool _isRefreshing;
    private Point? _hoverPoint;
    /// <summary>
    /// Stays zero until the first frame is decoded, which keeps UpdateOverlayLayout and CanvasReady
    /// from drawing or converting coordinates.
    /// </summary>
    private int _frameWidth;
    private int _frameHeight;
    private Camera? _camera;

    public Camera? Camera => _camera;

    public IReadOnlyList<Point> Points => _points;

    public Size FrameSize => new(_frameWidth, _frameHeight);

    public bool IsClosed => _isClosed;

    /// <summary>
    /// A closed polygon or no area at all can be saved; an open chain of points cannot.
    /// </summary>
    public bool CanSave => _isClosed || _points.Count == 0;

    public event EventHandler? StateChanged;

    public DetectionAreaEditor(Camera? camera)
    {
        InitializeComponent();
        _camera = camera;
        _timer.Tick += Timer_Tick;
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
        // Sets the Clear button's initial state, disabled because there are no points yet.
        UpdateButtons();
    }

    public void SetPoints(IEnumerable<Point>? points)
    {
        _points.Clear();
        _hoverPoint = null;
        if (points is not null)
            _points.AddRange(points);
        // Supplied lists of three or more points count as an already closed polygon, and shorter
        // lists stay open for more clicks. If no frame has arrived yet, Redraw draws nothing, and
        // the first frame's forced layout redraws them.
        _isClosed = _points.Count >= MinPolygonPoints;
        Redraw();
        UpdateButtons();
    }

    public async void Start()
    {
        // The early return stops a repeated Loaded from starting a second fetch; the awaited call
        // fetches a frame at once instead of waiting a full interval.
        if (_timer.IsEnabled)
            return;
        _timer.Start();
        await RefreshFrameAsync();
    }

    public void Stop()
    {
        _timer.Stop();
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        Start();
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
    }

    private async void Timer_Tick(object? sender, object e)
    {
        await RefreshFrameAsync();
    }

    private async Task RefreshFrameAsync()
    {
        if (_isRefreshing || Camera is null)
            return;
        _isRefreshing = true;
        try
        {
            var bytes = await EllefenApiClient.GetVideoFrameAsync(Camera);
            // An empty or missing response keeps the previous image on screen.
            if (bytes is null || bytes.Length == 0)
                return;

            using var stream = new InMemoryRandomAccessStream();
            await stream.WriteAsync(bytes.AsBuffer());
            // Writing leaves the stream position at the end, so it is rewound before the bitmap
            // reads it.
            stream.Seek(0);

            var bitmap = new BitmapImage();
            await bitmap.SetSourceAsync(stream);

            // A new frame size forces a redraw even if the canvas size stays the same, because
            // ToCanvas divides by the frame dimensions.
            var frameChanged = _frameWidth != bitmap.PixelWidth
                || _frameHeight != bitmap.PixelHeight;
            _frameWidth = bitmap.PixelWidth;
            _frameHeight = bitmap.PixelHeight;
            CameraImage.Source = bitmap;
            StatusText.Visibility = Visibility.Collapsed;
            UpdateOverlayLayout(frameChanged);
        }
        catch (Exception ex)
        {
            // The error text is shown only when no frame has ever been displayed, so later
            // failures keep the last good frame without a message.
            if (CameraImage.Source is null)
            {
                StatusText.Text = $"映像を取得できません: {ex.Message}";
                StatusText.Visibility = Visibility.Visible;
            }
        }
        finally
        {
            _isRefreshing = false;
        }
    }

    private void ImageHost_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        UpdateOverlayLayout();
    }

    private void UpdateOverlayLayout(bool forceRedraw = false)
    {
        if (_frameWidth <= 0 || _frameHeight <= 0
            || ImageHost.ActualWidth <= 0 || ImageHost.ActualHeight <= 0)
        {
            return;
        }

        // The frame is fitted uniformly: a 1920x1080 frame in an 800x600 host gives scale
        // min(0.4167, 0.5556) = 0.4167 and a canvas of 800x450.
        var scale = Math.Min(
            ImageHost.ActualWidth / _frameWidth,
            ImageHost.ActualHeight / _frameHeight);
        var width = _frameWidth * scale;
        var height = _frameHeight * scale;
        // The canvas width and height are NaN until first assigned, so the NaN checks keep that
        // first assignment from being skipped; otherwise, changes within half a unit do not
        // trigger a redraw.
        if (!forceRedraw
            && Math.Abs(OverlayCanvas.Width - width) <= 0.5
            && Math.Abs(OverlayCanvas.Height - height) <= 0.5
            && !double.IsNaN(OverlayCanvas.Width)
            && !double.IsNaN(OverlayCanvas.Height))
        {
            return;
        }

        OverlayCanvas.Width = width;
        OverlayCanvas.Height = height;
        Redraw();
    }

    private bool CanvasReady =>
        _frameWidth > 0 && _frameHeight > 0
        && !double.IsNaN(OverlayCanvas.Width)
        && !double.IsNaN(OverlayCanvas.Height)
        && OverlayCanvas.Width > 0 && OverlayCanvas.Height > 0;

    private void OverlayCanvas_PointerPressed(object sender, PointerRoutedEventArgs e)
    {
        if (!CanvasReady || _isClosed)
            return;

        var point = e.GetCurrentPoint(OverlayCanvas);
        if (!point.Properties.IsLeftButtonPressed)
            return;

        var canvasPoint = point.Position;
        // Compares in canvas space, so the 14-unit closing radius feels the same at any zoom
        // level.
        if (_points.Count > 0
            && Distance(ToCanvas(_points[0]), canvasPoint) <= CloseThreshold)
        {
            // A click near the first vertex with fewer than three points does nothing, so it never
            // adds a point almost on top of the first one.
            if (_points.Count >= MinPolygonPoints)
            {
                _isClosed = true;
                _hoverPoint = null;
                Redraw();
                UpdateButtons();
            }
            return;
        }

        // Stored in frame pixels so the shape keeps its place on the image when the control is
        // resized.
        _points.Add(ToPixel(canvasPoint));
        Redraw();
        UpdateButtons();
    }

    private void OverlayCanvas_PointerMoved(object sender, PointerRoutedEventArgs e)
    {
        // The rubber-band line is shown only while drawing, which needs at least one existing
        // vertex.
        if (!CanvasReady || _isClosed || _points.Count == 0)
            return;
        _hoverPoint = ToPixel(e.GetCurrentPoint(OverlayCanvas).Position);
        Redraw();
    }

    private void OverlayCanvas_PointerExited(object sender, PointerRoutedEventArgs e)
    {
        if (!_hoverPoint.HasValue)
            return;
        _hoverPoint = null;
        Redraw();
    }

    private void ClearButton_Click(object sender, RoutedEventArgs e)
    {
        _points.Clear();
        _isClosed = false;
        _hoverPoint = null;
        Redraw();
        UpdateButtons();
    }

    private void UpdateButtons()
    {
        ClearButton.IsEnabled = _points.Count > 0;
        StateChanged?.Invoke(this, EventArgs.Empty);
    }

    private void Redraw()
    {
        // Every call rebuilds the whole overlay from scratch, so the state fields alone decide
        // what is shown.
        OverlayCanvas.Children.Clear();
        if (!CanvasReady || _points.Count == 0)
            return;

        var canvasPoints = _points.Select(ToCanvas).ToList();

        // Draw edges first, then markers on top.
        if (_isClosed)
        {
            var polygon = new Polygon
            {
                Fill = AreaFill,
                Stroke = AreaStroke,
                StrokeThickness = 2,
                StrokeLineJoin = PenLineJoin.Round,
                IsHitTestVisible = false
            };
            foreach (var point in canvasPoints)
                polygon.Points.Add(point);
            OverlayCanvas.Children.Add(polygon);
        }
        else
        {
            if (canvasPoints.Count >= 2)
            {
                var polyline = new Polyline
                {
                    Stroke = AreaStroke,
                    StrokeThickness = 2,
                    StrokeLineJoin = PenLineJoin.Round,
                    IsHitTestVisible = false
                };
                foreach (var point in canvasPoints)
                    polyline.Points.Add(point);
                OverlayCanvas.Children.Add(polyline);
            }

            // A dashed segment from the last vertex to the pointer previews the next edge.
            if (_hoverPoint is { } hover)
            {
                var last = canvasPoints[^1];
                var hoverCanvas = ToCanvas(hover);
                OverlayCanvas.Children.Add(new Line
                {
                    X1 = last.X,
                    Y1 = last.Y,
                    X2 = hoverCanvas.X,
                    Y2 = hoverCanvas.Y,
                    Stroke = AreaStroke,
                    StrokeThickness = 1.5,
                    StrokeDashArray = [4, 3],
                    IsHitTestVisible = false
                });
            }
        }

        for (var i = 0; i < canvasPoints.Count; i++)
        {
            // While the polygon is open, the first vertex is drawn larger and yellow to mark where
            // a click closes it.
            var isFirst = i == 0 && !_isClosed;
            var diameter = isFirst ? 14d : 9d;
            var marker = new Ellipse
            {
                Width = diameter,
                Height = diameter,
                Fill = isFirst ? FirstVertexFill : VertexFill,
                Stroke = AreaStroke,
                StrokeThickness = 2,
                IsHitTestVisible = false
            };
            // Shifting by half the diameter centres the marker on the vertex, because
            // Canvas.SetLeft and Canvas.SetTop place the marker's top-left corner.
            Canvas.SetLeft(marker, canvasPoints[i].X - diameter / 2);
            Canvas.SetTop(marker, canvasPoints[i].Y - diameter / 2);
            OverlayCanvas.Children.Add(marker);
        }
    }

    private Point ToCanvas(Point pixel)
    {
        // Scales frame pixels to the canvas: pixel x 960 in a 1920-wide frame on an 800-wide
        // canvas gives x 400.
        return new Point(
            pixel.X * OverlayCanvas.Width / _frameWidth,
            pixel.Y * OverlayCanvas.Height / _frameHeight);
    }

    private Point ToPixel(Point canvasPoint)
    {
        // Rounds to whole pixels and clamps to the frame, so a click on the right edge of an
        // 800-wide canvas over a 1920-wide frame gives 1920, which is clamped to 1919.
        return new Point(
            Math.Clamp(
                Math.Round(canvasPoint.X * _frameWidth / OverlayCanvas.Width),
                0,
                _frameWidth - 1),
            Math.Clamp(
                Math.Round(canvasPoint.Y * _frameHeight / OverlayCanvas.Height),
                0,
                _frameHeight - 1));
    }

    private static double Distance(Point start, Point end)
    {
        var dx = start.X - end.X;
        var dy = start.Y - end.Y;
        return Math.Sqrt(dx * dx + dy * dy);
    }
}
