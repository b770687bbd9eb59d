using System.Text.Json.Serialization;

namespace lc4.Models
{
    public class AIEvent
    {
        /// <summary>Event unique identifier (UUID)</summary>
        public string event_id { get; set; } = string.Empty;
        /// <summary>Camera number that detected the event</summary>
        public int camera_no { get; set; }
        /// <summary>Event detection time (UNIXTIME)</summary>
        public long event_time { get; set; }
        /// <summary>Path to the event notification image</summary>
        public string image_path { get; set; } = string.Empty;
        /// <summary>AI event parameters (JSON string)</summary>
        public string parameters { get; set; } = string.Empty;
        /// <summary>Camera information associated with the event</summary>
        [JsonIgnore]
        public Camera Camera { get; set; }
    }
}
