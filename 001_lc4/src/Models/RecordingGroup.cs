using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace lc4.Models
{
    public class RecordingGroup
    {
        /// <summary>Start time: UNIXTIME</summary>
        public long start_time { get; set; }
        /// <summary>End time: UNIXTIME</summary>
        public long end_time { get; set; }
        /// <summary>Duration from the first movie's start time to the last movie's end time</summary>
        public long duration { get; set; }
        /// <summary>Number of movies included in this group</summary>
        public int segment_count { get; set; }
        /// <summary>Thumbnail list</summary>
        public IReadOnlyList<Thumbnail> thumbnails { get; set; } = Array.Empty<Thumbnail>();
        /// <summary>List of movie IDs associated with this group</summary>
        public IReadOnlyList<string> movie_ids { get; set; } = Array.Empty<string>();
        /// <summary>Associated camera</summary>
        [JsonIgnore]
        public Camera Camera { get; set; }
        /// <summary>Indicates whether this group is selected in the UI</summary>
        [JsonIgnore]
        public bool IsSelected { get; set; } = false;
    }
}
