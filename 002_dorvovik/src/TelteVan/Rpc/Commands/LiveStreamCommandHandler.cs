/*
 * Receives live-stream RPC commands and pushes camera frames to S3 while streaming is enabled. A
 * "start" command stores the bucket, enables streaming and arms a one-shot timer that disables it
 * after streaming_sec. A "stop" command or the timer's expiry disables it again. Each non-null
 * Frame assignment while enabled raises FrameSet, whose handler uploads the latest frame at most
 * once per LiveFrameIntervalMs, with only one upload in flight. Recording start and stop requests
 * are only forwarded through OnRecvRecordingCommand.
 */
using Amazon.S3;
using Amazon.S3.Model;
using dorvovik.Util;
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace dorvovik.TelteVan.Rpc.Commands;

public class LiveStreamCommandHandler : IRpcCommandHandler<LiveStreamCommand>, IDisposable
{
    private byte[]? _frame;
    private bool _enabled;
    public byte[]? Frame
    {
        get => _frame;
        set
        {
            _frame = value;
            // Frames set while streaming is disabled are still stored, but they trigger no upload.
            if (_enabled && value != null)
            {
                FrameSet?.Invoke(this, EventArgs.Empty);
            }
        }
    }

    public string DeviceId { get; set; } = string.Empty;
    public bool IsRecording { get; set; } = false;
    public int CameraNo { get; set; } = 0;

    private string _frame_bucket_name = string.Empty;

    public event EventHandler? FrameSet;

    /// <summary>
    /// Raised with true/false when the cloud asks to start/stop recording.
    /// </summary>
    public event EventHandler<bool>? OnRecvRecordingCommand;

    // Upload debounce control
    public int LiveFrameIntervalMs { get; set; } = 100;  // Minimum upload interval (10fps)
    /// <summary>
    /// Starts at half of long.MinValue so the first now - last subtraction cannot overflow and
    /// always exceeds the interval.
    /// </summary>
    private long _lastUploadStartTicks = long.MinValue / 2;  // Timestamp of last upload start
    private int _uploading = 0;    // 0=idle, 1=uploading
    private readonly AmazonS3Client _s3Client = new AmazonS3Client(EllefenSignInManager.Credentials, EllefenSignInManager.Region);

    private System.Threading.Timer? _stopTimer;
    private readonly object _timerLock = new();

    public LiveStreamCommandHandler()
    {
        this.FrameSet += OnFrameSet;
    }

    private async void OnFrameSet(object? sender, EventArgs e)
    {
        // Debounce: Drop event if within send interval or upload is in progress
        long now = Environment.TickCount64;
        long last = Interlocked.Read(ref _lastUploadStartTicks);
        // Example: with the default 100 ms and a last start at tick 1000, a frame at 1050 is
        // dropped and one at 1100 is accepted; dropped frames are never queued.
        if (now - last < LiveFrameIntervalMs) return;
        // Only the caller that flips _uploading from 0 to 1 proceeds, so a frame arriving during
        // an upload is skipped.
        if (Interlocked.CompareExchange(ref _uploading, 1, 0) != 0) return;

        Interlocked.Exchange(ref _lastUploadStartTicks, now);

        try
        {
            var frame = _frame;
            if (frame is null) return;  // Local copy guards against the frame being replaced concurrently

            using var ms = new MemoryStream(frame);

            // The key is fixed per device and camera, so each upload overwrites the previous live
            // frame in the bucket.
            var request = new PutObjectRequest
            {
                BucketName = _frame_bucket_name,
                Key = $"live/{DeviceId}-{CameraNo}.jpg",
                InputStream = ms
            };
            request.Metadata.Add("is-recording", IsRecording ? "1" : "0");

            await _s3Client.PutObjectAsync(request);
        }
        catch (Exception ex)
        {
            Log.Error(ex);
        }
        finally
        {
            // Runs on every exit path, including the null-frame return, so later frames are not
            // blocked.
            Interlocked.Exchange(ref _uploading, 0);
        }
    }

    public void Dispose()
    {
        this.FrameSet -= OnFrameSet;
        StopTimer();
    }

    public Task HandleAsync(LiveStreamCommand command)
    {
        // Commands other than "start", "stop", "start_rec" and "stop_rec" are ignored.
        if (command.parameters.command == "start")
        {
            Log.Info($"Recv LiveStreamCommand start (streaming_sec={command.parameters.streaming_sec})");
            _frame_bucket_name = command.parameters.bucket_name;
            _enabled = true;
            // A repeated start re-arms the existing timer, so streaming ends streaming_sec after
            // the latest start.
            ScheduleStop(command.parameters.streaming_sec);
        }
        else if (command.parameters.command == "stop")
        {
            Log.Info("Recv LiveStreamCommand stop");
            _enabled = false;
            StopTimer();
        }
        else if (command.parameters.command == "start_rec" || command.parameters.command == "stop_rec")
        {
            Log.Info($"Recv LiveStreamCommand {command.parameters.command}");
            OnRecvRecordingCommand?.Invoke(this, command.parameters.command == "start_rec");
        }

        return Task.CompletedTask;
    }

    private void ScheduleStop(int streamingSec)
    {
        // Negative values are clamped to zero, which makes the timer fire at once and end
        // streaming.
        var ms = TimeSpan.FromSeconds(Math.Max(0, streamingSec));
        lock (_timerLock)
        {
            if (_stopTimer == null)
                _stopTimer = new System.Threading.Timer(OnStopTimerElapsed, null, ms, Timeout.InfiniteTimeSpan);
            else
                _stopTimer.Change(ms, Timeout.InfiniteTimeSpan);
        }
    }

    private void StopTimer()
    {
        lock (_timerLock)
        {
            _stopTimer?.Dispose();
            // Clearing the field makes the next ScheduleStop create a fresh timer instead of
            // calling Change on a disposed one.
            _stopTimer = null;
        }
    }

    private void OnStopTimerElapsed(object? state)
    {
        Log.Info("LiveStream stopped by streaming_sec timeout");
        _enabled = false;
        StopTimer();
    }
}
