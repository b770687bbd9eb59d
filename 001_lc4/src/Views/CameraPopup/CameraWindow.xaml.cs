using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using lc4.Models;
using lc4.Native;
using lc4.Services;
using lc4.Views.Controls;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media.Imaging;
using WinRT.Interop;

namespace lc4.Views.CameraPopup;

/// <summary>
/// One window per camera: live view or playback, switched in the title bar, with the camera
/// settings shown beside them on demand.
/// </summary>
public sealed partial class CameraWindow : PlacementStoreWindow
{
    private static readonly List<CameraWindow> _windows = [];

    private readonly DispatcherTimer _blinkTimer = new() { Interval = TimeSpan.FromMilliseconds(500) };
    private readonly SoundPlayerService _alertSound = new();
    private DateTime _blinkUntil;

    public Camera Camera { get; }

    public bool IsSettingPanelVisible => SettingPanelBorder.Visibility == Visibility.Visible;

    /// <summary>
    /// Set once closing goes ahead, so the unsaved-settings guard is not asked again.
    /// </summary>
    public bool IsClosing { get; private set; }

    private OverlappedPresenter? Presenter => AppWindow.Presenter as OverlappedPresenter;

    /// <summary>
    /// Opens the camera's window, or brings the open one to the front. With an event, the window
    /// switches to playback and shows it.
    /// </summary>
    public static CameraWindow Open(Camera camera, AIEvent? evt = null)
    {
        var window = _windows.FirstOrDefault(w => w.Camera == camera);
        if (window == null)
        {
            window = new CameraWindow(camera);
            _windows.Add(window);
            window.Activate();
        }
        else
        {
            window.BringToFront();
        }

        if (evt != null)
        {
            _ = window.ShowEventAsync(evt);
        }
        return window;
    }

    public static void Close(Camera camera)
    {
        foreach (var window in _windows.Where(w => w.Camera == camera).ToList())
        {
            window.CloseWithoutGuard();
        }
    }

    public static void CloseAll()
    {
        foreach (var window in _windows.ToList())
        {
            window.CloseWithoutGuard();
        }
    }

    public static void MoveAllToTop()
    {
        foreach (var window in _windows)
        {
            if (window.Presenter?.State == OverlappedPresenterState.Minimized)
                window.Presenter.Restore();
        }
        var handles = _windows.Select(w => WindowNative.GetWindowHandle(w)).ToList();
        if (handles.Count > 0)
        {
            NativeMethods.BringAllToFront(handles, handles[^1]);
        }
    }

    public static List<string> GetOpenCameraIds() => _windows.Select(w => w.Camera.CameraId).ToList();

    private CameraWindow(Camera camera) : base($"CameraWindow-{camera.CameraId}", 960, 640, true)
    {
        InitializeComponent();
        Camera = camera;

        ExtendsContentIntoTitleBar = true;
        SetTitleBar(TitleBar);
        Presenter?.SetBorderAndTitleBar(true, false);
        AppWindow.SetIcon(Path.Combine(AppContext.BaseDirectory, "Assets", "app.ico"));
        Title = camera.name;
        TitleText.Text = camera.name;

        LivePanel.Attach(camera);
        ModeToggle.ModeChanged += (_, mode) => _ = SetModeAsync(mode);
        _blinkTimer.Tick += BlinkTimer_Tick;
        Restored += (_, _) => PinButton.IsChecked = IsPinned;

        camera.PropertyChanged += Camera_PropertyChanged;
        camera.ConnectionChanged += Camera_ConnectionChanged;
        AppWindow.Changed += AppWindow_Changed;
        AppWindow.Closing += AppWindow_Closing;
        Closed += CameraWindow_Closed;
    }

    private async Task SetModeAsync(LiveRecordToggle.ViewMode mode)
    {
        if (mode == LiveRecordToggle.ViewMode.Live)
        {
            await PlaybackPanel.StopAsync();
            PlaybackPanel.Visibility = Visibility.Collapsed;
            LivePanel.Visibility = Visibility.Visible;
            // The stream was dropped while playback was shown; attaching connects it again.
            LivePanel.Attach(Camera);
        }
        else
        {
            // The panels stay in the tree (LivePanel disposes its stream when unloaded), so live
            // is only disconnected here.
            LivePanel.Disconnect();
            LivePanel.Visibility = Visibility.Collapsed;
            PlaybackPanel.Visibility = Visibility.Visible;
            PlaybackPanel.Camera ??= Camera;
        }
    }

    private async Task ShowEventAsync(AIEvent evt)
    {
        ModeToggle.Mode = LiveRecordToggle.ViewMode.Playback;
        await SetModeAsync(LiveRecordToggle.ViewMode.Playback);
        await PlaybackPanel.SetAlertAsync(evt);
    }

    /// <summary>
    /// Marks a detection: the window comes to the front, its border blinks for the given seconds
    /// with the event time in the title, and the camera's popup sound plays if it is on.
    /// </summary>
    public void StartAlertBlink(AIEvent evt, int seconds)
    {
        _blinkUntil = DateTime.Now.AddSeconds(seconds);
        TitleText.Text = $"{Camera.name}  {Services.Resources.GetString("Detected")} {EventList.FormatTime(evt.event_time)}";
        AlertBorder.Opacity = 1;
        _blinkTimer.Start();

        if (Camera.event_sound)
        {
            var path = string.IsNullOrEmpty(Camera.event_sound_filepath) ? null : Camera.event_sound_filepath;
            _ = _alertSound.PlayOnceAsync(path, Camera.event_sound_volunme_level);
        }
        BringToFront();
    }

    private void BlinkTimer_Tick(object? sender, object e)
    {
        if (DateTime.Now >= _blinkUntil)
        {
            _blinkTimer.Stop();
            AlertBorder.Opacity = 0;
            TitleText.Text = Camera.name;
            return;
        }
        AlertBorder.Opacity = AlertBorder.Opacity > 0 ? 0 : 1;
    }

    private void BringToFront()
    {
        if (Presenter?.State == OverlappedPresenterState.Minimized)
            Presenter.Restore();
        NativeMethods.BringToFront(WindowNative.GetWindowHandle(this));
    }

    private void Camera_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(Camera.name))
        {
            Title = Camera.name;
            TitleText.Text = Camera.name;
        }
    }

    private void Camera_ConnectionChanged(object? sender, EventArgs e)
    {
        // A changed connection is streamed at once when live is shown.
        if (LivePanel.Visibility == Visibility.Visible)
        {
            LivePanel.Attach(Camera);
        }
    }

    private async void SettingsButton_Click(object sender, RoutedEventArgs e)
    {
        if (IsSettingPanelVisible)
        {
            SettingsButton.IsChecked = !await HideSettingPanelAsync();
            return;
        }

        SettingsButton.IsChecked = true;
        SettingPanelBorder.Visibility = Visibility.Visible;
        await SettingPanel.LoadAsync(Camera);
    }

    /// <summary>
    /// False when the user keeps editing unsaved AI settings.
    /// </summary>
    private async Task<bool> HideSettingPanelAsync()
    {
        if (!await SettingPanel.ViewModel.ConfirmCloseAsync())
            return false;

        SettingPanel.ViewModel.PanelClosed();
        SettingPanelBorder.Visibility = Visibility.Collapsed;
        return true;
    }

    private void PinButton_Click(object sender, RoutedEventArgs e)
    {
        Pin(PinButton.IsChecked == true);
    }

    private void MaximizeButton_Click(object sender, RoutedEventArgs e)
    {
        if (Presenter == null)
            return;

        if (Presenter.State == OverlappedPresenterState.Maximized)
            Presenter.Restore();
        else
            Presenter.Maximize();
    }

    private void AppWindow_Changed(AppWindow sender, AppWindowChangedEventArgs args)
    {
        if (sender.Presenter is not OverlappedPresenter presenter || presenter.State == OverlappedPresenterState.Minimized)
            return;

        MaximizeIcon.Source = new SvgImageSource(new Uri(presenter.State == OverlappedPresenterState.Maximized
            ? "ms-appx:///Assets/ic_fluent_full_screen_minimize_24_regular.svg"
            : "ms-appx:///Assets/ic_fluent_full_screen_maximize_24_regular.svg"));
    }

    private void ImageFailed(object sender, ExceptionRoutedEventArgs e)
    {
    }

    private async void CloseButton_Click(object sender, RoutedEventArgs e) => await TryCloseAsync();

    private async void AppWindow_Closing(AppWindow sender, AppWindowClosingEventArgs args)
    {
        if (IsClosing)
            return;

        // Cancelled first, as the guard below is asynchronous; the window closes afterwards.
        args.Cancel = true;
        await TryCloseAsync();
    }

    private async Task TryCloseAsync()
    {
        if (IsSettingPanelVisible && !await HideSettingPanelAsync())
            return;

        CloseWithoutGuard();
    }

    private void CloseWithoutGuard()
    {
        IsClosing = true;
        Close();
    }

    private void CameraWindow_Closed(object sender, WindowEventArgs args)
    {
        IsClosing = true;
        _windows.Remove(this);
        _blinkTimer.Stop();
        _alertSound.Stop();
        SettingPanel.ViewModel.PanelClosed();
        _ = PlaybackPanel.StopAsync();
        Camera.PropertyChanged -= Camera_PropertyChanged;
        Camera.ConnectionChanged -= Camera_ConnectionChanged;
    }
}
