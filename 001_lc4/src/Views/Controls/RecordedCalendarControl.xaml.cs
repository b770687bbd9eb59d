/*
 * Shows a one-month calendar in a flyout for picking a date, highlighting the days on which the
 * current camera has recordings and marking today. The displayed month is kept as a one-month
 * MinDate–MaxDate window that the previous and next buttons move, never past the current month.
 * Whenever the month or camera changes, the recorded day numbers are fetched for that month and
 * applied to every day item the calendar has realized. A user pick updates the text, closes the
 * flyout and raises DateSelected, while SetSelectedDateAsync changes the selection without raising
 * it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using lc4.Models;
using lc4.Services.Api;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Serilog;

namespace lc4.Views.Controls;

public sealed partial class RecordedCalendarControl : UserControl
{
    public event EventHandler<DateTime>? DateSelected;

    private DateTimeOffset _displayedMonth;
    /// <summary>
    /// Full dates of the displayed month that have recordings; rebuilt, not merged, on each
    /// refresh.
    /// </summary>
    private HashSet<DateTime> _recordedDates = new();
    /// <summary>
    /// Day items reported by the calendar for the current month, so highlights can be re-applied to
    /// them once an asynchronous fetch completes.
    /// </summary>
    private readonly Dictionary<DateTime, CalendarViewDayItem> _realizedDayItems = new();
    private Camera? _camera;
    private DateTime _selectedDate = DateTime.Today;
    private bool _isUpdatingSelectedDate;

    public DateTime SelectedDate => _selectedDate;

    public Camera? Camera
    {
        get => _camera;
        set
        {
            _camera = value;
            // Fire-and-forget refresh; RefreshCalendarHighlightsAsync catches and logs its own
            // failures.
            _ = RefreshCalendarHighlightsAsync();
        }
    }

    public RecordedCalendarControl()
    {
        InitializeComponent();
        SetDisplayedMonth(new DateTimeOffset(DateTime.Today), navigate: false);
        UpdateSelectedDateText(_selectedDate);
    }

    public async Task SetSelectedDateAsync(DateTime date)
    {
        // Set so the SelectedDatesChanged handler ignores the selection changes made below and
        // DateSelected is not raised. It stays set until the refresh completes, so user picks
        // during that time are ignored too.
        _isUpdatingSelectedDate = true;
        try
        {
            _selectedDate = date.Date;
            UpdateSelectedDateText(_selectedDate);
            SetDisplayedMonth(new DateTimeOffset(_selectedDate), navigate: true);
            RecordingCalendar.SelectedDates.Clear();
            RecordingCalendar.SelectedDates.Add(new DateTimeOffset(_selectedDate));
            await RefreshCalendarHighlightsAsync();
        }
        finally
        {
            _isUpdatingSelectedDate = false;
        }
    }

    private void SetDisplayedMonth(DateTimeOffset month, bool navigate = true)
    {
        var first = new DateTimeOffset(new DateTime(month.Year, month.Month, 1));
        // Last day of the month, e.g. 2024-02-01 gives 2024-02-29, so the calendar shows only that
        // month.
        var last = first.AddMonths(1).AddDays(-1);
        _displayedMonth = first;
        RecordingCalendar.MinDate = first;
        RecordingCalendar.MaxDate = last;
        if (navigate)
            RecordingCalendar.SetDisplayDate(first.DateTime);
        DisplayedMonthText.Text = $"{first.Year}年{first.Month}月";

        var now = DateTimeOffset.Now;
        // The next button is enabled only while the displayed month is before the current month.
        NextMonthButton.IsEnabled = first.Year < now.Year || (first.Year == now.Year && first.Month < now.Month);
        // Items from the previous month no longer apply; the map is refilled as the calendar
        // reports day items again.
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

    private async void CalendarFlyout_Opening(object? sender, object e)
    {
        // Re-centers on the selected date only when the user has paged to another month since the
        // last selection.
        if (_displayedMonth.Year != _selectedDate.Year || _displayedMonth.Month != _selectedDate.Month)
        {
            SetDisplayedMonth(new DateTimeOffset(_selectedDate));
            await RefreshCalendarHighlightsAsync();
        }
    }

    private void RecordingCalendar_CalendarViewDayItemChanging(
        CalendarView sender,
        CalendarViewDayItemChangingEventArgs args)
    {
        var date = args.Item.Date.Date;
        _realizedDayItems[date] = args.Item;
        ApplyRecordingState(args.Item, date);
    }

    private void RecordingCalendar_SelectedDatesChanged(
        CalendarView sender,
        CalendarViewSelectedDatesChangedEventArgs args)
    {
        if (_isUpdatingSelectedDate) return;
        // A change that only removes dates has nothing to select.
        if (args.AddedDates.Count == 0) return;

        var date = args.AddedDates[0].DateTime.Date;
        _selectedDate = date;
        UpdateSelectedDateText(date);
        CalendarFlyout.Hide();
        DateSelected?.Invoke(this, date);
    }

    private void UpdateSelectedDateText(DateTime date)
    {
        SelectedDateText.Text = $"{date.Year}年{date.Month}月{date.Day}日";
    }

    private async Task RefreshCalendarHighlightsAsync()
    {
        if (_camera is null) return;

        try
        {
            // Read before the await, so the returned day numbers are combined with the month they
            // were requested for; a reply for a month paged away from meanwhile is dropped.
            var year = _displayedMonth.Year;
            var month = _displayedMonth.Month;
            var days = await EllefenApiClient.GetRecordingDatesAsync(_camera, year, month);
            if (_displayedMonth.Year != year || _displayedMonth.Month != month) return;
            // Day numbers are combined with the requested month, e.g. [3, 15] for May 2024 gives
            // 2024-05-03 and 2024-05-15; a day outside the month throws and is logged by the catch
            // below.
            _recordedDates = days.Select(d => new DateTime(year, month, d)).ToHashSet();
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
        var hasRecording = _recordedDates.Contains(date);
        var isToday = date == DateTime.Today;

        // Every day item is reset, so a container reused for another date loses any earlier
        // styling.
        item.IsBlackout = false;
        item.Background = hasRecording
            ? (Brush)Resources["AccentSoftBrush"]
            : null;
        item.BorderBrush = isToday
            ? (Brush)Resources["AccentBrush"]
            : null;
    }
}
