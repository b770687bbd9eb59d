/*
 * Maps each device or camera operation to one HTTP call under /api, sent on the session's
 * HttpClient. Public methods only build the path, query or body. A few private helpers then reject
 * a null session, send the request, treat a 302 as an expired session, and return decoded JSON,
 * raw text or raw bytes. Camera calls reach their session through camera.Device.Session and put
 * camera.no in the path; device-wide calls put 0 there. Results tied to a camera get a back-link
 * after decoding, and date-based queries send the local UTC offset in minutes.
 */
using System.Globalization;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using lc4.Exceptions;
using lc4.Models;
using lc4.Services.Session;

namespace lc4.Services.Api;

public static class EllefenApiClient
{
    /// <summary>
    /// Device-level calls use the device's session directly. The camera calls below go through
    /// camera.Device.Session, so a camera needs its Device set before any of them is called.
    /// </summary>
    public static Task<IReadOnlyList<Camera>> GetCamerasAsync(EllefenDevice device, CancellationToken ct = default)
        => GetAsync<IReadOnlyList<Camera>>(device.Session, "/api/cameras", ct: ct);

    public static Task<AIEvent> GetAIEventAsync(EllefenDevice device, string eventId, CancellationToken ct = default)
        => GetAsync<AIEvent>(device.Session, $"/api/events/{eventId}", ct: ct);

    /// <summary>
    /// Uses the byte-returning GetAsync only for its status handling; the body bytes are read but
    /// not passed on.
    /// </summary>
    public static Task ReconnectAsync(Camera camera, CancellationToken ct = default)
        => GetAsync(camera.Device.Session, $"/api/capture/{camera.no}/reconnect", ct);
    
    public static Task<AIConfig> GetAIConfigAsync(Camera camera, CancellationToken ct = default)
        => GetAsync<AIConfig>(camera.Device.Session, $"/api/cameras/{camera.no}/aiconfig", ct: ct);

    public static Task SetAIConfigAsync(Camera camera, AIConfig config, CancellationToken ct = default)
        => PostJsonAsync(camera.Device.Session, $"/api/cameras/{camera.no}/aiconfig", config, ct);

    public static async Task<Camera> AddCameraAsync(Camera camera, CancellationToken ct = default)
    {
        var device = camera.Device;
        var cam = await PostJsonAsync<Camera>(device.Session, "/api/cameras/0/add_capinfo", camera, ct: ct);
        // The returned camera is linked to the caller's device, because every later camera call
        // reaches the server through camera.Device.Session.
        cam.Device = device;
        return cam;
    }

    public static Task SetCameraAsync(Camera camera, CancellationToken ct = default)
        => PostJsonAsync(camera.Device.Session, $"/api/cameras/{camera.no}/set_capinfo", camera, ct);

    public static Task DeleteCameraAsync(Camera camera, CancellationToken ct = default)
        => DeleteAsync(camera.Device.Session, $"/api/cameras/{camera.no}/del_capinfo", ct);

    /// <summary>
    /// Takes a bare session, so no device object is needed for this call.
    /// </summary>
    public static Task<CaptureDevice> SearchLocalDevicesAsync(ServerSessionService session, CancellationToken ct = default)
        => GetAsync<CaptureDevice>(session, "/api/capture/0/get_capture_device_list", ct: ct);

    public static Task<OnvifCameras> SearchOnvifCamerasAsync(ServerSessionService session, CancellationToken ct = default)
        => GetAsync<OnvifCameras>(session, "/api/capture/0/get_onvif_camera_list", ct: ct);

    public static async Task<OnvifProfiles> LoadOnvifProfilesAsync(
        ServerSessionService session,
        OnvifCamera camera, string user, string password, CancellationToken ct = default)
    {
        // The options used for sending have no naming policy, so the JSON keys are exactly the
        // anonymous object's property names: service_host, user and pass.
        var body = new
        {
            service_host = camera.service_host,
            user = user,
            pass = password
        };
        return await PostJsonAsync<OnvifProfiles>(session, "/api/capture/0/get_onvif_camera_profile_list", body, ct: ct);
    }

    public static async Task<IReadOnlyList<int>> GetRecordingDatesAsync(
        Camera camera, int year, int month, CancellationToken ct = default)
    {
        // Offset in minutes east of UTC at the current moment: a zone at UTC+9 sends 540, and one
        // at UTC-5 sends -300.
        var tzOffset = (int)TimeZoneInfo.Local.GetUtcOffset(DateTime.Now).TotalMinutes;
        var json = await GetAsync<JsonElement>(
            camera.Device.Session,
            $"/api/cameras/{camera.no}/recordings/dates?year={year}&month={month}&tz_offset={tzOffset}", ct: ct);
        // The reply is an object whose dates property holds an integer array. GetProperty throws
        // if that property is missing.
        return JsonSerializer.Deserialize<int[]>(json.GetProperty("dates"))!;
    }

    public static async Task<IReadOnlyList<RecordingGroup>> GetRecordingGroupsAsync(
        Camera camera, int year, int month, int day, CancellationToken ct = default)
    {
        // The offset is the one in force at the start of the requested day, which may differ from
        // today's across a daylight-saving change.
        var tzOffset = (int)TimeZoneInfo.Local.GetUtcOffset(new DateTime(year, month, day)).TotalMinutes;

        // Uses the invariant culture so the text stays yyyy-MM-dd with Western digits and the
        // Gregorian calendar, whatever the user's culture is.
        var dateStr = new DateTime(year, month, day).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

        var groups = await GetAsync<IReadOnlyList<RecordingGroup>>(
            camera.Device.Session,
            $"/api/cameras/{camera.no}/recordings/groups?date={dateStr}&tz_offset={tzOffset}", ct: ct);
        
        // Each group is given the requesting camera as a back-link, replacing whatever
        // deserialization left in that property.
        foreach (var grp in groups)
        {
            grp.Camera = camera;
        }
        
        return groups;
    }

    public static async Task<IReadOnlyList<AIEvent>> GetAIEventsAsync(
        Camera camera, int year, int month, int day, CancellationToken ct = default)
    {
        // Same start-of-day offset rule as GetRecordingGroupsAsync.
        var tzOffset = (int)TimeZoneInfo.Local.GetUtcOffset(new DateTime(year, month, day)).TotalMinutes;

        var dateStr = new DateTime(year, month, day).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

        var doc = await GetAsync<JsonElement>(
            camera.Device.Session,
            $"/api/cameras/{camera.no}/recordings/alerts?date={dateStr}&tz_offset={tzOffset}", ct: ct);
        // Events sit under the events property. This Deserialize call from a JsonElement uses
        // default options, so AIEvent property names must match the JSON case exactly, unlike the
        // ReadFromJsonAsync path.
        var events = JsonSerializer.Deserialize<IReadOnlyList<AIEvent>>(doc.GetProperty("events"))!;
        foreach (var ev in events)
        {
            ev.Camera = camera;
        }
        return events;
    }
    
    public static async Task<byte[]> GetContentAsync(Camera camera, string filePath, CancellationToken ct = default)
    {
        // The media type in the path is the file's extension, without its dot and in lower case:
        // clip.MP4 gives mp4.
        var ext = Path.GetExtension(filePath).TrimStart('.').ToLowerInvariant();
        return await GetAsync(camera.Device.Session, $"/api/cameras/{camera.no}/media/{ext}?id={filePath}", ct);
    }

    public static async Task<byte[]> GetVideoFrameAsync(Camera camera, CancellationToken ct = default)
    {
        return await GetAsync(camera.Device.Session, $"/api/capture/{camera.no}/get_video_frame", ct);
    }

    public static Task<string> GetRecordingStatusAsync(Camera camera, CancellationToken ct = default)
    {
        // The string branch of GetAsync returns the body text as it is, without JSON decoding.
        return GetAsync<string>(camera.Device.Session, $"/api/capture/{camera.no}/get_rec_status", ct: ct);
    }

    public static Task StartRecordingAsync(Camera camera, CancellationToken ct = default)
    {
        return GetAsync(camera.Device.Session, $"/api/capture/{camera.no}/start_rec", ct);
    }

    public static Task StopRecordingAsync(Camera camera, CancellationToken ct = default)
    {
        return GetAsync(camera.Device.Session, $"/api/capture/{camera.no}/stop_rec", ct);
    }

    public static async Task SendPTZActionAsync(
        Camera camera,
        string action,
        double pan = 0, double tilt = 0, double zoom = 0,
        CancellationToken ct = default)
    {
        // Every PTZ command goes to the same endpoint. The action names the operation, and unused
        // axes stay 0: a pan sends tilt 0 and zoom 0.
        var body = new { action, pan, tilt, zoom };
        await PostJsonAsync(camera.Device.Session, $"/api/capture/{camera.no}/ptz_control", body, ct);
    }

    /// <summary>
    /// A stop sends all three axes as 0.
    /// </summary>
    public static Task PTZStopAsync(Camera camera, CancellationToken ct = default)
        => SendPTZActionAsync(camera, "stop", ct: ct);

    public static Task PTZPanAsync(Camera camera, double move, CancellationToken ct = default)
        => SendPTZActionAsync(camera, "continuous_move", pan: move, ct: ct);

    public static Task PTZTiltAsync(Camera camera, double move, CancellationToken ct = default)
        => SendPTZActionAsync(camera, "continuous_move", tilt: move, ct: ct);

    public static Task PTZZoomAsync(Camera camera, double move, CancellationToken ct = default)
        => SendPTZActionAsync(camera, "continuous_move", zoom: move, ct: ct);
    
    public static Task<byte[]> DownloadMovieAsync(Camera camera, long start, long duration, CancellationToken ct = default)
        => GetAsync(camera.Device.Session, $"/api/cameras/{camera.no}/recordings/mp4?start={start}&duration={duration}", ct);

    // -------------------------------------------------------------------------
    // Low-level HTTP helpers
    // -------------------------------------------------------------------------

    private static async Task DeleteAsync(ServerSessionService session, string path, CancellationToken ct = default)
    {
        // A null session is rejected with a plain Exception before any request is made.
        if(session == null) throw new Exception("Session is null!");
        using var resp = await session.HttpClient.DeleteAsync(path, ct);
        // The expiry check runs before the status check, so a 302 for a known box surfaces as
        // SessionExpiredException rather than HttpRequestException.
        EnsureAuthenticated(session, resp);
        resp.EnsureSuccessStatusCode();
    }
    
    private static async Task<T> GetAsync<T>(
        ServerSessionService session,
        string path,
        JsonSerializerOptions? options = null,
        CancellationToken ct = default)
    {
        if(session == null) throw new Exception("Session is null!");
        using var response = await session.HttpClient.GetAsync(path, ct);
        
        EnsureAuthenticated(session, response);
        response.EnsureSuccessStatusCode();
        
        // A string result skips JSON, so plain-text bodies come back as they are; a body holding a
        // JSON string would keep its quotes.
        if (typeof(T) == typeof(string))
            return (T)(object)await response.Content.ReadAsStringAsync(ct);
        
        // With null options ReadFromJsonAsync uses web defaults, with case-insensitive names.
        // Callers that pass options, as the license calls do, replace those defaults.
        return (await response.Content.ReadFromJsonAsync<T>(options, ct))!;
    }
    
    /// <summary>
    /// Returns the raw body. The reconnect, start_rec and stop_rec calls use it and ignore the
    /// bytes.
    /// </summary>
    private static async Task<byte[]> GetAsync(
        ServerSessionService session,
        string path,
        CancellationToken ct = default)
    {
        if(session == null) throw new Exception("Session is null!");
        using var response = await session.HttpClient.GetAsync(path, ct);
        
        EnsureAuthenticated(session, response);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadAsByteArrayAsync(ct);
    }
    
    private static async Task<T> PostJsonAsync<T>(
        ServerSessionService session,
        string path,
        object body,
        JsonSerializerOptions? deserialize_options = null,
        CancellationToken ct = default)
    {
        // A new options object that only turns on indenting is built on each call, so no naming
        // policy applies and property names are sent as declared.
        var serialize_options = new JsonSerializerOptions { WriteIndented = true };

        if(session == null) throw new Exception("Session is null!");
        using var response = await session.HttpClient.PostAsJsonAsync(path, body, serialize_options, ct);

        EnsureAuthenticated(session, response);
        response.EnsureSuccessStatusCode();

        if (typeof(T) == typeof(string))
            return (T)(object)await response.Content.ReadAsStringAsync(ct);

        return (await response.Content.ReadFromJsonAsync<T>(deserialize_options, ct))!;
    }
    
    private static async Task PostJsonAsync(
        ServerSessionService session,
        string path,
        object body,
        CancellationToken ct = default)
    {
        var deserialize_options = new JsonSerializerOptions { WriteIndented = true };

        if(session == null) throw new Exception("Session is null!");
        using var response = await session.HttpClient.PostAsJsonAsync(path, body, deserialize_options, ct);

        EnsureAuthenticated(session, response);
        response.EnsureSuccessStatusCode();        
    }
    
    private static async Task PostStringAsync(
        ServerSessionService session,
        string path,
        string body,
        CancellationToken ct = default)
    {
        if(session == null) throw new Exception("Session is null!");
        // Sent as UTF-8 text/plain rather than JSON, so a value such as a box id or license id
        // goes out without quotes.
        using var content = new StringContent(body, Encoding.UTF8, "text/plain");
        using var response = await session.HttpClient.PostAsync(path, content, ct);

        EnsureAuthenticated(session, response);
        response.EnsureSuccessStatusCode();        
    }
    
    private static async Task<T> PostStringAsync<T>(
        ServerSessionService session,
        string path,
        string body,
        JsonSerializerOptions? deserialize_options = null,
        CancellationToken ct = default)
    {
        if(session == null) throw new Exception("Session is null!");
        using var content = new StringContent(body, Encoding.UTF8, "text/plain");
        using var response = await session.HttpClient.PostAsync(path, content, ct);
        EnsureAuthenticated(session, response);

        if (typeof(T) == typeof(string))
            return (T)(object)await response.Content.ReadAsStringAsync(ct);

        return (await response.Content.ReadFromJsonAsync<T>(deserialize_options, ct))!;
    }

    private static void EnsureAuthenticated(ServerSessionService session, HttpResponseMessage response)
    {
        // A 302 Found is treated as an expired session. Listeners are notified and
        // SessionExpiredException is thrown only when the manager knows a box id for this session;
        // otherwise the method returns and the caller goes on.
        if (response.StatusCode == System.Net.HttpStatusCode.Found)
        {
            var boxId = ServerSessionManager.GetBoxId(session);
            if (boxId != null)
            {
                ServerSessionManager.NotifySessionExpired(boxId);
                throw new SessionExpiredException(boxId);
            }
        }
    }
    
    // =========================================================================
    // Settings
    // =========================================================================

    public static async Task<string> GetBoxIdAsync(ServerSessionService session, CancellationToken ct = default)
        => (await GetAsync<string>(session, "/api/boxid", ct: ct)).Trim();

    /// <summary>
    /// The body is trimmed so that surrounding whitespace or line breaks are not part of the id.
    /// </summary>
    public static Task SetBoxIdAsync(ServerSessionService session, string boxId, CancellationToken ct = default)
        => PostStringAsync(session, "/api/boxid", boxId, ct);
    

    public static Task<StorageInfo> GetStorageInfoAsync(EllefenDevice device, CancellationToken ct = default)
        => GetAsync<StorageInfo>(device.Session, "/api/cameras/0/storage_info", ct: ct);

    public static Task<List<BlockDevice>> GetExtStoragesAsync(EllefenDevice device, CancellationToken ct = default)
        => GetAsync<List<BlockDevice>>(device.Session, "/api/capture/0/get_usb_drive_list", ct: ct);

    public static Task<DeviceConfig> GetDeviceConfigAsync(EllefenDevice device, CancellationToken ct = default)
        => GetAsync<DeviceConfig>(device.Session, "/api/config", ct: ct);

    public static Task SetDeviceConfigAsync(
        EllefenDevice device, DeviceConfig config, CancellationToken ct = default)
        => PostJsonAsync(device.Session, "/api/config", config, ct);

    public static async Task<bool> CheckSmbConnectionAsync(
        EllefenDevice device, string unc_path, string user, string pass, CancellationToken ct = default)
    {
        var body = new { unc_path, user, pass };
        var result = await PostJsonAsync<string>(device.Session, "/api/capture/0/check_smb_connection", body, ct: ct);
        // The endpoint answers in plain text, and only an exact, case-sensitive ok counts as
        // success. Any other text gives false, while HTTP errors still throw.
        return result == "ok";
    }

    // =========================================================================
    // Licensing
    // =========================================================================

    public static Task<LicenseInfo> GetLicenseInfoAsync(EllefenDevice device, CancellationToken ct = default)
        => GetAsync<LicenseInfo>(device.Session, "/api/capture/0/get_license_info",
            new JsonSerializerOptions
            {
                Converters = { new JsonStringEnumConverter() }
            }, ct);

    /// <summary>
    /// The license calls pass a JsonStringEnumConverter so enum fields can arrive as names. These
    /// options also replace the web defaults, so property names must match the reply's case.
    /// </summary>
    public static Task<ActivationResult> ActivateLicenseAsync(
        EllefenDevice device, string licenseId, CancellationToken ct = default)
        => PostStringAsync<ActivationResult>(device.Session, "/api/capture/0/activate_license", licenseId,
            new JsonSerializerOptions
            {
                Converters = { new JsonStringEnumConverter() }
            }, ct);

    /// <summary>
    /// The request text is returned raw through the string branch and is not parsed.
    /// </summary>
    public static Task<string> ExportLicenseRequestAsync(
        EllefenDevice device, string licenseId, CancellationToken ct = default)
        => PostStringAsync<string>(device.Session, "/api/capture/0/export_license_request", licenseId, ct: ct);

    public static Task<LicenseInfo> ImportLicenseAsync(
        EllefenDevice device, string licenseJson, CancellationToken ct = default)
        => PostStringAsync<LicenseInfo>(device.Session, "/api/capture/0/import_license", licenseJson,
            new JsonSerializerOptions
            {
                Converters = { new JsonStringEnumConverter() }
            }, ct);

    /// <summary>
    /// The key status comes back as raw body text.
    /// </summary>
    public static Task<string> GetDeviceKeyStatusAsync(EllefenDevice device, CancellationToken ct = default)
        => GetAsync<string>(device.Session, "/api/capture/0/get_devicekey_status", ct: ct);
}
