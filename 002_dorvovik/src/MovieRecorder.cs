using dorvovik.FFMpeg;
using dorvovik.LocalDB;
using dorvovik.Models;
using dorvovik.Util;
using Microsoft.EntityFrameworkCore;

namespace dorvovik
{
    /// <summary>
    /// Writes the MPEG-TS stream to segment files of MovieDurationSec under
    /// {RecordingStorageRootPath}/Movie/{camera no}/{yyyyMMdd}/ while recording. A segment starts at
    /// a video key frame and begins with the latest PAT and PMT, so each file plays on its own.
    /// Each closed segment gets a thumbnail (the frame at its start) and one MovieInfos row; the
    /// first segment after a gap is marked Discontinuity. With storage_limit_mb set, the oldest
    /// segments are deleted until the recorded total fits.
    /// </summary>
    public class MovieRecorder : IDisposable
    {
        private const int TSPacketSize = 188;

        public string BoxId { get; set; } = "";
        public int CameraNo { get; set; }
        public int MovieDurationSec { get; set; } = 30;
        public string LocalDBFilePath { get; set; } = "";
        public bool EnableRecordMovie { get; set; } = true;

        /// <summary>
        /// The latest JPEG frame; the one current when a segment starts becomes its thumbnail.
        /// </summary>
        public byte[]? ThumbnailImage { get; set; }

        public bool IsRecording { get; private set; }

        /// <summary>
        /// Mount root + storage path; null until the storage is ready.
        /// </summary>
        public string? RecordingStorageRootPath { get; private set; }

        private class Segment
        {
            public Guid Id = Guid.NewGuid();
            public string MoviePath = "";
            public FileStream? File;
            public DateTimeOffset Start;
            public DateTimeOffset End;
            public byte[]? Thumbnail;
            public bool Discontinuity;
            public string Codec = "";
            public long FirstPts = -1;
            public long LastPts = -1;
        }

        private readonly object _lock = new();
        private RecordingStorage? _storage;
        private Segment? _segment;
        private bool _discontinuity = true;
        private System.Threading.Timer? _stopTimer;
        private DateTime _stopAt; // MaxValue while recording until stopped
        private Task _pending = Task.CompletedTask;

        // From the stream: the last PAT and PMT packets, the PMT pid, the video pid and codec.
        private byte[]? _pat;
        private byte[]? _pmt;
        private int _pmtPid = -1;
        private int _videoPid = -1;
        private string _codec = "";
        private long _lastVideoPts = -1;

        public async Task SetRecordingStorageAsync(RecordingStorage storage)
        {
            _storage = storage;
            try
            {
                string root = MountUtil.MountRootPath;
                if (root.Length > 0)
                {
                    await MountUtil.MountAsync(storage, root);
                }
                string path = Path.Combine(root, (storage.path ?? "").TrimStart('/', '\\'));
                Directory.CreateDirectory(path);
                RecordingStorageRootPath = PathNormalizer.Normalize(path);
                Log.Info($"Recording storage: {RecordingStorageRootPath}");
            }
            catch (Exception ex)
            {
                Log.Error("Recording storage is not available! " + ex.Message);
                RecordingStorageRootPath = null;
            }
        }

        /// <summary>
        /// Starts recording, or keeps it going; durationSec &gt; 0 stops it after that many
        /// seconds, 0 records until StopRecording. A timed start neither ends a recording that
        /// runs until stopped nor shortens a longer one.
        /// </summary>
        public void StartRecording(int durationSec)
        {
            lock (_lock)
            {
                if (RecordingStorageRootPath == null)
                {
                    throw new InvalidOperationException("Recording storage is not available!");
                }
                var stopAt = durationSec > 0 ? DateTime.UtcNow.AddSeconds(durationSec) : DateTime.MaxValue;
                bool extend = !IsRecording || stopAt > _stopAt;
                if (!IsRecording)
                {
                    IsRecording = true;
                    _discontinuity = true;
                }
                if (extend)
                {
                    _stopTimer?.Dispose();
                    _stopAt = stopAt;
                    _stopTimer = durationSec > 0
                        ? new System.Threading.Timer(_ => StopRecording(), null, durationSec * 1000L, Timeout.Infinite)
                        : null;
                }
                Log.Info($"Start recording (duration_sec={durationSec})");
            }
        }

        public void StopRecording()
        {
            lock (_lock)
            {
                if (IsRecording) Log.Info("Stop recording");
                IsRecording = false;
                _stopTimer?.Dispose();
                _stopTimer = null;
                CloseSegment();
            }
        }

        /// <summary>
        /// Takes one or more whole 188-byte TS packets.
        /// </summary>
        public void AddTsPacket(byte[] packets)
        {
            lock (_lock)
            {
                for (int off = 0; off + TSPacketSize <= packets.Length; off += TSPacketSize)
                {
                    var p = packets.AsSpan(off, TSPacketSize);
                    if (p[0] != 0x47) continue;
                    int pid = ((p[1] & 0x1F) << 8) | p[2];
                    if (pid == 0) { _pat = p.ToArray(); ParsePat(_pat); }
                    else if (pid == _pmtPid) { _pmt = p.ToArray(); ParsePmt(_pmt); }

                    if (!IsRecording) continue;

                    if (pid == _videoPid && (p[1] & 0x40) != 0)
                    {
                        _lastVideoPts = ReadPts(p);
                        if (_segment != null) _segment.LastPts = _lastVideoPts;
                    }
                    bool keyFrame = pid == _videoPid && (p[1] & 0x40) != 0 && HasRandomAccess(p);
                    if (keyFrame && (_segment == null || (DateTimeOffset.UtcNow - _segment.Start).TotalSeconds >= MovieDurationSec))
                    {
                        CloseSegment();
                        OpenSegment();
                    }
                    _segment?.File?.Write(p);
                }
            }
        }

        private static bool HasRandomAccess(ReadOnlySpan<byte> p)
        {
            int afc = (p[3] >> 4) & 3;
            return (afc == 2 || afc == 3) && p[4] > 0 && (p[5] & 0x40) != 0;
        }

        /// <summary>
        /// PTS (90 kHz) of the PES that starts in this packet, -1 when it has none.
        /// </summary>
        private static long ReadPts(ReadOnlySpan<byte> p)
        {
            int afc = (p[3] >> 4) & 3;
            int o = 4 + (afc >= 2 ? 1 + p[4] : 0);
            if (o + 14 > TSPacketSize || p[o] != 0 || p[o + 1] != 0 || p[o + 2] != 1 || (p[o + 7] & 0x80) == 0) return -1;
            var b = p.Slice(o + 9, 5);
            return ((long)(b[0] >> 1) & 7) << 30 | (long)b[1] << 22 | (long)(b[2] >> 1) << 15 | (long)b[3] << 7 | (long)(b[4] >> 1);
        }

        /// <summary>
        /// Offset of the PSI section in a packet that starts one (after the pointer field).
        /// </summary>
        private static int SectionOffset(byte[] p)
        {
            if ((p[1] & 0x40) == 0) return -1;
            int afc = (p[3] >> 4) & 3;
            int o = 4 + (afc >= 2 ? 1 + p[4] : 0);
            return o < TSPacketSize ? o + 1 + p[o] : -1;
        }

        private void ParsePat(byte[] p)
        {
            int o = SectionOffset(p);
            if (o < 0 || o + 8 > TSPacketSize) return;
            int end = Math.Min(o + 3 + (((p[o + 1] & 0x0F) << 8) | p[o + 2]) - 4, TSPacketSize);
            for (int i = o + 8; i + 4 <= end; i += 4)
            {
                if (((p[i] << 8) | p[i + 1]) != 0)
                {
                    _pmtPid = ((p[i + 2] & 0x1F) << 8) | p[i + 3];
                    return;
                }
            }
        }

        private void ParsePmt(byte[] p)
        {
            int o = SectionOffset(p);
            if (o < 0 || o + 12 > TSPacketSize) return;
            int end = Math.Min(o + 3 + (((p[o + 1] & 0x0F) << 8) | p[o + 2]) - 4, TSPacketSize);
            int i = o + 12 + (((p[o + 10] & 0x0F) << 8) | p[o + 11]);
            while (i + 5 <= end)
            {
                string? codec = p[i] switch
                {
                    0x01 => "mpeg1video",
                    0x02 => "mpeg2video",
                    0x10 => "mpeg4",
                    0x1B => "h264",
                    0x24 => "hevc",
                    _ => null,
                };
                if (codec != null)
                {
                    _videoPid = ((p[i + 1] & 0x1F) << 8) | p[i + 2];
                    _codec = codec;
                    return;
                }
                i += 5 + (((p[i + 3] & 0x0F) << 8) | p[i + 4]);
            }
        }

        private void OpenSegment()
        {
            try
            {
                var now = DateTimeOffset.UtcNow;
                string dir = Path.Combine(RecordingStorageRootPath!, "Movie", CameraNo.ToString(), now.ToString("yyyyMMdd"));
                Directory.CreateDirectory(dir);
                var seg = new Segment
                {
                    Start = now,
                    MoviePath = Path.Combine(dir, $"{now.ToUnixTimeMilliseconds()}.ts"),
                    Thumbnail = ThumbnailImage,
                    Discontinuity = _discontinuity,
                    Codec = _codec,
                    FirstPts = _lastVideoPts,
                };
                seg.File = new FileStream(seg.MoviePath, FileMode.Create, FileAccess.Write, FileShare.Read);
                if (_pat != null) seg.File.Write(_pat);
                if (_pmt != null) seg.File.Write(_pmt);
                _segment = seg;
                _discontinuity = false;
            }
            catch (Exception ex)
            {
                Log.Error(ex);
                _segment = null;
                _discontinuity = true;
            }
        }

        private void CloseSegment()
        {
            var seg = _segment;
            if (seg == null) return;
            _segment = null;
            // The duration is the stream's own (video PTS up to the next key frame, or to the last
            // frame on stop); without PTS it is the wall-clock time.
            seg.End = seg.FirstPts >= 0 && seg.LastPts >= 0
                ? seg.Start.AddSeconds(((seg.LastPts - seg.FirstPts) & ((1L << 33) - 1)) / 90000.0)
                : DateTimeOffset.UtcNow;
            seg.Thumbnail ??= ThumbnailImage;
            try
            {
                seg.File?.Dispose();
            }
            catch (Exception ex)
            {
                Log.Error(ex);
            }
            _pending = _pending.ContinueWith(_ => SaveSegmentAsync(seg)).Unwrap();
        }

        private async Task SaveSegmentAsync(Segment seg)
        {
            try
            {
                var info = new LocalDBContext.MovieInfo
                {
                    Id = seg.Id,
                    CameraNo = CameraNo,
                    StartTime = seg.Start.ToUnixTimeSeconds(),
                    EndTime = seg.End.ToUnixTimeSeconds(),
                    Duration = (seg.End - seg.Start).TotalSeconds,
                    Codec = seg.Codec,
                    MoviePath = seg.MoviePath,
                    MovieSize = new FileInfo(seg.MoviePath).Length,
                    Discontinuity = seg.Discontinuity,
                };
                if (seg.Thumbnail != null)
                {
                    info.ThumbnailPath = Path.ChangeExtension(seg.MoviePath, ".jpg");
                    await File.WriteAllBytesAsync(info.ThumbnailPath, seg.Thumbnail);
                    info.ThumbnailSize = seg.Thumbnail.Length;
                    (info.Width, info.Height) = FfmpegRunner.GetJpegSize(seg.Thumbnail);
                }

                using var db = new LocalDBContext(LocalDBFilePath);
                db.MovieInfos.Add(info);
                await db.SaveChangesAsync();
                Log.Debug($"Segment saved: {info.MoviePath} ({info.Duration:F1} s, {info.MovieSize} bytes)");

                if (_storage != null && _storage.storage_limit_mb > 0)
                {
                    await PruneAsync(db, (long)_storage.storage_limit_mb * 1024 * 1024, info.Id);
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex);
            }
        }

        /// <summary>
        /// Deletes the oldest segments (rows, movie and thumbnail files) of the whole database
        /// until the sum of movie and thumbnail sizes is within limitBytes. The newest segment
        /// stays.
        /// </summary>
        private static async Task PruneAsync(LocalDBContext db, long limitBytes, Guid keepId)
        {
            long total = await db.MovieInfos.SumAsync(m => m.MovieSize + m.ThumbnailSize);
            while (total > limitBytes)
            {
                var oldest = await db.MovieInfos.Where(m => m.Id != keepId).OrderBy(m => m.StartTime).Take(50).ToListAsync();
                if (oldest.Count == 0) break;
                var removed = new List<Guid>();
                foreach (var m in oldest)
                {
                    if (total <= limitBytes) break;
                    foreach (var f in new[] { m.MoviePath, m.ThumbnailPath })
                    {
                        try { if (f.Length > 0) File.Delete(f); }
                        catch (Exception ex) { Log.Error(ex); }
                    }
                    removed.Add(m.Id);
                    total -= m.MovieSize + m.ThumbnailSize;
                }
                await db.MovieInfos.Where(m => removed.Contains(m.Id)).ExecuteDeleteAsync();
                Log.Info($"Storage limit: deleted {removed.Count} oldest segment(s)");
            }
        }

        public void Dispose()
        {
            StopRecording();
            try
            {
                _pending.Wait(TimeSpan.FromSeconds(10));
            }
            catch (Exception ex)
            {
                Log.Error(ex);
            }
        }
    }
}
