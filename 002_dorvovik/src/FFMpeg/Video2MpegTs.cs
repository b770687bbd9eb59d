using dorvovik.Util;
using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Net.Sockets;

namespace dorvovik.FFMpeg
{
    /// <summary>
    /// One ffmpeg over one input with two outputs: MPEG-TS on stdout (encoded as the encode
    /// options in VideoInputCommand say), handed on ReadTSPacketCount 188-byte packets at a time,
    /// and MJPEG frames of the first video stream at JpegFps, sent to a loopback TCP port that
    /// this class listens on.
    /// </summary>
    public class Video2MpegTs : IDisposable
    {
        public const int TSPacketSize = 188;

        /// <summary>
        /// Input options followed by the encode options of the TS output.
        /// </summary>
        public string VideoInputCommand { get; set; } = "";

        public int ReadTSPacketCount { get; set; } = 1;

        public float JpegFps { get; set; } = 10;

        public event Action<byte[]>? OnRecvTSPacket;

        public event Action<byte[], int, int>? OnRecvJpegFrame;

        private Process? _process;
        private TcpListener? _jpegListener;
        private CancellationTokenSource? _cts;

        public void Start()
        {
            Stop();
            _cts = new CancellationTokenSource();
            var ct = _cts.Token;

            _jpegListener = new TcpListener(IPAddress.Loopback, 0);
            _jpegListener.Start();
            int port = ((IPEndPoint)_jpegListener.LocalEndpoint).Port;

            string fps = JpegFps.ToString(CultureInfo.InvariantCulture);
            _process = FfmpegRunner.Start(
                $"-hide_banner -loglevel error -nostdin {VideoInputCommand} -f mpegts pipe:1 " +
                $"-map 0:v:0 -vf fps={fps} -c:v mjpeg -q:v 5 -f mjpeg tcp://127.0.0.1:{port}");

            var stdout = _process.StandardOutput.BaseStream;
            _ = Task.Run(async () =>
            {
                try
                {
                    var packet = new byte[TSPacketSize * Math.Max(1, ReadTSPacketCount)];
                    while (!ct.IsCancellationRequested)
                    {
                        await stdout.ReadExactlyAsync(packet, ct);
                        OnRecvTSPacket?.Invoke((byte[])packet.Clone());
                    }
                }
                catch (Exception ex) when (ex is OperationCanceledException || ex is EndOfStreamException || ex is ObjectDisposedException) { }
                catch (Exception ex) { Log.Error(ex); }
            });

            var listener = _jpegListener;
            _ = Task.Run(async () =>
            {
                try
                {
                    using var client = await listener.AcceptTcpClientAsync(ct);
                    await FfmpegRunner.ReadJpegFramesAsync(client.GetStream(), (jpeg, w, h) => OnRecvJpegFrame?.Invoke(jpeg, w, h), ct);
                }
                catch (Exception ex) when (ex is OperationCanceledException || ex is ObjectDisposedException || ex is IOException) { }
                catch (Exception ex) { Log.Error(ex); }
            });
        }

        public void Stop()
        {
            _cts?.Cancel();
            _jpegListener?.Stop();
            _jpegListener = null;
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
