using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using static dorvovik.LocalDB.LocalDBContext;

namespace dorvovik.LocalDB;

/// <summary>
/// MovieInfo テーブルから指定時間範囲の連続動画リストを取得するサービス。
/// </summary>
public static partial class MovieInfoQueryService
{
    /// <summary>
    /// 指定範囲内の MovieInfo を取得し、連続動画リストに変換します。
    /// </summary>
    public static async Task<List<ContinuousVideoInfo>> GetContinuousVideosAsync(
        LocalDBContext db,
        int cameraNo,
        long rangeStartTime,
        long rangeEndTime,
        long gapThresholdSeconds)
    {
        var segments = await db.MovieInfos
            .Where(m => m.CameraNo == cameraNo
                     && m.StartTime >= rangeStartTime
                     && m.StartTime <= rangeEndTime)
            .OrderBy(m => m.StartTime)
            .ToListAsync();

        // Retrieve AiDetectionEvents within the range
        var events = await db.AiDetectionEvents
            .Where(e => e.CameraNo == cameraNo
                     && e.EventTime >= rangeStartTime
                     && e.EventTime <= rangeEndTime)
            .OrderBy(e => e.EventTime)
            .ToListAsync();

        // Both lists are already sorted by time, which grouping and event matching rely on.
        var videos = GroupIntoContinuousVideos(segments, gapThresholdSeconds);
        AttachAiDetectionEvents(videos, events);

        return videos;
    }

    /// <summary>
    /// Associates AiDetectionEvent instances with their corresponding ContinuousVideoInfo by matching event
    /// times to video segments.
    /// </summary>
    /// <remarks>This method updates the provided list of ContinuousVideoInfo instances by appending each
    /// AiDetectionEvent to the AiDetectionEvents collection of the matching video segment. Events that do not fall
    /// within any segment are ignored. Both input collections are expected to be sorted in ascending order by time for
    /// correct matching behavior.</remarks>
    /// <param name="videos">A list of video segment information objects to which detection events will be attached. Each segment is
    /// evaluated in order and updated in place.</param>
    /// <param name="events">A list of AI detection events to be distributed among the video segments. Events must be sorted by time.</param>
    private static void AttachAiDetectionEvents(List<ContinuousVideoInfo> videos, List<AiDetectionEvent> events)
    {
        // Single forward pass: idx only advances, so events must be sorted by time.
        int idx = 0;

        foreach (var evt in events)
        {
            // Move to the next segment with an EndTime greater than or equal to the event time
            while (idx < videos.Count && evt.EventTime > videos[idx].EndTime)
                idx++;

            if (idx >= videos.Count)
                break;  // The event is after all segments

            // If the current segment's StartTime is less than the event time, the event was included.
            if (evt.EventTime >= videos[idx].StartTime)
                videos[idx].AiDetectionEvents.Add(evt);
        }
    }
}
