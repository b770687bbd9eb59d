/*
 * Hosts a guide UserControl, created from a Type, in a small always-on-top window with a custom
 * title bar. Only one guide window is tracked: opening another closes the previous one first.
 * OpenAsync lets callers await the window closing and receive the state of the HideNextToggle
 * switch at that moment.
 */
using System;
using System.Threading.Tasks;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Serilog;

namespace lc4.Views.Guide;

/// <summary>
/// GuideWindow.
/// </summary>
public sealed partial class GuideWindow : Window
{
    /// <summary>
    /// The single tracked instance. It is cleared in Closed only if it still points to the closing
    /// window, so closing an old window cannot clear a newer one.
    /// </summary>
    static GuideWindow _window;
    public static GuideWindow Open(string title, Type type)
    {
        if (_window != null)
        {
            _window.Close();
        }

        _window = new GuideWindow(title, type);
        _window.Activate();
        return _window;
    }

    public static async Task<bool> OpenAsync(string title, Type type)
    {
        // The task finishes only when the window's Closed event fires.
        return await Open(title, type)._closedTcs.Task;
    }

    OverlappedPresenter Presenter => AppWindow.Presenter as OverlappedPresenter;
    GuideWindow(string title, Type type)
    {
        _closedTcs = new TaskCompletionSource<bool>();

        InitializeComponent();

        Title = title;
        TitleText.Text = title;

        // Title bar
        this.ExtendsContentIntoTitleBar = true;
        this.SetTitleBar(TitleBar);

        var presenter = Presenter;
        // The presenter is null when the window does not use an OverlappedPresenter, so the border
        // and always-on-top settings are then skipped.
        if(presenter != null)
            presenter.SetBorderAndTitleBar(true, false);

        // Icon
        AppWindow.SetIcon(Path.Combine(AppContext.BaseDirectory, "Assets", "app.ico"));

        // Center window on the primary display
        CenterOnPrimaryDisplay(500, 400);

        var presenterCopy = Presenter;
        if (presenterCopy != null)
            presenterCopy.IsAlwaysOnTop = true;

        Closed += (_, _) =>
        {
            if (_window == this)
            {
                _window = null;
            }

            // TrySetResult does not throw if the task has already been completed.
            _closedTcs.TrySetResult(HideNextToggle.IsOn);
        };

        // Ui loaded event
        RootArea.Loaded += (s, e) =>
        {
            try
            {
                // Activator needs a public parameterless constructor. A type that is not a
                // UIElement is silently ignored, and creation errors are logged and then rethrown.
                if (Activator.CreateInstance(type) is UIElement uc)
                {
                    RootArea.Children.Clear();
                    RootArea.Children.Add(uc);
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "UserControl Creation Error");
                throw;
            }
        };
    }
    readonly TaskCompletionSource<bool> _closedTcs;

    void CenterOnPrimaryDisplay(int width, int height)
    {
        var hWnd = WinRT.Interop.WindowNative.GetWindowHandle(this);
        var windowId = Microsoft.UI.Win32Interop.GetWindowIdFromWindow(hWnd);
        var appWindow = Microsoft.UI.Windowing.AppWindow.GetFromWindowId(windowId);

        // The size is clamped to the work area, then centred. For example, a 1920x1040 work area
        // at the origin with a 500x400 size gives X 710 and Y 320.
        var area = DisplayArea.Primary.WorkArea;
        width = Math.Min(width, area.Width);
        height = Math.Min(height, area.Height);

        appWindow.MoveAndResize(new Windows.Graphics.RectInt32
        {
            X = area.X + (area.Width - width) / 2,
            Y = area.Y + (area.Height - height) / 2,
            Width = width,
            Height = height
        });
    }

    private void CloseButton_Click(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
    {
        Close();
    }
}
