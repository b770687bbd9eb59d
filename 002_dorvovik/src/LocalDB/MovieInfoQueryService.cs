using Microsoft.EntityFrameworkCore;

namespace dorvovik.LocalDB
{
    /// <summary>
    /// Represents a merged movie record that combines one or more recorded segments into a continuous time slice.
    /// </summary>
    public class ContinuousVideoInfo
    {
        /// <summary>
        /// Gets or sets the related camera identifier for this recording block.
        /// </summary>
        public int CameraNo { get; set; }
        /// <summary>
        /// Gets or sets the earliest capture timestamp included in this continuous movie block.
        /// </summary>
        public long StartTime { get; set; }
        /// <summary>
        /// Gets or sets the latest capture timestamp included in this continuous movie block.
        /// </summary>
        public long EndTime { get; set; }
        /// <summary>
        /// Gets or sets the local file path of the thumbnail image for this block.
        /// </summary>
        public string ThumbnailPath { get; set; } = string.Empty;
        /// <summary>
        /// Gets or sets the AI detection events that fall inside this block.
        /// </summary>
        public List<LocalDBContext.AiDetectionEvent> AiDetectionEvents { get; set; } = new();
    }

    /// <summary>
    /// Aggregates movie records and AI detection events that fall inside the same half-hour window.
    /// </summary>
    public class HalfHourSlotInfo
    {
        /// <summary>
        /// Gets or sets the related camera identifier for this half-hour block.
        /// </summary>
        public int CameraNo { get; set; }
        /// <summary>
        /// Gets or sets the inclusive start timestamp of the half-hour block.
        /// </summary>
        public long StartTime { get; set; }
        /// <summary>
        /// Gets or sets the exclusive end timestamp of the half-hour block.
        /// </summary>
        public long EndTime { get; set; }
        /// <summary>
        /// Gets or sets all continuous movie sections found within this block.
        /// </summary>
        public List<ContinuousVideoInfo> Videos { get; set; } = new();
        /// <summary>
        /// Gets or sets all AI detection events found within this block.
        /// </summary>
        public List<LocalDBContext.AiDetectionEvent> Events { get; set; } = new();
    }

    /// <summary>
    /// Provides query and aggregation logic for movie metadata stored in the local database.
    /// </summary>
    public static partial class MovieInfoQueryService
    {
        // 1800 seconds = 30 minutes (半小時)
        private const long HalfHourSeconds = 30 * 60;

        /// <summary>
        /// Queries movie records and AI detection events for the requested time range, then groups them into 30-minute slots.
        /// </summary>
        /// <param name="db">The local database context used to read recorded data.</param>
        /// <param name="cameraNo">The related camera identifier for the query.</param>
        /// <param name="rangeStartTime">The inclusive range start timestamp in Unix seconds.</param>
        /// <param name="rangeEndTime">The inclusive range end timestamp in Unix seconds.</param>
        /// <param name="gapThresholdSeconds">The maximum allowed gap in seconds for movie segments to be considered part of the same continuous recording.</param>
        /// <returns>A list of half-hour blocks containing continuous movie clips and detection events.</returns>
        public static async Task<List<HalfHourSlotInfo>> GetHalfHourSlotsAsync(
            LocalDBContext db,
            int cameraNo,
            long rangeStartTime,
            long rangeEndTime,
            long gapThresholdSeconds)
        {
            // The StartTime ordering is required because GroupIntoContinuousVideos compares each
            // segment only with the one before it. Only StartTime is tested against the range.
            var segments = await db.MovieInfos
                .Where(m => m.CameraNo == cameraNo
                         && m.StartTime >= rangeStartTime
                         && m.StartTime <= rangeEndTime)
                .OrderBy(m => m.StartTime)
                .ToListAsync();

            // Events use the same inclusive range on EventTime. An event can fall in a slot that
            // has no video.
            var events = await db.AiDetectionEvents
                .Where(e => e.CameraNo == cameraNo
                         && e.EventTime >= rangeStartTime
                         && e.EventTime <= rangeEndTime)
                .OrderBy(e => e.EventTime)
                .ToListAsync();

            return BuildHalfHourSlots(cameraNo, segments, events, gapThresholdSeconds);
        }

        /// <summary>
        /// Builds 30-minute query results from movie records and AI detection events without querying the database.
        /// </summary>
        /// <param name="cameraNo">The related camera identifier for the query.</param>
        /// <param name="segments">The movie records to group into continuous video clips.</param>
        /// <param name="events">The AI detection events to associate with the generated half-hour blocks.</param>
        /// <param name="gapThresholdSeconds">The maximum allowed gap in seconds for movie segments to be considered part of the same continuous recording.</param>
        /// <returns>A list of half-hour blocks containing continuous movie clips and detection events.</returns>
        internal static List<HalfHourSlotInfo> BuildHalfHourSlots(
            int cameraNo,
            List<LocalDBContext.MovieInfo> segments,
            List<LocalDBContext.AiDetectionEvent> events,
            long gapThresholdSeconds)
        {
            // Each continuous video is filed under the slot of its StartTime only. Its EndTime can
            // pass the slot's EndTime when its last segment runs past the boundary.
            var continuousVideos = GroupIntoContinuousVideos(segments, gapThresholdSeconds);
            var videosBySlot = continuousVideos.ToLookup(v => GetHalfHourSlot(v.StartTime));
            // Example: EventTime 3700 gives slot 3700 / 1800 = 2, a slot spanning 3600 to 5400.
            var eventsBySlot = events.ToLookup(e => GetHalfHourSlot(e.EventTime));

            // The union keeps each slot key once. A slot with only videos or only events still
            // appears, with the other list empty, because a lookup returns an empty sequence for a
            // missing key. Slots with neither are not emitted, and both inputs empty give an empty
            // list. The per-slot OrderBy keeps each list sorted even when a caller passes unsorted
            // input.
            return videosBySlot.Select(g => g.Key)
                .Union(eventsBySlot.Select(g => g.Key))
                .OrderBy(k => k)
                .Select(k => new HalfHourSlotInfo
                {
                    CameraNo = cameraNo,
                    StartTime = k * HalfHourSeconds,
                    EndTime = (k + 1) * HalfHourSeconds,
                    Videos = videosBySlot[k].OrderBy(v => v.StartTime).ToList(),
                    Events = eventsBySlot[k].OrderBy(e => e.EventTime).ToList()
                })
                .ToList();
        }

        /// <summary>
        /// Groups chronologically ordered movie records into continuous clips using slot crossing and time-gap rules.
        /// </summary>
        /// <param name="segments">The movie records to evaluate for continuity.</param>
        /// <param name="gapThresholdSeconds">The maximum allowed gap in seconds between adjacent segments in the same clip.</param>
        /// <returns>A list of continuous movie clips, or an empty list when no segments are provided.</returns>
        internal static List<ContinuousVideoInfo> GroupIntoContinuousVideos(
            List<LocalDBContext.MovieInfo> segments,
            long gapThresholdSeconds)
        {
            // Precondition: segments are sorted by StartTime.
            var result = new List<ContinuousVideoInfo>();
            if (segments.Count == 0) return result;

            // group is never empty when built. It starts with the first segment and gets curr
            // right after each reset.
            var group = new List<LocalDBContext.MovieInfo> { segments[0] };

            for (int i = 1; i < segments.Count; i++)
            {
                var prev = segments[i - 1];
                var curr = segments[i];

                // The gap runs from the previous end to the next start, and a gap equal to the
                // threshold splits. With a threshold of 60 and prev ending at 100, curr splits if
                // it starts at 160 and joins if it starts at 159. Overlapping segments give a
                // negative gap and stay together.
                bool tooBigGap = (curr.StartTime - prev.EndTime) >= gapThresholdSeconds;
                // Because of this split, segments in one group always share their start slot.
                bool crossHalfHour = GetHalfHourSlot(prev.StartTime) != GetHalfHourSlot(curr.StartTime);

                if (tooBigGap || crossHalfHour)
                {
                    result.Add(BuildVideoInfo(group));
                    group = new List<LocalDBContext.MovieInfo>();
                }

                group.Add(curr);
            }

            // The loop only adds a group when a later segment breaks it, so the last group is
            // added here.
            result.Add(BuildVideoInfo(group));
            return result;
        }

        /// <summary>
        /// Calculates the zero-based 30-minute slot index for a Unix timestamp.
        /// </summary>
        /// <param name="unixSeconds">The Unix timestamp in seconds.</param>
        /// <returns>The slot index for the supplied timestamp.</returns>
        private static long GetHalfHourSlot(long unixSeconds) => unixSeconds / HalfHourSeconds;

        /// <summary>
        /// Collapses a chronologically ordered group of movie records into one continuous movie summary, using the first segment's start time and the latest end time of its segments.
        /// </summary>
        /// <param name="group">The chronologically ordered movie records in the clip.</param>
        /// <returns>The merged continuous movie summary.</returns>
        private static ContinuousVideoInfo BuildVideoInfo(List<LocalDBContext.MovieInfo> group) => new()
        {
            CameraNo = group[0].CameraNo,
            StartTime = group[0].StartTime,
            EndTime = group.Max(m => m.EndTime),  // an earlier, longer segment can end after the last one
            ThumbnailPath = group[0].ThumbnailPath,
        };
    }
}
