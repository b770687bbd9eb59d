/*
 * Shows one camera's live video with a status overlay, a fading control bar, a record button, an
 * AI-live toggle and PTZ buttons. Attach stores the camera and, if the control is already loaded,
 * reconnects. TryConnect reaches either a local TCP frame server or a WebSocket stream on the
 * device, using the AI stream when AI live is on. Events from the streaming panel set the status
 * message, the recording indicator and which buttons show, and are passed on to listeners. PTZ
 * buttons send a move on press and a stop on release.
 */
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using System;
using Windows.Foundation;
using lc4.Models;
using lc4.Services;
using lc4.Services.Api;
using lc4.Views.Dialogs;
using Serilog;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI;
using Microsoft.UI.Xaml.Shapes;

namespace lc4.Views.Controls;

public sealed partial class LivePanel : global::Microsoft.UI.Xaml.Controls.UserControl
{

    /// <summary>
    /// Set only by Attach and null until then. Most handlers return early while it is null.
    /// </summary>
    private lc4.Models.Camera _camera;
    /// <summary>
    /// Counts ReceiveTimeout states so that a single stall does not show the no-signal message at
    /// once.
    /// </summary>
    private int _recvTimeoutCount = 0;
    /// <summary>
    /// Created on first use by EnsureHideTimer and reused afterwards.
    /// </summary>
    private DispatcherQueueTimer _controlBarHideTimer;
    /// <summary>
    /// True between a PTZ press and the first release-type event, so that each press sends only one
    /// stop.
    /// </summary>
    private bool _ptzActive;
    /// <summary>
    /// Chooses the AI stream or port over the normal one. Attach sets it from the camera and the
    /// AI-live button toggles it.
    /// </summary>
    private bool _enableAiLive = false;

    public event EventHandler<StreamingPanelState> StreamingPanelStateChanged;
    public event EventHandler<bool> PanningStateChanged;

    public bool IsRecording { get; private set; } = false;
    public double PTZSpeed { get; set; } = 0.5;

    /// <summary>
    /// Wires the child controls' events once. Connecting waits for Loaded or Attach, because
    /// TryConnect needs both a camera and a loaded control.
    /// </summary>
    public LivePanel()
    {
        this.InitializeComponent();

        this.Loaded += LivePanel_Loaded;
        this.Unloaded += LivePanel_Unloaded;

        SetupPtzButtons();

        // Pan state of the zoom view is passed on with this control as sender.
        StreamZoom.PanningStateChanged += (s, isPanning) =>
        {
            PanningStateChanged?.Invoke(this, isPanning);
        };

        // Recording state reported by the stream is copied to this control, the camera model, the
        // indicator and the button colour. This is what confirms the colour that
        // RecordButton_Click sets early.
        StreamingPanel.RecordingStateChanged += (s, e) =>
        {
            IsRecording = e;
            _camera?.IsRecording = e;
            RecIndicator.IsRecording = e;
            UpdateRecordButtonAppearance(IsRecording);            
        };

        // A connection error leaves the overlay visible with a fixed message until a later state
        // change clears it.
        StreamingPanel.ConnectionError += (s, ex) =>
        {
            NoSignalPanel.Visibility = Visibility.Visible; 
            MessageBlock.Text = "ERROR";
        };

        // Button visibility is recalculated on every state change, so the buttons hide as soon as
        // playback stops or is lost.
        StreamingPanel.StateChanged += (s, state) =>
        {
            RecordButton.Visibility = (state == StreamingPanelState.Playing) ? Visibility.Visible : Visibility.Collapsed;
            // PTZ also needs a camera whose IsEnablePTZ flag is set.
            PTZButton.Visibility = (state == StreamingPanelState.Playing && _camera != null && _camera.IsEnablePTZ) ? Visibility.Visible : Visibility.Collapsed;
            StreamingPanelStateChanged?.Invoke(this, state);

            switch (state)
            {
                case StreamingPanelState.Stopped:
                    NoSignalPanel.Visibility = Visibility.Collapsed;
                    MessageBlock.Text = "";
                    break;

                case StreamingPanelState.Connecting:
                    NoSignalPanel.Visibility = Visibility.Visible;
                    MessageBlock.Text = "CONNECTING...";
                    break;

                case StreamingPanelState.Playing:                     
                    NoSignalPanel.Visibility = Visibility.Collapsed;
                    MessageBlock.Text = "";
                    break;

                // The count is reset only after it passes 2, so every third timeout shows NO
                // SIGNAL. For example, timeouts 1 and 2 change nothing, and timeout 3 shows the
                // message and sets the count back to 0.
                case StreamingPanelState.ReceiveTimeout:
                    _recvTimeoutCount++;
                    if (_recvTimeoutCount > 2)
                    {
                        _recvTimeoutCount = 0;
                        NoSignalPanel.Visibility = Visibility.Visible; 
                        MessageBlock.Text = "NO SIGNAL";
                    }
                    break;
            }
        };        
    }

    /// <summary>
    /// The panel is disconnected and then disposed, so a later Loaded on the same instance would
    /// reach a disposed streaming panel.
    /// </summary>
    private void LivePanel_Unloaded(object sender, RoutedEventArgs e)
    {
        Disconnect();
        StreamingPanel.Dispose();
    }

    private void LivePanel_Loaded(object sender, RoutedEventArgs e)
    {
        TryConnect();
    }

    /// <summary>
    /// The button is hidden for cameras without AI support. Otherwise a translucent highlight and
    /// full icon opacity mark AI live as on, and a transparent fill with a dimmed icon marks it as
    /// off.
    /// </summary>
    private void UpdateAILiveButton()
    {
        if (_camera == null)
            return;

        if (!_camera.enable_aicamera)
        {
            AILiveButton.Visibility = Visibility.Collapsed;
            return;
        }

        AILiveButton.Visibility = Visibility.Visible;
        if (_enableAiLive)
        {
            AILiveHighlight.Fill = new SolidColorBrush(Windows.UI.Color.FromArgb(90, 0, 128, 212));
            AILiveIcon.Opacity = 1.0;
        }
        else
        {
            AILiveHighlight.Fill = new SolidColorBrush(Windows.UI.Color.FromArgb(0, 0, 0, 0));
            AILiveIcon.Opacity = 0.65;
        }
    }

    /// <summary>
    /// The camera must be non-null, because it is used right away. Zoom is reset so that a previous
    /// camera's view does not carry over.
    /// </summary>
    public void Attach(lc4.Models.Camera camera)
    {
        _camera = camera;
        StreamZoom.ResetZoom();        
        // AI live starts on whenever the camera supports it.
        _enableAiLive = _camera.enable_aicamera;

        UpdateAILiveButton();

        // The zoom buttons need a PTZ configuration with zoom enabled. A missing configuration
        // hides them.
        PtzZoomInButton.Visibility = (_camera.ptz_configuration != null && _camera.ptz_configuration.enable_zoom) ? Visibility.Visible : Visibility.Collapsed;
        PtzZoomOutButton.Visibility = (_camera.ptz_configuration != null && _camera.ptz_configuration.enable_zoom) ? Visibility.Visible : Visibility.Collapsed;
        
        // Before load, Loaded makes the connection later. After load, the old stream is dropped
        // first so that the new camera takes over.
        if (this.IsLoaded)
        {
            Disconnect();
            TryConnect();
        }
    }

    private void TryConnect()
    {
        // Called from both Loaded and Attach, so a camera attached before load connects once the
        // control appears. A panel hidden behind playback stays disconnected until shown again.
        if (_camera == null || !this.IsLoaded || Visibility != Visibility.Visible)
            return;

        // A camera without a video input command gets a not-configured message and no connection
        // attempt.
        if (string.IsNullOrEmpty(_camera.input_video_command))
        {
            NoSignalPanel.Visibility = Visibility.Visible;
            MessageBlock.Text = lc4.Services.Resources.GetString("NotConfigured");
            return;
        }

        if (_camera.Device.IsLocalDevice)
        {
            var deviceConfig = _camera.Device.Config;
            var port = _enableAiLive ? deviceConfig.ai_frame_server_port_base : deviceConfig.frame_server_port_base;
            int localPort = port + _camera.no;            
            StreamingPanel.ConnectTcp("127.0.0.1", localPort);
        }
        else
        {
            // Remote devices are reached over WebSocket at /ws/live/{no} or /ws/ailive/{no}, with
            // the session cookie passed along.
            var endpoint = _enableAiLive ? "ailive" : "live";
            var url = $"ws://{_camera.Device.Host}:{_camera.Device.Port}/ws/{endpoint}/{_camera.no}";
            var cookieHeader = _camera.Device.Session.GetCookieHeader();
            StreamingPanel.Connect(new Uri(url), cookieHeader);
        }
                
        // The overlay is cleared after a connect call, and the Connecting state then shows its own
        // message.
        NoSignalPanel.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// The overlay stays visible with empty text, so a disconnected panel shows a blank screen
    /// instead of a stale frame.
    /// </summary>
    public void Disconnect()
    {
        MessageBlock.Text = "";
        NoSignalPanel.Visibility = Visibility.Visible;
        StreamingPanel.Disconnect();
    }

    private void PlayerArea_PointerEntered(object sender, PointerRoutedEventArgs e)
    {
        ShowControlBar();
    }

    private void PlayerArea_PointerMoved(object sender, PointerRoutedEventArgs e)
    {
        ShowControlBar();
    }

    private void PlayerArea_PointerExited(object sender, PointerRoutedEventArgs e)
    {
        HideControlBar();
    }

    /// <summary>
    /// Every pointer move restarts the countdown, because Stop followed by Start resets the
    /// interval. The bar therefore hides 3 seconds after the last movement.
    /// </summary>
    private void ShowControlBar()
    {
        AnimateControlBar(true);

        EnsureHideTimer();
        _controlBarHideTimer.Stop();
        _controlBarHideTimer.Start();
    }

    private void HideControlBar()
    {
        AnimateControlBar(false);
    }

    /// <summary>
    /// The timer runs once per start, so a tick hides the bar without restarting itself.
    /// </summary>
    private void EnsureHideTimer()
    {
        if (_controlBarHideTimer != null)
            return;

        _controlBarHideTimer = this.DispatcherQueue.CreateTimer();
        _controlBarHideTimer.Interval = TimeSpan.FromSeconds(3);
        _controlBarHideTimer.IsRepeating = false;
        _controlBarHideTimer.Tick += (TypedEventHandler<DispatcherQueueTimer, object>)((s, e) =>
        {
            HideControlBar();
        });
    }

    /// <summary>
    /// A new storyboard is built on each call, fading opacity and sliding the bar between 0 and 12
    /// units down over 180 ms.
    /// </summary>
    private void AnimateControlBar(bool show)
    {
        var opacityAnimation = new DoubleAnimation
        {
            To = show ? 1.0 : 0.0,
            Duration = TimeSpan.FromMilliseconds(180),
            EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut }
        };
        Storyboard.SetTarget(opacityAnimation, ControlBarRoot);
        Storyboard.SetTargetProperty(opacityAnimation, "Opacity");

        var translateAnimation = new DoubleAnimation
        {
            To = show ? 0.0 : 12.0,
            Duration = TimeSpan.FromMilliseconds(180),
            EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut }
        };
        Storyboard.SetTarget(translateAnimation, ControlBarTransform);
        Storyboard.SetTargetProperty(translateAnimation, "Y");

        var sb = new Storyboard();
        sb.Children.Add(opacityAnimation);
        sb.Children.Add(translateAnimation);
        sb.Begin();

        // Hit testing switches at once instead of after the fade, so a fading bar no longer
        // catches clicks.
        ControlBarRoot.IsHitTestVisible = show;
    }
    private void UpdateRecordButtonAppearance(bool isRecording)
    {
        RecordButtonIcon.Fill =
            isRecording
                ? new SolidColorBrush(Colors.Red)
                : new SolidColorBrush(Colors.Gray);
    }

    private async void RecordButton_Click(object sender, RoutedEventArgs e)
    {
        if (_camera == null)
            return;

        // The target state is the opposite of the state last reported by the stream.
        bool nextState = !IsRecording;

        // Stopping asks for confirmation first. Starting checks storage, reloading the device
        // configuration once before refusing.
        if (!nextState)
        {
            bool proceed = await Popup.ShowConfirmAsync(lc4.Services.Resources.GetString("AreYouSureStopRecording"), null, this.Content.XamlRoot);
            if (!proceed)
            {
                return;
            }
        }
        else if (!_camera.Device.IsRecordingStorageConfigured)
        {
            try
            {
                await _camera.Device.ReloadConfigAsync();
                if (!_camera.Device.IsRecordingStorageConfigured)
                {
                    Popup.ShowError(lc4.Services.Resources.GetString("NoRecordingStorageError"), lc4.Services.Resources.GetString("NoRecordingStorage"), this.XamlRoot);
                    return;
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, $"EllefenApiClient.GetRecordingStorageAsync failed.");
                Popup.ShowError(lc4.Services.Resources.GetString("OperationCouldNotBeCompleted"), lc4.Services.Resources.GetString("Error"), this.XamlRoot);
                return;
            }
        }

        // The button turns red or grey at once for feedback. If the request fails it goes back to
        // the current state, since no RecordingStateChanged follows a change that never happened.
        UpdateRecordButtonAppearance(nextState);

        try
        {
            if (nextState)
            {
                await EllefenApiClient.StartRecordingAsync(_camera);
            }
            else
            {
                await EllefenApiClient.StopRecordingAsync(_camera);
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex, $"EllefenApiClient {(nextState ? nameof(EllefenApiClient.StartRecordingAsync) : nameof(EllefenApiClient.StopRecordingAsync))} failed.");
            UpdateRecordButtonAppearance(IsRecording);
            Popup.ShowError(lc4.Services.Resources.GetString("OperationCouldNotBeCompleted"), null, this.Content.XamlRoot);
        }
    }        

    private void PTZButton_Click(object sender, RoutedEventArgs e)
    {
        // Toggles the PTZ overlay. It does not send any command.
        PtzOverlay.Visibility = (PtzOverlay.Visibility == Visibility.Visible) ? Visibility.Collapsed : Visibility.Visible;
    }

    private void SetupPtzButtons()
    {
        // Handlers are added with handledEventsToo set to true, because a Button marks pointer
        // presses as handled and normal handlers would not see them. Release, cancel and capture
        // loss all end the move.
        foreach (var button in new[] { PtzUpButton, PtzDownButton, PtzLeftButton, PtzRightButton, PtzZoomInButton, PtzZoomOutButton })
        {
            button.AddHandler(UIElement.PointerPressedEvent, new PointerEventHandler(PtzButton_PointerPressed), true);
            button.AddHandler(UIElement.PointerReleasedEvent, new PointerEventHandler(PtzButton_PointerReleased), true);
            button.AddHandler(UIElement.PointerCanceledEvent, new PointerEventHandler(PtzButton_PointerReleased), true);
            button.AddHandler(UIElement.PointerCaptureLostEvent, new PointerEventHandler(PtzButton_PointerReleased), true);
        }
    }

    private void PtzButton_PointerPressed(object sender, PointerRoutedEventArgs e)
    {
        // The direction comes from the button's Tag. A button without a string Tag is ignored.
        if (sender is not Button btn || btn.Tag is not string direction)
            return;

        // The flag is set even for a tag that matches no case, so the release still sends a stop.
        _ptzActive = true;
        StartPtz(direction);
    }

    private void PtzButton_PointerReleased(object sender, PointerRoutedEventArgs e)
    {
        // Release and capture loss can both follow one press, and this guard sends only one stop.
        if (!_ptzActive)
            return;

        _ptzActive = false;
        StopPtz();
    }

    private async void StartPtz(string direction)
    {
        if (_camera == null)
            return;

        try
        {
            switch (direction)
            {
                case "Up":
                    // The press handler returns at the first await; a failure is logged and shown.
                    // Speed is signed by direction, e.g. PTZSpeed 0.5 sends +0.5 for up and -0.5
                    // for down.
                    await EllefenApiClient.PTZTiltAsync(_camera, 1.0 * PTZSpeed);
                    break;
                case "Down":
                    await EllefenApiClient.PTZTiltAsync(_camera, -1.0 * PTZSpeed);
                    break;
                case "Left":
                    await EllefenApiClient.PTZPanAsync(_camera, -1.0 * PTZSpeed);
                    break;
                case "Right":
                    await EllefenApiClient.PTZPanAsync(_camera, 1.0 * PTZSpeed);
                    break;
                case "ZoomIn":
                    await EllefenApiClient.PTZZoomAsync(_camera, 1.0 * PTZSpeed);
                    break;
                case "ZoomOut":
                    await EllefenApiClient.PTZZoomAsync(_camera, -1.0 * PTZSpeed);
                    break;
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex, "EllefenApiClient PTZ move failed.");
            Popup.ShowError(lc4.Services.Resources.GetString("OperationCouldNotBeCompleted"), null, this.Content.XamlRoot);
        }
    }

    /// <summary>
    /// Sends one stop request for every move, whatever the direction.
    /// </summary>
    private async void StopPtz()
    {
        if (_camera == null)
            return;

        try
        {
            await EllefenApiClient.PTZStopAsync(_camera);
        }
        catch (Exception ex)
        {
            Log.Error(ex, $"EllefenApiClient.{nameof(EllefenApiClient.PTZStopAsync)} failed.");
            Popup.ShowError(lc4.Services.Resources.GetString("OperationCouldNotBeCompleted"), null, this.Content.XamlRoot);
        }
    }

    /// <summary>
    /// Switching the mode reconnects to the other stream or port. Nothing happens while no camera
    /// is attached or the control is not shown.
    /// </summary>
    private void AILiveButton_Click(object sender, RoutedEventArgs e)
    {
        _enableAiLive = !_enableAiLive;
        UpdateAILiveButton();
        TryConnect();
    }
}
