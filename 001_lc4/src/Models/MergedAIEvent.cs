using System.Collections.Generic;
using System.Linq;

namespace lc4.Models
{
    /// <summary>
    /// Represents a representative event obtained by grouping AIEvents by minute.
    /// </summary>
    public sealed class MergedAIEvent
    {
        /// <summary>Representative event time (earliest time within the minute)</summary>
        public long RepresentativeTime { get; init; }
        /// <summary>Number of events included in this minute</summary>
        public int Count { get; init; }
        /// <summary>Representative AIEvent (the earliest one within the minute)</summary>
        public AIEvent Representative { get; init; } = null!;

        /// <summary>
        /// Groups the given events by minute and returns a list of representative events sorted by ascending time.
        /// </summary>
        public static List<MergedAIEvent> MergeByMinute(IReadOnlyList<AIEvent> events)
        {
            // Integer division puts 120..179 in one bucket and 180 in the next, so buckets follow
            // clock minutes in UTC, not 60 seconds from the first event. Negative times round
            // toward zero, so -59..59 share bucket 0.
            return events
                .GroupBy(e => e.event_time / 60) // 60-second chunks
                .Select(g =>
                {
                    // For events with the same earliest time, the stable sort keeps the one that
                    // came first in the input.
                    var first = g.OrderBy(e => e.event_time).First();
                    return new MergedAIEvent
                    {
                        RepresentativeTime = g.Min(e => e.event_time),
                        Count = g.Count(),
                        Representative = first
                    };
                })
                .OrderBy(m => m.RepresentativeTime)
                .ToList();
        }
    }
}
