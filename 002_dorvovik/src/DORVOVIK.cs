/*
 * Keeps one camera's capture pipeline running by rebuilding it whenever frames stop arriving.
 * RunAsync loops over passes. StartAsync first calls Stop, then builds the pipe communicator,
 * local database, recorder, optional AI camera, frame server and either an MPEG-TS encoder or a
 * plain frame grabber, and arms a one-shot receive timer. Each decoded frame reaches OnRecvFrame,
 * which marks the camera Active, restarts the timer and hands the frame to every live consumer,
 * while TS packets go to the recorder. The timer or Ctrl+C cancels the shared token, which ends
 * the pass. Pipe and RPC requests drive recording, and pipe requests also drive PTZ moves and
 * event storage.
 */
using dorvovik.Controller;
using dorvovik.FFMpeg;
using dorvovik.LocalDB;
using dorvovik.Models;
using dorvovik.TelteVan;
using dorvovik.TelteVan.Rpc;
using dorvovik.TelteVan.Rpc.Commands;
using dorvovik.Util;
using Microsoft.EntityFrameworkCore;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Timers;
using ExtCommunicator = dorvovik.Controller.ExtCommunicator;

namespace dorvovik
{
    public class DORVOVIK : IDisposable
    {
        /// <summary>
        /// Every Stop sets AppStopped, which makes OnRecvFrame drop frames. StartAsync moves
        /// through Initializing to Connecting, and the first frame received afterwards sets Active.
        /// None is only the value before the first SetStatus call.
        /// </summary>
        public enum CameraStatus
        {
            None,
            AppStopped,
            Initializing,
            Connecting,
            Active,
        }

        #region Accessor

        /// <summary>
        /// StartAsync rewrites this in place. On Linux with type "local" the device references are
        /// replaced, and on Windows onvif or rtsp input gets a TCP transport prefix, so later
        /// passes start from the rewritten text.
        /// </summary>
        public string InputVideoCommand { get; set; } = "";

        /// <summary>
        /// StartAsync compares this against "local", "onvif" and "rtsp"; any other value leaves the
        /// input command unchanged.
        /// </summary>
        public string InputVideoType { get; set; } = "";

        /// <summary>
        /// Appended after a space to the input command for the TS stream only; the frame grabber
        /// used when movie recording is off runs the input command alone.
        /// </summary>
        public string EncodeCommand { get; set; } = "";

        /// <summary>
        /// Frames per second of the JPEG output, passed to the TS stream as JpegFps or to the frame
        /// grabber as Fps.
        /// </summary>
        public float FrameGrabFps { get; set; } = 10;

        public string PipeName { get; set; } = "";

        public string BoxId { get; set; } = "";

        public int CameraNo { get; set; }

        public int MovieDurationSec { get; set; } = 30;

        /// <summary>
        /// Seconds without a frame before the pass is restarted; the default 15 becomes a 15000 ms
        /// timer interval.
        /// </summary>
        public int ConnectTimeoutSec { get; set; } = 15;

        /// <summary>
        /// When null, no MovieRecorder is created. start_rec and stop_rec then throw, event images
        /// are not saved, and the upload handler receives a null storage root.
        /// </summary>
        public RecordingStorage? StorageInfo { get; set; }

        /// <summary>
        /// Honoured only when StorageInfo is set and EnableRecordMovie is true; recording then
        /// starts with duration 0 on every pass, not just the first.
        /// </summary>
        public bool StartupRecording { get; set; } = false;

        public CameraStatus Status { get; private set; }

        /// <summary>
        /// When empty, StartAsync skips creating the database, but EntryEventAsync and the query
        /// handler still receive this value.
        /// </summary>
        public string LocalDBFilePath { get; set; } = string.Empty;

        /// <summary>
        /// Chooses the pipeline: true runs the TS stream and allows recording, false runs the frame
        /// grabber and makes every recording command fail or be ignored.
        /// </summary>
        public bool EnableRecordMovie { get; set; } = true;

        /// <summary>
        /// Without it no PTZController exists and every ptz_control request throws.
        /// </summary>
        public PTZController.PTZConfiguration? PTZConfig { get; set; }

        public bool EnableAICamera { get; set; } = false;

        public string AICameraScriptPath { get; set; } = string.Empty;

        public int FrameServerPort { get; set; } = 60000;

        public int AIFrameServerPort { get; set; } = 60100;

        /// <summary>
        /// When true, each pass signs in if needed and starts the RPC receiver; otherwise no RPC
        /// handlers are created.
        /// </summary>
        public bool IsEnableTelteVan { get; set; } = false;

        /// <summary>
        /// Passed only to the live-stream RPC handler.
        /// </summary>
        public int LiveFrameIntervalMs { get; set; } = 100;

        #endregion

        #region Private Members

        private PTZController? _ptzController = null;
        /// <summary>
        /// Shared by the RunAsync wait, the Ctrl+C handler and the receive timer; cancelling it
        /// ends the current pass. RunAsync replaces it after each pass so the next pass does not
        /// start already cancelled.
        /// </summary>
        private CancellationTokenSource _cancelTokenSource = new CancellationTokenSource();
        /// <summary>
        /// One-shot timer per pass. OnRecvFrame pushes its deadline out on each frame, so it fires
        /// only after ConnectTimeoutSec seconds with no frame.
        /// </summary>
        private System.Timers.Timer? _recvTimeoutTimer;
        /// <summary>
        /// Set only by the Ctrl+C handler and read at the top of each pass, so no new pass begins
        /// once it is set.
        /// </summary>
        private bool _exit = false;
        private Video2MpegTs? _tsStream = null;
        private FrameGrabber? _frameGrabber = null;
        private ExtCommunicator? _extCommunicator = null;
        private MovieRecorder? _recorder = null;
        private AICamera? _aicamera = null;
        private Controller.FrameServer? _frameServer = null;
        private RpcReceiver? _rpcReceiver = null;
        private LiveStreamCommandHandler? _liveStreamCommandHandler = null;
        private UploadContentCommandHandler? _uploadContentCommandHandler = null;


        #endregion

        #region Public Methods

        public void Dispose()
        {
        }
        /// <summary>
        /// Mirrors the status name into the pipe communicator when one exists. It logs only on the
        /// transition into Active, not on each frame that sets Active again.
        /// </summary>
        private void SetStatus(CameraStatus status)
        {
            if (Status != CameraStatus.Active && status == CameraStatus.Active)
            {
                Log.Info($"[No.{this.CameraNo}] ★★★★★★ Success to connect to camera! ★★★★★★");
            }
            Status = status;

            if (_extCommunicator != null)
            {
                _extCommunicator.Status = status.ToString();
            }
        }

        /// <summary>
        /// RpcReceiver起動
        /// </summary>
        private void StartRpcReceiver()
        {
            // Runs after StartAsync on each signed-in pass, so _recorder already exists and its
            // storage root reaches the upload handler. The Stop at the start of the next pass
            // disposes everything built here.
            if (!EllefenSignInManager.IsSignedIn)
            {
                return; // サインインしていない場合は何もしない
            }

            // The handler raises OnRecvRecordingCommand, which this class maps to starting or
            // stopping the recorder.
            _liveStreamCommandHandler = new LiveStreamCommandHandler()
            {
                DeviceId = BoxId,
                CameraNo = CameraNo,
                LiveFrameIntervalMs = LiveFrameIntervalMs,
            };
            _liveStreamCommandHandler.OnRecvRecordingCommand += LliveStreamCommandHandler_OnRecvRecordingCommand;

            // Receives null when no recording storage is available.
            _uploadContentCommandHandler = new UploadContentCommandHandler(_recorder?.RecordingStorageRootPath);

            // Routes each incoming command type to its handler; no handler is registered here for
            // any other command type.
            var dispatcher = new RpcCommandDispatcher();
            dispatcher.Register<LiveStreamCommand>( _liveStreamCommandHandler );
            dispatcher.Register<UploadContentCommand>(_uploadContentCommandHandler);
            dispatcher.Register<QueryDataCommand>(new QueryDataCommandHandler(this.CameraNo, this.LocalDBFilePath));
            _rpcReceiver = new RpcReceiver( dispatcher );
            _rpcReceiver.Start();
        }

        /// <summary>
        /// Runs until Ctrl+C. Each pass starts the pipeline, optionally starts RPC, then waits
        /// until the receive timer or Ctrl+C cancels the shared token.
        /// </summary>
        public async Task RunAsync()
        {
            // Registered on each RunAsync call; the handler cancels whichever token source is
            // current when the key is pressed.
            Console.CancelKeyPress += (s, e) =>
            {
                // The process is kept alive so the loop can run Stop and end the encoder processes.
                e.Cancel = true;
                _exit = true;
                _cancelTokenSource?.Cancel();
            };
            while (_exit == false)
            {
                // StartAsync is outside any try, so an exception from it, such as an unknown audio
                // card name, ends RunAsync.
                await StartAsync();

                // Sign-in is attempted on each pass until it succeeds. A BoxSignInException is
                // logged and the pass continues without RPC. Stop disposed the previous pass's
                // receiver and handlers, so they are built again on every signed-in pass.
                if( this.IsEnableTelteVan)
                {
                    try
                    {
                        if (!EllefenSignInManager.IsSignedIn)
                        {
                            await EllefenSignInManager.SignInAsync(this.BoxId, this.CameraNo);
                        }
                        StartRpcReceiver();
                    }
                    catch (BoxSignInException ex)
                    {
                        Log.Error(ex);
                    }
                }

                try
                {
                    // Task.Delay takes the token, so a cancellation during a wait throws at once
                    // instead of after the full 5 s. The loop condition catches a cancellation
                    // that lands between waits.
                    while (_cancelTokenSource != null && _cancelTokenSource.Token.IsCancellationRequested == false)
                    {
                        await Task.Delay(5000, _cancelTokenSource.Token);
                    }
                    // Reached only when the loop condition saw the cancellation. The next pass
                    // then tears down through the Stop at the start of StartAsync, or the loop
                    // ends if _exit is set.
                    continue;
                }
                catch (OperationCanceledException ex)
                {
                    // On a timeout or Ctrl+C this tears down, then pauses 5 s before the next pass
                    // or the exit.
                    Stop();
                    Log.Error(ex);
                    Thread.Sleep(5000);
                }
                catch (Exception ex)
                {
                    // Any other failure restarts at once, without the pause.
                    Stop();
                    Log.Error(ex);
                    continue;
                }
                finally
                {
                    // Runs on every path, so each pass gets a fresh, uncancelled token source.
                    _cancelTokenSource.Dispose();
                    _cancelTokenSource = new CancellationTokenSource();
                }
            }
        }

        /// <summary>
        /// Builds one pass of the pipeline. The communicator exists before the early return, the
        /// recorder's storage is set before the encoders start, and the timer is armed only after
        /// the producers start.
        /// </summary>
        private async Task StartAsync()
        {
            // Tears down anything left from the previous pass and sets the status to AppStopped,
            // so frames are dropped until the next line sets Initializing.
            Stop();
            SetStatus(CameraStatus.Initializing);

            // 新しいCommunicator設定
            _extCommunicator = new ExtCommunicator()
            {
                PipeName = this.PipeName,
                Status = this.Status.ToString(),
            };
            // Started before the input check below, so a pass that stops early still has a
            // communicator carrying its status.
            _extCommunicator.OnRecvExtCommand += OnRecvExtCommand;
            _extCommunicator.Start();

            // LocalDBデータベースファイル作成/更新
            if (!string.IsNullOrEmpty(LocalDBFilePath))
            {
                // Creates or updates the database file before the recorder, which also receives
                // this path, is built.
                await LocalDBContext.CreateDBAsync(this.LocalDBFilePath);
            }

            // 入力ビデオコマンドが空であればエラー
            if (this.InputVideoCommand.Length == 0)
            {
                // No receive timer is armed on this path, so RunAsync's wait ends only through
                // Ctrl+C.
                Log.Error($"★★★★★  InputVideoCommand is empty! ★★★★★");
                SetStatus(CameraStatus.AppStopped);
                return;
            }

            // ムービーレコーダーの設定
            if (this.StorageInfo != null)
            {
                _recorder = new MovieRecorder()
                {
                    BoxId = this.BoxId,
                    CameraNo = this.CameraNo,
                    MovieDurationSec = this.MovieDurationSec,
                    LocalDBFilePath = this.LocalDBFilePath, 
                    EnableRecordMovie = this.EnableRecordMovie,
                };
                // Awaited so the storage is ready before StartRecording and before the TS stream
                // starts delivering packets to the recorder.
                await _recorder.SetRecordingStorageAsync(this.StorageInfo);
                if(this.StartupRecording && this.EnableRecordMovie)
                {
                    _recorder.StartRecording(0);
                }
            }

            // Environment variables name the devices, and the numbers written into the command are
            // replaced by what the system currently reports for those names.
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux) && InputVideoType == "local")
            {
                string? videoDevice = Environment.GetEnvironmentVariable("INPUT_VIDEO_DEVICE_NAME");
                string? audioDevice = Environment.GetEnvironmentVariable("INPUT_AUDIO_DEVICE_NAME");
                if (!string.IsNullOrEmpty(videoDevice))
                {
                    // Every /dev/video<n> in the command is replaced with the path found for the
                    // device name.
                    string devPath = V4L2Ctl.SearchDevPath(videoDevice);
                    Log.Info("VideoDevice[" + videoDevice + "] => " + devPath) ;
                    InputVideoCommand = System.Text.RegularExpressions.Regex.Replace(
                        InputVideoCommand,
                        @"/dev/video\d+",
                        devPath
                    );
                }
                if (!string.IsNullOrEmpty(audioDevice))
                {
                    // Throws when no card has this exact name. Example: a command containing
                    // plughw:1,0 with a found card 3 becomes plughw:3,0.
                    int cardId = ARecord.SearchCardId(audioDevice);
                    Log.Info($"AudioDevice[{audioDevice}] => Card ID:{cardId}");
                    InputVideoCommand = System.Text.RegularExpressions.Regex.Replace(
                        InputVideoCommand,
                        @"plughw:(\d+),",
                        $"plughw:{cardId},"
                    );
                }
            }

            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                if ((InputVideoType == "onvif" || InputVideoType == "rtsp") && !InputVideoCommand.StartsWith("-rtsp_transport tcp "))
                {
                    // Prepended once, on the first pass, so the transport option comes before the
                    // rest of the input command.
                    InputVideoCommand = "-rtsp_transport tcp " + InputVideoCommand;
                }
            }

            // AIカメラ制御
            if (this.EnableAICamera)
            {
                // Receives every frame from OnRecvFrame; the frames it returns go to
                // OnRecvFrameFromAICamera.
                _aicamera = new AICamera() 
                { 
                    CameraNo = this.CameraNo, 
                    AICamScriptPath = this.AICameraScriptPath, 
                    FrameServerPort = AIFrameServerPort
                };
                _aicamera.OnRecvJpegFrame += OnRecvFrameFromAICamera;
                _aicamera.Launch();
            }

            // フレームサーバ
            _frameServer = new Controller.FrameServer(this.FrameServerPort);
            // Created on every pass, whichever input path is chosen below.
            _frameServer.Start(true);

            // Exactly one frame producer is created per pass, and both kinds feed OnRecvFrame.
            if (this.EnableRecordMovie)
            {
                // Only this producer raises TS packets, which OnRecvTSPacket passes on for
                // recording.
                _tsStream = new Video2MpegTs()
                {
                    VideoInputCommand = this.InputVideoCommand + " " + this.EncodeCommand,
                    ReadTSPacketCount = 1,
                    JpegFps = FrameGrabFps,
                };
                _tsStream.OnRecvTSPacket += OnRecvTSPacket;
                _tsStream.OnRecvJpegFrame += OnRecvFrame;
                _tsStream.Start();
            }
            else
            {
                _frameGrabber = new FrameGrabber()
                {
                    Fps = FrameGrabFps,
                    InputVideoCommand = this.InputVideoCommand,
                };
                _frameGrabber.OnRecvFrame += OnRecvFrame;
                _frameGrabber.Start();
            }

            // 受信Timeoutタイマー設定
            _recvTimeoutTimer = new System.Timers.Timer()
            {
                Interval = ConnectTimeoutSec * 1000, // 指定秒間情報取得できない場合はタイムアウト
                AutoReset = false,
                Enabled = true,
            };
            // Elapsed runs on a thread-pool thread. It only cancels the token, and RunAsync does
            // the teardown.
            _recvTimeoutTimer.Elapsed += (object? s, ElapsedEventArgs e) =>
            {
                Log.Error($"★★★★★ Recv Timeout!!  Try to re-start... ★★★★★");
                _cancelTokenSource?.Cancel();
            };
            _recvTimeoutTimer.Start();

            if (this.PTZConfig != null)
            {
                // Created per pass and disposed by Stop; ptz_control also checks IsActive before
                // using it.
                _ptzController = new PTZController(this.PTZConfig);
            }

            // If a frame arrived before this line it had already set Active; this resets the
            // status to Connecting until the next frame.
            SetStatus(CameraStatus.Connecting);
        }

        /// <summary>
        /// Releases every component of the current pass. Each field is null-checked, so this also
        /// works when nothing has been built yet.
        /// </summary>
        private void Stop()
        {
            _ptzController?.Dispose();
            _ptzController = null;

            if (_rpcReceiver != null)
            {
                _rpcReceiver.Dispose();
            }
            _rpcReceiver = null;

            if (_liveStreamCommandHandler != null)
            {
                _liveStreamCommandHandler.OnRecvRecordingCommand -= LliveStreamCommandHandler_OnRecvRecordingCommand;
                _liveStreamCommandHandler.Dispose();
            }
            _liveStreamCommandHandler = null;

            if (_uploadContentCommandHandler != null)
            {
                _uploadContentCommandHandler.Dispose();
            }
            _uploadContentCommandHandler = null;

            if (_aicamera != null)
            {
                _aicamera.OnRecvJpegFrame -= OnRecvFrameFromAICamera;
                _aicamera.Shutdown();
                _aicamera.Dispose();
                _aicamera = null;
            }

            if (_extCommunicator != null)
            {
                _extCommunicator.OnRecvExtCommand -= OnRecvExtCommand;
                _extCommunicator.Dispose();
                _extCommunicator = null;
            }

            if (_frameGrabber != null)
            {
                _frameGrabber.OnRecvFrame -= OnRecvFrame;
                _frameGrabber.Stop();
                _frameGrabber.Dispose();
                _frameGrabber = null;
            }

            if (_frameServer != null)
            {
                _frameServer.Dispose();
            }
            _frameServer = null;

            if (_tsStream != null)
            {
                // Handlers are detached before stopping, so packets or frames raised during
                // shutdown do not reach this instance.
                _tsStream.OnRecvTSPacket -= OnRecvTSPacket;
                _tsStream.OnRecvJpegFrame -= OnRecvFrame;
                _tsStream.Stop();
                _tsStream.Dispose();
                _tsStream = null;
            }

            // Disposed after the TS stream has stopped, so that stream adds no packet to a
            // disposed recorder.
            if (_recorder != null)
            {
                _recorder.Dispose();
            }
            _recorder = null;

            _recvTimeoutTimer?.Stop();
            _recvTimeoutTimer?.Dispose();
            _recvTimeoutTimer = null;

            // Sets AppStopped so OnRecvFrame ignores any late frame callback.
            SetStatus(CameraStatus.AppStopped);
        }

        /// <summary>
        /// Passes each packet from the TS stream to the recorder and to the grabber, whichever of
        /// them exists.
        /// </summary>
        public void OnRecvTSPacket(byte[] packet)
        {
            _recorder?.AddTsPacket(packet);
            _frameGrabber?.AddTsPacket(packet);
        }

        /// <summary>
        /// Called by whichever producer runs. Each frame proves the input is alive, so it sets
        /// Active and restarts the receive timer before handing the frame out.
        /// </summary>
        public async void OnRecvFrame(byte[] frame, int width, int height)
        {
            if (Status == CameraStatus.AppStopped)
                return;
            SetStatus(CameraStatus.Active);

            //受信タイムアウト時間再設定
            if (_recvTimeoutTimer != null)
            {
                // Re-assigning Interval on a running System.Timers.Timer restarts its countdown.
                // With 15 s, the pass ends 15 s after the last frame, not 15 s after the first.
                _recvTimeoutTimer.Interval = ConnectTimeoutSec * 1000;
            }

            try
            {
                // Read once so every consumer sees the same recording flag for this frame.
                bool recordingNow = _recorder != null && _recorder.IsRecording;
                // ★★★ AIカメラにフレーム送信 ★★★
                {
                    if (_aicamera != null)
                    {
                        _aicamera.SendFrame(frame, width, height, recordingNow);
                    }
                }
                // ★★★ WebSocket送信 ★★★
                {
                    if (_frameServer != null)
                    {
                        _frameServer.SendFrameAsync(frame, width, height, recordingNow);
                    }
                }
                // ★★★ PIPE経由でフレームデータ送信 ★★★
                if (_extCommunicator != null)
                {
                    _extCommunicator.VideoFrame = frame;
                }
                // MovieRecorderへのフレーム画像送信( 定期的なサムネイル画像送信 )
                if(_recorder != null)
                {
                    _recorder.ThumbnailImage = frame;
                }
                // LiveStreamCommandHandlerへのフレーム画像送信
                if(_liveStreamCommandHandler != null)
                {
                    _liveStreamCommandHandler.IsRecording = recordingNow;
                    _liveStreamCommandHandler.Frame = frame;
                }
                // UploadContentCommandHandlerへフレーム画像を送信
                if(_uploadContentCommandHandler != null)
                {
                    _uploadContentCommandHandler.IsRecording = recordingNow;
                    _uploadContentCommandHandler.CurrentFrame = frame;
                }

            }
            catch(Exception ex)
            {
                // An exception from one consumer is logged, and the consumers after it skip only
                // this frame.
                Log.Error(ex);
            }

        }

        public async void OnRecvFrameFromAICamera(byte[] frame, int width, int height)
        {
        }

        /// <summary>
        /// Handles one pipe request and returns its reply; failures are raised as exceptions rather
        /// than returned as error replies. Async work is blocked on with GetAwaiter().GetResult, so
        /// the reply is built only after that work completes, and any exception it throws surfaces
        /// unwrapped.
        /// </summary>
        public ExtCommunicator.Response OnRecvExtCommand(ExtCommunicator.Request request, byte[]? request_body)
        {
            Log.Debug($"OnRecvExtCommand action=" + request.request);

            if (request.request == "start_rec")
            {
                if (_recorder == null || !this.EnableRecordMovie)
                {
                    throw new Exception("Recv " + request.request + ". But recording is disabled!");
                }

                // パラメータ解析
                int durationSec = 0;
                // The body is optional. With no body, or a body that parses to null, recording
                // starts with duration 0.
                if (request_body != null)
                {
                    var node = System.Text.Json.Nodes.JsonNode.Parse(Encoding.UTF8.GetString(request_body));
                    if (node == null)
                    {
                        Log.Error("Invalid request body! [start_rec]");
                    }
                    else
                    {
                        // A body that is present must hold duration_sec as an integer, or this
                        // line throws. For example, {"duration_sec": 60} passes 60 to
                        // StartRecording.
                        durationSec = node["duration_sec"].GetValue<int>();
                    }
                }

                _recorder.StartRecording(durationSec);
                return new ExtCommunicator.Response() { response = "ok" };
            }
            else if (request.request == "stop_rec")
            {
                if (_recorder == null || !this.EnableRecordMovie)
                {
                    throw new Exception("Recv " + request.request + ". But recording is disabled!");
                }
                _recorder.StopRecording();
                return new ExtCommunicator.Response() { response = "ok" };
            }
            else if (request.request == "get_rec_status")
            {
                // Reports Stopped when there is no recorder, so this request does not throw for a
                // missing recorder.
                ExtCommunicatorHandler.GetStatusHandler.Response ret = new()
                {
                    status = _recorder != null && _recorder.IsRecording ? "Recording" : "Stopped",
                    response = "ok",
                };
                return ret;
            }
            else if (request.request == "ptz_control")
            {
                if (_ptzController == null || !_ptzController.IsActive)
                {
                    throw new Exception("Recv " + request.request + ". But PTZ control is unavailable!");
                }
                if (request_body == null)
                {
                    throw new Exception($"Invalid request!");
                }
                // The body must carry action, pan, tilt and zoom; GetProperty throws when one is
                // missing.
                JsonDocument doc = JsonDocument.Parse(Encoding.UTF8.GetString(request_body));
                JsonElement root = doc.RootElement;
                string? action = root.GetProperty("action").GetString();
                double pan, tilt, zoom;
                // TryGetDouble leaves 0 in the out value when the number does not fit a double;
                // the values are then narrowed to float.
                root.GetProperty("pan").TryGetDouble(out pan);
                root.GetProperty("tilt").TryGetDouble(out tilt);
                root.GetProperty("zoom").TryGetDouble(out zoom);
                // An unrecognised action moves nothing but still replies ok.
                if (action == "continuous_move")
                {
                    _ptzController.ContinuousMoveAsync((float)pan, (float)tilt, (float)zoom, 3)
                        .GetAwaiter().GetResult();
                }
                else if (action == "absolute_move")
                {
                    _ptzController.AbsoluteMoveAsync((float)pan, (float)tilt, (float)zoom)
                        .GetAwaiter().GetResult();
                }
                else if (action == "relative_move")
                {
                    _ptzController.RelativeMoveAsync((float)pan, (float)tilt, (float)zoom)
                        .GetAwaiter().GetResult();
                }
                else if (action == "stop")
                {
                    _ptzController.StopAsync().GetAwaiter().GetResult();
                }
                return new ExtCommunicator.Response() { response = "ok" };
            }
            else if (request.request == "entry_event")
            {
                if (request_body == null)
                {
                    throw new InvalidOperationException("body is null!");
                }
                // Deserialized from the raw UTF-8 bytes; a JSON null body yields null and is
                // rejected.
                dorvovik.Models.EntryEvent? evt = JsonSerializer.Deserialize<dorvovik.Models.EntryEvent>(request_body);
                if (evt == null)
                {
                    throw new InvalidOperationException("Invalid request body!");
                }
                // The reply carries the id of the stored row; an entry_event that sends that id
                // later updates the row instead of adding a new one.
                var event_id = EntryEventAsync(evt).GetAwaiter().GetResult();

                return new ExtCommunicator.Response() { response = event_id };
            }
            else
            {
                throw new Exception("Unknown request type! " + request.request);
            }
        }

        /// <summary>
        /// Saves the event's image, if any, then inserts or updates its database row keyed by
        /// event_id. A superseded image file is deleted only after the row is saved.
        /// </summary>
        private async Task<string> EntryEventAsync(dorvovik.Models.EntryEvent evt)
        {
            string normalizedFilePath = string.Empty;
            int fileLength = 0;
            // Images are stored only when image_data is set and a recorder with a storage root
            // exists; otherwise the row gets an empty path and size 0.
            if (evt.image_data != null && _recorder != null && _recorder.RecordingStorageRootPath != null)
            {
                // ★ 保存先パス
                string saveFilePath = System.IO.Path.Combine(_recorder.RecordingStorageRootPath, $"Event/{CameraNo}/{evt.timestamp}.jpg");
                // Example: camera 2 gives <root>/Event/2/<timestamp>.jpg before normalizing. A
                // later event with the same timestamp overwrites the same file.
                normalizedFilePath = PathNormalizer.Normalize(saveFilePath);

                // ★ 保存先フォルダ作成
                var folder = Path.GetDirectoryName(normalizedFilePath);
                if (folder != null)
                {
                    // Checked before creating, so the permissions below are set only on a folder
                    // this call created; parent folders created along the way keep their default
                    // modes.
                    bool exists = Directory.Exists(folder);
                    Directory.CreateDirectory(folder);

                    //フォルダのアクセス権設定
                    if (!exists && RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
                    {
                        try
                        {
                            // Grants read, write and execute to user, group and others. Failures
                            // of the listed kinds are ignored and the save continues.
                            File.SetUnixFileMode(folder,
                                UnixFileMode.OtherRead | UnixFileMode.OtherWrite | UnixFileMode.OtherExecute |
                                UnixFileMode.GroupRead | UnixFileMode.GroupWrite | UnixFileMode.GroupExecute |
                                UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
                        }catch (Exception ex) when (
                            ex is UnauthorizedAccessException ||
                            ex is IOException ||
                            ex is PlatformNotSupportedException
                        ) { }
                    }
                }

                // 画像ファイル保存
                byte[] imageBytes = Convert.FromBase64String(evt.image_data);
                // A malformed base64 string throws from the decode above before the file or the
                // database is touched. fileLength is the decoded byte count, not the base64
                // length.
                await File.WriteAllBytesAsync(normalizedFilePath, imageBytes);
                fileLength = imageBytes.Length;
            }

            // ローカルDBにEvent情報書き込み
            using var db = new LocalDBContext(this.LocalDBFilePath);
            await db.InitializeAsync();

            LocalDBContext.AiDetectionEvent target;
            string? oldImagePath = null;

            // UpSert
            if (string.IsNullOrEmpty(evt.event_id))
            {
                // With no id given, a new row is added without setting EventId here, and the
                // method returns whatever the entity holds after saving.
                target = new LocalDBContext.AiDetectionEvent();
                await db.AiDetectionEvents.AddAsync(target);
            }
            else
            {
                // A given id that is not found creates a row with that id. A found row is updated
                // and its previous image path is kept for the delete below.
                var existing = await db.AiDetectionEvents.FindAsync(evt.event_id);
                if (existing == null)
                {
                    target = new LocalDBContext.AiDetectionEvent() { EventId = evt.event_id };
                    await db.AiDetectionEvents.AddAsync(target);
                }
                else
                {
                    oldImagePath = existing.ImagePath;
                    target = existing;
                }
            }
            target.CameraNo = this.CameraNo;

            target.EventTime = evt.timestamp;
            // Overwritten even when this event brought no image. An update without image_data
            // therefore clears the path, and the old file is deleted below.
            target.ImagePath = normalizedFilePath;
            target.ImageSize = fileLength;
            target.Parameters = evt.parameters;

            try
            {
                await db.SaveChangesAsync();
            }
            catch (DbUpdateException ex)
            {
                // Rethrows the provider's inner exception when there is one, so callers see the
                // underlying database error.
                throw ex.InnerException ?? ex;
            }

            // 旧ファイル削除管理（DB更新後に旧ファイルを削除）
            if (!string.IsNullOrEmpty(oldImagePath) && oldImagePath != normalizedFilePath)
            {
                // Runs only after a successful save, so a failed save does not leave the row
                // pointing at a deleted file. A path that did not change was overwritten in place
                // and is kept.
                if (System.IO.File.Exists(oldImagePath))
                {
                    try
                    {
                        System.IO.File.Delete(oldImagePath);
                    }
                    catch(Exception ex)
                    {
                        // A failed delete is only written to standard error, and the event id is
                        // still returned.
                        Console.Error.WriteLine("Failed to delete old image: " + ex.Message);
                    }
                }
            }
            return target.EventId;
        }
        #endregion

        #region Message Handler

        /// <summary>
        /// RPC counterpart of start_rec and stop_rec. Recording starts with duration 0, and the
        /// request is silently ignored rather than rejected when there is no recorder or recording
        /// is disabled.
        /// </summary>
        private void LliveStreamCommandHandler_OnRecvRecordingCommand(object? sender, bool recording)
        {
            if( recording)
            {
                if ( _recorder != null && EnableRecordMovie)
                {
                    _recorder.StartRecording(0);
                }
            }
            else
            {
                if (_recorder != null && EnableRecordMovie)
                {
                    _recorder.StopRecording();
                }
            }
        }
        #endregion

    }

}
