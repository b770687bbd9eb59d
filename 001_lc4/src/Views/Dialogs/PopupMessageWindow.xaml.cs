using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

using lc4.Native;
using lc4.Services;

namespace lc4.Views.Dialogs;

/// <summary>
/// In-app notification built on top of a WinUI Window instead of a ContentDialog.
/// ContentDialog in WinUI 3 cannot display outside the main window, so each notification
/// lives in its own lightweight popup window that always renders in the foreground.
/// </summary>
public sealed partial class PopupMessageWindow : Window
{
    /// <summary>
    /// Completed only from Closed, so the awaited value is always whatever Result holds when the
    /// window closes.
    /// </summary>
    private readonly TaskCompletionSource<bool?> _closedTcs = new();
    private          WindowId                    _windowId;

    /// <summary>
    /// The user's choice: true for OK / Yes, false for No / Close. Null when closed without a button.
    /// </summary>
    public bool? Result { get; private set; }

    public string YesButtonText
    {
        get => (string)YesButton.Content;
        set => YesButton.Content = value;
    }

    public string NoButtonText
    {
        get => (string)NoButton.Content;
        set => NoButton.Content = value;
    }

    public PopupMessageWindow(PopupKind kind, string message, string title)
    {
        InitializeComponent();

        Title        = title;
        Body.Title   = title;
        Body.Message = message;
        Body.ApplyKind(kind);

        // Default button labels for confirm dialogs.
        YesButtonText = Resources.GetString("Yes");
        // Set after InitializeComponent so they replace any XAML labels; callers may still
        // override them through the properties.
        NoButtonText  = Resources.GetString("No");

        // Must run before ConfigureAppWindow, whose layout and passthrough regions depend on which
        // buttons are visible.
        ApplyButtonsForKind(kind);
        ConfigureAppWindow();
        Closed += (_, _) =>
        {
            _closedTcs.TrySetResult(Result);
        };
    }

    private void ApplyButtonsForKind(PopupKind kind)
    {
        switch (kind)
        {
            case PopupKind.Error:
            case PopupKind.Message:
                SingleButtonPanel.Visibility  = Visibility.Visible;
                ConfirmButtonPanel.Visibility = Visibility.Collapsed;
                break;

            case PopupKind.Confirm:
                SingleButtonPanel.Visibility  = Visibility.Collapsed;
                ConfirmButtonPanel.Visibility = Visibility.Visible;
                break;

            case PopupKind.Loading:
                SingleButtonPanel.Visibility  = Visibility.Collapsed;
                ConfirmButtonPanel.Visibility = Visibility.Collapsed;
                // A loading notice has no button the user can dismiss it with, so it closes only
                // from code.
                CloseButton.Visibility        = Visibility.Collapsed;
                break;

            case PopupKind.CancelableLoading:
                // The single button cancels; closing the window cancels too.
                SingleButtonPanel.Visibility  = Visibility.Visible;
                ConfirmButtonPanel.Visibility = Visibility.Collapsed;
                OkButton.Content              = Resources.GetString("Cancel");
                break;
        }
    }

    /// <summary>
    /// Updates the message text of an already-displayed notification (used by progress dialogs).
    /// </summary>
    public void UpdateMessage(string message)
    {
        // Marshalled to the UI thread so progress code on background threads can update the text.
        // Enqueue failures are ignored.
        DispatcherQueue.TryEnqueue(() =>
        {
            Body.Message = message;
        });
    }

    private void ConfigureAppWindow()
    {
        NativeMethods.HideFromTaskSwitcher(WinRT.Interop.WindowNative.GetWindowHandle(this));
        ExtendsContentIntoTitleBar = true;

        var hwnd = WinRT.Interop.WindowNative.GetWindowHandle(this);
        _windowId = Win32Interop.GetWindowIdFromWindow(hwnd);

        var appWindow = AppWindow.GetFromWindowId(_windowId);
        // Size is in physical pixels and fixed, so long text wraps inside 420 by 220 rather than
        // growing the window.
        appWindow.Resize(new Windows.Graphics.SizeInt32(420, 220));

        if (appWindow.Presenter is OverlappedPresenter presenter)
        {
            presenter.IsResizable   = false;
            presenter.IsMaximizable = false;
            presenter.IsMinimizable = false;
            presenter.IsAlwaysOnTop = true;
            presenter.SetBorderAndTitleBar(true, false);
        }

        // Make the whole window area draggable.
        SetTitleBar(RootGrid);

        // Center on the work area of the nearest display.
        var displayArea = DisplayArea.GetFromWindowId(_windowId, DisplayAreaFallback.Nearest);
        // Example: work area at 0,0 sized 1920 by 1040 with a 420 by 220 window gives the position
        // 750, 410.
        var workArea    = displayArea.WorkArea;
        var winSize     = appWindow.Size;
        appWindow.Move(new Windows.Graphics.PointInt32(
            workArea.X + (workArea.Width  - winSize.Width)  / 2,
            workArea.Y + (workArea.Height - winSize.Height) / 2));
    }

    /// <summary>
    /// Waits until the window is closed and returns the user's choice.
    /// </summary>
    public Task<bool?> WaitForResultAsync() => _closedTcs.Task;

    private void OkButton_Click(object sender, RoutedEventArgs e)
    {
        Result = true;
        Close();
    }

    private void YesButton_Click(object sender, RoutedEventArgs e)
    {
        Result = true;
        Close();
    }

    private void NoButton_Click(object sender, RoutedEventArgs e)
    {
        Result = false;
        Close();
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        Result = false;
        Close();
    }

    /// <summary>
    /// Regions can only be computed after layout, once buttons have real sizes and a XamlRoot.
    /// </summary>
    private void RootGrid_Loaded(object sender, RoutedEventArgs e)
    {
        UpdateNonClientRegions();
    }

    /// <summary>
    /// Re-run on resize and DPI changes, because the regions are stored in physical pixels.
    /// </summary>
    private void RootGrid_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        UpdateNonClientRegions();
    }

    /// <summary>
    /// Registers the visible buttons as passthrough regions so clicks on them reach the buttons
    /// instead of starting a window-drag operation, since the whole grid is the title bar.
    /// </summary>
    private void UpdateNonClientRegions()
    {
        // Before the element is in the visual tree there is no scale to convert with.
        if (RootGrid.XamlRoot == null)
        {
            return;
        }

        var nonClientPointerSource = InputNonClientPointerSource.GetForWindowId(_windowId);
        var scale                  = RootGrid.XamlRoot.RasterizationScale;
        var regions                = new List<Windows.Graphics.RectInt32>();

        foreach (var element in new FrameworkElement[] { OkButton, YesButton, NoButton, CloseButton })
        {
            // Hidden or unmeasured buttons are skipped so they leave no invisible holes in the
            // drag area.
            if (element.Visibility != Visibility.Visible || element.ActualWidth <= 0 || element.ActualHeight <= 0)
            {
                continue;
            }

            var bounds = element.TransformToVisual(RootGrid).TransformBounds(
                new Windows.Foundation.Rect(0, 0, element.ActualWidth, element.ActualHeight));

            // Converted from view pixels to physical pixels: at scale 1.5 a 100 by 32 button
            // becomes 150 by 48. Truncation may trim a pixel.
            regions.Add(new Windows.Graphics.RectInt32(
                (int)(bounds.X      * scale),
                (int)(bounds.Y      * scale),
                (int)(bounds.Width  * scale),
                (int)(bounds.Height * scale)));
        }

        // Replaces all earlier passthrough rects, so each call must pass the full current set.
        nonClientPointerSource.SetRegionRects(NonClientRegionKind.Passthrough, regions.ToArray());
    }
}
