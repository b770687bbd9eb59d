/*
 * Shows a single licence-activation window for one EllefenDevice. Opening it again closes the
 * current window first. The window is sized and centred on the primary display, and its Frame
 * shows a LicenseActivationPage that receives this window as its navigation parameter. When that
 * page raises Activated, the app's licence information for the device is refreshed.
 */
using System;
using System.CodeDom.Compiler;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;
using lc4.Models;
using lc4.Services;
using lc4.Views.LicenseActivation;
using Serilog;

namespace lc4.Views.LicenseActivation;

/// <summary>
/// LicenseActivationWindow.
/// </summary>
public sealed partial class LicenseActivationWindow : Window
{
    static LicenseActivationWindow _window;
    public static LicenseActivationWindow Open(EllefenDevice device)
    {
        if (_window != null)
        {
            _window.Close();
        }

        _window = new LicenseActivationWindow(device);
        _window.Activate();
        return _window;
    }

    /// <summary>
    /// Kept so the page can reach the device through the window passed to it.
    /// </summary>
    public EllefenDevice Device { get; private set; }
    OverlappedPresenter Presenter => AppWindow.Presenter as OverlappedPresenter;
    LicenseActivationWindow(EllefenDevice device)
    {
        InitializeComponent();

        Device = device;
        Title = Services.Resources.GetString("LicenseActivation");
        TitleText.Text = Title;

        // Title bar
        this.ExtendsContentIntoTitleBar = true;
        this.SetTitleBar(TitleBar);

        var presenter = Presenter;
        if(presenter != null)
            presenter.SetBorderAndTitleBar(true, false);

        // Icon
        AppWindow.SetIcon(Path.Combine(AppContext.BaseDirectory, "Assets", "app.ico"));

        // Center window on the primary display
        CenterOnPrimaryDisplay(700, 750);

        // Unlike GuideWindow, the reference is cleared without checking which window is closing.
        this.Closed += (_, _) => { _window = null; };
        // Navigation fills RootFrame.Content, so the page check below depends on this call coming
        // first.
        RootFrame.Navigate(typeof(LicenseActivationPage), this);
        // After an activation the labels showing the licence are read again.
        if (RootFrame.Content is LicenseActivationPage page)
            page.Activated += async (_, _) => await App.RefreshLicenseInfoAsync(Device);
    }
    void CenterOnPrimaryDisplay(int width, int height)
    {
        var hWnd = WinRT.Interop.WindowNative.GetWindowHandle(this);
        var windowId = Microsoft.UI.Win32Interop.GetWindowIdFromWindow(hWnd);
        var appWindow = Microsoft.UI.Windowing.AppWindow.GetFromWindowId(windowId);

        var area = DisplayArea.Primary.WorkArea;
        // Clamping keeps the window inside the work area. For example, with a 700-pixel-high work
        // area the height becomes 700 and Y equals area.Y.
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

    private void SysCloseButton_Click(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
    {
        Close();
    }
}
