/*
 * Starts one camera process. The first argument is the camera number, and every other setting
 * comes from environment variables that configure a DORVOVIK instance, whose RunAsync loop then
 * runs until Ctrl+C. BOXID, LOCALDB_FILEPATH, both frame port bases and, on Linux, MOUNT_ROOT_PATH
 * are required, and a missing one ends startup. A missing input type, input command or encode
 * command only prints a warning and falls back to an empty string. Optional variables override
 * defaults, and the outer catch logs any exception, including a failed number parse, which ends
 * Main.
 */
using dorvovik;
using dorvovik.Controller;
using dorvovik.FFMpeg;
using dorvovik.Util;
using System.Runtime.InteropServices;

internal class Program
{
    static async Task Main(string[] args)
    {
        try
        {
            if (args.Length < 1)
            {
                Usage();
                return;
            }
            // A non-numeric argument throws FormatException, which the outer catch logs.
            int cameraNo = int.Parse(args[0]);
            // Set before the first log line so every message carries the camera number.
            Log.CameraNo = cameraNo;

            Log.Info("★★★ Launch DORVOVIK ★★★");

            string? debug_log = Environment.GetEnvironmentVariable("DEBUG_LOG");
            if (debug_log != null)
            {
                // Any value other than true, in any letter case, turns debug logging off.
                Log.EnableDebug = (debug_log.ToLower() == "true");
            }

            string? inputVideoType = Environment.GetEnvironmentVariable("INPUT_VIDEO_TYPE");
            if (inputVideoType == null)
            {
                // Not fatal: an empty type only skips the device and transport rewrites in
                // StartAsync.
                Console.WriteLine($"Invalid enviroments! [ INPUT_VIDEO_TYPE]");
            }

            string? inputVideoCommand = Environment.GetEnvironmentVariable("INPUT_VIDEO_COMMAND");
            if (inputVideoCommand == null)
            {
                // Not fatal here, but an empty input command makes every pass stop at once with
                // AppStopped.
                Console.WriteLine($"Invalid enviroments! [ INPUT_VIDEO_COMMAND]");
            }

            string? encodeCommand = Environment.GetEnvironmentVariable("ENCODE_COMMAND");
            if (encodeCommand == null)
            {
                Console.WriteLine($"Invalid enviroments! [ ENCODE_COMMAND]");
            }

            string? boxId = Environment.GetEnvironmentVariable("BOXID");
            if (boxId == null)
            {
                Console.WriteLine($"Invalid enviroments! [ BOXID]");
                return;
            }

            string? localDBPath = Environment.GetEnvironmentVariable("LOCALDB_FILEPATH");
            if (localDBPath == null)
            {
                Console.WriteLine($"Invalid enviroments! [LOCALDB_FILEPATH]");
                return;
            }

            string? mountPath = Environment.GetEnvironmentVariable("MOUNT_ROOT_PATH");
            if (mountPath == null && RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            {
                Console.WriteLine($"Invalid enviroments! [MOUNT_ROOT_PATH]");
                return;
            }

            if (mountPath != null)
            {
                // Each camera gets its own subfolder; for example, /mnt and camera 2 give /mnt/2.
                MountUtil.MountRootPath = mountPath + "/" + cameraNo;
            }

            string? framePort = Environment.GetEnvironmentVariable("FRAME_SERVER_PORT_BASE");
            if (framePort == null)
            {
                Console.WriteLine($"Invalid enviroments! [FRAME_SERVER_PORT_BASE]");
                return;
            }

            string? aiFramePort = Environment.GetEnvironmentVariable("AI_FRAME_SERVER_PORT_BASE");
            if (aiFramePort == null)
            {
                Console.WriteLine($"Invalid enviroments! [AI_FRAME_SERVER_PORT_BASE]");
                return;
            }

            // Both ports are the base plus the camera number, e.g. base 60000 and camera 3 give
            // 60003. The two bases must be further apart than the highest camera number, or the
            // ports of different cameras collide. The pipe name is the process id, which keeps it
            // distinct between dorvovik processes running at the same time.
            DORVOVIK dorvovik = new DORVOVIK()
            {
                BoxId = boxId,
                CameraNo = cameraNo,
                InputVideoCommand = inputVideoCommand ?? "",
                InputVideoType = inputVideoType ?? "",
                EncodeCommand = encodeCommand ?? "",
                LocalDBFilePath = localDBPath,
                FrameServerPort = int.Parse(framePort) + cameraNo,
                AIFrameServerPort = int.Parse(aiFramePort) + cameraNo,
                PipeName = System.Diagnostics.Process.GetCurrentProcess().Id.ToString()
            };

            string? frame_grab_fps = Environment.GetEnvironmentVariable("FRAME_GRAB_FPS");
            if (frame_grab_fps != null)
            {
                Log.Info($"Change frame grab fps {dorvovik.FrameGrabFps} -> {frame_grab_fps}");
                // Parsed with the invariant culture, so a value like 7.5 reads the same under any
                // system locale.
                dorvovik.FrameGrabFps = float.Parse(frame_grab_fps, System.Globalization.CultureInfo.InvariantCulture);
            }

            string? connect_timeout_sec = Environment.GetEnvironmentVariable("CONNECT_TIMEOUT_SEC");
            if (connect_timeout_sec != null)
            {
                dorvovik.ConnectTimeoutSec = int.Parse(connect_timeout_sec);
            }

            string? enableAiCamera = Environment.GetEnvironmentVariable("ENABLE_AICAMERA");
            if (enableAiCamera != null)
            {
                // Enabled only for true, and enabling without AICAMERA_SCRIPT_PATH switches it
                // back off.
                dorvovik.EnableAICamera = (enableAiCamera.ToLower() == "true");
                if (dorvovik.EnableAICamera)
                {
                    // AICAMERA_SCRIPT_PATH
                    string? aicamScriptPath = Environment.GetEnvironmentVariable("AICAMERA_SCRIPT_PATH");
                    if (aicamScriptPath == null)
                    {
                        dorvovik.EnableAICamera = false;
                        Console.WriteLine($"Invalid enviroments! [AICAMERA_SCRIPT_PATH]");
                    }
                    else
                    {
                        dorvovik.AICameraScriptPath = aicamScriptPath;
                    }
                }
            }

            string? recording_storage = Environment.GetEnvironmentVariable("RECORDING_STORAGE");
            if (recording_storage != null)
            {
                try
                {
                    // A failed load leaves StorageInfo null, so the instance runs without a
                    // recorder.
                    dorvovik.StorageInfo = global::dorvovik.Models.RecordingStorage.Load(recording_storage);
                    // Read only when RECORDING_STORAGE is set, since both settings matter only
                    // with a recorder.
                    string? movie_duration_sec = Environment.GetEnvironmentVariable("MOVIE_DURATION_SEC");
                    if (movie_duration_sec != null)
                    {
                        // If int.Parse rejects the value, control jumps to the catch below after
                        // StorageInfo is already set, and STARTUP_RECORDING is not read.
                        dorvovik.MovieDurationSec = int.Parse(movie_duration_sec);
                    }
                    string? startup_recording = Environment.GetEnvironmentVariable("STARTUP_RECORDING");
                    if (startup_recording != null)
                    {
                        dorvovik.StartupRecording = (startup_recording.ToLower() == "true");
                    }
                }
                catch(Exception ex)
                {
                    Log.Error("Fail to parse RECORDING_STORAGE! " + ex.Message);
                }
            }

            string? ptzConfiguration = Environment.GetEnvironmentVariable("PTZ_CONFIGURATION");
            if (ptzConfiguration != null)
            {
                try
                {
                    // A failed parse leaves PTZConfig null, so ptz_control requests are rejected.
                    dorvovik.PTZConfig = PTZController.PTZConfiguration.Load(ptzConfiguration);
                }
                catch (Exception ex)
                {
                    Log.Error("Fail to parse PTZ_CONFIGURATION! " + ex.Message);
                }
            }
            string? enable_record_movie = Environment.GetEnvironmentVariable("ENABLE_RECORD_MOVIE");
            if(enable_record_movie != null)
            {
                // If this is unset, recording stays on; any value other than true turns it off and
                // switches the pipeline to the frame grabber.
                dorvovik.EnableRecordMovie = (enable_record_movie.ToLower() == "true");
            }
            string? ffmpeg_path = Environment.GetEnvironmentVariable("FFMPEG_PATH");
            if(ffmpeg_path != null)
            {
                FFMpegConfig.ModulePath = ffmpeg_path;
            }
            string? enable_ellefen_signin = Environment.GetEnvironmentVariable("ENABLE_ELLEFEN_SIGNIN");
            // Unlike the other flags, an unset variable here explicitly sets the property to
            // false.
            dorvovik.IsEnableTelteVan = (enable_ellefen_signin != null && enable_ellefen_signin.ToLower() == "true");

            string? live_frame_interval_ms = Environment.GetEnvironmentVariable("LIVE_FRAME_INTERVAL_MS");
            if (live_frame_interval_ms != null)
            {
                dorvovik.LiveFrameIntervalMs = int.Parse(live_frame_interval_ms);
            }

            // Returns only after Ctrl+C, or when StartAsync throws.
            await dorvovik.RunAsync();

        }
        catch (Exception ex)
        {
            Log.Error(ex.Message + $"\n" + ex.StackTrace);
        }
    }
    static void Usage()
    {
        Console.WriteLine("dorvovik [CameraNo]");
        Console.WriteLine("");
    }
}
