/*
 * Restores a window's saved position, size, maximized state and always-on-top pin on its first
 * activation, and saves them again when it closes. On that first activation it gets a placement
 * from WindowPlacementStore. If nothing is saved, or the saved rect touches no current display, it
 * falls back to a rect centred on the primary work area. It applies the placement directly or
 * through a pop-in animation, then pins and raises Restored. Both event handlers unsubscribe
 * themselves, so each runs at most once per window.
 */
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using lc4.Native;
using lc4.Services;
using Windows.Graphics;
using WinRT.Interop;
using System.Diagnostics;

namespace lc4.Views;

public class PlacementStoreWindow : Window
{
    private readonly string _windowId = string.Empty;
    private readonly int _initWidth;
    private readonly int _initHeight;
    private readonly bool _animation;
    /// <summary>
    /// Only Pin changes this flag, and SavePlacement writes it to the store, so the saved pin
    /// always matches the last value applied to the presenter.
    /// </summary>
    private bool _pinned = false;
    public bool IsPinned => _pinned;
    /// <summary>
    /// Raised once, after the placement and pin have been applied on the first activation.
    /// </summary>
    public EventHandler? Restored { get; set; }

    public PlacementStoreWindow(string windowId, int initWidth, int initHeight, bool animation = false)
    {
        _windowId = windowId;
        _initWidth = initWidth;
        _initHeight = initHeight;
        _animation = animation;

        Activated += PlacementStoreWindow_Activated;
        Closed += PlacementStoreWindow_Closed;
    }

    private void PlacementStoreWindow_Closed(object sender, WindowEventArgs args)
    {
        Closed -= PlacementStoreWindow_Closed;
        SavePlacement(_windowId);
    }

    private async void PlacementStoreWindow_Activated(object sender, WindowActivatedEventArgs args)
    {
        // Unsubscribing before the first await keeps later activations, such as refocusing the
        // window, from reapplying the saved placement.
        Activated -= PlacementStoreWindow_Activated;

        var (rect, restoreMaximized, pinned) = ResolvePlacement(_windowId, _initWidth, _initHeight);

        if (_animation)
        {
            await AnimateWindowPopInAsync(this, rect, restoreMaximized);
        }
        else
        {
            AppWindow.MoveAndResize(rect);

            if (restoreMaximized)
            {
                if (AppWindow.Presenter is OverlappedPresenter op)
                {
                    op.Maximize();
                }
            }
        }

        // In both branches the pin is applied after the window has reached its final placement.
        Pin(pinned);

        Restored?.Invoke(this, EventArgs.Empty);
    }

    protected (RectInt32, bool, bool) ResolvePlacement(string windowId, int initWidth, int initHeight)
    {
        var savedPlacement = WindowPlacementStore.TryGet(windowId);

        // A rect saved on a display that is no longer connected is discarded, and its maximized
        // and pinned flags are dropped with it.
        if (savedPlacement != null && IsPositionOnAnyDisplay(savedPlacement))
        {
            var rect = new RectInt32(savedPlacement.X, savedPlacement.Y, savedPlacement.Width, savedPlacement.Height);
            return (rect, savedPlacement.IsMaximized, savedPlacement.IsPinned);
        }

        var defaultRect = GetPrimaryDisplayDefaultRect(initWidth, initHeight);
        return (defaultRect, false, false);
    }

    private static bool IsPositionOnAnyDisplay(WindowPlacement placement)
    {
        var rect = new RectInt32(placement.X, placement.Y, placement.Width, placement.Height);
        // With DisplayAreaFallback.None, GetFromRect returns null when the rect touches no
        // display, so null here means the rect is off-screen.
        var displayArea = DisplayArea.GetFromRect(rect, DisplayAreaFallback.None);
        return displayArea != null;
    }

    private static RectInt32 GetPrimaryDisplayDefaultRect(int initWidth, int initHeight)
    {
        var workArea = DisplayArea.Primary.WorkArea;

        var width = initWidth;
        var height = initHeight;
        // Example: a work area at X=0 with Width=1920 and initWidth=800 gives x=560; a size larger
        // than the work area gives an offset before the work area's origin.
        var x = workArea.X + (workArea.Width - width) / 2;
        var y = workArea.Y + (workArea.Height - height) / 2;

        return new RectInt32(x, y, width, height);
    }

    protected void SavePlacement(string windowId)
    {
        bool isMaximized = AppWindow.Presenter is OverlappedPresenter op
            && op.State == OverlappedPresenterState.Maximized;

        // Position and size come from the native handle rather than from AppWindow, and are stored
        // together with the maximized flag and the current pin.
        var (x, y, width, height) = NativeMethods.GetNormalPlacement(
            WindowNative.GetWindowHandle(this));

        var placement = new WindowPlacement(x, y, width, height, isMaximized, _pinned);
        WindowPlacementStore.Save(windowId, placement);
    }

    /// <summary>
    /// Grows the window from a 1×1 point at the target's centre to the full target over 220 ms,
    /// then fades the content in over 150 ms; being static, it works on any Window.
    /// </summary>
    public static async Task AnimateWindowPopInAsync(
        Window window,
        RectInt32 normalRect,
        bool maximizeAfter)
    {
        var hWnd = WindowNative.GetWindowHandle(window);
        var windowId = Win32Interop.GetWindowIdFromWindow(hWnd);
        var appWindow = AppWindow.GetFromWindowId(windowId);

        Microsoft.UI.Composition.Visual? rootVisual = null;
        Microsoft.UI.Composition.Compositor? compositor = null;

        if (window.Content is FrameworkElement fe)
        {
            rootVisual = Microsoft.UI.Xaml.Hosting.ElementCompositionPreview.GetElementVisual(fe);
            compositor = rootVisual.Compositor;
            // The content stays invisible while the frame grows and appears only through the fade
            // at the end.
            rootVisual.Opacity = 0;
        }

        var animateTarget = normalRect;
        if (maximizeAfter)
        {
            // When the window is to be maximized, the growth ends at the work area of the display
            // nearest the saved rect.
            var displayArea = DisplayArea.GetFromRect(normalRect, DisplayAreaFallback.Nearest);
            animateTarget = displayArea.WorkArea;
        }

        int targetW = animateTarget.Width;
        int targetH = animateTarget.Height;
        int centerX = animateTarget.X + targetW / 2;
        int centerY = animateTarget.Y + targetH / 2;

        var sw = Stopwatch.StartNew();

        while (true)
        {
            // t comes from the stopwatch, not from a frame count, so late frames don't lengthen
            // the animation; the cubic ease-out turns t=0.5 into eased=0.875, so a 1000-wide
            // target is 875 wide at that point.
            double t = Math.Min(1.0, sw.Elapsed.TotalMilliseconds / 220.0);
            double eased = 1.0 - Math.Pow(1.0 - t, 3);

            // eased is 0 at t=0, and Max(1) keeps the size positive.
            int w = Math.Max(1, (int)(targetW * eased));
            int h = Math.Max(1, (int)(targetH * eased));
            int x = centerX - w / 2;
            int y = centerY - h / 2;

            appWindow.MoveAndResize(new RectInt32(x, y, w, h));

            if (t >= 1.0) break;

            await Task.Delay(8);
        }

        appWindow.MoveAndResize(animateTarget);

        if (maximizeAfter && appWindow.Presenter is OverlappedPresenter op)
        {
            op.Maximize();
            // After maximizing, the saved rect is passed to the native helper, because the
            // window's last bounds before maximizing are the work-area rect the animation ended
            // on.
            NativeMethods.FixRestoreBounds(hWnd, normalRect);
        }

        if (rootVisual != null && compositor != null)
        {
            var fadeIn = compositor.CreateScalarKeyFrameAnimation();
            // Only an end key frame is given, so the fade starts from the current opacity of 0 set
            // earlier.
            fadeIn.InsertKeyFrame(1.0f, 1.0f);
            fadeIn.Duration = TimeSpan.FromMilliseconds(150);

            // Awaiting the batch makes the method return only after the fade has finished.
            var batchTcs = new TaskCompletionSource();

            var scopedBatch = compositor.CreateScopedBatch(Microsoft.UI.Composition.CompositionBatchTypes.Animation);
            scopedBatch.Completed += (_, _) => batchTcs.TrySetResult();
            rootVisual.StartAnimation("Opacity", fadeIn);
            // End comes after StartAnimation so that the fade is counted in the batch.
            scopedBatch.End();

            await batchTcs.Task;
        }
    }

    private void SetAlwaysOnTop(bool isAlwaysOnTop)
    {
        var hWnd = WindowNative.GetWindowHandle(this);
        var windowId = Win32Interop.GetWindowIdFromWindow(hWnd);
        var appWindow = AppWindow.GetFromWindowId(windowId);

        // Presenters other than OverlappedPresenter are left unchanged.
        if (appWindow.Presenter is Microsoft.UI.Windowing.OverlappedPresenter op)
            op.IsAlwaysOnTop = isAlwaysOnTop;
    }

    public void Pin(bool pinned)
    {
        _pinned = pinned;
        SetAlwaysOnTop(_pinned);
    }
}
