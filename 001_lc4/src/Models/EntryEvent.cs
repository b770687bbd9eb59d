using System;

namespace lc4.Models
{
    /// <summary>Object that holds event information for each entry application</summary>
    public class EntryEvent
    {
        /// <summary>Event ID</summary>
        public string event_id { get; set; } = string.Empty;
    }
}
