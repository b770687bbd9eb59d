using dorvovik.Util;
using System.Diagnostics;
using System.Globalization;

namespace dorvovik.FFMpeg
{
    /// <summary>
    /// ffmpeg that yields only JPEG frames (MJPEG on stdout) of the first video stream at Fps,
    /// read from InputVideoCommand.
    /// </summary>
    public class FrameGrabber : IDisposable
    {
        public float Fps { get; set; } = 10;

        public string InputVideoCommand { get; set; } = "";

        public event Action<byte[], int, int>? OnRecvFrame;

        private Process? _process;
        private CancellationTokenSource? _cts;

        public void Start()
        {
            Stop();
            _cts = new CancellationTokenSource();
            var ct = _cts.Token;

            string fps = Fps.ToString(CultureInfo.InvariantCulture);
            _process = FfmpegRunner.Start(
                $"-hide_banner -loglevel error -nostdin {InputVideoCommand} -map 0:v:0 -vf fps={fps} -c:v mjpeg -q:v 5 -f mjpeg pipe:1");

            var stdout = _process.StandardOutput.BaseStream;
            _ = Task.Run(async () =>
            {
                try
                {
                    await FfmpegRunner.ReadJpegFramesAsync(stdout, (jpeg, w, h) => OnRecvFrame?.Invoke(jpeg, w, h), ct);
                }
                catch (Exception ex) when (ex is OperationCanceledException || ex is ObjectDisposedException) { }
                catch (Exception ex) { Log.Error(ex); }
            });
        }

        /// <summary>
        /// DORVOVIK hands TS packets here only while Video2MpegTs runs, when no FrameGrabber
        /// exists; FrameGrabber reads its own input.
        /// </summary>
        public void AddTsPacket(byte[] packet) { }

        public void Stop()
        {
            _cts?.Cancel();
            FfmpegRunner.Kill(_process);
            _process = null;
            _cts?.Dispose();
            _cts = null;
        }

        public void Dispose()
        {
            Stop();
        }
    }
}
