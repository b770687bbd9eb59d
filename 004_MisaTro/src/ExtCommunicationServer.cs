/*
 * Serves a small HTTP control API whose paths have the form /{cameraNo}/{action}. Start creates an
 * HttpListener and a background ListenLoop that accepts requests, rejects browser-originated ones
 * (and remote ones when IsLoopbackOnly) with 403, and hands the rest to OnRequested on the thread
 * pool. OnRequested looks up the action plus lowercase HTTP method first among per-camera
 * handlers, which need a pipe name from the GetCommunicationPipeName event, then among system
 * handlers, and finally offers it to OnRecvExtCommand. The cancellation source, loop task and
 * listener are shared state guarded by _lock. Every handler must close the response itself, and
 * any exception it throws becomes a 400.
 */
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;

namespace MisaTro;

public class ExtCommunicationServer : IDisposable
{
    /// <summary>
    /// Maps a camera number to the name that per-camera handlers pass to DORVOVIKComunicator.
    /// Returning null or empty marks the camera as unknown.
    /// </summary>
    public delegate string GetCommunicationPipeNameHandler(int no);
    public delegate void RecvEntryEventHandler(int camera_no, string event_id);
    /// <summary>
    /// Called for actions that neither table knows. It must return true after writing and closing
    /// the response itself; otherwise the request is answered with 400.
    /// </summary>
    public delegate bool OnRecvExtCommandHandler(string action, int cameraNo, HttpListenerContext context);
    private delegate void DORVOVIKActionHandler(HttpListenerContext context, string pipeName, int cameraNo, CancellationToken ct);
    private delegate void SystemActionHandler(HttpListenerContext context, CancellationToken ct);
    /// <summary>
    /// Both tables are keyed by (action, lowercase HTTP method), so one action can accept several
    /// methods, as start_rec does with get and post.
    /// </summary>
    private readonly Dictionary<(string, string), SystemActionHandler> _sysActionHandlers;
    private readonly Dictionary<(string, string), DORVOVIKActionHandler> _dorvovikActionHandlers;

    public event RecvEntryEventHandler? OnRecvEntryEvent;
    public event GetCommunicationPipeNameHandler? GetCommunicationPipeName;
    public event OnRecvExtCommandHandler? OnRecvExtCommand;
    /// <summary>
    /// Reflects whether a loop task exists, not whether it is still accepting. The task stays set
    /// after the loop ends on its own, until Stop clears it.
    /// </summary>
    public bool IsRunning
    {
        get
        {
            lock (_lock)
            {
                return _task != null;
            }
        }
    }
    /// <summary>
    /// Read only when Start builds the prefixes, so a change takes effect on the next Start.
    /// </summary>
    public int Port { get; set; } = 80;
    /// <summary>
    /// Checked per request, independently of Start's accept_only_local. While true, even a
    /// wildcard-bound listener answers non-loopback clients with 403.
    /// </summary>
    public bool IsLoopbackOnly { get; set; } = true;

    private readonly object _lock = new();
    private CancellationTokenSource? _cts = null;
    private Task? _task = null;
    private HttpListener? _listener = null;

    public ExtCommunicationServer()
    {
        // Per-camera actions. OnRequested calls these only after resolving a non-empty pipe name
        // for the camera number in the path.
        _dorvovikActionHandlers = new()
        {
            [("get_video_frame", "get")] = HandleGetVideoFrame,
            [("get_status", "get")] = HandleGetStatus,
            [("get_rec_status", "get")] = HandleGetRecStatus,
            [("start_rec", "get")] = HandleSimpleAction,
            [("start_rec", "post")] = HandleSimpleAction,
            [("stop_rec", "get")] = HandleSimpleAction,
            [("ptz_control", "post")] = HandleSimpleAction,
            [("entry_event", "post")] = HandleEntryEvent,
        };
        // System actions ignore the camera number, though the path must still carry a valid
        // integer in its first segment.
        _sysActionHandlers = new()
        {
            [("get_ssid_list", "get")] = HandleGetSsidList,
            [("connect_wifi", "post")] = HandleConnectWifi,
            [("disconnect_wifi", "get")] = HandleDisconnectWifi,
            [("get_wifi_status", "get")] = HandleGetWifiStatus,
            [("shutdown", "get")] = HandleShutdown,
            [("reboot", "get")] = HandleReboot,
            [("start_update", "get")] = HandleStartUpdate,
            [("get_onvif_camera_list", "get")] = HandleGetOnvifCameraList,
            [("get_onvif_camera_profile_list", "post")] = HandleGetOnvifCameraProfileList,
            [("get_capture_device_list", "get")] = HandleGetCaptureDeviceList,
            [("get_usb_drive_list", "get")] = HandleGetUsbDriveList,
            [("check_smb_connection", "post")] = HandleCheckSmbConnection,
        };
    }

    public void Dispose()
    {
        Stop();
    }

    public void Start(bool accept_only_local = true)
    {
        // Stopping first lets Start be called repeatedly. Each call replaces the previous listener
        // and loop.
        Stop();
        lock (_lock)
        {
            _cts = new CancellationTokenSource();
            _listener = new HttpListener();
            if (accept_only_local)
            {
                _listener.Prefixes.Add($"http://127.0.0.1:{Port}/");
                _listener.Prefixes.Add($"http://localhost:{Port}/");
            }
            else
            {
                // The wildcard prefix accepts requests for any host name on this port.
                _listener.Prefixes.Add($"http://*:{Port}/");
            }
            _listener.Start();
            // The loop runs on the thread pool. A token that is already cancelled would keep it
            // from starting at all.
            _task = Task.Run(ListenLoop, _cts.Token);
        }
    }

    public void Stop()
    {
        CancellationTokenSource? cts;
        Task? task;
        HttpListener? listener;
        // The fields are swapped out under the lock and torn down outside it, so OnRequested and
        // IsRunning never wait for the loop to finish.
        lock (_lock)
        {
            cts = _cts;
            task = _task;
            listener = _listener;

            _cts = null;
            _task = null;
            _listener = null;
        }

        // Cancel comes first. When stopping the listener makes the blocked GetContext throw,
        // ListenLoop's filter then sees a stop and breaks instead of logging.
        cts?.Cancel();
        listener?.Stop();
        listener?.Close();
        // Stop returns only after ListenLoop has exited; the source is disposed last.
        task?.Wait();
        cts?.Dispose();
    }

    private void ListenLoop()
    {
        Util.Log.Info("Start ExtCommunicationServer!");
        // The loop reads the fields without the lock. Once Stop has nulled _cts, the condition
        // fails and the loop ends.
        while (_cts != null && !_cts.IsCancellationRequested && (_listener?.IsListening ?? false))
        {
            try
            {
                // GetContext blocks until a request arrives or the listener is stopped.
                var context = _listener.GetContext();

                if (IsLoopbackOnly)
                {
                    var remoteIp = context.Request.RemoteEndPoint.Address;
                    if (!IPAddress.IsLoopback(remoteIp))
                    {
                        Util.Log.Error($"Rejected non-loopback client: [{remoteIp}]");
                        SendErrorResponse(context, 403);
                        continue;
                    }
                }
                // A browser marks what a web page sends (Origin, Sec-Fetch-Site); only direct clients are served.
                if (context.Request.Headers["Origin"] != null || (context.Request.Headers["Sec-Fetch-Site"] ?? "none") != "none")
                {
                    SendErrorResponse(context, 403);
                    continue;
                }
                // Each request runs on its own task, so a slow handler never holds up accepting
                // the next one. OnRequested catches its own exceptions.
                _ = Task.Run(() => OnRequested(context));
            }
            catch (HttpListenerException) when (_cts?.IsCancellationRequested ?? true)
            {
                // Reached only when the failure came from a stop, meaning _cts is null or
                // cancelled. Any other exception is logged and the loop keeps accepting.
                break;
            }
            catch (Exception e)
            {
                Util.Log.Error(e);
            }
        }
    }

    private void OnRequested(HttpListenerContext context)
    {
        CancellationToken ct;
        lock (_lock)
        {
            // A request arriving while the server stops returns here without any response being
            // written.
            if (_cts == null || _cts.IsCancellationRequested)
            {
                return;
            }
            // The token is copied under the lock because Stop may null _cts at any time.
            ct = _cts.Token;
        }
        Util.Log.Debug("OnRequested");
        try
        {
            var request = context.Request;
            if (request?.Url == null)
            {
                throw new InvalidOperationException("Invalid Request!");
            }
            context.Response.AddHeader("Server", "Cloud Video Capture");
            // OPTIONS is answered with an empty 200 for any path, before the path is parsed.
            if (request.HttpMethod.Equals("OPTIONS", StringComparison.OrdinalIgnoreCase))
            {
                SendResponse(context);
                return;
            }
            (int cameraNo, string action) = ParsePath(request);
            // The pipe name is resolved for every request, but only the per-camera table requires
            // it to be non-empty.
            var pipeName = ResolvePipeName(cameraNo, request.RawUrl ?? "");
            var key = (action, request.HttpMethod.ToLowerInvariant());

            if (_dorvovikActionHandlers.TryGetValue(key, out var handler))
            {
                // An unknown camera is reported as a 400 through the catch below.
                if (pipeName.Length == 0)
                {
                    throw new InvalidOperationException($"Invalid CameraNo! [action={action} No.{cameraNo}]");
                }
                handler(context, pipeName, cameraNo, ct);
            }
            else if (_sysActionHandlers.TryGetValue(key, out var handler2))
            {
                handler2(context, ct);
            }
            else
            {
                // With no subscriber the result is null, which also counts as unhandled. With
                // several subscribers, only the last one's return value counts.
                var result = OnRecvExtCommand?.Invoke(action, cameraNo, context);
                if (result != true)
                {
                    throw new InvalidOperationException("Unknown Action! [" + request.RawUrl + "]");
                }
            }
        }
        catch (Exception e)
        {
            // If a handler already closed the response, SendErrorResponse fails quietly and only
            // its own log entry remains.
            Util.Log.Error(e);
            SendErrorResponse(context, 400);
        }
    }

    private static (int, string) ParsePath(HttpListenerRequest request)
    {
        // For "/3/get_status" the split gives ["", "3", "get_status"], so the result is (3,
        // "get_status"). "/3" yields only two parts and throws, and any further segments are
        // ignored. TryParse also accepts a negative number such as "-1".
        var paths = request.Url!.AbsolutePath.Split("/");
        if (paths.Length < 3 || !int.TryParse(paths[1], out int cameraNo))
        {
            throw new InvalidOperationException("Invalid Path! [" + request.RawUrl + "]");
        }
        return (cameraNo, paths[2]);
    }

    private string ResolvePipeName(int cameraNo, string rawUrl)
    {
        return GetCommunicationPipeName?.Invoke(cameraNo) ?? "";
    }

    private void HandleGetSsidList(HttpListenerContext context, CancellationToken ct)
    {
        if (!RuntimeInformation.IsOSPlatform(OSPlatform.Linux)) { throw new Exception("This action is allowed only linux!"); }
        // The scan is awaited synchronously on the request's thread-pool task, and the result is
        // serialized as-is.
        var wifiNetworks = Util.WiFiManager.ScanAsync().GetAwaiter().GetResult();
        SendJsonResponse(context, JsonSerializer.Serialize(wifiNetworks));
    }

    private void HandleConnectWifi(HttpListenerContext context, CancellationToken ct)
    {
        if (!RuntimeInformation.IsOSPlatform(OSPlatform.Linux)) { throw new Exception("This action is allowed only linux!"); }
        var request = context.Request;
        if (!request.HasEntityBody)
        {
            throw new Exception($"No client data was sent with the request.");
        }
        using var reader = new StreamReader(request.InputStream, request.ContentEncoding);
        var bodyString = reader.ReadToEnd();
        // Expects a flat JSON object of string values, e.g. {"ssid":"x","password":"y"}. A
        // non-string value makes Deserialize throw, and a literal null body yields null.
        var body = JsonSerializer.Deserialize<Dictionary<string, string>>(bodyString);
        if (body == null)
        {
            throw new Exception($"Invalid request.");
        }
        if (!body.TryGetValue("ssid", out var ssid) || !body.TryGetValue("password", out var password))
        {
            throw new Exception($"Invalid request.");
        }
        // The 200 is sent only after the connection attempt finishes, so a failure there becomes a
        // 400.
        Util.WiFiManager.ConnectAndBackupAsync(ssid, password).GetAwaiter().GetResult();
        SendResponse(context);
    }

    private void HandleDisconnectWifi(HttpListenerContext context, CancellationToken ct)
    {
        if (!RuntimeInformation.IsOSPlatform(OSPlatform.Linux)) { throw new Exception("This action is allowed only linux!"); }
        Util.WiFiManager.DisconnectAsync(null).GetAwaiter().GetResult();
        SendResponse(context);
    }

    private void HandleGetWifiStatus(HttpListenerContext context, CancellationToken ct)
    {
        if (!RuntimeInformation.IsOSPlatform(OSPlatform.Linux)) { throw new Exception("This action is allowed only linux!"); }
        var (connected, ssid, ipAddress) = Util.WiFiManager.GetConnectionStatusAsync().GetAwaiter().GetResult();
        // Serialized with the anonymous type's property names: connected, ssid and ipAddress.
        var result = new { connected, ssid, ipAddress };
        SendJsonResponse(context, JsonSerializer.Serialize(result));
    }

    private void HandleShutdown(HttpListenerContext context, CancellationToken ct)
    {
        if (!RuntimeInformation.IsOSPlatform(OSPlatform.Linux)) { throw new Exception("This action is allowed only linux!"); }
        // The 200 is written only after the call returns. If the call throws, the client gets 400
        // instead.
        Util.SystemCommand.Shutdown();
        SendResponse(context);
    }

    private void HandleReboot(HttpListenerContext context, CancellationToken ct)
    {
        if (!RuntimeInformation.IsOSPlatform(OSPlatform.Linux)) { throw new Exception("This action is allowed only linux!"); }
        Util.SystemCommand.Reboot();
        SendResponse(context);
    }
    private void HandleStartUpdate(HttpListenerContext context, CancellationToken ct)
    {
        if (!RuntimeInformation.IsOSPlatform(OSPlatform.Linux)) { throw new Exception("This action is allowed only linux!"); }
        // The updater is launched before the reply, so the client sees 200 only if launching did
        // not throw.
        Util.SystemCommand.LaunchUpdater();
        SendResponse(context);
    }

    private void HandleGetOnvifCameraList(HttpListenerContext context, CancellationToken ct)
    {
        var result = new { cameras = Util.OnvifDeviceSearcher.GetOnvifCamerasAsync().GetAwaiter().GetResult() };
        SendJsonResponse(context, JsonSerializer.Serialize(result));
    }

    private void HandleGetOnvifCameraProfileList(HttpListenerContext context, CancellationToken ct)
    {
        var request = context.Request;
        if (!request.HasEntityBody)
        {
            throw new Exception($"No client data was sent with the request.");
        }
        using var reader = new StreamReader(request.InputStream, request.ContentEncoding);
        var bodyString = reader.ReadToEnd();
        // The body is re-encoded to UTF-8 bytes for the byte-based Deserialize overload. Property
        // names match regardless of case, and JSON comments are skipped.
        var bodyJson = Encoding.UTF8.GetBytes(bodyString);
        var camera = JsonSerializer.Deserialize<Util.OnvifDeviceSearcher.OnvifCamera>(bodyJson, new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true,
            ReadCommentHandling = JsonCommentHandling.Skip,
        }) ?? throw new InvalidOperationException($"Invalid body!");
        // Logs in with the service_host, user and password from the body. A null camera is turned
        // into an exception and so into a 400. The error callback ignores its argument.
        var onvifCamera = Onvif.Core.Client.Camera.Camera.Create(new Onvif.Core.Client.Camera.Account(camera.service_host, camera.user, camera.password), e => { }) ?? throw new Exception("Fail to login to camera!");
        var profiles = Util.OnvifDeviceSearcher.GetOnvifProfilesAsync(onvifCamera).GetAwaiter().GetResult();
        var result = new { profiles = profiles };
        SendJsonResponse(context, JsonSerializer.Serialize(result));
    }

    private void HandleGetCaptureDeviceList(HttpListenerContext context, CancellationToken ct)
    {
        var json = "";
        // Unlike most system actions, this one has no platform guard. Windows uses DShowUtil, and
        // every other platform uses V4L2Ctl and ARecord.
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            json = JsonSerializer.Serialize(new
            {
                video = Util.DShowUtil.ListVideoDevices(),
                audio = Util.DShowUtil.ListAudioDevices()
            });
        }
        else
        {
            json = JsonSerializer.Serialize(new
            {
                video = Util.V4L2Ctl.ListDevices(),
                audio = Util.ARecord.ListDevices()
            });
        }
        SendJsonResponse(context, json);
    }

    private void HandleGetUsbDriveList(HttpListenerContext context, CancellationToken ct)
    {
        if (!RuntimeInformation.IsOSPlatform(OSPlatform.Linux)) { throw new Exception("This action is allowed only linux!"); }
        var mountedTarget = Util.MountUtil.ListUsbDrivesAsync().GetAwaiter().GetResult();
        SendJsonResponse(context, JsonSerializer.Serialize(mountedTarget));
    }

    private void HandleCheckSmbConnection(HttpListenerContext context, CancellationToken ct)
    {
        if (!RuntimeInformation.IsOSPlatform(OSPlatform.Linux)) { throw new Exception("This action is allowed only linux!"); }
        var request = context.Request;
        if (!request.HasEntityBody)
        {
            throw new Exception($"No client data was sent with the request.");
        }
        using var reader = new StreamReader(request.InputStream, request.ContentEncoding);
        var bodyString = reader.ReadToEnd();
        var body = JsonSerializer.Deserialize<Dictionary<string, string>>(bodyString);
        if (body == null)
        {
            throw new Exception($"Invalid request.");
        }
        // All three keys, user, pass and unc_path, are required.
        if (!body.TryGetValue("user", out var user) || !body.TryGetValue("pass", out var pass) || !body.TryGetValue("unc_path", out var unc_path))
        {
            throw new Exception($"Invalid request.");
        }
        var result = Util.MountUtil.CheckSmbConnectionAsync(unc_path, user, pass).GetAwaiter().GetResult();
        // The check's outcome is reported as the text "ok" or "error", always with status 200.
        SendStringResponse(context, result ? "ok" : "error");
    }

    private void HandleGetVideoFrame(HttpListenerContext context, string pipeName, int cameraNo, CancellationToken ct)
    {
        try
        {
            // Failures are handled here rather than in OnRequested, so any failure returns 400
            // without a log entry.
            var res = DORVOVIKComunicator.GetVideoFrame(pipeName, ct);
            // The frame bytes go out as a JPEG body, with the frame's timestamp in a custom
            // header.
            SendResponse(context, "image/jpeg", res.frame, new()
            {
                {"x-dorvovik-timestamp", res.timestamp.ToString() },
            });
        }
        catch
        {
            SendErrorResponse(context, 400);
        }
    }

    private void HandleGetStatus(HttpListenerContext context, string pipeName, int cameraNo, CancellationToken ct)
    {
        var res = DORVOVIKComunicator.GetStatus(pipeName, ct);
        // The status object is serialized with default serializer settings.
        SendJsonResponse(context, JsonSerializer.Serialize(res));
    }

    private void HandleGetRecStatus(HttpListenerContext context, string pipeName, int cameraNo, CancellationToken ct)
    {
        var res = DORVOVIKComunicator.GetRecStatus(pipeName, ct);
        // Sends the status string as UTF-8 plain text.
        SendResponse(context, "text/plain; charset=utf-8", Encoding.UTF8.GetBytes(res.status), null);
    }

    private void HandleEntryEvent(HttpListenerContext context, string pipeName, int cameraNo, CancellationToken ct)
    {
        // The action is re-read from the path, so for this route it is always entry_event.
        var action = context.Request.Url!.AbsolutePath.Split("/")[2];
        if (!context.Request.HttpMethod.Equals("POST", StringComparison.OrdinalIgnoreCase) || !context.Request.HasEntityBody)
        {
            throw new Exception("Invalid request");
        }
        using var reader = new StreamReader(context.Request.InputStream, context.Request.ContentEncoding);
        var bodyString = reader.ReadToEnd();
        var response = DORVOVIKComunicator.SimpleAction(pipeName, action, bodyString, ct).response;
        // The reply is sent before subscribers run, so a slow OnRecvEntryEvent handler cannot
        // delay the client.
        SendResponse(context, "text/plain; charset=utf-8", Encoding.UTF8.GetBytes(response), null);
        try
        {
            // Subscribers receive the communicator's response text as their second argument.
            OnRecvEntryEvent?.Invoke(cameraNo, response);
        }
        catch (Exception e)
        {
            // A subscriber failure is only logged because the response is already closed. Letting
            // it reach OnRequested would trigger a second response attempt.
            Util.Log.Error(e);
        }
    }

    private void HandleSimpleAction(HttpListenerContext context, string pipeName, int cameraNo, CancellationToken ct)
    {
        var action = context.Request.Url!.AbsolutePath.Split("/")[2];
        string? bodyString = null;
        // GET requests and POSTs without a body pass a null body to the communicator.
        if (context.Request.HttpMethod.Equals("POST", StringComparison.OrdinalIgnoreCase) && context.Request.HasEntityBody)
        {
            using var reader = new StreamReader(context.Request.InputStream, context.Request.ContentEncoding);
            bodyString = reader.ReadToEnd();
        }
        var res = DORVOVIKComunicator.SimpleAction(pipeName, action, bodyString, ct);
        // Only the exact reply "ok" gives 200; any other reply gives 401. No body is sent either
        // way.
        context.Response.StatusCode = res.response == "ok" ? 200 : 401;
        context.Response.Close();
    }

    public static void SendResponse(HttpListenerContext context, string contentType = "", byte[]? body = null, Dictionary<string, string>? headers = null)
    {
        // Status is always 200; other codes go through SendErrorResponse.
        context.Response.StatusCode = 200;
        // Headers are added before the body is written, since writing to OutputStream sends the
        // headers.
        if (headers != null)
        {
            foreach (var header in headers)
            {
                context.Response.AddHeader(header.Key, header.Value);
            }
        }
        // Without a body, only status and headers are sent and contentType is ignored.
        if (body != null)
        {
            context.Response.ContentType = contentType;
            // Setting the length before writing sends a fixed-length response rather than a
            // chunked one.
            context.Response.ContentLength64 = body.Length;
            context.Response.OutputStream.Write(body, 0, body.Length);
        }
        // Close completes the response and releases the connection for this context.
        context.Response.Close();
    }

    public static void SendJsonResponse(HttpListenerContext context, string json)
    {
        // JSON text is encoded as UTF-8 to match the declared charset.
        SendResponse(context, "application/json; charset=utf-8", Encoding.UTF8.GetBytes(json));
    }

    public static void SendStringResponse(HttpListenerContext context, string body)
    {
        // Plain text body without a charset parameter, encoded as UTF-8.
        SendResponse(context, "text/plain", Encoding.UTF8.GetBytes(body));
    }

    private static void SendErrorResponse(HttpListenerContext context, int statusCode)
    {
        // Exceptions are logged and swallowed, e.g. when the response is already closed or the
        // client has gone. Error reporting therefore never throws out of ListenLoop or
        // OnRequested.
        try
        {
            context.Response.StatusCode = statusCode;
            context.Response.Close();
        }
        catch (Exception e)
        {
            Util.Log.Error(e);
        }
    }
}
