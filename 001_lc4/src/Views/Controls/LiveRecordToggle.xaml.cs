using System;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;

namespace lc4.Views.Controls;

public sealed partial class LiveRecordToggle : UserControl
{
    public enum ViewMode
    {
        Live = 0,
        Playback = 1
    }

    public static readonly DependencyProperty ModeProperty = DependencyProperty.Register(
        nameof(Mode),
        typeof(ViewMode),
        typeof(LiveRecordToggle),
        new PropertyMetadata(ViewMode.Live, OnModePropertyChanged));

    private const double ThumbInset = 3;

    private readonly TranslateTransform ThumbTransform = new();
    private Storyboard? _thumbStoryboard;

    public event EventHandler<ViewMode>? ModeChanged;

    public ViewMode Mode
    {
        get => (ViewMode)GetValue(ModeProperty);
        set => SetValue(ModeProperty, value);
    }

    public LiveRecordToggle()
    {
        InitializeComponent();
        Thumb.RenderTransform = ThumbTransform;
        Loaded += (_, _) =>
        {
            // Apply without animation so the thumb starts in place instead of sliding in.
            ApplyMode(Mode, animate: false);
        };
    }

    private static void OnModePropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not LiveRecordToggle toggle || e.NewValue is not ViewMode mode)
            return;

        toggle.ApplyMode(mode, animate: true);
    }

    private void LiveToggle_Click(object sender, RoutedEventArgs e)
    {
        SetMode(ViewMode.Live);
    }

    private void PlaybackToggle_Click(object sender, RoutedEventArgs e)
    {
        SetMode(ViewMode.Playback);
    }

    private void SegmentToggle_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        // Don't animate: the toggle usually resizes during a layout pass (e.g.
        // the sidebar collapsing), and animating the thumb width 1-for-1 with
        // the host's resize races the layout and springs back once it's done.
        ApplyMode(Mode, animate: false);
    }

    private void SetMode(ViewMode mode)
    {
        if (Mode == mode)
        {
            // Clicking the already-selected button flips its IsChecked off, so re-apply to keep it
            // checked; no ModeChanged is raised.
            ApplyMode(mode, animate: false);
            return;
        }

        // Setting Mode runs OnModePropertyChanged, which animates the thumb; ModeChanged fires
        // only for clicks, not for Mode set from code.
        Mode = mode;
        ModeChanged?.Invoke(this, mode);
    }

    private void ApplyMode(ViewMode mode, bool animate)
    {
        LiveToggle.IsChecked = mode == ViewMode.Live;
        PlaybackToggle.IsChecked = mode == ViewMode.Playback;

        double liveW = LiveToggle.ActualWidth;
        double playbackW = PlaybackToggle.ActualWidth;
        // Before the first layout both widths are 0; the thumb is then left as is and placed later
        // by Loaded or SizeChanged.
        if (liveW <= 0 || playbackW <= 0) return;

        // Thumb width is the chosen segment's width minus the 3px margin on each side, floored at
        // 0. E.g. segments of 120 and 140: Playback gives 140 - 6 = 134.
        double thumbWidth = Math.Max((mode == ViewMode.Live ? liveW : playbackW) - (2 * ThumbInset), 0);
        // The offset is added to the 3px Margin, so the thumb lands 3px inside the chosen segment,
        // e.g. X = 120 for Playback.
        double thumbOffsetX = mode == ViewMode.Live ? 0 : liveW;

        if (!animate)
        {
            // A finished storyboard still holds its end values over the ones set here, so it is
            // stopped first.
            _thumbStoryboard?.Stop();
            ThumbTransform.X = thumbOffsetX;
            Thumb.Width = thumbWidth;
            return;
        }

        // Each call starts a new storyboard aimed at the same transform and width; the last one is
        // kept so a later direct placement can stop it.
        var storyboard = new Storyboard();
        _thumbStoryboard = storyboard;

        var thumbMove = new DoubleAnimation
        {
            To = thumbOffsetX,
            Duration = TimeSpan.FromMilliseconds(180),
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
        };
        Storyboard.SetTarget(thumbMove, ThumbTransform);
        Storyboard.SetTargetProperty(thumbMove, "X");

        var thumbSize = new DoubleAnimation
        {
            To = thumbWidth,
            Duration = TimeSpan.FromMilliseconds(180),
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut },
            // Width animates on the UI thread (a dependent animation), which runs only when enabled.
            EnableDependentAnimation = true
        };
        Storyboard.SetTarget(thumbSize, Thumb);
        Storyboard.SetTargetProperty(thumbSize, "Width");

        storyboard.Children.Add(thumbMove);
        storyboard.Children.Add(thumbSize);
        storyboard.Begin();
    }
}
