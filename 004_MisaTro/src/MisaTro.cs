/*
 * Supervises one external capture process per configured camera: it loads the config, waits for a
 * valid license, then once a second restarts any capture process that has exited and, when
 * enabled, registers and signs the device in. Each capture process gets its settings through
 * environment variables, so changing a setting means killing the process and letting the
 * monitoring loop relaunch it. Requests from the external communication server add, change, delete
 * or reconnect cameras, update storage and AI model settings, and handle license and device-key
 * actions. The config file is rewritten after every change, and _capProcessLock guards the camera
 * list and process IDs against the monitoring loop.
 */
namespace MisaTro;

using global::MisaTro.Models;
using global::MisaTro.TelteVan;
using global::MisaTro.TelteVan.Rpc;
using global::MisaTro.TelteVan.Rpc.Commands;
using dorvovik.LocalDB;
using global::MisaTro.License;
using global::MisaTro.Util;
using misatro.TelteVan;
using Ellefen.Key;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using static System.Runtime.InteropServices.RuntimeInformation;

public class MisaTro : IDisposable
{
    /// <summary>
    /// Created in Start only when IsEnableAICamera is set; replaced when the AI model type changes,
    /// and shut down in Stop.
    /// </summary>
    private DetectServer? _detectServer;
    private RpcReceiver? _rpcReceiver;
    /// <summary>
    /// Created only after a successful sign-in; kept so SetCapInfoAsync can hand it the current
    /// config.
    /// </summary>
    private GetDeviceInfoCommandHandler? _getDeviceInfoCommandHandler;
    /// <summary>
    /// Replaced in Start by the loaded file. Every change path saves it back to ConfigFilePath.
    /// </summary>
    private Config _config = new Config();
    // KillCap と CheckCapProcesses、カメラ一覧の変更を排他し、再起動したプロセスの ID を上書きしないようにする
    private readonly object _capProcessLock = new();
    private ExtCommunicationServer _extServer = new ExtCommunicationServer();

    // Init時にセットが必要
    public bool IsEnableAICamera { get; set; }
    /// <summary>
    /// Read by the monitoring loop to decide on device registration and sign-in, and passed to
    /// capture processes as ENABLE_ELLEFEN_SIGNIN.
    /// </summary>
    public bool IsEnableTelteVan { get; set; }
    public string BoxId { get; set; } = "";
    public string CapModulePath { get; set; } = "";
    public string ConfigFilePath { get; set; } = "";
    /// <summary>
    /// Passed to the external server both as a property and as the accept_only_local flag of its
    /// Start call.
    /// </summary>
    public bool IsLoopbackOnly { get; set; } = true;
    public string DetectServerScriptPath { get; set; } = "";
    public string LicenseFilePath { get; set; } = "";
    /// <summary>
    /// When empty, Start skips creating the local database, but AddCapInfoAsync still opens a
    /// context with this path.
    /// </summary>
    public string LocalDBFilePath { get; set; } = string.Empty;

    // ------------------------------

    public MisaTro()
    {
    }

    /// <summary>
    /// Ends the external server first so no new command can start a camera, then kills every
    /// capture process.
    /// </summary>
    public void Dispose()
    {
        _extServer.Dispose();
        KillAllCap();
    }

    // --------------------

    // プロセスiDを返す
    private int LaunchCap(CapInfo info)
    {
        // The camera number is the only command-line argument; everything else travels in the
        // environment built below.
        var arg = $"{info.no}";

        // Built as a dictionary first so the optional entries below can be added before everything
        // is copied into the start info. Booleans are passed as the strings "true" and "false".
        var env = new Dictionary<string,string>()
        {
            ["BOXID"] = BoxId,
            ["INPUT_VIDEO_TYPE"] = info.input_video_type,
            ["INPUT_VIDEO_COMMAND"] = info.input_video_command,
            ["ENCODE_COMMAND"] = info.encode_command,
            ["ENABLE_AICAMERA"] = info.enable_aicamera ? "true" : "false",
            ["STARTUP_RECORDING"] = info.startup_recording ? "true" : "false",
            ["ENABLE_RECORD_MOVIE"] = info.enable_record_movie ? "true" : "false",
            ["FRAME_SERVER_PORT_BASE"] = _config.frame_server_port_base.ToString(),
            ["AI_FRAME_SERVER_PORT_BASE"] = _config.ai_frame_server_port_base.ToString(),
            ["DEVICE_ID"] = BoxId,
            ["ENABLE_ELLEFEN_SIGNIN"] = IsEnableTelteVan && EllefenSignInManager.IsSignedIn ? "true" : "false",
        };

        if(_config.recording_storage != null)
        {
            // Storage settings are passed as one JSON string, including the mount_root_path that
            // Start took from MOUNT_ROOT_PATH.
            var json = JsonSerializer.Serialize(_config.recording_storage);
            env.Add("RECORDING_STORAGE", json);
        }

        if(info.ptz_configuration != null)
        {
            var json = JsonSerializer.Serialize(info.ptz_configuration);
            env.Add("PTZ_CONFIGURATION", json);
        }

        if(info.input_video_type == "local")
        {
            // For local input, description holds JSON naming the video and audio devices. An audio
            // device name is passed only when a video device name is present too.
            var local_desc = JsonSerializer.Deserialize<LocalDescription>(info.description);
            if(local_desc != null)
            {
                if(!string.IsNullOrEmpty(local_desc.video))
                {
                    env.Add("INPUT_VIDEO_DEVICE_NAME", local_desc.video);
                    if(!string.IsNullOrEmpty(local_desc.audio))
                    {
                        env.Add("INPUT_AUDIO_DEVICE_NAME", local_desc.audio);
                    }
                }
            }
        }

        // UseShellExecute must be false for the Environment entries to be applied to the new
        // process.
        var psInfo = new ProcessStartInfo
        {
            FileName = CapModulePath,
            Arguments = $"{arg}",
            CreateNoWindow = false,
            UseShellExecute = false
        };
        foreach (var kvp in env)
            psInfo.Environment[kvp.Key] = kvp.Value;

        var p = new Process
        {
            StartInfo = psInfo
        };
        p.Start();

        Log.Info($"Launch cap (ID={p.Id})! {CapModulePath} {arg}");

        // Restarts this camera's auto-reconnect timer with each launch; when it fires,
        // OnRequestedAutoReconnect kills the process so the monitoring loop starts a fresh one.
        info.UpdateAutoReconnectTimer(OnRequestedAutoReconnect);

        return p.Id;
    }

    /// <summary>
    /// Stops a camera's capture process and always leaves ProcessId at -1, which tells
    /// CheckCapProcesses to launch it again. A process that has already exited throws, which is
    /// logged, and the ID is still reset in finally.
    /// </summary>
    private void KillCap(CapInfo capInfo)
    {
        lock (_capProcessLock)
        try
        {
            if(capInfo.ProcessId != -1)
            {
                // Kill(true) ends the whole process tree, including children started by the
                // capture module.
                Process.GetProcessById(capInfo.ProcessId).Kill(true);
            }
        }
        catch(Exception e)
        {
            Log.Error(e);
        }
        finally
        {
            capInfo.ProcessId = -1;
        }
    }

    /// <summary>
    /// Used whenever a change affects every camera; the monitoring loop relaunches them all within
    /// about a second, with fresh environments.
    /// </summary>
    private void KillAllCap()
    {
        for(var i=0; i<_config.cap.Count; ++i)
        {
            KillCap(_config.cap[i]);
        }
    }

    /// <summary>
    /// Called once a second by RunAsync. GetProcessById throws when no process has that ID, so the
    /// throw is the signal that a capture process exited. Its ID is set to -1 and it is relaunched
    /// in the same pass.
    /// </summary>
    private void CheckCapProcesses()
    {
        lock (_capProcessLock)
        for(var i=0; i<_config.cap.Count; ++i)
        {
            try
            {
                if(_config.cap[i].ProcessId != -1)
                {
                    Process.GetProcessById(_config.cap[i].ProcessId);
                }
            }
            catch(Exception)
            {
                Log.Warn($"cap process has been killed!! No = {_config.cap[i].no}");
                _config.cap[i].ProcessId = -1;
            }

            if(_config.cap[i].ProcessId == -1)
            {
                try
                {
                    // A failed launch is logged and leaves ProcessId at -1, so it is retried on
                    // the next pass about a second later.
                    _config.cap[i].ProcessId = LaunchCap(_config.cap[i]);
                }
                catch(Exception e)
                {
                    Log.Error(e);
                }
            }
        }
    }

    /// <summary>
    /// Timer callback set up in LaunchCap. The camera is looked up by number, so a camera deleted
    /// in the meantime is ignored.
    /// </summary>
    private void OnRequestedAutoReconnect(object? sender, int camera_no)
    {
        Log.Info($"★★★★★ Auto Reconnect! no={camera_no}");

        var capInfo = _config.cap.FirstOrDefault(i => i.no == camera_no);
        if(capInfo != null)
        {
            KillCap(capInfo);
        }
    }

    /// <summary>
    /// Does nothing unless sign-in has succeeded. The handler answers device-info requests from the
    /// current config.
    /// </summary>
    private void StartRpcReceiver()
    {
        if (!EllefenSignInManager.IsSignedIn)
        {
            return;
        }

        _getDeviceInfoCommandHandler = new GetDeviceInfoCommandHandler()
        {
            Config = _config
        };

        var dispatcher = new RpcCommandDispatcher();
        dispatcher.Register<GetDeviceInfoCommand>( _getDeviceInfoCommandHandler);
        _rpcReceiver = new RpcReceiver(dispatcher);
        _rpcReceiver.Start();
    }

    /// <summary>
    /// Any exception here, such as a missing MOUNT_ROOT_PATH on Linux, makes RunAsync log it and
    /// return without starting anything.
    /// </summary>
    private async Task Start()
    {
        var config = await Config.LoadFromFileAsync(ConfigFilePath);
        if (config == null)
        {
            // No config could be loaded, so defaults are used and written out at once.
            _config = new Config();
            await _config.SaveToFileAsync(ConfigFilePath);
        }
        else
        {
            if(string.IsNullOrEmpty(config.name))
            {
                // A missing device name defaults to the machine name and is saved, so later
                // registration and license activation get the same name.
                config.name = Environment.MachineName;
                await config.SaveToFileAsync(ConfigFilePath);
            }
            _config = config;
        }

        if(_config.recording_storage != null)
        {
            // The mount root always comes from the environment and overrides the file's value. On
            // Linux it is required; elsewhere the file's value is kept when the variable is unset.
            var env_root_path = Environment.GetEnvironmentVariable("MOUNT_ROOT_PATH");
            if(env_root_path == null && IsOSPlatform(OSPlatform.Linux))
            {
                throw new InvalidOperationException("Invalid enviroments! [MOUNT_ROOT_PATH]");
            }
            if (env_root_path != null)
            {
                _config.recording_storage.mount_root_path = env_root_path;
            }
        }

        Log.Info(JsonSerializer.Serialize(_config, new JsonSerializerOptions { WriteIndented = true }) ?? "");

        if (!string.IsNullOrEmpty(LocalDBFilePath))
        {
            await LocalDBContext.CreateDBAsync(LocalDBFilePath);
        }

        // Handlers are attached before the server starts, so the first request already has a
        // handler.
        _extServer.GetCommunicationPipeName += this.GetCommunicationPipeName;
        _extServer.OnRecvExtCommand += this.OnRecvExtCommand;
        _extServer.OnRecvEntryEvent += this.OnRecvEntryEvent;
        _extServer.IsLoopbackOnly = IsLoopbackOnly;
        _extServer.Port = _config.ext_communication_port;
        _extServer.Start(accept_only_local: IsLoopbackOnly);

        if(IsEnableAICamera)
        {
            // The AI model file name comes from the config's model type; SetConfigAsync rebuilds
            // this server when that type changes.
            _detectServer = new DetectServer(DetectServerScriptPath, _config.GetAIModelFileName());
        }

        ApiServer.Url = $"http://127.0.0.1:{_config.api_server_port}";
    }

    /// <summary>
    /// Handlers are detached first so no request can start a camera while capture processes are
    /// being killed.
    /// </summary>
    private void Stop()
    {
        _extServer.GetCommunicationPipeName -= this.GetCommunicationPipeName;
        _extServer.OnRecvExtCommand -= this.OnRecvExtCommand;
        _extServer.OnRecvEntryEvent -= this.OnRecvEntryEvent;
        _extServer.Stop();

        _detectServer?.Shutdown();
        _detectServer?.Dispose();
        _detectServer = null;

        KillAllCap();
    }

    // --------------------

    public async Task RunAsync(CancellationToken cancelToken)
    {
        try
        {
            await Start();
        }
        catch (Exception e)
        {
            Log.Error(e);
            return;
        }

        {
            // The device-key status is only logged here; startup goes on whatever its value.
            var status = GarraRix.CheckStatus();
            Log.Info("GarraRix status -----> " + status.ToString());
        }

        bool error_log = true;
        // Waits until the license check passes, polling once a second. The failure is logged only
        // once, so a long wait does not flood the log.
        while (!cancelToken.IsCancellationRequested)
        {
            var (valid, license) = LicenseManager.CheckLaunch();
            if (valid)
            {
                Log.Info("Launch check -----> OK! License is " + license.Check.ToString());
                break;
            }

            if (error_log)
            {
                Log.Error("License check failed! [" + license.Check.ToString() + "]");
                error_log = false;
            }

            await Task.Delay(1000, cancelToken);
        }

        while(!cancelToken.IsCancellationRequested)
        {
            try
            {
                // Sign-in is retried every second until it succeeds. Register and sign-in errors
                // are logged and the loop goes on.
                if (IsEnableTelteVan && !EllefenSignInManager.IsSignedIn)
                {
                    try
                    {
                        await DeviceRegister.Register(
                            BoxId,
                            GarraRix.GetPublicKeyBase64(),
                            _config.name
                        );

                        await EllefenSignInManager.SignInAsync(BoxId);
                        StartRpcReceiver();

                        // Reloadが必要なのでKill
                        KillAllCap();
                    }
                    catch (DeviceRegisterException e)
                    {
                        Log.Error(e);
                    }
                    catch (BoxSignInException e)
                    {
                        Log.Error(e);
                    }
                }


                _detectServer?.CheckAlive();
                // Runs after sign-in so any capture process relaunched here already gets the
                // signed-in setting.
                CheckCapProcesses();

                // Cancellation during this delay throws, the catch below logs it, and the loop
                // condition then ends the loop so Stop runs.
                await Task.Delay(1000, cancelToken);
            }
            catch (Exception e)
            {
                Log.Error(e);
            }
        }

        Stop();
    }

    /// <summary>
    /// The capture process ID doubles as the pipe name. An unknown camera gives an empty string,
    /// and a camera that is not running gives "-1".
    /// </summary>
    public  string  GetCommunicationPipeName(int camera_no)
    {
        var caps = _config.cap.Where(i => i.no == camera_no);
        if(caps.Count() == 0)
        {
            return "";
        }

        return caps.ElementAt(0).ProcessId.ToString();
    }

    /// <summary>
    /// The camera number comes from the local database. If that number is already in use, one more
    /// than the highest number is used instead. For example, cameras 1, 2 and 5 with a database
    /// value of 2 give 6. The entry is only added and saved here; the monitoring loop launches it.
    /// </summary>
    private async Task<CapInfo> AddCapInfoAsync(CapInfo info)
    {
        using var db = new LocalDBContext(LocalDBFilePath);

        var camera_no = await db.GetNextCameraNoAsync();
        if(_config.cap.Any(x => x.no == camera_no))
        {
            camera_no = _config.cap.Max(x => x.no) + 1;
        }

        info.no = camera_no;
        lock (_capProcessLock)
        _config.cap.Add(info);
        await _config.SaveToFileAsync(ConfigFilePath);

        if(IsEnableAICamera)
        {
            var config_file_dir = System.Environment.GetEnvironmentVariable("AICAMERA_CONFIG_FILE_DIR");
            var default_config_file_path = System.Environment.GetEnvironmentVariable("AICAMERA_DEFAULT_CONFIG_FILE_PATH");
            if (config_file_dir == null || default_config_file_path == null)
            {
                Log.Error("Invalid enviroments! [AICAMERA_CONFIG_FILE_DIR, AICAMERA_DEFAULT_CONFIG_FILE_PATH]");
            }
            else
            {
                var config_file_path = Path.Combine(config_file_dir, $"{camera_no}.json");
                // Each new camera gets its own AI config file, named after its number and copied
                // from the default, overwriting any leftover file with that name.
                File.Copy(default_config_file_path, config_file_path, true);
            }
        }

        return info;
    }

    /// <summary>
    /// The entry is removed from the list before its process is killed, so the monitoring loop
    /// cannot relaunch it in between.
    /// </summary>
    private async Task DelCapInfoAsync(int camera_no)
    {
        var caps = _config.cap.Where(i => i.no == camera_no);
        if(caps.Count() == 0)
        {
            throw new KeyNotFoundException("Invalid camera no!");
        }
        var capInfo = caps.ElementAt(0);

        lock (_capProcessLock)
        _config.cap.Remove(capInfo);
        await _config.SaveToFileAsync(ConfigFilePath);
        KillCap(capInfo);

        if(IsEnableAICamera)
        {
            var config_file_dir = System.Environment.GetEnvironmentVariable("AICAMERA_CONFIG_FILE_DIR");
            if (config_file_dir == null)
            {
                Log.Error("Invalid enviroments! [AICAMERA_CONFIG_FILE_DIR]");
            }
            else
            {
                var config_file_path = Path.Combine(config_file_dir, $"{camera_no}.json");
                File.Delete(config_file_path);
            }
        }
    }

    /// <summary>
    /// Replaces a camera's settings in place. The running process keeps going unless IsNeedReboot
    /// reports a change that needs a restart.
    /// </summary>
    private async Task SetCapInfoAsync(CapInfo info)
    {
        var index = _config.cap.FindIndex(i => i.no == info.no);
        if(index < 0)
        {
            throw new KeyNotFoundException("Invalid camera no!");
        }

        // 再起動する項目に変更があるかcheck
        var current = _config.cap[index];
        var reboot_request = current.IsNeedReboot(info);
        var update_auto_reconnect = current.IsNeeUpdateAutoReconnect(info);

        Log.Info("------------------\n"
            + $"Change config No.{info.no} \n"
            + "[current setting]\n"
            + JsonSerializer.Serialize(current, new JsonSerializerOptions{ WriteIndented = true })
            + "\n[new setting]\n"
            + JsonSerializer.Serialize(info, new JsonSerializerOptions{ WriteIndented = true })
            + "\n-----------------------------------------------\n");

        // The new entry takes over the running process ID so the monitoring loop does not treat
        // the camera as stopped and start a second process.
        lock (_capProcessLock)
        {
            info.ProcessId = current.ProcessId;
            _config.cap[index] = info;
        }
        await _config.SaveToFileAsync(ConfigFilePath);

        // update device info
        if(_getDeviceInfoCommandHandler != null)
        {
            // Keeps device-info replies in step once sign-in has created the handler.
            _getDeviceInfoCommandHandler.Config = _config;
        }

        // 置き換えた設定のタイマーが後から発火してカメラを止めないように止める
        if (reboot_request || update_auto_reconnect)
        {
            current.StopAutoReconnectTimer();
        }

        if (reboot_request)
        {
            Log.Info("Need to restart dorvovik!");
            // The old entry still holds the same process ID, so killing through it ends the
            // camera's running process. The monitoring loop then relaunches it with the new
            // settings.
            KillCap(current);
        }
        else if (update_auto_reconnect)
        {
            // Only the timer changes here; the process keeps running.
            info.UpdateAutoReconnectTimer(OnRequestedAutoReconnect);
        }
    }

    /// <summary>
    /// Applies only recording_storage and ai_model_type from the incoming config; its other fields
    /// are ignored. Either change restarts every capture process, and a model change also restarts
    /// the detect server.
    /// </summary>
    private async Task SetConfigAsync(Config config)
    {
        bool reboot_detect_server = false;
        bool reboot_dorvovik = false;

        if (config.recording_storage != null)
        {
            // The mount root is filled in from the current config or the environment, so a request
            // that leaves it out does not count as a storage change.
            config.recording_storage.mount_root_path = _config.recording_storage?.mount_root_path
                ?? Environment.GetEnvironmentVariable("MOUNT_ROOT_PATH");
        }
        // Comparing serialized JSON works as a field-by-field equality check, and treats null on
        // both sides as equal.
        if (JsonSerializer.Serialize(_config.recording_storage) != JsonSerializer.Serialize(config.recording_storage))
        {
            _config.recording_storage = config.recording_storage;
            reboot_dorvovik = true;
        }

        if (_config.ai_model_type != config.ai_model_type)
        {
            _config.ai_model_type = config.ai_model_type;
            reboot_detect_server = true;
            reboot_dorvovik = true;
        }

        await _config.SaveToFileAsync(ConfigFilePath);

        // AIモデルの変更はdetect serverを再起動する
        if (reboot_detect_server && IsEnableAICamera)
        {
            _detectServer?.Shutdown();
            _detectServer?.Dispose();
            _detectServer = new DetectServer(DetectServerScriptPath, _config.GetAIModelFileName());
        }

        // すべてのcapをRebootする
        if (reboot_dorvovik)
        {
            KillAllCap();
        }
    }

    /// <summary>
    /// When event recording is on for the camera, a start_rec action is sent to its capture
    /// process. A positive duration, for example 30, adds the payload {"duration_sec":30};
    /// otherwise no payload is sent. The entry event is posted to the API server in every case, and
    /// errors are only logged.
    /// </summary>
    public void OnRecvEntryEvent(int camera_no, string event_id)
    {
        try
        {
            var capInfo = _config.cap.FirstOrDefault(i => i.no == camera_no);
            if (capInfo != null && capInfo.event_recording == true)
            {
                string? payload = null;
                if (capInfo.event_recording_duration_sec > 0)
                {
                    payload = JsonSerializer.Serialize(new { duration_sec = capInfo.event_recording_duration_sec });
                }

                DORVOVIKComunicator.SimpleAction(GetCommunicationPipeName(camera_no), "start_rec", payload);
            }

            var query = new { type = "entry_event", data = new {id = event_id} };
            ApiServer.PostJsonAsync("/notify", query).GetAwaiter().GetResult();
        }
        catch (Exception e)
        {
            Log.Error(e);
        }
    }

    /// <summary>
    /// Matches each action together with its HTTP method (compared case-insensitively) and returns
    /// true once a response has been sent. Unmatched pairs return false. Invalid bodies and unknown
    /// camera numbers throw to the caller instead of writing a response.
    /// </summary>
    public bool OnRecvExtCommand(string action, int camera_no, HttpListenerContext context)
    {
        var request = context.Request;

        if(action == "add_capinfo" && request.HttpMethod.ToLower() == "post")
        {
            if (!request.HasEntityBody)
            {
                throw new Exception("No client data was sent with the request.");
            }

            using (var reader = new StreamReader(request.InputStream, request.ContentEncoding))
            {
                var body = reader.ReadToEnd();
                var options = new JsonSerializerOptions
                {
                    PropertyNameCaseInsensitive = true,             // "capInfo" でも "CapInfo" でもOKにする
                    ReadCommentHandling = JsonCommentHandling.Skip,  // コメント許可
                    AllowTrailingCommas = false                     // 末尾カンマ禁止
                };

                // The body is read as text with the request's encoding and then re-encoded as
                // UTF-8 for the deserializer. Only this action matches property names
                // case-insensitively.
                var info = JsonSerializer.Deserialize<CapInfo>(Encoding.UTF8.GetBytes(body), options);
                if(info == null)
                {
                    throw new Exception("Invalid body!");
                }
                // The reply carries the assigned camera number, which the client needs for later
                // requests.
                var ret_info = AddCapInfoAsync(info).GetAwaiter().GetResult();
                ExtCommunicationServer.SendJsonResponse(context, JsonSerializer.Serialize(ret_info));
                return true;
            }
        }
        else if(action == "set_capinfo" && request.HttpMethod.ToLower() == "post")
        {
            if (!request.HasEntityBody)
            {
                throw new Exception("No client data was sent with the request.");
            }

            using (var reader = new StreamReader(request.InputStream, request.ContentEncoding))
            {
                var body = reader.ReadToEnd();
                // Default options here, so property names must match exactly and comments are not
                // allowed.
                var info = JsonSerializer.Deserialize<CapInfo>(Encoding.UTF8.GetBytes(body));
                if(info == null)
                {
                    throw new Exception("Invalid body!");
                }
                SetCapInfoAsync(info).GetAwaiter().GetResult();
                ExtCommunicationServer.SendResponse(context);
                return true;
            }
        }
        else if(action == "get_capinfo" && request.HttpMethod.ToLower() == "get")
        {
            var caps = _config.cap.Where(i => i.no == camera_no);
            if(caps.Count() == 0)
            {
                throw new KeyNotFoundException("Invalid camera no!");
            }
            var capInfo = caps.ElementAt(0);
            ExtCommunicationServer.SendJsonResponse(context, JsonSerializer.Serialize(capInfo));
            return true;
        }
        else if(action == "del_capinfo" && request.HttpMethod.ToLower() == "delete")
        {
            var caps = _config.cap.Where(i => i.no == camera_no);
            if(caps.Count() == 0)
            {
                throw new KeyNotFoundException("Invalid camera no!");
            }

            // Checked above so an unknown camera gives KeyNotFoundException before anything is
            // changed.
            DelCapInfoAsync(camera_no).GetAwaiter().GetResult();
            ExtCommunicationServer.SendResponse(context);
            return true;
        }
        else if(action == "reconnect" && request.HttpMethod.ToLower() == "get")
        {
            var caps = _config.cap.Where(i => i.no == camera_no);
            if(caps.Count() == 0)
            {
                throw new KeyNotFoundException("Invalid camera no!");
            }
            var capInfo = caps.ElementAt(0);
            // Reconnecting is just a kill; the monitoring loop starts the process again on its
            // next pass.
            KillCap(capInfo);
            ExtCommunicationServer.SendResponse(context);
            return true;
        }
        else if(action == "set_config" && request.HttpMethod.ToLower() == "post")
        {
            if (!request.HasEntityBody)
            {
                throw new Exception("No client data was sent with the request.");
            }

            using (var reader = new StreamReader(request.InputStream, request.ContentEncoding))
            {
                var body = reader.ReadToEnd();
                var config = JsonSerializer.Deserialize<Config>(Encoding.UTF8.GetBytes(body));
                if(config == null)
                {
                    throw new Exception("Invalid body!");
                }
                // Blocks the request until the config is saved and any restarts have been started.
                SetConfigAsync(config).GetAwaiter().GetResult();
                ExtCommunicationServer.SendResponse(context);
                return true;
            }
        }
        else if(action == "get_license_info" && request.HttpMethod.ToLower() == "get")
        {
            // Enums are written as names rather than numbers in all license replies.
            var info = LicenseManager.VerifyLicense();

            var options = new JsonSerializerOptions
            {
                // enumを文字列に
                Converters = { new JsonStringEnumConverter() }
            };

            ExtCommunicationServer.SendJsonResponse(context, JsonSerializer.Serialize(info, options));
            return true;
        }
        else if(action == "activate_license" && request.HttpMethod.ToLower() == "post")
        {
            if (!request.HasEntityBody)
            {
                throw new Exception("No client data was sent with the request.");
            }

            using (var reader = new StreamReader(request.InputStream, request.ContentEncoding))
            {
                var body = reader.ReadToEnd();
                // The device name from the config is sent along with the activation body.
                var activate_result = LicenseManager.ActivateAsync(body, _config.name).GetAwaiter().GetResult();

                var options = new JsonSerializerOptions
                {
                    // enumを文字列に
                    Converters = { new JsonStringEnumConverter() }
                };
 
                ExtCommunicationServer.SendJsonResponse(context, 
                    JsonSerializer.Serialize(activate_result, options));
                return true;
            }
        }
        else if(action == "export_license_request" && request.HttpMethod.ToLower() == "post")
        {
            if (!request.HasEntityBody)
            {
                throw new Exception("No client data was sent with the request.");
            }

            using (var reader = new StreamReader(request.InputStream, request.ContentEncoding))
            {
                var body = reader.ReadToEnd();
                var json = LicenseManager.ExportLicenseRequest(body);
                // A null export result is sent as an empty body.
                ExtCommunicationServer.SendJsonResponse(context, json ?? "");
                return true;
            }
        }
        else if(action == "import_license" && request.HttpMethod.ToLower() == "post")
        {
            if (!request.HasEntityBody)
            {
                throw new Exception("No client data was sent with the request.");
            }

            using (var reader = new StreamReader(request.InputStream, request.ContentEncoding))
            {
                var body = reader.ReadToEnd();
                var info = LicenseManager.ImportLicenseAsync(body).GetAwaiter().GetResult();

                var options = new JsonSerializerOptions
                {
                    // enumを文字列に
                    Converters = { new JsonStringEnumConverter() }
                };

                ExtCommunicationServer.SendJsonResponse(context, 
                    JsonSerializer.Serialize(info, options));
                return true;
            }
        }
        else if(action == "get_devicekey_status" && request.HttpMethod.ToLower() == "get")
        {
            // Status is returned as plain text, not JSON.
            var status = GarraRix.CheckStatus();
            ExtCommunicationServer.SendStringResponse(context, status.ToString());
            return true;
        }
        return false;
    }
}
