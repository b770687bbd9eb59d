using System;
using System.Collections.Generic;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Tasks;
using lc4.Models;
using lc4.Services.Api;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Shapes;
using Serilog;
using Windows.Foundation;
using Windows.Storage.Streams;

namespace lc4.Views.Controls;

/// <summary>
/// A frame of the camera with the detection area drawn over it. The points are in frame pixels, as
/// the DetectionAreaEditor stores them.
/// </summary>
public sealed partial class DetectionAreaPreview : UserControl
{
    private static readonly SolidColorBrush AreaFill = new(Windows.UI.Color.FromArgb(0x66, 0xFF, 0x00, 0x00));
    private static readonly SolidColorBrush AreaStroke = new(Windows.UI.Color.FromArgb(0xFF, 0xFF, 0x30, 0x30));

    /// <summary>
    /// Each camera change starts a new frame fetch without awaiting it; the fetch logs its own
    /// errors.
    /// </summary>
    public static readonly DependencyProperty CameraProperty =
        DependencyProperty.Register(nameof(Camera), typeof(Camera), typeof(DetectionAreaPreview),
            new PropertyMetadata(null, (d, e) => _ = ((DetectionAreaPreview)d).LoadFrameAsync()));

    /// <summary>
    /// A change of points only redraws over the current frame and fetches nothing.
    /// </summary>
    public static readonly DependencyProperty PointsProperty =
        DependencyProperty.Register(nameof(Points), typeof(IReadOnlyList<Point>), typeof(DetectionAreaPreview),
            new PropertyMetadata(null, (d, _) => ((DetectionAreaPreview)d).Redraw()));

    /// <summary>
    /// A thickness change redraws at once, with no new frame fetch.
    /// </summary>
    public static readonly DependencyProperty AreaStrokeThicknessProperty =
        DependencyProperty.Register(nameof(AreaStrokeThickness), typeof(double), typeof(DetectionAreaPreview),
            new PropertyMetadata(2.0, (d, _) => ((DetectionAreaPreview)d).Redraw()));

    private int _frameWidth;
    private int _frameHeight;

    public Camera? Camera
    {
        get => (Camera?)GetValue(CameraProperty);
        set => SetValue(CameraProperty, value);
    }

    public IReadOnlyList<Point>? Points
    {
        get => (IReadOnlyList<Point>?)GetValue(PointsProperty);
        set => SetValue(PointsProperty, value);
    }

    public double AreaStrokeThickness
    {
        get => (double)GetValue(AreaStrokeThicknessProperty);
        set => SetValue(AreaStrokeThicknessProperty, value);
    }

    public DetectionAreaPreview()
    {
        InitializeComponent();
    }

    private async Task LoadFrameAsync()
    {
        if (Camera is not { } camera)
            return;
        try
        {
            var bytes = await EllefenApiClient.GetVideoFrameAsync(camera);
            using var stream = new InMemoryRandomAccessStream();
            await stream.WriteAsync(bytes.AsBuffer());
            stream.Seek(0);
            var bitmap = new BitmapImage();
            await bitmap.SetSourceAsync(stream);
            // The frame's pixel size scales the stored points. It stays 0 until a frame decodes,
            // and Redraw draws nothing until then.
            _frameWidth = bitmap.PixelWidth;
            _frameHeight = bitmap.PixelHeight;
            FrameImage.Source = bitmap;
            Redraw();
        }
        catch (Exception ex)
        {
            // On failure the previous frame and its size stay in place.
            Log.Error(ex, "DetectionAreaPreview LoadFrameAsync failed.");
        }
    }

    /// <summary>
    /// The scale depends on the host's size, so every resize redraws.
    /// </summary>
    private void ImageHost_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        Redraw();
    }

    private void Redraw()
    {
        // Clearing first makes each redraw replace the polygon, and every early return leaves the
        // overlay empty.
        OverlayCanvas.Children.Clear();
        if (_frameWidth <= 0 || _frameHeight <= 0 || ImageHost.ActualWidth <= 0 || ImageHost.ActualHeight <= 0)
            return;

        // The canvas covers the picture as Stretch="Uniform" shows it, so pixel points scale
        // onto it.
        var scale = Math.Min(ImageHost.ActualWidth / _frameWidth, ImageHost.ActualHeight / _frameHeight);
        // Example: a 1920×1080 frame in an 800×600 host gives scale min(0.4167, 0.5556) = 0.4167,
        // an 800×450 canvas, and point (960, 540) drawn at (400, 225).
        OverlayCanvas.Width = _frameWidth * scale;
        OverlayCanvas.Height = _frameHeight * scale;
        // The canvas is sized even without points, so points set later land in the right place.
        if (Points is not { Count: > 0 } points)
            return;

        var polygon = new Polygon
        {
            Fill = AreaFill,
            Stroke = AreaStroke,
            StrokeThickness = AreaStrokeThickness,
            StrokeLineJoin = PenLineJoin.Round,
        };
        foreach (var point in points)
            polygon.Points.Add(new Point(point.X * scale, point.Y * scale));
        OverlayCanvas.Children.Add(polygon);
    }
}
