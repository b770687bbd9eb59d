using System;
using System.Collections.Generic;
using lc4.Models;
using Microsoft.UI.Xaml.Controls;

namespace lc4.Views.Controls;

/// <summary>
/// The AI events of the shown day, one row per minute (time of the first event and the number of
/// events in that minute). Clicking a row raises EventSelected.
/// </summary>
public sealed partial class EventList : UserControl
{
    private IReadOnlyList<MergedAIEvent> _events = Array.Empty<MergedAIEvent>();

    public event EventHandler<MergedAIEvent>? EventSelected;

    /// <summary>
    /// Never null: null is stored as an empty list.
    /// </summary>
    public IReadOnlyList<MergedAIEvent> Events
    {
        get => _events;
        set
        {
            _events = value ?? Array.Empty<MergedAIEvent>();
            EventListView.ItemsSource = _events;
        }
    }

    public EventList()
    {
        InitializeComponent();
    }

    public static string FormatTime(long unixTime) =>
        DateTimeOffset.FromUnixTimeSeconds(unixTime).ToLocalTime().ToString("HH:mm:ss");

    public static string FormatCount(int count) => count > 1 ? $"×{count}" : string.Empty;

    private void EventListView_ItemClick(object sender, ItemClickEventArgs e)
    {
        if (e.ClickedItem is MergedAIEvent evt)
        {
            EventSelected?.Invoke(this, evt);
        }
    }
}
