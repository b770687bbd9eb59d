/*
 * Carries one event's parameters text, timestamp, optional image data and optional event id.
 */
namespace dorvovik.Models
{
    public class EntryEvent
    {
        public string parameters { get; set; } = string.Empty;
        public long timestamp { get; set; } = 0;
        public string? image_data { get; set; } = null;

        public string? event_id { get; set; }
    }
}
