/*
 * Plays a camera's recorded HLS range inside a user control that has its own play/pause, mute,
 * speed, seek-slider, download and maximize controls. The range is given by a start epoch and a
 * duration, and playback begins at a seek offset. PlayAsync and StopAsync run one at a time under
 * a one-slot semaphore, and each new PlayAsync cancels the previous load's token so the older load
 * gives up early. MediaPlayer events arrive off the UI thread and are queued onto the
 * DispatcherQueue before any control is touched or any of the control's own callbacks is raised.
 * The seek slider works in seconds from the start epoch, and three fields coordinate it: a drag
 * flag, a programmatic-update flag and a pending seek target, which together stop user seeks and
 * position reports from overwriting each other.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using lc4.Models;
using lc4.Services;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Serilog;
using System;
using System.Threading;
using System.Threading.Tasks;
using Windows.Media.Playback;

namespace lc4.Views.Controls
{
    public sealed partial class VideoPlayer : UserControl
    {
        /// <summary>コントロールバー自動非表示用タイマー</summary>
        private DispatcherQueueTimer? _controlBarHideTimer;

        /// <summary>シークスライダのDrag中かどうか（Drag中はコントロールバーをロックする）</summary>
        private bool _isSeekDragging;

        /// <summary>スライダの値をコードから書き換えている最中かどうか（ValueChanged流入を防ぐ）</summary>
        private bool _isUpdatingSliderProgrammatically;

        /// <summary>Slider内部のThumbを保持し、DragStarted/Completedを購読するために保持</summary>
        private Microsoft.UI.Xaml.Controls.Primitives.Thumb? _seekThumb;

        /// <summary>最後に指示したシーク目標値。指示したシークがまだ反映されていない（古い位置情報が流れてきた）間は無視する</summary>
        private TimeSpan? _pendingSeekTarget;

        /// <summary>指示した目標値へ反映が観測された、と見なす位置の誤差許容（秒）</summary>
        private const double SeekConfirmToleranceSeconds = 1.0;

        /// <summary>IsMaximized 状態に応じてアイコン切替 + MaximizeStateChanged発火</summary>
        private bool _isPlayerMaximized;

        /// <summary>
        /// These callbacks are settable delegate properties, not events, so assigning one replaces
        /// any handler set before it; only PanningStateChanged is a real event.
        /// </summary>
        public EventHandler<MediaPlayerState>? StateChanged { get; set; }
        public EventHandler? MediaOpened { get; set; }
        public EventHandler? MediaEnded { get; set; }
        public EventHandler<MediaPlayerFailedEventArgs>? MediaFailed { get; set; }
        public EventHandler<bool>? MaximizeStateChanged { get; set; }
        public event EventHandler<bool>? PanningStateChanged;
        public EventHandler? DownloadButtonClicked { get; set; }

        public bool EnableMaximizeButton { get; set; }

        /// <summary>最大化状態を設定したら、最大化ボタンのアイコン表示と、再生を更新する</summary>
        public bool IsMaximized
        {
            get { return _isPlayerMaximized; }
            set
            {
                // Setting the property always reapplies the icon and raises MaximizeStateChanged,
                // even when the value has not changed, and it also nudges the layout if media is
                // playing.
                _isPlayerMaximized = value;
                ApplyMaximizeState(_isPlayerMaximized);
            }
        }

        /// <summary>
        /// Holds the body of PlayAsync or StopAsync, so a stop never interleaves with the creation
        /// or wiring of a new source.
        /// </summary>
        private readonly SemaphoreSlim _playLock = new(1, 1);
        /// <summary>
        /// Replaced on every PlayAsync; cancelling it makes the older load quit and also makes any
        /// of that load's pending nudges return early through _currentLoadToken.
        /// </summary>
        private CancellationTokenSource? _loadCts;

        // ===== メディア系 =====
        private IDisposable? _currentMediaSource;

        /// <summary>
        /// Stored here because switching the source would otherwise lose the user's chosen rate;
        /// MediaOpened applies it again.
        /// </summary>
        private double _currentPlaybackRate = 1.0;

        // 再生中のメディア情報を保持する
        private long _currentPlaybackStartEpoch;
        /// <summary>
        /// Used as the slider maximum when the opened media reports no NaturalDuration.
        /// </summary>
        private long _currentPlaybackDurationSec;
        private long _currentPlaybackSeecSec;
        /// <summary>
        /// Event handlers have no token of their own, so they pass this one to TryNudge to suppress
        /// nudges of a superseded load.
        /// </summary>
        private CancellationToken _currentLoadToken;
        // =====================



        public VideoPlayer()
        {
            InitializeComponent();
            // ズーム中のパン状態イベントをユーザーコントロールのイベントとして引き上げ。呼び出し側が毎回自分でZoomableを触らないように。
            PlayerZoom.PanningStateChanged += (s, isPanning) =>
            {
                PanningStateChanged?.Invoke(this, isPanning);
            };
        }

        // ===== 最大化ボタン =====
        private void MaximizeButton_Click(object sender, RoutedEventArgs e)
        {
            // Toggling from the button sets the backing field directly and then applies it, which
            // has the same effect as the IsMaximized setter.
            _isPlayerMaximized = !_isPlayerMaximized;
            ApplyMaximizeState(_isPlayerMaximized);
        }

        private void ApplyMaximizeState(bool maximized)
        {
            MaximizeIcon.Glyph = maximized ? "\uE1D8" : "\uE740";

            // 現在のプレイヤー状態がPlayingだった場合、レイアウト変更に合わせてnudgeする
            // マルチ表示のコントロールも追従できるよう、状態変化をイベントで通知する
            if (Player.MediaPlayer?.PlaybackSession?.PlaybackState == MediaPlaybackState.Playing)
            {
                TryNudge(_currentLoadToken);
            }
            MaximizeStateChanged?.Invoke(this, maximized);
        }


        // ===== 再生API =====

        public async Task PlayAsync(Camera camera, long start, long duration_sec, long seek)
        {
            // The previous load is cancelled before waiting on the lock so that it can leave at
            // its next cancellation check and free the lock sooner. If this call's own token is
            // cancelled while it is still waiting, WaitAsync throws outside the try, so the
            // exception reaches the caller and nothing is released.
            _loadCts?.Cancel();
            _loadCts?.Dispose();
            _loadCts = new CancellationTokenSource();
            var token = _loadCts.Token;

            await _playLock.WaitAsync(token);
            try
            {
                // 新規再生開始時のみローディング表示する
                SetLoading(true);
                // Unhooks the handlers and disposes the previous source before a new one is
                // created, so handlers from the old media can no longer fire into the new state.
                await StopInternalAsync();
                token.ThrowIfCancellationRequested();

                // 再生中のメディア情報を保持する
                _currentPlaybackStartEpoch = start;
                _currentPlaybackDurationSec = duration_sec;
                _currentPlaybackSeecSec = seek;
                // Stored before the source opens, because MediaOpened and the seek-bar handlers
                // read these values later on the UI thread.
                _currentLoadToken = token;

                var session = camera.Device.Session;
                // The playlist URL carries the start epoch and duration as query values, and the
                // session's cookie header is passed along for the request.
                var ms = await HlsPlaybackSourceFactory.CreateAsync(
                    $"{session.BaseUrl}/api/cameras/{camera.no}/recordings/playlist.m3u8" +
                    $"?start={start}&duration={duration_sec}",
                    session.GetCookieHeader()
                );

                // await後にキャンセルされている場合は即時破棄して終了
                if (token.IsCancellationRequested)
                {
                    ms?.Dispose();
                    token.ThrowIfCancellationRequested();
                }

                // A null source becomes a general exception; the catch below hides the loading
                // overlay and then rethrows it to the caller.
                if (ms == null)
                {
                    throw new Exception("HlsPlaybackSourceFactory.CreateAsync failed! [mediaSource is null]");
                }
                _currentMediaSource = ms;

                Player.Source = ms;

                // イベントを重複登録しないよう、一度解除してから登録する
                Player.MediaPlayer.MediaOpened -= Player_MediaOpened;
                Player.MediaPlayer.MediaFailed -= Player_MediaFailed;
                Player.MediaPlayer.MediaEnded -= Player_MediaEnded;
                Player.MediaPlayer.CurrentStateChanged -= Player_CurrentStateChanged;
                Player.MediaPlayer.PlaybackSession.PositionChanged -= PlaybackSession_PositionChangedForNudge;

                Player.MediaPlayer.MediaOpened += Player_MediaOpened;
                Player.MediaPlayer.MediaFailed += Player_MediaFailed;
                Player.MediaPlayer.MediaEnded += Player_MediaEnded;
                Player.MediaPlayer.CurrentStateChanged += Player_CurrentStateChanged;
                // The nudge handler is added again for each load because it removes itself after
                // its first positive position.
                Player.MediaPlayer.PlaybackSession.PositionChanged += PlaybackSession_PositionChangedForNudge;

                // Play is called before the media has opened; MediaOpened later applies the stored
                // seek and calls Play again.
                Player.MediaPlayer.Play();
                return;
            }
            catch (OperationCanceledException)
            {
                // A cancelled load leaves the overlay alone, because the newer load that cancelled
                // it has shown its own overlay, and StopAsync hides it.
                return;
            }
            catch
            {
                // A source that could not be created raises no MediaOpened or MediaFailed, so the
                // loading overlay is hidden here.
                SetLoading(false);
                throw;
            }
            finally
            {
                // Released in finally so that a failure or cancellation after the lock was taken
                // never blocks the next PlayAsync or StopAsync.
                _playLock.Release();
            }
        }

        /// <summary>
        /// 録画グループから再生するためのオーバーロード。イベント指定時はプリロール分手前からシークする。
        /// </summary>
        public async Task PlayAsync(Camera camera, RecordingGroup group, AIEvent? evt = null, int eventPreRollSeconds = 5)
        {
            // Example: start_time 1000, event_time 1030 and the default 5-second pre-roll give a
            // seek of 25. An event at 1002 would give -3, which Math.Max clamps to 0.
            long seek = 0;
            if (evt != null)
            {
                // シーク秒 = max(0, event_time - start_time - preRoll)
                seek = Math.Max(0, evt.event_time - group.start_time - eventPreRollSeconds);
            }
            await PlayAsync(camera, group.start_time, group.duration, seek);
        }

        public async Task StopAsync()
        {
            _loadCts?.Cancel();
            // No token is passed here, so a stop always waits for the current holder; the cancel
            // above only makes an in-progress load finish sooner.
            await _playLock.WaitAsync();
            try
            {
                await StopInternalAsync();
            }
            finally
            {
                _playLock.Release();
                // 停止中はローディング表示しないようにする
                SetLoading(false);
            }
        }

        /// <summary>
        /// Runs synchronously and returns a completed task; the callers hold _playLock while it
        /// runs.
        /// </summary>
        private Task StopInternalAsync()
        {
            if (Player.MediaPlayer != null)
            {
                Player.MediaPlayer.MediaOpened -= Player_MediaOpened;
                Player.MediaPlayer.MediaFailed -= Player_MediaFailed;
                Player.MediaPlayer.MediaEnded -= Player_MediaEnded;
                Player.MediaPlayer.CurrentStateChanged -= Player_CurrentStateChanged;
                // The seek-bar handler is attached in MediaOpened rather than in PlayAsync, but it
                // is removed here together with the others.
                Player.MediaPlayer.PlaybackSession.PositionChanged -= PlaybackSession_PositionChangedForSeekBar;
                Player.MediaPlayer.PlaybackSession.PositionChanged -= PlaybackSession_PositionChangedForNudge;

                // A failed Pause is only logged, so that the source is still cleared and disposed
                // below.
                try { Player.MediaPlayer.Pause(); }
                catch (Exception ex) { Log.Warning(ex, "PlaybackPanel: MediaPlayer.Pause failed during stop."); }
            }

            // The element's Source is cleared before the held source object is disposed, so the
            // element no longer refers to it when it goes away.
            Player.Source = null;
            _currentMediaSource?.Dispose();
            _currentMediaSource = null;

            return Task.CompletedTask;
        }

        // ===== MediaPlayer イベント =====
        private void Player_MediaOpened(MediaPlayer sender, object args)
        {
            Log.Debug("MediaOpened");
            // All control updates and the outward MediaOpened callback run on the UI thread
            // through the queue.
            DispatcherQueue.TryEnqueue(() =>
            {
                SetLoading(false);
                UpdatePlayPauseIcon(sender.CurrentState);
                UpdateMuteIcon(sender.IsMuted);

                // ソース切替後もユーザー指定の再生速度を維持するため明示的に再適用する
                sender.PlaybackSession.PlaybackRate = _currentPlaybackRate;

                // 指示したシークがまだ反映されていないため、古い位置情報が流れても無視する
                _pendingSeekTarget = TimeSpan.FromSeconds(_currentPlaybackSeecSec);

                // 指定したシークにシークし再生する
                sender.Position = TimeSpan.FromSeconds(_currentPlaybackSeecSec);
                sender.Play();

                // スライダの範囲と初期値を、開いたメディアの長さに合わせる
                UpdateSeekBarForNewMedia(sender);

                MediaOpened?.Invoke(this, EventArgs.Empty);
            });

            // -= followed by += keeps exactly one seek-bar subscription even when the same player
            // opens media more than once.
            sender.PlaybackSession.PositionChanged -= PlaybackSession_PositionChangedForSeekBar;
            sender.PlaybackSession.PositionChanged += PlaybackSession_PositionChangedForSeekBar;
        }

        private void Player_MediaEnded(MediaPlayer sender, object args)
        {
            Log.Debug("MediaEnded");
            DispatcherQueue.TryEnqueue(async () =>
            {
                MediaEnded?.Invoke(this, EventArgs.Empty);
            });
        }

        private void Player_MediaFailed(MediaPlayer sender, MediaPlayerFailedEventArgs args)
        {
            DispatcherQueue.TryEnqueue(() =>
            {
                SetLoading(false);
                Log.Error("PlaybackPanel MediaFailed: {Error} / {Message}", args.Error, args.ErrorMessage);
                MediaFailed?.Invoke(this, args);
            });
        }

        private void Player_CurrentStateChanged(MediaPlayer sender, object args)
        {
            // The state is read on the event thread before queuing, so the UI acts on the state at
            // the time of the event and not on a later one.
            var state = sender.CurrentState;
            Log.Debug("MediaPlayer state: {State}", state);
            DispatcherQueue.TryEnqueue(() =>
            {
                UpdatePlayPauseIcon(state);
                if (state == MediaPlayerState.Playing)
                {
                    // Every change to Playing nudges the layout; the PositionChanged hook adds one
                    // more nudge once playback has actually advanced.
                    TryNudge(_currentLoadToken);
                }
                StateChanged?.Invoke(this, state);
            });
        }


        private void SetLoading(bool isLoading)
        {
            LoadingRing.IsActive = isLoading;
            LoadingOverlay.Visibility = isLoading ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>PlayerElementのサイズを一時的に変えて再レイアウトさせるnudge</summary>
        private void TryNudge(CancellationToken loadToken)
        {
            Log.Debug("TryNudge IN");
            // Shrinks the element by 2 px from its current size, then after 80 ms sets Width and
            // Height back to NaN (automatic sizing), which makes the layout pass run again.
            // Example: 640x360 becomes 638x358 and then is sized automatically. The token checks
            // stop a cancelled load from touching the layout.
            DispatcherQueue.TryEnqueue(async () =>
            {
                if (loadToken.IsCancellationRequested) return;
                Log.Debug("Nudge発火!");
                var originalWidth = Player.ActualWidth;
                var originalHeight = Player.ActualHeight;
                Player.Width = originalWidth - 2;
                Player.Height = originalHeight - 2;
                await Task.Delay(80);
                if (loadToken.IsCancellationRequested) return;
                Player.Width = double.NaN;
                Player.Height = double.NaN;
            });
        }

        private void PlaybackSession_PositionChangedForNudge(MediaPlaybackSession sender, object args)
        {
            // 再生開始後の最初のPosition>0通知で一回のみnudgeする
            if (sender.Position <= TimeSpan.Zero) return;
            // Removes itself so that only the first report with a positive position per load
            // triggers a nudge; PlayAsync adds it again.
            sender.PositionChanged -= PlaybackSession_PositionChangedForNudge;
            TryNudge(_currentLoadToken);
        }

        // ===== コントロールバー表示 =====
        private void PlayerArea_PointerEntered(object sender, Microsoft.UI.Xaml.Input.PointerRoutedEventArgs e)
        {
            ShowControlBar();
        }

        private void PlayerArea_PointerMoved(object sender, Microsoft.UI.Xaml.Input.PointerRoutedEventArgs e)
        {
            ShowControlBar();
        }

        private void PlayerArea_PointerExited(object sender, Microsoft.UI.Xaml.Input.PointerRoutedEventArgs e)
        {
            // Drag中はマウスが外に出てもバーを消さない
            if (_isSeekDragging) return;

            HideControlBar();
        }

        /// <summary>メディアが開かれているプレイヤーのエリアにマウスをポイントしたときはコントロールバーを表示する</summary>
        private void ShowControlBar()
        {
            // No player, or a Closed player, means no media is open, so the bar and its timer are
            // left untouched.
            if (Player.MediaPlayer == null || Player.MediaPlayer.CurrentState == MediaPlayerState.Closed)
            {
                return;
            }

            AnimateControlBar(show: true);

            // 操作が止まったら自動的に非表示に戻す（操作中はリセットされ続ける）
            EnsureHideTimer();
            // Stopping and then starting the timer restarts the 3-second countdown on every
            // pointer move; during a drag the timer stays stopped.
            _controlBarHideTimer!.Stop();
            if (!_isSeekDragging)
            {
                _controlBarHideTimer.Start();
            }
        }

        private void HideControlBar()
        {
            // Drag中は表示を維持する
            if (_isSeekDragging) return;

            AnimateControlBar(show: false);
        }

        private void EnsureHideTimer()
        {
            if (_controlBarHideTimer != null) return;

            // Created on first use as a one-shot 3-second timer; its Tick goes through
            // HideControlBar, which still respects an active drag.
            _controlBarHideTimer = DispatcherQueue.CreateTimer();
            _controlBarHideTimer.Interval = TimeSpan.FromSeconds(3);
            _controlBarHideTimer.IsRepeating = false;
            _controlBarHideTimer.Tick += (s, e) => HideControlBar();
        }

        private void AnimateControlBar(bool show)
        {
            // Each call starts a new 180 ms storyboard: showing animates to opacity 1 and offset
            // 0, hiding animates to opacity 0 and a 12 px slide down. Hit testing is switched
            // immediately, without waiting for the animation to finish.
            var opacityAnim = new Microsoft.UI.Xaml.Media.Animation.DoubleAnimation
            {
                To = show ? 1.0 : 0.0,
                Duration = TimeSpan.FromMilliseconds(180),
                EasingFunction = new Microsoft.UI.Xaml.Media.Animation.QuadraticEase
                {
                    EasingMode = Microsoft.UI.Xaml.Media.Animation.EasingMode.EaseOut
                }
            };
            Microsoft.UI.Xaml.Media.Animation.Storyboard.SetTarget(opacityAnim, ControlBarRoot);
            Microsoft.UI.Xaml.Media.Animation.Storyboard.SetTargetProperty(opacityAnim, "Opacity");

            var slideAnim = new Microsoft.UI.Xaml.Media.Animation.DoubleAnimation
            {
                To = show ? 0.0 : 12.0,
                Duration = TimeSpan.FromMilliseconds(180),
                EasingFunction = new Microsoft.UI.Xaml.Media.Animation.QuadraticEase
                {
                    EasingMode = Microsoft.UI.Xaml.Media.Animation.EasingMode.EaseOut
                }
            };
            Microsoft.UI.Xaml.Media.Animation.Storyboard.SetTarget(slideAnim, ControlBarTransform);
            Microsoft.UI.Xaml.Media.Animation.Storyboard.SetTargetProperty(slideAnim, "Y");

            var storyboard = new Microsoft.UI.Xaml.Media.Animation.Storyboard();
            storyboard.Children.Add(opacityAnim);
            storyboard.Children.Add(slideAnim);
            storyboard.Begin();

            // 非表示中はボタン操作を受けない
            ControlBarRoot.IsHitTestVisible = show;
        }

        private void PlayPauseButton_Click(object sender, RoutedEventArgs e)
        {
            var mp = Player.MediaPlayer;
            if (mp == null) return;

            // Any state other than Playing, such as Paused, Buffering or Stopped, leads to Play.
            if (mp.CurrentState == MediaPlayerState.Playing)
            {
                mp.Pause();
            }
            else
            {
                mp.Play();
            }
        }

        private void UpdatePlayPauseIcon(MediaPlayerState state)
        {
            // Segoe MDL2 Assets: Play=E768, Pause=E769
            PlayPauseIcon.Glyph = (state == MediaPlayerState.Playing) ? "\uE769" : "\uE768";
        }

        private void MuteButton_Click(object sender, RoutedEventArgs e)
        {
            var mp = Player.MediaPlayer;
            if (mp == null) return;

            // The icon is set from the player's read-back value and not from the negated local
            // value.
            mp.IsMuted = !mp.IsMuted;
            UpdateMuteIcon(mp.IsMuted);
        }

        private void UpdateMuteIcon(bool isMuted)
        {
            // Segoe MDL2 Assets: Mute=E74F, Volume=E767
            MuteIcon.Glyph = isMuted ? "\uE74F" : "\uE767";
        }

        // ===== 再生速度 =====
        private void SpeedMenuItem_Click(object sender, RoutedEventArgs e)
        {
            // An item whose Tag is missing or does not parse as a double with double.TryParse is
            // ignored, so the rate and label stay as they were.
            if (sender is MenuFlyoutItem item &&
                item.Tag is string tag &&
                double.TryParse(tag, out var rate))
            {
                SetPlaybackRate(rate);
            }
        }

        private void SetPlaybackRate(double rate)
        {
            _currentPlaybackRate = rate;
            // The "0.#" format drops a trailing zero: a rate of 2 shows "x2" and 1.5 shows "x1.5".
            SpeedButton.Content = $"x{rate:0.#}";

            var mp = Player.MediaPlayer;
            if (mp != null)
            {
                mp.PlaybackSession.PlaybackRate = rate;
            }
        }

        // ===== シークスライダ =====

        private void SeekSlider_Loaded(object sender, RoutedEventArgs e)
        {
            // Loaded can fire again when the control is re-added to the tree; this guard prevents
            // double Thumb subscriptions and also skips setting the converter again.
            if (_seekThumb != null) return;

            _seekThumb = FindDescendant<Microsoft.UI.Xaml.Controls.Primitives.Thumb>(SeekSlider);
            if (_seekThumb != null)
            {
                _seekThumb.DragStarted += SeekThumb_DragStarted;
                _seekThumb.DragCompleted += SeekThumb_DragCompleted;
            }
            else
            {
                Log.Warning("SeekSlider: Thumb not found in visual tree.");
            }

            // Thumbのツールチップに絶対時刻を使う
            // ValueConverterはスライダ位置(double秒)にstart_epochを足して時刻文字列に変換する
            SeekSlider.ThumbToolTipValueConverter = new SeekThumbTimeConverter(() => _currentPlaybackStartEpoch);
        }

        /// <summary>VisualTreeから指定型に一致する最初の子孫要素を探す</summary>
        private static T? FindDescendant<T>(Microsoft.UI.Xaml.DependencyObject root) where T : Microsoft.UI.Xaml.DependencyObject
        {
            // Depth-first search that checks each child before descending into it, so it returns
            // the first match in that order, or null if there is none.
            var count = Microsoft.UI.Xaml.Media.VisualTreeHelper.GetChildrenCount(root);
            for (var i = 0; i < count; i++)
            {
                var child = Microsoft.UI.Xaml.Media.VisualTreeHelper.GetChild(root, i);
                if (child is T match) return match;
                var nested = FindDescendant<T>(child);
                if (nested != null) return nested;
            }
            return null;
        }

        private void SeekThumb_DragStarted(object sender,
            Microsoft.UI.Xaml.Controls.Primitives.DragStartedEventArgs e)
        {
            _isSeekDragging = true;
            _pendingSeekTarget = null; // ドラッグによる新しいシークの意図を優先する
            // Stopping the timer keeps the bar visible for the whole drag; DragCompleted restarts
            // it through ShowControlBar.
            _controlBarHideTimer?.Stop();
        }

        private void SeekThumb_DragCompleted(object sender,
            Microsoft.UI.Xaml.Controls.Primitives.DragCompletedEventArgs e)
        {
            // Cleared before ShowControlBar so that the hide timer is started again.
            _isSeekDragging = false;

            // ドラッグ中はシークを抑止しているため、離した時点の値を確定としてシークする
            CommitSeek(SeekSlider.Value);

            // 操作が止まったら自動的に非表示に戻す
            // （操作中はリセットされ続ける。Drag中は停止していたため、ここで再開する）
            ShowControlBar();
        }

        /// <summary>Drag中：時刻文字列のみ更新しシークしない／Drag外：ユーザー操作として即時シーク</summary>
        private void SeekSlider_ValueChanged(object sender,
            Microsoft.UI.Xaml.Controls.Primitives.RangeBaseValueChangedEventArgs e)
        {
            // コードから値を書き換えた場合（再生中の位置反映）はシーク処理に戻さない
            if (_isUpdatingSliderProgrammatically) return;

            if (_isSeekDragging)
            {
                // Drag中は表示のみ更新しシークしない（離した瞬間まで実際のシークは入らない）
                CurrentTimeText.Text = FormatEpoch(_currentPlaybackStartEpoch + (long)e.NewValue);
                return;
            }

            // A value change outside a drag, such as a click on the track or a key press, seeks
            // immediately.
            CommitSeek(e.NewValue);
        }

        private void CommitSeek(double seconds)
        {
            var mp = Player.MediaPlayer;
            if (mp == null) return;

            var target = TimeSpan.FromSeconds(seconds);

            // 指示した目標値を記録する。実際の反映はPositionChangedで確認する
            _pendingSeekTarget = target;
            // The target is recorded before Position is set, so any position report that arrives
            // before the jump takes effect is already filtered.
            mp.PlaybackSession.Position = target;
        }

        private void PlaybackSession_PositionChangedForSeekBar(MediaPlaybackSession sender, object args)
        {
            // Drag中はコードからスライダ値を書き込むとDragを奪ってしまう
            if (_isSeekDragging) return;

            DispatcherQueue.TryEnqueue(() =>
            {
                if (_isSeekDragging) return;

                var pos = sender.Position;

                // まだ反映されていない指示済み目標値から離れた古い位置を受け取っている間は、
                // シークバーを戻してしまわないよう更新を見送る
                if (_pendingSeekTarget is { } target)
                {
                    // Example: with a target of 120 s, a report of 3 s deviates by 117 and is
                    // skipped; a later report of 120.4 s is within the 1 s tolerance, clears the
                    // target, and all reports after it update the slider.
                    var deviation = Math.Abs((pos - target).TotalSeconds);
                    if (deviation > SeekConfirmToleranceSeconds)
                    {
                        return;
                    }
                    _pendingSeekTarget = null;
                }

                // The flag brackets the Value write, so ValueChanged does not treat playback
                // progress as a user seek and does not call CommitSeek.
                _isUpdatingSliderProgrammatically = true;
                SeekSlider.Value = pos.TotalSeconds;
                _isUpdatingSliderProgrammatically = false;
                CurrentTimeText.Text = FormatEpoch(_currentPlaybackStartEpoch + (long)pos.TotalSeconds);
            });
        }

        private void UpdateSeekBarForNewMedia(MediaPlayer sender)
        {
            // NaturalDurationが取得できない場合は、指定されたdurationを使う
            var naturalSeconds = sender.PlaybackSession.NaturalDuration.TotalSeconds;
            // Example: if NaturalDuration reports 0, a requested duration of 600 makes the slider
            // range 0 to 600 s.
            var maximumSeconds = naturalSeconds > 0 ? naturalSeconds : _currentPlaybackDurationSec;

            // Reset so that a drag left over from the previous media cannot block position updates
            // for this one.
            _isSeekDragging = false;
            _isUpdatingSliderProgrammatically = true;
            SeekSlider.Minimum = 0;
            SeekSlider.Maximum = maximumSeconds;
            SeekSlider.Value = _currentPlaybackSeecSec;
            _isUpdatingSliderProgrammatically = false;
            CurrentTimeText.Text = FormatEpoch(_currentPlaybackStartEpoch + _currentPlaybackSeecSec);
            // The end label is the start epoch plus the slider maximum, truncated to whole
            // seconds.
            EndTimeText.Text = FormatEpoch(_currentPlaybackStartEpoch + (long)maximumSeconds);
        }

        private static string FormatEpoch(long unixSeconds)
        {
            // Converts to local time and shows only the time of day, so a range that crosses
            // midnight shows no date change.
            var dt = DateTimeOffset.FromUnixTimeSeconds(unixSeconds).ToLocalTime();
            return dt.ToString("HH:mm:ss");
        }

        private void DownloadMP4Button_Click(object sender, RoutedEventArgs e)
        {
            DownloadButtonClicked?.Invoke(this, EventArgs.Empty);
        }

        public void StartDownloadButtonAnimation(double delaySec)
        {
            // Passes the delay straight to the download button, which owns the animation.
            DownloadMP4Button.StartDownloadProcess(delaySec);
        }

        public void StopDownloadButtonAnimation()
        {
            DownloadMP4Button.StopDownloadProcess();
        }

        /// <summary>シークスライダのThumbツールチップ用：スライダ位置(秒)を絶対時刻文字列に変換する</summary>
        private sealed class SeekThumbTimeConverter : Microsoft.UI.Xaml.Data.IValueConverter
        {
            /// <summary>
            /// Held as a function so that each conversion reads the start epoch of the media loaded
            /// at that moment.
            /// </summary>
            private readonly Func<long> _getStartEpoch;

            public SeekThumbTimeConverter(Func<long> getStartEpoch)
            {
                _getStartEpoch = getStartEpoch;
            }

            public object Convert(object value, Type targetType, object parameter, string language)
            {
                if (value is double seconds)
                {
                    // Example: a start epoch of 1000 and a slider value of 12.7 truncate to 1012
                    // before formatting.
                    return FormatEpoch(_getStartEpoch() + (long)seconds);
                }
                // A value that is not a double is passed through as its string, and null becomes
                // an empty string.
                return value?.ToString() ?? string.Empty;
            }

            public object ConvertBack(object value, Type targetType, object parameter, string language)
            {
                // The tooltip binding only converts one way, so converting back is never
                // supported.
                throw new NotSupportedException();
            }
        }
    }
}
