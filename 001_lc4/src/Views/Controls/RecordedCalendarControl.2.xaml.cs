using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using lc4.Models;
using lc4.Services.Api;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Serilog;

namespace lc4.Views.Controls;

public sealed partial class RecordedCalendarControl : UserControl
{
    private HashSet<DateTime> _recordedDates = new();
    /// <summary>
    /// Day containers seen so far for the shown month, so highlights can be reapplied after an
    /// async refresh without waiting for the calendar to re-realize them.
    /// </summary>
    private readonly Dictionary<DateTime, CalendarViewDayItem> _realizedDayItems = new();
    /// <summary>
    /// Always the first day of the shown month; also used as the year and month sent to the
    /// recording-dates query.
    /// </summary>
    private DateTimeOffset _displayedMonth;
    private DateTime _selectedDate = DateTime.Today;
    private Camera? _camera;

    public DateTime SelectedDate => _selectedDate;

    public Camera? Camera
    {
        get => _camera;
        set
        {
            _camera = value;
            _ = RefreshCalendarHighlightsAsync();
        }
    }

    public event EventHandler<DateTime>? DateSelected;

    public RecordedCalendarControl()
    {
        InitializeComponent();
        SetDisplayedMonth(new DateTimeOffset(DateTime.Today), navigate: false);
        UpdateSelectedDateText(_selectedDate);
    }

    public async Task SetSelectedDateAsync(DateTime date)
    {
        _selectedDate = date.Date;
        UpdateSelectedDateText(_selectedDate);
        SetDisplayedMonth(new DateTimeOffset(_selectedDate));
        await RefreshCalendarHighlightsAsync();
    }

    private void SetDisplayedMonth(DateTimeOffset month, bool navigate = true)
    {
        // Min and max clamp the CalendarView to one month, so the custom prev/next buttons are the
        // only navigation.
        var firstOfMonth = new DateTimeOffset(new DateTime(month.Year, month.Month, 1));
        var lastOfMonth = firstOfMonth.AddMonths(1).AddDays(-1);
        _displayedMonth = firstOfMonth;
        RecordingCalendar.MinDate = firstOfMonth;
        RecordingCalendar.MaxDate = lastOfMonth;
        // The constructor skips SetDisplayDate, as the calendar starts on today anyway.
        if (navigate)
            RecordingCalendar.SetDisplayDate(firstOfMonth.DateTime);
        DisplayedMonthText.Text = $"{firstOfMonth.Year}年{firstOfMonth.Month}月";
        var now = DateTimeOffset.Now;
        // Navigation forward stops at the current month; later months cannot hold recordings.
        NextMonthButton.IsEnabled = firstOfMonth.Year < now.Year ||
                                    (firstOfMonth.Year == now.Year && firstOfMonth.Month < now.Month);
        // Containers from the previous range are stale; CalendarViewDayItemChanging refills the
        // map.
        _realizedDayItems.Clear();
    }

    private async void PrevMonthButton_Click(object sender, RoutedEventArgs e)
    {
        SetDisplayedMonth(_displayedMonth.AddMonths(-1));
        await RefreshCalendarHighlightsAsync();
    }

    private async void NextMonthButton_Click(object sender, RoutedEventArgs e)
    {
        SetDisplayedMonth(_displayedMonth.AddMonths(1));
        await RefreshCalendarHighlightsAsync();
    }

    private async void CalendarFlyout_Opening(object sender, object e)
    {
        // Reopening the flyout returns to the selected date's month, but only refetches when the
        // month differs.
        if (_displayedMonth.Year != _selectedDate.Year || _displayedMonth.Month != _selectedDate.Month)
        {
            SetDisplayedMonth(new DateTimeOffset(_selectedDate));
            await RefreshCalendarHighlightsAsync();
        }
    }

    private void RecordingCalendar_CalendarViewDayItemChanging(
        CalendarView sender, CalendarViewDayItemChangingEventArgs args)
    {
        var date = args.Item.Date.Date;
        _realizedDayItems[date] = args.Item;
        ApplyRecordingState(args.Item, date);
    }

    private void RecordingCalendar_SelectedDatesChanged(
        CalendarView sender, CalendarViewSelectedDatesChangedEventArgs args)
    {
        // Deselection arrives with no added dates and is ignored, keeping the last selected date.
        if (args.AddedDates.Count == 0) return;
        var selected = args.AddedDates[0].DateTime.Date;
        _selectedDate = selected;
        UpdateSelectedDateText(selected);
        CalendarFlyout.Hide();
        DateSelected?.Invoke(this, selected);
    }

    private void UpdateSelectedDateText(DateTime date) =>
        SelectedDateText.Text = $"{date.Year}年{date.Month}月{date.Day}日";

    private async Task RefreshCalendarHighlightsAsync()
    {
        if (_camera == null) return;
        try
        {
            var year = _displayedMonth.Year;
            var month = _displayedMonth.Month;
            var days = await EllefenApiClient.GetRecordingDatesAsync(_camera, year, month);
            // The API returns day numbers of the month; an out-of-range day throws and is caught
            // below, leaving the previous highlights.
            _recordedDates = days.Select(d => new DateTime(year, month, d)).ToHashSet();

            // Only days already realized need updating here; others get their state when they are
            // realized.
            foreach (var (date, item) in _realizedDayItems)
                ApplyRecordingState(item, date);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "RecordingCalendarControl RefreshCalendarHighlightsAsync failed.");
        }
    }

    private void ApplyRecordingState(CalendarViewDayItem item, DateTime date)
    {
        var isRecorded = _recordedDates.Contains(date);
        var isToday = date == DateTime.Today;

        // Explicitly reset every field, as containers are recycled and may carry another day's
        // brushes.
        item.IsBlackout = false;
        item.Background = isRecorded
            ? (Brush)Resources["AccentSoftBrush"]
            : null;
        item.BorderBrush = isToday
            ? (Brush)Resources["AccentBrush"]
            : null;
    }
}
