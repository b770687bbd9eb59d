using Microsoft.UI.Xaml;

namespace lc4.Views.Controls;

/// <summary>
/// Small red dot + "REC" text that blinks while <see cref="IsRecording"/> is
/// true. Absent from the visual tree entirely when recording is false
/// (Visibility=Collapsed on the root) so callers can just <c>&lt;indicator
/// IsRecording="{x:Bind VM.X}"/&gt;</c> without wrapping in a conditional.
/// <para/>
/// Implementation choice: <see cref="Microsoft.UI.Xaml.Media.Animation.Storyboard"/>
/// with <see cref="Microsoft.UI.Xaml.Media.Animation.RepeatBehavior"/>=<c>Forever</c>,
/// starting/stopping the storyboard rather than animating a Boolean property
/// every frame. UI thread doesn't need to wake up between blinks — the
/// compositor handles the fade on its own.
/// </summary>
public sealed partial class RecordingIndicator : Microsoft.UI.Xaml.Controls.UserControl
{
    public RecordingIndicator()
    {
        InitializeComponent();
        // Stop the storyboard when the control unloads so the blink doesn't
        // keep running invisibly after the control leaves the visual tree.
        Unloaded += (_, _) => BlinkStoryboard.Stop();
        // Reloaded while still recording (e.g. after navigation), the blink starts again.
        Loaded += (_, _) => { if (IsRecording) BlinkStoryboard.Begin(); };
        // Called by hand because the changed callback never fires for the 1.0 default. It must
        // come after InitializeComponent, since Dot, Label and Root are only assigned there.
        ApplyScale(IndicatorScale);
    }

    // Base values that IndicatorScale multiplies. Kept in one place so the
    // relative proportions (dot : stroke : font : spacing) stay consistent
    // no matter what scale we're asked for — change these, not the XAML,
    // if the indicator's overall look needs tuning.
    private const double BaseDotSize = 16;
    private const double BaseStrokeThickness = 1;
    private const double BaseFontSize = 16;
    private const double BaseSpacing = 6;

    // Publicly a *Boolean* rather than a nullable/visibility because the
    // indicator only has two real modes — recording (true) or idle (false).
    // Expressing that directly at the property boundary saves every call
    // site from having to pick a Visibility enum or null-check its own state.
    public static readonly Microsoft.UI.Xaml.DependencyProperty IsRecordingProperty =
        Microsoft.UI.Xaml.DependencyProperty.Register(
            nameof(IsRecording),
            typeof(bool),
            typeof(RecordingIndicator),
            new Microsoft.UI.Xaml.PropertyMetadata(false, OnIsRecordingChanged));

    // Opt-in visual scale for the dot + "REC" text. Default 1.0 keeps the
    // standard size; only callers that explicitly pass a larger value get
    // the enlarged rendering. Deliberately scales dot + label + the
    // breathing space between them together so the indicator stays
    // visually balanced rather than a giant dot with a tiny label trailing
    // behind it.
    public static readonly Microsoft.UI.Xaml.DependencyProperty IndicatorScaleProperty =
        Microsoft.UI.Xaml.DependencyProperty.Register(
            nameof(IndicatorScale),
            typeof(double),
            typeof(RecordingIndicator),
            new Microsoft.UI.Xaml.PropertyMetadata(1.0, OnIndicatorScaleChanged));

    public bool IsRecording
    {
        get => (bool)GetValue(IsRecordingProperty);
        set => SetValue(IsRecordingProperty, value);
    }

    /// <summary>
    /// Recording shows Root and starts the 0.6 s fade loop. Idle stops the loop and collapses Root.
    /// </summary>
    private static void OnIsRecordingChanged(
        Microsoft.UI.Xaml.DependencyObject d,
        Microsoft.UI.Xaml.DependencyPropertyChangedEventArgs e)
    {
        // The cast holds because both properties are registered with RecordingIndicator as their
        // owner type.
        var indicator = (RecordingIndicator)d;
        if ((bool)e.NewValue)
        {
            // Start the blink from full opacity so the first fade always begins at 1 and runs
            // toward 0.2, whatever value was left on Root before.
            indicator.Root.Opacity = 1;
            indicator.Root.Visibility = Microsoft.UI.Xaml.Visibility.Visible;
            // The changed callback only runs when the value actually flips, so Begin is not called
            // twice for the same recording session.
            indicator.BlinkStoryboard.Begin();
        }
        else
        {
            // Stop the storyboard before collapsing so no animation keeps driving Opacity on a
            // hidden element.
            indicator.BlinkStoryboard.Stop();
            // Leave the root *collapsed* (not just invisible) while idle so
            // the indicator has zero visual weight when it isn't doing
            // anything.
            indicator.Root.Opacity = 1;
            indicator.Root.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed;
        }
    }

    public double IndicatorScale
    {
        get => (double)GetValue(IndicatorScaleProperty);
        set => SetValue(IndicatorScaleProperty, value);
    }

    /// <summary>
    /// Any new IndicatorScale value, including one set from XAML, passes through ApplyScale's
    /// guard.
    /// </summary>
    private static void OnIndicatorScaleChanged(
        Microsoft.UI.Xaml.DependencyObject d,
        Microsoft.UI.Xaml.DependencyPropertyChangedEventArgs e)
    {
        ((RecordingIndicator)d).ApplyScale((double)e.NewValue);
    }

    /// <summary>
    /// All four sizes come from the same factor, so a scale of 2 gives a 32 px dot, 2 px stroke, 32
    /// px font and 12 px spacing.
    /// </summary>
    private void ApplyScale(double scale)
    {
        // Guard against a zero/negative scale silently collapsing the dot
        // or letting the stroke invert — falls back to the 1.0 baseline
        // rather than producing a broken-looking zero-size shape.
        if (scale <= 0) scale = 1.0;

        // Width and Height stay equal so the ellipse is always a circle.
        Dot.Width = BaseDotSize * scale;
        Dot.Height = BaseDotSize * scale;
        Dot.StrokeThickness = BaseStrokeThickness * scale;
        Label.FontSize = BaseFontSize * scale;
        Root.Spacing = BaseSpacing * scale;
    }
}
