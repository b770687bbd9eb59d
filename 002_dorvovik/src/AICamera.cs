using dorvovik.Util;
using System.Buffers.Binary;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace dorvovik
{
    /// <summary>
    /// Runs the AI camera script (AICAMERA_SCRIPT_PATH; bash on Linux) and exchanges frames with
    /// it over its stdin/stdout in the frame server's format (13-byte header, then the JPEG). The
    /// frames the script returns (annotated by its detector) are served to the AI live view on
    /// FrameServerPort (AI_FRAME_SERVER_PORT_BASE + camera no) and raised as OnRecvJpegFrame.
    /// The script gets CAMERA_NO and AI_FRAME_SERVER_PORT in its environment.
    /// </summary>
    public class AICamera : IDisposable
    {
        public int CameraNo { get; set; }
        public string AICamScriptPath { get; set; } = "";
        public int FrameServerPort { get; set; }

        public event Action<byte[], int, int>? OnRecvJpegFrame;

        private Process? _process;
        private Controller.FrameServer? _frameServer;
        private CancellationTokenSource? _cts;
        private int _writing = 0;

        public void Launch()
        {
            // A relaunch first ends the previous script and frame server, so two never run at once
            // on the same port.
            Shutdown();
            _cts = new CancellationTokenSource();
            bool windows = RuntimeInformation.IsOSPlatform(OSPlatform.Windows);
            var psi = new ProcessStartInfo
            {
                FileName = windows ? AICamScriptPath : "/bin/bash",
                Arguments = windows ? "" : $"\"{AICamScriptPath}\"",
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            psi.Environment["CAMERA_NO"] = CameraNo.ToString();
            psi.Environment["AI_FRAME_SERVER_PORT"] = FrameServerPort.ToString();

            _frameServer = new Controller.FrameServer(FrameServerPort);
            // The frame server is listening before the script starts, so the port in
            // AI_FRAME_SERVER_PORT is already open when the script reads it.
            _frameServer.Start(true);

            _process = new Process { StartInfo = psi };
            _process.ErrorDataReceived += (s, e) =>
            {
                if (!string.IsNullOrEmpty(e.Data)) Log.Info("[AICamera] " + e.Data);
            };
            _process.Start();
            // Reads stderr line by line into the log, so the script never blocks on a full stderr
            // pipe.
            _process.BeginErrorReadLine();
            Log.Info($"Launch AICamera (ID={_process.Id})! {AICamScriptPath}");

            var stdout = _process.StandardOutput.BaseStream;
            // Locals pin this launch's stream, server and token, so the loop does not use the
            // fields Shutdown nulls or a later Launch replaces.
            var frameServer = _frameServer;
            var ct = _cts.Token;
            _ = Task.Run(async () =>
            {
                var header = new byte[Controller.FrameServer.HeaderSize];
                try
                {
                    while (!ct.IsCancellationRequested)
                    {
                        await stdout.ReadExactlyAsync(header, ct);
                        int width = BinaryPrimitives.ReadInt32LittleEndian(header.AsSpan(0, 4));
                        int height = BinaryPrimitives.ReadInt32LittleEndian(header.AsSpan(4, 4));
                        // Bytes 8-11 give the JPEG length; the body is read in full before the
                        // next header.
                        var jpeg = new byte[BinaryPrimitives.ReadInt32LittleEndian(header.AsSpan(8, 4))];
                        await stdout.ReadExactlyAsync(jpeg, ct);
                        // Not awaited, so slow frame-server clients never hold up reading the
                        // script's stdout.
                        _ = frameServer.SendFrameAsync(jpeg, width, height, header[12] != 0);
                        OnRecvJpegFrame?.Invoke(jpeg, width, height);
                    }
                }
                catch (Exception ex) when (ex is OperationCanceledException || ex is EndOfStreamException || ex is ObjectDisposedException) { }
                catch (Exception ex) { Log.Error(ex); }
            });
        }

        /// <summary>
        /// Hands a frame to the script; a frame that comes while the previous one is still being
        /// written is skipped.
        /// </summary>
        public void SendFrame(byte[] jpeg, int width, int height, bool isRecording)
        {
            var process = _process;
            // Only one write is in flight at a time; frames that arrive meanwhile are dropped, not
            // queued.
            if (process == null || Interlocked.CompareExchange(ref _writing, 1, 0) != 0) return;
            _ = Task.Run(async () =>
            {
                try
                {
                    var stdin = process.StandardInput.BaseStream;
                    await stdin.WriteAsync(Controller.FrameServer.MakeHeader(jpeg.Length, width, height, isRecording));
                    await stdin.WriteAsync(jpeg);
                    await stdin.FlushAsync();
                }
                catch (Exception ex) when (ex is IOException || ex is ObjectDisposedException || ex is InvalidOperationException) { }
                finally
                {
                    // Cleared in finally so that a failed write does not block every later frame.
                    Interlocked.Exchange(ref _writing, 0);
                }
            });
        }

        public void Shutdown()
        {
            // Cancelled first so the reader loop ends quietly when stdout closes.
            _cts?.Cancel();
            if (_process != null)
            {
                try
                {
                    // Kills the whole tree, so the processes bash started end too.
                    if (!_process.HasExited) _process.Kill(true);
                }
                catch (Exception ex) { Log.Error(ex); }
                _process.Dispose();
                _process = null;
            }
            _frameServer?.Dispose();
            _frameServer = null;
            _cts?.Dispose();
            _cts = null;
        }

        public void Dispose()
        {
            Shutdown();
        }
    }
}
