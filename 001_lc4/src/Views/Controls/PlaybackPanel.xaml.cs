/*
 * Ties a recording timeline, an event list, a video player and an event-image view together for
 * one camera. Setting Camera hands it to the timeline, whose updates refill the event list and
 * re-apply the maximize layout. Choosing a recording group plays it in the player. Choosing an
 * event shows its thumbnail instead and polls the timeline once a second for a recording that
 * contains it, which reveals a play button. The player's maximize state hides or shows the
 * timeline and event list, and the image button overlay is realigned after each layout pass. The
 * save and download buttons fetch bytes through the API client and write them to a file the user
 * picks.
 */
using lc4.Models;
using lc4.Services;
using lc4.Services.Api;
using lc4.Views.Dialogs;
using lc4.Views.Utils;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.Windows.Storage.Pickers;
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.Media.Playback;
using Windows.Storage.Streams;

namespace lc4.Views.Controls
{
    /// <summary>
    /// Playback panel control.
    /// </summary>
    public sealed partial class PlaybackPanel : UserControl
    {
        /// <summary>
        /// Token source of the latest thumbnail fetch. Starting a new fetch cancels the previous
        /// one, so a slow earlier load cannot overwrite a newer image.
        /// </summary>
        CancellationTokenSource? _thumbnailLoadCts;

        /// <summary>
        /// Collapses the "no recording" message three seconds after the poll shows it. It is
        /// stopped whenever a new event image is shown.
        /// </summary>
        DispatcherTimer? _hideNoRecordingMessageTimer;
        /// <summary>
        /// Rebuilt on each ShowEventImageAsync call that polls. The previous instance is stopped
        /// first, so only one poll is active through this field.
        /// </summary>
        DispatcherTimer? _checkRecordingGroupTimer;

        #region Dependency Properties

        /// <summary>
        /// Identifies the <see cref="Camera"/> dependency property.
        /// </summary>
        public static readonly DependencyProperty CameraProperty =
            DependencyProperty.Register("Camera", typeof(Camera), typeof(PlaybackPanel),
                new PropertyMetadata(null, OnCameraChanged));

        /// <summary>
        /// Camera whose recordings are shown in the panel.
        /// </summary>
        public Camera? Camera
        {
            get => (Camera)GetValue(CameraProperty);
            set => SetValue(CameraProperty, value);
        }

        /// <summary>
        /// Runs on every change of Camera, including a change to null, which is passed to the
        /// timeline unchanged.
        /// </summary>
        private static void OnCameraChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is PlaybackPanel self)
            {
                self.Attach((Camera)e.NewValue);
            }
        }
        #endregion

        /// <summary>
        /// PanningStateChanged event from ZoomableContentControl.
        /// </summary>
        public event EventHandler<bool>? PanningStateChanged;

        /// <summary>
        /// Indicates if the player or event image is maximized.
        /// </summary>
        public bool IsMaximizedPlayer
        {
            // Maximize state lives on the player, so it also governs the layout while the event
            // image panel is the visible view.
            get => VideoPlayer.IsMaximized;
            set
            {
                // Writes only on an actual change, so setting the current value leaves the player
                // untouched.
                if (value != IsMaximizedPlayer)
                {
                    VideoPlayer.IsMaximized = value;
                }
            }
        }

        /// <summary>
        /// Initialize a <see cref="PlaybackPanel"/> instance.
        /// </summary>
        public PlaybackPanel()
        {
            // The handlers below route player, timeline and list events into this panel, which
            // decides whether the image view or the player is shown.
            InitializeComponent();

            // Event image panned
            EventImageZoom.PanningStateChanged += (s, isPanning) => PanningStateChanged?.Invoke(this, isPanning);

            // Video player panned
            VideoPlayer.PanningStateChanged += (s, isPanning) => PanningStateChanged?.Invoke(this, isPanning);

            // Attach video player event handlers
            VideoPlayer.MediaOpened += Player_MediaOpened;
            // When a clip ends, playback moves on to the timeline's next group; see
            // Player_MediaEnded.
            VideoPlayer.MediaEnded += Player_MediaEnded;
            VideoPlayer.MediaFailed += Player_MediaFailed;
            VideoPlayer.MaximizeStateChanged += Player_MaximizeStateChanged;
            VideoPlayer.DownloadButtonClicked += Player_DownloadButtonClicked;
            VideoPlayer.StateChanged += Player_CurrentStateChanged;

            // Attach timeline event handlers
            Timeline.GroupSelected += Timeline_GroupSelected;
            Timeline.EventSelected += Timeline_EventSelected;
            Timeline.TimelineUpdated += Timeline_TimelineUpdated;

            // Enables the timeline's calendar, which shows it in this panel.
            Timeline.ShowCalendarControl = true;

            EventList.EventSelected += EventList_EventSelected;

            // Initialize the timer
            _hideNoRecordingMessageTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(3)
            };
            // Only collapses the message. ShowEventImageAsync stops this timer when another event
            // is displayed.
            _hideNoRecordingMessageTimer.Tick += (_, _) =>
            {
                NoRecordingMessage.Visibility = Visibility.Collapsed;
            };

            // A resize changes where the image is drawn inside its panel, so the button overlay
            // must be recomputed.
            SizeChanged += PlaybackPanel_SizeChanged;
        }

        /// <summary>
        /// Moves the button panel so its bottom-right corner lines up with the bottom-right corner
        /// of the rect returned for EventImage, mapped into EventImagePanel coordinates. The offset
        /// is that corner minus the panel size. For example, with an 800×600 panel and a corner at
        /// (700, 600), the transform becomes (-100, 0), which shifts the buttons 100 pixels left.
        /// </summary>
        private void UpdateEventImageButtonPosition()
        {
            // Proceeds when either the image or its panel is visible and returns only when both
            // are hidden.
            if (EventImage.Visibility != Visibility.Visible &&
                EventImagePanel.Visibility != Visibility.Visible)
            {
                return;
            }

            // Before the first layout pass, actual sizes are zero. Skipping here avoids
            // positioning from empty rects; the later SizeChanged or LayoutUpdated pass recomputes
            // the position.
            if (EventImage.ActualWidth <= 0 ||
                EventImage.ActualHeight <= 0 ||
                EventImageButtonPanel.ActualWidth <= 0 ||
                EventImageButtonPanel.ActualHeight <= 0)
            {
                return;
            }

            Rect displayedRect = ImageCoordinateUtil.GetDisplayedImageRect(EventImage);

            Point topLeft = EventImage.TransformToVisual(EventImagePanel)
                .TransformPoint(new Point(displayedRect.X, displayedRect.Y));

            Point bottomRight = EventImage.TransformToVisual(EventImagePanel)
                .TransformPoint(new Point(displayedRect.X + displayedRect.Width, displayedRect.Y + displayedRect.Height));

            double panelWidth = EventImagePanel.ActualWidth;
            double panelHeight = EventImagePanel.ActualHeight;

            // Both values are zero or negative whenever the image corner lies inside the panel, so
            // the buttons only move left or up.
            double newX = bottomRight.X - panelWidth;
            double newY = bottomRight.Y - panelHeight;

            EventImageButtonTransform.X = newX;
            EventImageButtonTransform.Y = newY;
        }

        private void PlaybackPanel_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            UpdateEventImageButtonPosition();
        }

        /// <summary>
        /// Only forwards the camera; loading the recordings is left to the timeline.
        /// </summary>
        private void Attach(Camera camera)
        {
            Timeline.Camera = camera;
        }

        private void ShowError(string message)
        {
            ErrorInfoBar.Message = message;
            ErrorInfoBar.IsOpen = true;
        }

        /// <summary>
        /// Set margin of event list.
        /// </summary>
        public void SetEventListTopMargin(double marginTop)
        {
            // Sets the top margin and resets the other three sides to zero.
            EventListBorder.Margin = new Thickness(0, marginTop, 0, 0);
        }

        private async void EventList_EventSelected(object? sender, MergedAIEvent evt)
        {
            // A one-second check means the timeline is searched for a matching recording group
            // once, about a second after the image is shown.
            await ShowEventImageAsync(evt.Representative, checkRecordingTimeSec: 1);

            // Scrolls the timeline only after the image step completes, including a possible
            // thumbnail download.
            Timeline.ScrollToTime(evt.RepresentativeTime);
        }

        private void Timeline_TimelineUpdated(object? sender, RecordingTimelineControl.TimelineUpdatedEventArg e)
        {
            // The maximize layout also depends on Events.Count, because an empty list hides the
            // list column, so it is re-applied whenever the events change.
            EventList.Events = e.Events;
            ApplyMaximizeState(VideoPlayer.IsMaximized);
        }

        private void Timeline_GroupSelected(object? sender, RecordingGroup group)
        {
            // Plays from the group's start, because no event is passed.
            Play(group, null);
        }

        private async void Timeline_EventSelected(object? sender, RecordingTimelineControl.EventSelectedEventArg arg)
        {
            if (arg.Event != null)
            {
                // Uses the default single one-second recording check. A selection without an event
                // is ignored.
                await ShowEventImageAsync(arg.Event.Representative);
            }
        }

        /// <summary>
        /// Event whose image is displayed. Read by the save and play buttons, and compared after
        /// awaits to detect that a newer event has replaced it.
        /// </summary>
        private AIEvent? _showingEvent;

        private async Task ShowEventImageAsync(AIEvent evt, int checkRecordingTimeSec = 1)
        {
            // Stop the timer
            _hideNoRecordingMessageTimer?.Stop();
            // Stops polling left over from a previous event before this one starts its own.
            _checkRecordingGroupTimer?.Stop();

            // Set before any await so that a later call can be detected as newer once the download
            // finishes.
            _showingEvent = evt;

            // Switches to the image view. Play switches back to the player.
            VideoPlayer.Visibility = Visibility.Collapsed;
            EventImagePanel.Visibility = Visibility.Visible;
            NoRecordingMessage.Visibility = Visibility.Collapsed;

            // Stays hidden until the poll finds a recording group for this event.
            EventImagePlayButton.Visibility = Visibility.Collapsed;

            var imagePath = evt.image_path;
            // A cached thumbnail is used directly without a download. The button position is then
            // updated by the LayoutUpdated hook at the end.
            var cachedThumbnail = Timeline.GetThumbnail(imagePath);
            if (cachedThumbnail != null)
            {
                EventImage.Source = cachedThumbnail;
            }
            else
            {
                // Cancels any download still running for an earlier event before starting this
                // one.
                _thumbnailLoadCts?.Cancel();
                var cts = new CancellationTokenSource();
                _thumbnailLoadCts = cts;
                var thumbnail = await LoadThumbnailAsync(evt.Camera, imagePath, cts.Token);
                // A newer call has shown another event or started its own load meanwhile; it owns
                // the image and the recording poll, so this one stops here.
                if (_showingEvent != evt || cts.IsCancellationRequested)
                {
                    return;
                }
                // A failed or empty download leaves the previous EventImage.Source in place.
                if (thumbnail != null)
                {
                    EventImage.Source = thumbnail;
                    UpdateEventImageButtonPosition();
                }
            }

            // Captured so the poll callback always searches for this call's event, independent of
            // later changes to _showingEvent.
            var targetEvt = evt;

            // Check recording.
            if (checkRecordingTimeSec > 0)
            {
                var count = 0;
                // Each tick counts one second. With 30, the timeline is searched up to 30 times.
                // Finding a group at tick 5 shows the play button and stops the poll, while no
                // match by tick 30 shows the message. With 1, a single search runs after about one
                // second.
                var timeout = checkRecordingTimeSec;
                // Initialize the timer
                _checkRecordingGroupTimer = new DispatcherTimer
                {
                    Interval = TimeSpan.FromSeconds(1)
                };
                _checkRecordingGroupTimer.Tick += (_, _) =>
                {
                    count++;
                    var group = Timeline.SerachGroup(targetEvt);
                    if (group != null)
                    {
                        EventImagePlayButton.Visibility = Visibility.Visible;
                        _checkRecordingGroupTimer?.Stop();
                    }
                    else
                    {
                        if (count >= timeout)
                        {
                            _checkRecordingGroupTimer?.Stop();
                            NoRecordingMessage.Visibility = Visibility.Visible;
                            // Starts the three-second timer that collapses the message again.
                            _hideNoRecordingMessageTimer?.Start();
                        }
                    }
                };
                _checkRecordingGroupTimer.Start();
            }

            // One-shot hook that realigns the button overlay after the new image has been laid
            // out. The handler removes itself on first use.
            VideoPlayerPanel.LayoutUpdated += OnVideoPlayerPanel_LayoutUpdated;
        }

        /// <summary>
        /// Returns null for a null camera, empty content, cancellation or any exception.
        /// Cancellation is only checked between steps, because the token is not passed to the
        /// download.
        /// </summary>
        private async Task<BitmapImage?> LoadThumbnailAsync(Camera camera, string path, CancellationToken ct)
        {
            if (camera == null)
            {
                return null;
            }

            try
            {
                var bytes = await EllefenApiClient.GetContentAsync(camera, path);
                if (bytes == null || bytes.Length == 0 || ct.IsCancellationRequested)
                {
                    return null;
                }

                using var stream = new InMemoryRandomAccessStream();
                await stream.WriteAsync(bytes.AsBuffer());
                // Writing leaves the stream position at the end, so it is rewound for the bitmap
                // decoder to read from the start.
                stream.Seek(0);

                if (ct.IsCancellationRequested)
                {
                    return null;
                }

                var bitmap = new BitmapImage();
                await bitmap.SetSourceAsync(stream);
                return bitmap;
            }
            catch
            {
                return null;
            }
        }

        private void ImageFailed(object sender, ExceptionRoutedEventArgs e)
        {
        }

        /// <summary>
        /// Downloads the image again rather than reusing the displayed bitmap, and writes the raw
        /// bytes to the chosen JPEG file. The suggested file name is the event time in local time,
        /// formatted as yyyyMMdd_HHmmss.
        /// </summary>
        private async void SaveImageButton_Click(object sender, RoutedEventArgs e)
        {
            if (_showingEvent == null || Camera == null)
            {
                return;
            }

            try
            {
                var epochTime = _showingEvent.event_time;

                var dt = DateTimeOffset.FromUnixTimeSeconds(epochTime).ToLocalTime().DateTime;

                // The picker is bound to this control's window through the AppWindowId taken from
                // its XamlRoot.
                var picker = new Microsoft.Windows.Storage.Pickers.FileSavePicker(this.XamlRoot.ContentIslandEnvironment.AppWindowId)
                {
                    SuggestedStartLocation = Microsoft.Windows.Storage.Pickers.PickerLocationId.PicturesLibrary,
                    SuggestedFileName = dt.ToString("yyyyMMdd_HHmmss"),
                    DefaultFileExtension = ".jpg",
                    FileTypeChoices =
                    {
                        { "JPEG", new List<string>() { ".jpg" } }
                    }
                };

                var result = await picker.PickSaveFileAsync();

                // A cancelled picker returns null and ends the save without a message.
                if (result is null)
                {
                    return;
                }


                try
                {
                    var bytes = await EllefenApiClient.GetContentAsync(Camera, _showingEvent.image_path);

                    if (bytes == null || bytes.Length == 0)
                    {
                        // Empty content is treated as a failure and takes the same log-and-popup
                        // path as an exception.
                        throw new Exception("response stream is empty!");
                    }

                    await File.WriteAllBytesAsync(result.Path, bytes);
                }
                catch (Exception ex)
                {
                    Serilog.Log.Error(ex, $"{nameof(EllefenApiClient)}.{nameof(EllefenApiClient.GetContentAsync)} failed. [{_showingEvent.image_path}]");
                    Popup.ShowError(lc4.Services.Resources.GetString("OperationCouldNotBeCompleted"), "ERROR", this.XamlRoot);
                }
            }
            catch { }
        }

        /// <summary>
        /// Shows the player in place of the image panel and starts playback of the group. When an
        /// event is passed, it is handed to the player together with the group.
        /// </summary>
        private void Play(RecordingGroup group, AIEvent? evt = null)
        {
            if (Camera is null)
            {
                return;
            }
            VideoPlayer.Visibility = Visibility.Visible;
            EventImagePanel.Visibility = Visibility.Collapsed;

            try
            {
                VideoPlayer.PlayAsync(Camera, group, evt);
                // Marks the group on the timeline, which Player_MediaEnded and the download button
                // then read back as the current group.
                Timeline.PlayingGroup = group;
            }
            catch (Exception ex)
            {
                Serilog.Log.Error(ex, $"{nameof(PlaybackPanel)}.{nameof(VideoPlayer.PlayAsync)} failed.");
                ShowError(lc4.Services.Resources.GetString("CouldNotPlay"));
            }
        }

        /// <summary>
        /// Stops playback and clears the currently playing group state.
        /// </summary>
        public async Task StopAsync()
        {
            // Clears the timeline's playing group only after the player has stopped.
            await VideoPlayer.StopAsync();
            Timeline.PlayingGroup = null;
        }

        private void Player_MediaOpened(object sender, EventArgs args)
        {

        }

        private void Player_MediaEnded(object sender, EventArgs args)
        {
            // Continuous playback: each finished group starts the next one. A null result, such as
            // at the end of the timeline, ends the chain.
            RecordingGroup? group = Timeline.GetNextGroup(Timeline.PlayingGroup);
            if (group != null)
            {
                Play(group);
            }
        }

        private void Player_MediaFailed(object sender, MediaPlayerFailedEventArgs args)
        {
            // A playback failure is reported in the inline info bar rather than a popup.
            ShowError(lc4.Services.Resources.GetString("CouldNotPlay"));
        }
        private void Player_CurrentStateChanged(object sender, MediaPlayerState state)
        {
            Serilog.Log.Information($"VideoPlayer state changed --> {state}");
        }

        private async void Player_DownloadButtonClicked(object sender, EventArgs args)
        {
            if (Camera == null || Timeline.PlayingGroup == null)
            {
                return;
            }

            // Captured before the picker's await, so the download uses the group that was playing
            // when the button was clicked.
            long epochTime = Timeline.PlayingGroup.start_time;
            long duration = Timeline.PlayingGroup.duration;

            try
            {
                var dt = DateTimeOffset.FromUnixTimeSeconds(epochTime).ToLocalTime().DateTime;

                var picker = new Microsoft.Windows.Storage.Pickers.FileSavePicker(this.XamlRoot.ContentIslandEnvironment.AppWindowId)
                {
                    SuggestedStartLocation = Microsoft.Windows.Storage.Pickers.PickerLocationId.VideosLibrary,
                    SuggestedFileName = dt.ToString("yyyyMMdd_HHmmss"),
                    DefaultFileExtension = ".mp4",
                    FileTypeChoices =
                    {
                        { "MP4", new List<string>() { ".mp4" } }
                    }
                };

                var result = await picker.PickSaveFileAsync();

                if (result is null)
                {
                    return;
                }

                try
                {
                    // The download animation runs only after a file has been chosen, and the
                    // finally block stops it whether the download succeeds or fails.
                    VideoPlayer.StartDownloadButtonAnimation(0.5);
                    var movieData = await EllefenApiClient.DownloadMovieAsync(Camera, epochTime, duration);
                    // The whole movie is held in memory before it is written to the file.
                    await File.WriteAllBytesAsync(result.Path, movieData);
                }
                catch (Exception ex)
                {
                    Serilog.Log.Error(ex, $"{nameof(EllefenApiClient)}.{nameof(EllefenApiClient.DownloadMovieAsync)} failed. ");
                    Popup.ShowError(lc4.Services.Resources.GetString("OperationCouldNotBeCompleted"), "ERROR", this.XamlRoot);
                }
                finally
                {
                    VideoPlayer.StopDownloadButtonAnimation();
                }
            }
            catch
            {
            }
        }

        private void HideEventList(bool hide)
        {
            // The event list column is 200 pixels wide when shown and zero when hidden. Column
            // spacing is removed together with it.
            LeftPanelColumn.Width = hide ? new GridLength(0) : new GridLength(200);
            EventListBorder.Visibility = hide ? Visibility.Collapsed : Visibility.Visible;
            ContentGrid.ColumnSpacing = hide ? 0 : 16;

        }

        // Common method to apply maximize state
        private void ApplyMaximizeState(bool maximized)
        {
            // An empty event list keeps the list hidden regardless of the maximize state.
            HideEventList(EventList.Events.Count == 0 ? true: maximized);
            TimelineBorder.Visibility = maximized ? Visibility.Collapsed : Visibility.Visible;

            // Swaps the maximize icon between two glyphs according to the state.
            MaximizeIcon.Glyph = maximized ? "\uE1D8" : "\uE740";
            // The hidden or shown panels change the image area, so the button overlay is realigned
            // after the next layout.
            VideoPlayerPanel.LayoutUpdated += OnVideoPlayerPanel_LayoutUpdated;
        }

        private void OnVideoPlayerPanel_LayoutUpdated(object? sender, object e)
        {
            // Unsubscribes first because LayoutUpdated fires on every layout pass. Each
            // subscription therefore causes exactly one realignment.
            VideoPlayerPanel.LayoutUpdated -= OnVideoPlayerPanel_LayoutUpdated;
            UpdateEventImageButtonPosition();
        }

        private void Player_MaximizeStateChanged(object sender, bool maximized)
        {
            ApplyMaximizeState(maximized);
        }

        private void VideoPlayer_DoubleTapped(object sender, Microsoft.UI.Xaml.Input.DoubleTappedRoutedEventArgs e)
        {
            // The image panel's double tap and maximize button flip the same player property, so
            // all of them share one maximize state.
            VideoPlayer.IsMaximized = !VideoPlayer.IsMaximized;
        }

        private void EventImagePanel_DoubleTapped(object sender, Microsoft.UI.Xaml.Input.DoubleTappedRoutedEventArgs e)
        {
            VideoPlayer.IsMaximized = !VideoPlayer.IsMaximized;
        }

        /// <summary>
        /// イベント情報をビューに反映する。
        /// </summary>
        public async Task SetAlertAsync(AIEvent evt)
        {
            // Maximizes before showing the image, then polls for a recording for up to 30 seconds
            // instead of one.
            VideoPlayer.IsMaximized = true;

            await ShowEventImageAsync(evt, 30);
        }

        private void EventImageMaximizeButton_Click(object sender, RoutedEventArgs e)
        {
            VideoPlayer.IsMaximized = !VideoPlayer.IsMaximized;
        }

        private void EventImagePlayButton_Click(object sender, RoutedEventArgs e)
        {
            if (_showingEvent == null)
            {
                return;
            }
            // Searches again at click time, since the group that made the button visible is not
            // stored. If the timeline no longer returns one, the click does nothing.
            var group = Timeline.SerachGroup(_showingEvent);
            if (group == null)
            {                
                return;
            }
            // Passes the event together with its group.
            Play(group, _showingEvent);
        }
    }
}
