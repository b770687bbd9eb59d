using System;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Media;
using Windows.Foundation;

namespace lc4.Views.Controls;

/// <summary>
/// Generic zoom + pan host. Place any UI element as <see cref="InnerContent"/>;
/// this control wraps it in a <see cref="CompositeTransform"/> and provides
/// mouse-wheel zoom (toward cursor) + click-and-drag pan + clip to viewport.
/// </summary>
[ContentProperty(Name = nameof(InnerContent))]
public sealed partial class ZoomableContentControl : UserControl
{
    public static readonly DependencyProperty InnerContentProperty =
        DependencyProperty.Register(nameof(InnerContent), typeof(object),
            typeof(ZoomableContentControl), new PropertyMetadata(null, OnInnerContentChanged));

    public static readonly DependencyProperty MinZoomScaleProperty =
        DependencyProperty.Register(nameof(MinZoomScale), typeof(double),
            typeof(ZoomableContentControl), new PropertyMetadata(1.0));

    public static readonly DependencyProperty MaxZoomScaleProperty =
        DependencyProperty.Register(nameof(MaxZoomScale), typeof(double),
            typeof(ZoomableContentControl), new PropertyMetadata(5.0));

    public static readonly DependencyProperty ZoomStepFactorProperty =
        DependencyProperty.Register(nameof(ZoomStepFactor), typeof(double),
            typeof(ZoomableContentControl), new PropertyMetadata(1.15));

    public static readonly DependencyProperty IsZoomEnabledProperty =
        DependencyProperty.Register(nameof(IsZoomEnabled), typeof(bool),
            typeof(ZoomableContentControl), new PropertyMetadata(true));

    public object? InnerContent
    {
        get => GetValue(InnerContentProperty);
        set => SetValue(InnerContentProperty, value);
    }

    public double MinZoomScale
    {
        get => (double)GetValue(MinZoomScaleProperty);
        set => SetValue(MinZoomScaleProperty, value);
    }

    public double MaxZoomScale
    {
        get => (double)GetValue(MaxZoomScaleProperty);
        set => SetValue(MaxZoomScaleProperty, value);
    }

    public double ZoomStepFactor
    {
        get => (double)GetValue(ZoomStepFactorProperty);
        set => SetValue(ZoomStepFactorProperty, value);
    }

    public bool IsZoomEnabled
    {
        get => (bool)GetValue(IsZoomEnabledProperty);
        set => SetValue(IsZoomEnabledProperty, value);
    }

    /// <summary>Current zoom scale (read-only).</summary>
    public double CurrentZoomScale => _zoomScale;

    public event EventHandler<double>? ZoomChanged;

    /// <summary>Fires true when user starts panning, false when pan ends.</summary>
    public event EventHandler<bool>? PanningStateChanged;

    private double _zoomScale = 1.0;
    private bool _isPanning;
    private uint? _activePanPointerId;
    private Point _panPointerStart;
    private double _panStartTranslateX;
    private double _panStartTranslateY;

    public ZoomableContentControl()
    {
        InitializeComponent();
        // Stretch content to fill our clip area by default.
        HorizontalContentAlignment = HorizontalAlignment.Stretch;
        VerticalContentAlignment = VerticalAlignment.Stretch;
    }

    // ---- input ----

    private void RootGrid_PointerWheelChanged(object sender, PointerRoutedEventArgs e)
    {
        if (!IsZoomEnabled) return;

        var point = e.GetCurrentPoint(ZoomClipGrid);
        var delta = point.Properties.MouseWheelDelta;
        if (delta == 0) return;

        // Direction-independent step: positive delta up = zoom in by factor.
        double factor = delta > 0 ? ZoomStepFactor : 1.0 / ZoomStepFactor;
        ApplyZoom(factor, point.Position);
        e.Handled = true;
    }

    private void ApplyZoom(double factor, Point pointerPos)
    {
        double min = MinZoomScale;
        double max = MaxZoomScale;
        double oldScale = _zoomScale;
        double newScale = Math.Clamp(oldScale * factor, min, max);
        // Skips changes under 1e-4, so wheel ticks at the min or max limit leave the transform
        // alone and raise no ZoomChanged.
        if (Math.Abs(newScale - oldScale) < 1e-4) return;

        // Anchor zoom at the cursor: we want the content point under the cursor
        // to stay under the cursor after scaling.
        double contentX = (pointerPos.X - ContentTransform.TranslateX) / oldScale;
        double contentY = (pointerPos.Y - ContentTransform.TranslateY) / oldScale;
        double newTranslateX = pointerPos.X - contentX * newScale;
        double newTranslateY = pointerPos.Y - contentY * newScale;

        _zoomScale = newScale;
        ContentTransform.ScaleX = newScale;
        ContentTransform.ScaleY = newScale;

        // At minimum zoom, any pointer-anchored offset is dropped so the content snaps back to the
        // origin instead of sitting shifted.
        if (newScale <= min + 1e-4)
        {
            newTranslateX = 0;
            newTranslateY = 0;
        }

        var clamped = ClampTranslate(newTranslateX, newTranslateY, newScale);
        ContentTransform.TranslateX = clamped.X;
        ContentTransform.TranslateY = clamped.Y;

        // A pan in progress continues from the zoomed offset, not from where the drag began.
        if (_isPanning)
        {
            _panPointerStart = pointerPos;
            _panStartTranslateX = clamped.X;
            _panStartTranslateY = clamped.Y;
        }

        ZoomChanged?.Invoke(this, _zoomScale);
    }

    /// <summary>Clamps so the zoomed content can't pull away from the clip bounds.</summary>
    private Point ClampTranslate(double tx, double ty, double scale)
    {
        double viewW = ZoomClipGrid.ActualWidth;
        double viewH = ZoomClipGrid.ActualHeight;
        // Before layout the size is zero, and at or below MinZoomScale no offset is allowed, so
        // identity is returned in both cases.
        if (viewW <= 0 || viewH <= 0 || scale <= MinZoomScale) return new Point(0, 0);

        // When scaled, content's bounds extend beyond the clip by (scale-1)*viewSize.
        // Translate range therefore: [-(scale-1)*viewW, 0]; below a scale of 1 (a MinZoomScale
        // under 1) the content is smaller than the clip and stays at the origin.
        double minTx = -(viewW * Math.Max(scale - 1, 0));
        double minTy = -(viewH * Math.Max(scale - 1, 0));
        double maxTx = 0;
        double maxTy = 0;
        double cx = Math.Clamp(tx, minTx, maxTx);
        double cy = Math.Clamp(ty, minTy, maxTy);
        return new Point(cx, cy);
    }

    /// <summary>Reset zoom and translate to identity. Called when content changes and on double-tap.</summary>
    public void ResetZoom()
    {
        // Reset goes to MinZoomScale, which need not be 1.0, and ZoomChanged fires even when
        // nothing changed.
        _zoomScale = MinZoomScale;
        ContentTransform.ScaleX = _zoomScale;
        ContentTransform.ScaleY = _zoomScale;
        ContentTransform.TranslateX = 0;
        ContentTransform.TranslateY = 0;
        ZoomChanged?.Invoke(this, _zoomScale);
    }

    private void ZoomClipGrid_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        // The clip is rebuilt on every resize so zoomed content never draws outside the current
        // viewport.
        ZoomClipGrid.Clip = new Microsoft.UI.Xaml.Media.RectangleGeometry
        {
            Rect = new Windows.Foundation.Rect(0, 0, e.NewSize.Width, e.NewSize.Height),
        };
        // Re-clamp translate when viewport size changes mid-zoom.
        if (_zoomScale > MinZoomScale)
        {
            var clamped = ClampTranslate(ContentTransform.TranslateX, ContentTransform.TranslateY, _zoomScale);
            ContentTransform.TranslateX = clamped.X;
            ContentTransform.TranslateY = clamped.Y;
        }
    }

    // ---- pan when zoomed ----

    private void RootGrid_PointerPressed(object sender, PointerRoutedEventArgs e)
    {
        if (!IsZoomEnabled) return;
        // When not zoomed, the press is left unhandled so handlers elsewhere still receive it.
        if (_zoomScale <= MinZoomScale + 1e-4) return; // not zoomed — let other handlers process

        var point = e.GetCurrentPoint(ZoomClipGrid);
        if (!point.Properties.IsLeftButtonPressed) return;

        _isPanning = true;
        // Only this pointer drives the pan. Moves and releases from other pointers are ignored.
        _activePanPointerId = (uint?)e.Pointer.PointerId;
        _panPointerStart = point.Position;
        _panStartTranslateX = ContentTransform.TranslateX;
        _panStartTranslateY = ContentTransform.TranslateY;
        // Capture keeps move and release events coming while the pointer is outside the control.
        RootGrid.CapturePointer(e.Pointer);
        e.Handled = true;
        PanningStateChanged?.Invoke(this, true);
    }

    private void RootGrid_PointerMoved(object sender, PointerRoutedEventArgs e)
    {
        if (!_isPanning || _activePanPointerId != e.Pointer.PointerId) return;

        var point = e.GetCurrentPoint(ZoomClipGrid).Position;
        double dx = point.X - _panPointerStart.X;
        double dy = point.Y - _panPointerStart.Y;

        // The offset is rebuilt from the start translate plus the total drag, not from per-move
        // deltas. Clamping therefore never accumulates, and dragging back returns to the exact
        // spot.
        double newTx = _panStartTranslateX + dx;
        double newTy = _panStartTranslateY + dy;
        var clamped = ClampTranslate(newTx, newTy, _zoomScale);
        ContentTransform.TranslateX = clamped.X;
        ContentTransform.TranslateY = clamped.Y;
        e.Handled = true;
    }

    private void RootGrid_PointerReleased(object sender, PointerRoutedEventArgs e)
    {
        EndPan(e.Pointer);
    }

    /// <summary>
    /// Lost capture ends the pan the same way a release does, so PanningStateChanged(false) always
    /// follows a started pan.
    /// </summary>
    private void RootGrid_PointerCaptureLost(object sender, PointerRoutedEventArgs e)
    {
        EndPan(e.Pointer);
    }

    private void EndPan(Microsoft.UI.Xaml.Input.Pointer pointer)
    {
        if (_isPanning && _activePanPointerId == pointer.PointerId)
        {
            _isPanning = false;
            _activePanPointerId = null;
            // Exceptions from releasing capture are ignored so the pan state still resets and the
            // end event still fires.
            try { RootGrid.ReleasePointerCapture(pointer); } catch { }
            PanningStateChanged?.Invoke(this, false);
        }
    }

    // ---- double-tap reset ----

    private void RootGrid_DoubleTapped(object sender, DoubleTappedRoutedEventArgs e)
    {
        ResetZoom();
    }

    private static void OnInnerContentChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var self = (ZoomableContentControl)d;
        self.ContentHost.Content = e.NewValue;
        // New content always starts unzoomed, so an offset from the previous content is never
        // carried over.
        self.ResetZoom();
    }
}
