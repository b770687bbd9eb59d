using dorvovik.Util;
using System.Diagnostics;
using System.Globalization;

namespace dorvovik.FFMpeg
{
    /// <summary>
    /// ffmpeg that yields only JPEG frames (MJPEG on stdout) of the first video stream at Fps.
    /// With an empty InputVideoCommand it reads MPEG-TS from stdin, fed through AddTsPacket.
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

            bool feed = string.IsNullOrWhiteSpace(InputVideoCommand);
            string input = feed ? "-f mpegts -i pipe:0" : "-nostdin " + InputVideoCommand;
            string fps = Fps.ToString(CultureInfo.InvariantCulture);
            _process = FfmpegRunner.Start(
                $"-hide_banner -loglevel error {input} -map 0:v:0 -vf fps={fps} -c:v mjpeg -q:v 5 -f mjpeg pipe:1", feed);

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
        /// Feeds MPEG-TS packets to the ffmpeg started without an input command.
        /// </summary>
        public void AddTsPacket(byte[] packet)
        {
            try
            {
                var process = _process;
                if (process != null && process.StartInfo.RedirectStandardInput)
                {
                    process.StandardInput.BaseStream.Write(packet);
                }
            }
            catch (Exception ex) { Log.Error(ex); }
        }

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
