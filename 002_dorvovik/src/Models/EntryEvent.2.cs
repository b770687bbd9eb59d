using System.Text.Json;

namespace dorvovik.Models;

public class EntryEvent
{
    /// <summary>
    /// Unix time in seconds.
    /// </summary>
    public long timestamp { get; set; }
    public string? image_data { get; set; }
    public string parameters { get; set; } = string.Empty;
    public string? event_id { get; set; }
}
