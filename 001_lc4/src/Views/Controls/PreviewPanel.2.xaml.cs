using Microsoft.Graphics.Canvas;
using Microsoft.Graphics.Canvas.UI;
using Microsoft.Graphics.Canvas.UI.Xaml;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using lc4.Models;
using lc4.Services.Api;
using Serilog;
using System;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.Graphics.Imaging;
using Windows.Storage.Streams;
using Windows.UI;

namespace lc4.Views.Controls;

public sealed partial class PreviewPanel : UserControl, IDisposable
{
    // ── 依存関係プロパティ ────────────────────────────────────────────────────

    public static readonly DependencyProperty BackgroundColorProperty =
        DependencyProperty.Register(nameof(BackgroundColor), typeof(Color), typeof(PreviewPanel),
            new PropertyMetadata(Colors.Black, OnBackgroundColorChanged));

    public static readonly DependencyProperty UpdateIntervalSecProperty =
        DependencyProperty.Register(nameof(UpdateIntervalSec), typeof(int), typeof(PreviewPanel),
            new PropertyMetadata(5));

    public static readonly DependencyProperty CameraProperty =
        DependencyProperty.Register(nameof(Camera), typeof(Camera), typeof(PreviewPanel),
            new PropertyMetadata(null, OnCameraChanged));

    public Color BackgroundColor
    {
        get => (Color)GetValue(BackgroundColorProperty);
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

    /// <summary>フレームの実サイズ（ピクセル）。</summary>
    public Size FrameSize { get; private set; }

    /// <summary>フレームサイズが変化したときに発火する。</summary>
    public event EventHandler<Size>? FrameSizeChanged;

    // ── インスタンスフィールド ────────────────────────────────────────────────

    private readonly DispatcherQueue _dispatcherQueue;

    // JPEG デコード結果の差し替えはスレッドをまたぐため lock で保護する
    private readonly object _bitmapLock = new();
    /// <summary>
    /// Replaced only under _bitmapLock; Draw reads it under the same lock, so a bitmap is never
    /// disposed while being drawn.
    /// </summary>
    private CanvasBitmap? _currentBitmap;

    private CanvasDevice? _canvasDevice;
    /// <summary>
    /// Completed once by CreateResources; RunContinuationsAsynchronously keeps the receive loop
    /// from resuming inline on the UI thread inside that handler.
    /// </summary>
    private readonly TaskCompletionSource<bool> _deviceReady = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private CancellationTokenSource? _cts;
    private Task? _receiveTask;

    // ── コンストラクタ ────────────────────────────────────────────────────────

    public PreviewPanel()
    {
        InitializeComponent();
        _dispatcherQueue = DispatcherQueue.GetForCurrentThread();
        ApplyBackgroundColor(BackgroundColor);
        Unloaded += (_, _) => OnUnloaded();
    }

    // ── 依存関係プロパティ ハンドラ ───────────────────────────────────────────

    private static void OnBackgroundColorChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is PreviewPanel panel)
            panel.ApplyBackgroundColor((Color)e.NewValue);
    }

    /// <summary>背景色を PreviewCanvas の ClearColor に反映する。</summary>
    private void ApplyBackgroundColor(Color color) =>
        _dispatcherQueue.TryEnqueue(() =>
        {
            if (PreviewCanvas != null)
                PreviewCanvas.ClearColor = color;
        });

    /// <summary>
    /// Restarting on every camera change means the new loop captures the new camera; Stop must run
    /// first or Start returns early while the old task is still running.
    /// </summary>
    private static void OnCameraChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is PreviewPanel panel)
        {
            panel.Stop();
            panel.Start();
        }
    }

    // ── CanvasControl イベントハンドラ ───────────────────────────────────────

    private void PreviewCanvas_CreateResources(
        CanvasControl sender, CanvasCreateResourcesEventArgs args)
    {
        Log.Debug("CreateResources: device={D}", sender.Device.GetHashCode());
        _canvasDevice = sender.Device;
        if (!_deviceReady.Task.IsCompleted)
            _deviceReady.SetResult(true);
    }

    private void PreviewCanvas_Draw(CanvasControl sender, CanvasDrawEventArgs args)
    {
        lock (_bitmapLock)
        {
            if (_currentBitmap == null) return;
            var cs = sender.Size;
            var bs = _currentBitmap.Size;
            // Guards the divisions below against zero-sized bitmaps or a canvas not yet laid out.
            if (bs.Width <= 0 || bs.Height <= 0 || cs.Width <= 0 || cs.Height <= 0) return;

            // アスペクト比を維持しながら中央配置する
            double scale = Math.Min(cs.Width / bs.Width, cs.Height / bs.Height);
            var scaledW = bs.Width * scale;
            var scaledH = bs.Height * scale;
            var offsetX = (cs.Width - scaledW) / 2;
            var offsetY = (cs.Height - scaledH) / 2;

            var destRect = new Rect(offsetX, offsetY, scaledW, scaledH);
            args.DrawingSession.DrawImage(_currentBitmap, destRect, _currentBitmap.Bounds);
        }
    }

    // ── 受信ループ ────────────────────────────────────────────────────────

    /// <summary>
    /// API からフレームを取得し、UI スレッドに画像を反映する。
    /// 失敗時は ProgressRing を表示し、次の更新周期でリトライする。
    /// </summary>
    private async Task ReceiveLoopAsync(Camera camera, int intervalSec, CancellationToken ct)
    {
        // Decoding needs a CanvasDevice, so no frame is fetched before CreateResources has run;
        // cancellation while waiting ends the loop.
        await _deviceReady.Task.WaitAsync(ct);

        while (!ct.IsCancellationRequested)
        {
            try
            {
                var jpegBytes = await EllefenApiClient.GetVideoFrameAsync(camera);
                await DecodeAndSwapAsync(jpegBytes);
                _dispatcherQueue.TryEnqueue(() => LoadingRing.Visibility = Visibility.Collapsed);
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (Exception)
            {
                // Any fetch or swap failure shows the ring and falls through to the delay, so the
                // next interval retries.
                _dispatcherQueue.TryEnqueue(() => LoadingRing.Visibility = Visibility.Visible);
            }

            if (ct.IsCancellationRequested) break;

            // Delay starts after the fetch finishes, so the real period is interval plus fetch
            // time.
            try { await Task.Delay(TimeSpan.FromSeconds(intervalSec), ct); }
            catch (OperationCanceledException) { break; }
        }
    }

    private async Task DecodeAndSwapAsync(byte[] jpegBytes)
    {
        // Snapshot of the field, since CreateResources may replace the device on another thread.
        var device = _canvasDevice;
        if (device == null) return;

        CanvasBitmap? newBitmap;
        try
        {
            using var stream = new InMemoryRandomAccessStream();
            await stream.WriteAsync(jpegBytes.AsBuffer());
            stream.Seek(0);
            newBitmap = await CanvasBitmap.LoadAsync(device, stream);
        }
        catch (Exception ex)
        {
            // Decode errors are logged and swallowed here, so the loop still hides the ring for
            // that cycle.
            Log.Error(ex, "PreviewPanel DecodeAndSwapAsync failed.");
            return;
        }

        var pixelSize = newBitmap.SizeInPixels;
        var pixelSize2 = new Size(pixelSize.Width, pixelSize.Height);

        lock (_bitmapLock)
        {
            (_currentBitmap, newBitmap) = (newBitmap, _currentBitmap);
        }
        newBitmap?.Dispose();

        _dispatcherQueue.TryEnqueue(() =>
        {
            Log.Debug("Invalidate: IsLoaded={L}, size={W}x{H}",
                PreviewCanvas.IsLoaded, PreviewCanvas.ActualWidth, PreviewCanvas.ActualHeight);
            PreviewCanvas.Invalidate();
            // FrameSize is only touched on the UI thread; the event fires only when the pixel size
            // actually changes.
            if (FrameSize != pixelSize2)
            {
                FrameSize = pixelSize2;
                FrameSizeChanged?.Invoke(this, pixelSize2);
            }
        });
    }

    // ── 公開メソッド ──────────────────────────────────────────────────────

    public void Start()
    {
        var camera = Camera;
        if (camera == null) return;
        // At most one receive loop at a time.
        if (_receiveTask != null && !_receiveTask.IsCompleted) return;

        // Interval is read once per Start; values below 1 become 1 second, and later changes take
        // effect only after a restart.
        var intervalSec = Math.Max(1, UpdateIntervalSec);
        var cts = new CancellationTokenSource();
        _cts = cts;
        _receiveTask = Task.Run(() => ReceiveLoopAsync(camera, intervalSec, cts.Token));
    }

    public void Stop()
    {
        // Cancel only signals; the old task may still finish one fetch and swap after Stop
        // returns.
        try { _cts?.Cancel(); } catch { }
        _cts = null;
        _receiveTask = null;
    }

    private void OnUnloaded() { }

    public void Dispose()
    {
        // Stop first so the loop is signalled before the current bitmap is released.
        Stop();
        lock (_bitmapLock)
        {
            _currentBitmap?.Dispose();
            _currentBitmap = null;
        }
    }
}
