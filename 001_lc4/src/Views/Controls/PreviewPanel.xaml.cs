/*
 * Shows a camera's live preview by polling it for JPEG frames on a background task and drawing the
 * newest frame, letterboxed, on a Win2D canvas. Setting Camera restarts the loop. The loop waits
 * for the canvas to create its device, then fetches a frame, decodes it on that device and swaps
 * it into the shared current bitmap under a lock. It then queues a redraw on the UI thread. Each
 * round also copies the camera's recording status onto the camera, and pixel-size changes are
 * published through FrameSize and FrameSizeChanged.
 */
using System;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Graphics.Canvas;
using Microsoft.Graphics.Canvas.UI;
using Microsoft.Graphics.Canvas.UI.Xaml;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Windows.Foundation;
using lc4.Models;
using lc4.Services.Api;
using Serilog;

namespace lc4.Views.Controls;

public sealed partial class PreviewPanel : UserControl, IDisposable
{
    /// <summary>
    /// Defaults to black, and each change is forwarded to the canvas clear color through the
    /// dispatcher queue.
    /// </summary>
    public static readonly DependencyProperty BackgroundColorProperty =
        DependencyProperty.Register(
            nameof(BackgroundColor),
            typeof(Windows.UI.Color),
            typeof(PreviewPanel),
            new PropertyMetadata(Colors.Black, OnBackgroundColorChanged));

    /// <summary>
    /// Seconds between polling rounds, read only when Start begins a loop, so a later change takes
    /// effect at the next restart.
    /// </summary>
    public static readonly DependencyProperty UpdateIntervalSecProperty =
        DependencyProperty.Register(
            nameof(UpdateIntervalSec),
            typeof(int),
            typeof(PreviewPanel),
            new PropertyMetadata(5));

    /// <summary>
    /// Changing the camera stops any running loop and starts a new one for the new value, or none
    /// when it is null.
    /// </summary>
    public static readonly DependencyProperty CameraProperty =
        DependencyProperty.Register(
            nameof(Camera),
            typeof(Camera),
            typeof(PreviewPanel),
            new PropertyMetadata(null, OnCameraChanged));

    public Windows.UI.Color BackgroundColor
    {
        get => (Windows.UI.Color)GetValue(BackgroundColorProperty);
        set => SetValue(BackgroundColorProperty, value);
    }

    public int UpdateIntervalSec
    {
        get => (int)GetValue(UpdateIntervalSecProperty);
        set => SetValue(UpdateIntervalSecProperty, value);
    }

    public Camera? Camera
    {
        get => (Camera?)GetValue(CameraProperty);
        set => SetValue(CameraProperty, value);
    }

    /// <summary>
    /// Pixel size of the last decoded frame, which starts empty and is updated only on the UI
    /// thread when a frame of a different size arrives.
    /// </summary>
    public Size FrameSize { get; private set; }
    public event EventHandler<Size>? FrameSizeChanged;

    private readonly DispatcherQueue _dispatcherQueue;
    /// <summary>
    /// Guards _currentBitmap between the background decode that replaces it, the Draw handler and
    /// Dispose, so a bitmap is never disposed while being drawn.
    /// </summary>
    private readonly object _bitmapLock = new();
    private CanvasDevice? _canvasDevice;
    private CanvasBitmap? _currentBitmap;
    private CancellationTokenSource? _cts;
    private Task? _receiveTask;
    /// <summary>
    /// Completed by the first CreateResources call; the receive loop awaits it because frames
    /// cannot be decoded without a device. Continuations run asynchronously so the loop does not
    /// resume inside the canvas event.
    /// </summary>
    private readonly TaskCompletionSource<bool> _deviceReady
        = new(TaskCreationOptions.RunContinuationsAsynchronously);

    public PreviewPanel()
    {
        InitializeComponent();
        // Captured here, on the UI thread, so work from the background loop can be marshalled back
        // to it.
        _dispatcherQueue = DispatcherQueue.GetForCurrentThread();
        ApplyBackgroundColor(BackgroundColor);
        Unloaded += (_, _) => OnUnloaded();
    }

    private static void OnBackgroundColorChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is PreviewPanel panel)
            panel.ApplyBackgroundColor((Windows.UI.Color)e.NewValue);
    }

    private void ApplyBackgroundColor(Windows.UI.Color color)
    {
        _dispatcherQueue.TryEnqueue(() =>
        {
            if (PreviewCanvas is not null)
                PreviewCanvas.ClearColor = color;
        });
    }

    private static void OnCameraChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is PreviewPanel panel)
        {
            panel.Stop();
            panel.Start();
        }
    }

    private void PreviewCanvas_CreateResources(CanvasControl sender, CanvasCreateResourcesEventArgs args)
    {
        Log.Debug("CreateResources: device={D}", sender.Device.GetHashCode());
        _canvasDevice = sender.Device;
        // CreateResources can fire again when the device is recreated; the new device is still
        // stored, but the task may be completed only once.
        if (!_deviceReady.Task.IsCompleted)
            _deviceReady.SetResult(true);
    }
    private void PreviewCanvas_Draw(CanvasControl sender, CanvasDrawEventArgs args)
    {
        // Returns without drawing until the first frame has been decoded.
        lock (_bitmapLock)
        {
            if (_currentBitmap is null) return;

            var dstSize = sender.Size;
            var srcSize = _currentBitmap.Size;

            if (srcSize.Width <= 0 || srcSize.Height <= 0 || dstSize.Width <= 0 || dstSize.Height <= 0)
                return;

            // Uniform fit centered in the canvas: for an 800x400 canvas and a 1920x1080 frame,
            // scale = min(0.417, 0.370) = 0.370, giving about 711x400 drawn at x = 44.4, y = 0.
            var scale = Math.Min(dstSize.Width / srcSize.Width, dstSize.Height / srcSize.Height);
            var drawWidth = srcSize.Width * scale;
            var drawHeight = srcSize.Height * scale;
            var drawX = (dstSize.Width - drawWidth) / 2.0;
            var drawY = (dstSize.Height - drawHeight) / 2.0;

            var destRect = new Rect(drawX, drawY, drawWidth, drawHeight);
            args.DrawingSession.DrawImage(_currentBitmap, destRect, _currentBitmap.Bounds);
        }
    }

    private async Task ReceiveLoopAsync(Camera camera, int intervalSec, CancellationToken ct)
    {
        // Cancelling before the device exists ends the loop here by throwing
        // OperationCanceledException.
        await _deviceReady.Task.WaitAsync(ct);

        while (!ct.IsCancellationRequested)
        {
            try
            {
                var jpeg = await EllefenApiClient.GetVideoFrameAsync(camera, ct);
                await DecodeAndSwapAsync(jpeg);
                // The list's recording indicator follows the camera, which only an open live view
                // updates otherwise.
                var status = await EllefenApiClient.GetRecordingStatusAsync(camera, ct);
                // Both UI-bound properties are set through the dispatcher because this runs on a
                // thread-pool thread.
                _dispatcherQueue.TryEnqueue(() => camera.IsRecording = status == "Recording");
                _dispatcherQueue.TryEnqueue(() => LoadingRing.Visibility = Visibility.Collapsed);
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (Exception)
            {
                // Any failed round, whether fetching the frame or the status, brings the loading
                // ring back; the loop keeps polling at the same interval.
                _dispatcherQueue.TryEnqueue(() => LoadingRing.Visibility = Visibility.Visible);
            }

            if (ct.IsCancellationRequested) break;
            // The delay observes the token so Stop ends the wait at once instead of after a full
            // interval.
            try { await Task.Delay(TimeSpan.FromSeconds(intervalSec), ct); }
            catch (OperationCanceledException) { break; }
        }
    }

    private async Task DecodeAndSwapAsync(byte[] jpegBytes)
    {
        // Copied to a local so a device replaced midway does not mix two devices in one decode.
        var device = _canvasDevice;
        if (device is null) return;

        CanvasBitmap newBitmap;
        try
        {
            using var stream = new Windows.Storage.Streams.InMemoryRandomAccessStream();
            await stream.WriteAsync(jpegBytes.AsBuffer());
            // Rewinds to the start after writing, since LoadAsync reads from the current position.
            stream.Seek(0);

            newBitmap = await CanvasBitmap.LoadAsync(device, stream);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "PreviewPanel DecodeAndSwapAsync failed.");
            return;
        }

        var pixelSize = newBitmap.SizeInPixels;

        var newSize = new Size(pixelSize.Width, pixelSize.Height);

        // Only the reference swap is done under the lock; the previous bitmap is disposed after
        // it, when Draw can no longer reach it.
        CanvasBitmap? old;
        lock (_bitmapLock)
        {
            old = _currentBitmap;
            _currentBitmap = newBitmap;
        }
        old?.Dispose();

        _dispatcherQueue.TryEnqueue(() =>
        {
            Log.Debug("Invalidate: IsLoaded={L}, size={W}x{H}", PreviewCanvas.IsLoaded, PreviewCanvas.ActualWidth, PreviewCanvas.ActualHeight);
            PreviewCanvas.Invalidate();
            // FrameSizeChanged fires only when the pixel size differs from the last frame, not on
            // every frame.
            if (FrameSize != newSize)
            {
                FrameSize = newSize;
                FrameSizeChanged?.Invoke(this, newSize);
            }
        });
    }

    public void Start()
    {
        var camera = Camera;
        if (camera is null) return;
        // A second Start while a loop is still running is ignored; Stop clears _receiveTask, so
        // Start after Stop always begins a new loop.
        if (_receiveTask is { IsCompleted: false }) return;

        // Intervals below one second are raised to one, so 0 or a negative value polls every
        // second.
        var intervalSec = Math.Max(1, UpdateIntervalSec);
        _cts = new CancellationTokenSource();
        var token = _cts.Token;
        // Task.Run keeps the polling and decoding off the UI thread; the camera and interval are
        // passed as values, so the loop keeps its own copy of them.
        _receiveTask = Task.Run(() => ReceiveLoopAsync(camera, intervalSec, token));
    }

    public void Stop()
    {
        // Cancellation alone ends the loop, which exits at its next cancellation check; Stop
        // itself does not wait for it.
        try { _cts?.Cancel(); } catch { }
        _cts = null;
        _receiveTask = null;
    }

    private void OnUnloaded()
    {
    }

    public void Dispose()
    {
        Stop();
        // Taking the lock keeps this from disposing the bitmap while a Draw call is using it.
        lock (_bitmapLock)
        {
            _currentBitmap?.Dispose();
            _currentBitmap = null;
        }
    }
}
