using dorvovik.Util;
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
/// EF Core context over the local SQLite file; the tables are created by raw SQL in
/// InitializeAsync, not by migrations.
/// </summary>
public class LocalDBContext : DbContext
{
    public class MovieInfo
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public int CameraNo { get; set; }
        public long StartTime { get; set; }
        public long EndTime { get; set; }
        public double Duration { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
        public string Codec { get; set; } = "";
        public string MoviePath { get; set; } = string.Empty;
        public string ThumbnailPath { get; set; } = string.Empty;
        public long MovieSize { get; set; }
        public long ThumbnailSize { get; set; }
        public bool Discontinuity { get; set; }
    }

    public class AiDetectionEvent
    {
        public string EventId { get; set; } = Guid.NewGuid().ToString();
        public int CameraNo { get; set; }
        /// <summary>
        /// Unix time in seconds.
        /// </summary>
        public long EventTime { get; set; }  // Unix時刻（秒）
        public string ImagePath { get; set; } = string.Empty;
        public int ImageSize { get; set; }
        public string Parameters { get; set; } = string.Empty;  // JSON
    }

    public DbSet<MovieInfo> MovieInfos { get; set; }
    public DbSet<AiDetectionEvent> AiDetectionEvents { get; set; }
    private readonly string _dataSourcePath;
    
    public LocalDBContext(string dataSourcePath)
    {
        _dataSourcePath = dataSourcePath;
    }

    protected override void OnConfiguring(DbContextOptionsBuilder options)
    {
        options.UseSqlite($"Data Source={_dataSourcePath}", o =>
        {
            o.CommandTimeout(30);
        });
    }

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        modelBuilder.Entity<MovieInfo>().HasKey(x => x.Id);
        modelBuilder.Entity<MovieInfo>().HasIndex(x => new { x.CameraNo, x.StartTime });
        // Stored as 0 or 1 to match the table's CHECK constraint.
        modelBuilder.Entity<MovieInfo>().Property(x => x.Discontinuity).HasConversion<int>();

        modelBuilder.Entity<AiDetectionEvent>().HasKey(x => x.EventId);
        modelBuilder.Entity<AiDetectionEvent>().HasIndex(x => new { x.CameraNo, x.EventTime });
        // Matches the column's SQL default so a missing value reads as an empty JSON object.
        modelBuilder.Entity<AiDetectionEvent>().Property(x => x.Parameters).HasDefaultValue("{}");
    }

    /// <summary>
    /// The connection is opened here and always closed, even when a statement fails.
    /// </summary>
    public async Task InitializeAsync()
    {
        var conn = (SqliteConnection)Database.GetDbConnection();
        await conn.OpenAsync();
        var sqls = new[]
        {
            "PRAGMA journal_mode=WAL;",
            @"CREATE TABLE IF NOT EXISTS MovieInfos (
    Id             TEXT    PRIMARY KEY,
    CameraNo       INTEGER NOT NULL,
    StartTime      INTEGER NOT NULL,
    EndTime        INTEGER NOT NULL,
    Duration       REAL    NOT NULL,
    Width          INTEGER NOT NULL,
    Height         INTEGER NOT NULL,
    Codec          TEXT    NOT NULL,
    MoviePath      TEXT    NOT NULL,
    ThumbnailPath  TEXT    NOT NULL,
    MovieSize      INTEGER NOT NULL,
    ThumbnailSize  INTEGER NOT NULL,
    Discontinuity  INTEGER NOT NULL CHECK (Discontinuity IN (0, 1))
);",
            "CREATE INDEX IF NOT EXISTS idx_movieinfos_camera_time ON MovieInfos(CameraNo, StartTime);",
            @"CREATE TABLE IF NOT EXISTS AiDetectionEvents (
    EventId        TEXT    PRIMARY KEY,
    CameraNo       INTEGER NOT NULL,
    EventTime      INTEGER NOT NULL,
    ImagePath      TEXT    NOT NULL,
    ImageSize      INTEGER NOT NULL,
    Parameters     TEXT    NOT NULL DEFAULT '{}'
);",
            "CREATE INDEX IF NOT EXISTS idx_events_camera_time ON AiDetectionEvents(CameraNo, EventTime);",
        };

        try
        {
            foreach (var sql in sqls)
            {   
                using var cmd = conn.CreateCommand();
                cmd.CommandText = sql;
                await cmd.ExecuteNonQueryAsync();
            }
        }
        finally
        {
            await conn.CloseAsync();
        }
    }

    /// <summary>
    /// Creates the tables if needed, then on Linux restricts the file to owner and group
    /// read/write.
    /// </summary>
    public static async Task CreateDBAsync(string dbFilePath)
    {
        using var db = new LocalDBContext(dbFilePath);
        await db.InitializeAsync();

        // Change the file permissions of the DB file (only keep RW)
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
        {
            File.SetUnixFileMode(dbFilePath,
                 UnixFileMode.GroupWrite | UnixFileMode.GroupRead
                 | UnixFileMode.UserWrite | UnixFileMode.UserRead);

            // WAL and shared-memory files only exist while connections are open, so they are
            // changed only if present.
            foreach (var suffix in new[] { "-wal", "-shm" })
            {
                string filePath = dbFilePath + suffix;
                if (File.Exists(filePath))
                {
                    File.SetUnixFileMode(filePath, UnixFileMode.GroupWrite | UnixFileMode.GroupRead
                        | UnixFileMode.UserWrite | UnixFileMode.UserRead);
                }
            }
        }
    }
}

/// <summary>
/// One continuous stretch of recording with the detection events that fall inside it.
/// </summary>
public class ContinuousVideoInfo
{
    public int CameraNo { get; set; }
    public long StartTime { get; set; }
    public long EndTime { get; set; }
    public string ThumbnailPath { get; set; } = string.Empty;
    public List<AiDetectionEvent> AiDetectionEvents { get; set; } = new();
}

/// <summary>
/// MovieInfo テーブルから指定時間範囲の連続動画リストを取得するサービス。
/// </summary>
public static class MovieInfoQueryService
{
    private const long HalfHourSeconds = 30 * 60;  // 1800秒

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
    /// MovieInfo リストを ContinuousVideoInfo リストに変換します。
    /// </summary>
    internal static List<ContinuousVideoInfo> GroupIntoContinuousVideos(
        List<MovieInfo> segments,
        long gapThresholdSeconds)
    {
        var videos = new List<ContinuousVideoInfo>();
        // No segments yields an empty list, never one empty video.
        if (segments.Count == 0) return videos;

        var group = new List<MovieInfo> { segments[0] };

        for (int i = 1; i < segments.Count; i++)
        {
            var prev = segments[i - 1];
            var curr = segments[i];

            // Example with threshold 60: a segment ending at 1000 and one starting at 1060 split;
            // one starting at 1059 join.
            var gap = curr.StartTime - prev.EndTime;
            var isGapChanged = (gap >= gapThresholdSeconds);
            // Videos never cross a half-hour boundary: starts at 1799 and 1800 fall in slots 0 and
            // 1 and split.
            var isNewHalfHourSlot = GetHalfHourSlot(prev.StartTime) != GetHalfHourSlot(curr.StartTime);
            if (isGapChanged || isNewHalfHourSlot)
            {
                videos.Add(BuildVideoInfo(group));
                group = new List<MovieInfo>();
            }

            group.Add(curr);
        }

        // The last group is always non-empty here, since the loop adds curr after any split.
        videos.Add(BuildVideoInfo(group));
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

    /// <summary>
    /// Returns the half-hour time slot index for the specified Unix timestamp, where each slot represents a 30-minute
    /// interval.
    /// </summary>
    /// <param name="unixSeconds">The Unix timestamp, in seconds since January 1, 1970 (UTC), to convert into a half-hour slot index.</param>
    /// <returns>A long integer representing the zero-based index of the half-hour slot containing the specified timestamp.</returns>
    private static long GetHalfHourSlot(long unixSeconds)
    {
        // Example: 3600 / 1800 = slot 2; slots are aligned to UTC half hours.
        return unixSeconds / HalfHourSeconds;
    }

    /// <summary>
    /// Creates a new <see cref="ContinuousVideoInfo"/> from the given group of movie segments.
    /// </summary>
    private static ContinuousVideoInfo BuildVideoInfo(List<MovieInfo> group)
    {
        return new ContinuousVideoInfo
        {
            CameraNo = group[0].CameraNo,
            StartTime = group[0].StartTime,
            EndTime = group[group.Count - 1].EndTime,
            ThumbnailPath = group[0].ThumbnailPath
        };
    }
}
