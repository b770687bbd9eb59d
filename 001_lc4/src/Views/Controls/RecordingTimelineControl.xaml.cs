using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading;
using System.Threading.Tasks;
using lc4.Models;
using lc4.Services.Api;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Shapes;
using Serilog;
using Windows.Storage.Streams;

namespace lc4.Views.Controls;

/// <summary>
/// 24-hour timeline of one day of a camera: the recording groups as bars and the AI events (merged
/// by minute) as markers above them. The day is chosen with the calendar; today's timeline is
/// reloaded every minute.
/// </summary>
public sealed partial class RecordingTimelineControl : UserControl
{
    public sealed class EventSelectedEventArg : EventArgs
    {
        public MergedAIEvent? Event { get; init; }
    }

    public sealed class TimelineUpdatedEventArg : EventArgs
    {
        public IReadOnlyList<MergedAIEvent> Events { get; init; } = Array.Empty<MergedAIEvent>();
    }

    /// <summary>
    /// At 2 px per minute the day is 24 × 60 × 2 = 2880 px wide, with hour ticks 120 px apart.
    /// </summary>
    private const double PixelsPerMinute = 2;
    private const double MarkerTop = 20;
    private const double BarTop = 36;
    private const double BarHeight = 28;
    /// <summary>
    /// An event recording starts a little after its event, so an event up to this many seconds
    /// before a group still belongs to it (playback then starts at the group's beginning).
    /// </summary>
    private const long EventLeadSec = 10;

    private static readonly Brush TickBrush = new SolidColorBrush(Colors.Gray);
    private static readonly Brush GroupBrush = new SolidColorBrush(Windows.UI.Color.FromArgb(0xFF, 0x00, 0x78, 0xD4));
    private static readonly Brush PlayingBrush = new SolidColorBrush(Colors.Orange);
    private static readonly Brush EventBrush = new SolidColorBrush(Colors.Red);

    private readonly Dictionary<string, BitmapImage> _thumbnails = new();
    private readonly DispatcherTimer _refreshTimer = new() { Interval = TimeSpan.FromMinutes(1) };
    private Camera? _camera;
    private DateTime _date = DateTime.Today;
    private IReadOnlyList<RecordingGroup> _groups = Array.Empty<RecordingGroup>();
    private IReadOnlyList<MergedAIEvent> _events = Array.Empty<MergedAIEvent>();
    private RecordingGroup? _playingGroup;
    private CancellationTokenSource? _loadCts;
    /// <summary>
    /// Set while a load runs. The refresh timer and SerachGroup then do not start another load that
    /// would cancel it.
    /// </summary>
    private bool _isLoading;

    public event EventHandler<RecordingGroup>? GroupSelected;
    public event EventHandler<EventSelectedEventArg>? EventSelected;
    public event EventHandler<TimelineUpdatedEventArg>? TimelineUpdated;

    public Camera? Camera
    {
        get => _camera;
        set
        {
            // Setting the camera, even to the same one, clears and reloads the shown day.
            _camera = value;
            Calendar.Camera = value;
            ShowDay(_date);
        }
    }

    public bool ShowCalendarControl
    {
        get => Calendar.Visibility == Visibility.Visible;
        set => Calendar.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// The group being played, drawn highlighted. Groups are matched by start time, since a
    /// reload replaces the group objects.
    /// </summary>
    public RecordingGroup? PlayingGroup
    {
        get => _playingGroup;
        set
        {
            _playingGroup = value;
            Redraw();
        }
    }

    public RecordingTimelineControl()
    {
        InitializeComponent();
        TimelineCanvas.Width = 24 * 60 * PixelsPerMinute;
        Calendar.DateSelected += (_, date) => ShowDay(date);
        _refreshTimer.Tick += async (_, _) =>
        {
            // Only today's timeline is refreshed, and never while a load runs, so ticks do not
            // cancel each other's loads.
            if (_date == DateTime.Today && !_isLoading)
                await LoadAsync();
        };
        Loaded += (_, _) => _refreshTimer.Start();
        Unloaded += (_, _) => _refreshTimer.Stop();
        Redraw();
    }

    public BitmapImage? GetThumbnail(string path) =>
        _thumbnails.TryGetValue(path, out var bitmap) ? bitmap : null;

    /// <summary>
    /// The group holding the event's time. When there is none, the event's day is reloaded in the
    /// background (its recording may not have been listed yet), so a later call can find it.
    /// </summary>
    public RecordingGroup? SerachGroup(AIEvent evt)
    {
        // The first match in start-time order wins. Example: a group from 12:00:00 to 12:05:00
        // takes an event at 11:59:52, 8 s before it, but not one at 11:59:45.
        var group = _groups.FirstOrDefault(g => g.start_time - EventLeadSec <= evt.event_time && evt.event_time <= g.end_time);
        if (group == null && !_isLoading)
        {
            var date = DateTimeOffset.FromUnixTimeSeconds(evt.event_time).LocalDateTime.Date;
            if (date != _date)
            {
                // The calendar is moved to the event's day and that day is loaded. This call still
                // returns null.
                _ = Calendar.SetSelectedDateAsync(date);
                ShowDay(date);
            }
            else
            {
                _ = LoadAsync();
            }
        }
        return group;
    }

    public RecordingGroup? GetNextGroup(RecordingGroup? current)
    {
        if (current == null)
            return null;
        // Relies on _groups being sorted by start time, so the first later start is the next
        // group. Groups compare by start time because a reload replaces the objects.
        return _groups.FirstOrDefault(g => g.start_time > current.start_time);
    }

    public void ScrollToTime(long unixTime)
    {
        // Centres the time in the viewport, with the offset floored at 0 near midnight. Times
        // outside the shown day clamp to its edges.
        TimelineScroll.ChangeView(Math.Max(0, ToX(unixTime) - TimelineScroll.ViewportWidth / 2), null, null);
    }

    private void ShowDay(DateTime date)
    {
        // What was shown belongs to another camera or day, so it goes before the new day loads.
        _date = date.Date;
        _groups = Array.Empty<RecordingGroup>();
        _events = Array.Empty<MergedAIEvent>();
        _thumbnails.Clear();
        Redraw();
        // Listeners get the empty list at once, so they also drop the previous day's events.
        TimelineUpdated?.Invoke(this, new TimelineUpdatedEventArg { Events = _events });
        _ = LoadAsync();
    }

    private async Task LoadAsync()
    {
        // Cancelling the previous load makes the newest call win. The older one returns without
        // writing its results.
        _loadCts?.Cancel();
        var cts = new CancellationTokenSource();
        _loadCts = cts;
        // Camera and date are copied, so the requests match the state when this load began even if
        // ShowDay changes them meanwhile.
        var camera = _camera;
        var date = _date;
        if (camera == null)
            return;

        _isLoading = true;
        LoadingRing.IsActive = true;
        try
        {
            var groups = await EllefenApiClient.GetRecordingGroupsAsync(camera, date.Year, date.Month, date.Day, cts.Token);
            var events = await EllefenApiClient.GetAIEventsAsync(camera, date.Year, date.Month, date.Day, cts.Token);
            // Cancellation can arrive after both requests have finished. This check keeps stale
            // results from replacing a newer day's.
            if (cts.IsCancellationRequested)
                return;

            // Sorted by start time, which GetNextGroup and the first-match lookup in SerachGroup
            // rely on.
            _groups = groups.OrderBy(g => g.start_time).ToList();
            _events = MergedAIEvent.MergeByMinute(events);
            Redraw();
            TimelineUpdated?.Invoke(this, new TimelineUpdatedEventArg { Events = _events });
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            Log.Error(ex, "RecordingTimelineControl LoadAsync failed.");
        }
        finally
        {
            // A newer load owns the flags once it has started.
            if (_loadCts == cts)
            {
                _isLoading = false;
                LoadingRing.IsActive = false;
            }
        }
    }

    private double ToX(long unixTime)
    {
        // The day starts at local midnight. For example, 01:30 maps to 90 × 2 = 180 px, and times
        // outside the day clamp to 0 or 2880.
        var dayStart = new DateTimeOffset(_date).ToUnixTimeSeconds();
        return Math.Clamp((unixTime - dayStart) / 60.0 * PixelsPerMinute, 0, TimelineCanvas.Width);
    }

    private static void Place(UIElement element, double left, double top)
    {
        Canvas.SetLeft(element, left);
        Canvas.SetTop(element, top);
    }

    private void Redraw()
    {
        TimelineCanvas.Children.Clear();

        for (var hour = 0; hour <= 24; hour++)
        {
            var x = hour * 60 * PixelsPerMinute;
            var tick = new Rectangle { Width = 1, Height = TimelineCanvas.Height, Fill = TickBrush };
            Place(tick, x, 0);
            TimelineCanvas.Children.Add(tick);
            // 25 ticks close both ends of the day, but only the 24 hour starts get a label, so
            // none sits past the end.
            if (hour < 24)
            {
                var label = new TextBlock { Text = $"{hour:00}:00", FontSize = 11, Foreground = TickBrush };
                Place(label, x + 3, 0);
                TimelineCanvas.Children.Add(label);
            }
        }

        foreach (var group in _groups)
        {
            var left = ToX(group.start_time);
            // A bar is at least 2 px wide, so a short group stays visible and tappable; 30 s alone
            // would be 1 px.
            var bar = new Border
            {
                Width = Math.Max(2, ToX(group.end_time) - left),
                Height = BarHeight,
                CornerRadius = new CornerRadius(2),
                Background = group.start_time == _playingGroup?.start_time ? PlayingBrush : GroupBrush,
            };
            ToolTipService.SetToolTip(bar, CreateToolTip(
                $"{EventList.FormatTime(group.start_time)} - {EventList.FormatTime(group.end_time)}",
                group.thumbnails.FirstOrDefault()?.path));
            bar.Tapped += (_, _) => GroupSelected?.Invoke(this, group);
            Place(bar, left, BarTop);
            TimelineCanvas.Children.Add(bar);
        }

        foreach (var evt in _events)
        {
            var marker = new Ellipse { Width = 10, Height = 10, Fill = EventBrush };
            ToolTipService.SetToolTip(marker, CreateToolTip(
                $"{EventList.FormatTime(evt.RepresentativeTime)} {EventList.FormatCount(evt.Count)}",
                evt.Representative.image_path));
            marker.Tapped += (_, _) => EventSelected?.Invoke(this, new EventSelectedEventArg { Event = evt });
            // Shifted by half of its 10 px width, so the marker centres on its time.
            Place(marker, ToX(evt.RepresentativeTime) - 5, MarkerTop);
            TimelineCanvas.Children.Add(marker);
        }
    }

    /// <summary>
    /// The tooltip shows the thumbnail, fetched when the tooltip first opens and then kept for the
    /// shown day.
    /// </summary>
    private ToolTip CreateToolTip(string text, string? imagePath)
    {
        var image = new Image { Width = 240, Stretch = Stretch.Uniform };
        var tip = new ToolTip
        {
            Content = new StackPanel { Spacing = 4, Children = { image, new TextBlock { Text = text } } }
        };
        if (!string.IsNullOrEmpty(imagePath))
        {
            // The thumbnail is fetched when the tooltip opens, not when it is built, so redrawing
            // a full day fetches nothing.
            tip.Opened += async (_, _) => image.Source = await LoadThumbnailAsync(imagePath);
        }
        return tip;
    }

    private async Task<BitmapImage?> LoadThumbnailAsync(string path)
    {
        // The cache is keyed by content path and cleared whenever a day is shown.
        if (_thumbnails.TryGetValue(path, out var cached))
            return cached;
        if (_camera == null)
            return null;

        try
        {
            var bytes = await EllefenApiClient.GetContentAsync(_camera, path);
            using var stream = new InMemoryRandomAccessStream();
            await stream.WriteAsync(bytes.AsBuffer());
            stream.Seek(0);
            // Decoded at 640 px wide rather than at full size, while the tooltip shows it 240 px
            // wide.
            var bitmap = new BitmapImage { DecodePixelWidth = 640 };
            await bitmap.SetSourceAsync(stream);
            _thumbnails[path] = bitmap;
            return bitmap;
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "RecordingTimelineControl thumbnail load failed. [{Path}]", path);
            // A failed thumbnail is not cached, so the next opening of the tooltip tries again.
            return null;
        }
    }
}
