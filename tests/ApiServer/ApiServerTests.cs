extern alias apiserver;

using System.Diagnostics;
using System.Net;
using System.Text;
using System.Text.Json;
using apiserver::dorvovik.LocalDB;
using Microsoft.AspNetCore.Builder;
using Xunit;

namespace Tests.ApiServer;

// The API server as its script starts it (ApiServerHost.Build, settings from the command line), on a config
// file, a dorvovik DB and MPEG-TS segments made here. MisaTro is a small HttpListener on ext_communication_port.
public sealed class ApiServerFixture : IAsyncLifetime
{
    public const long T0 = 1700000000;   // 2023-11-14 22:13:20 UTC = 2023-11-15 07:13:20 UTC+9
    public readonly string Dir = Directory.CreateTempSubdirectory("api_server").FullName;
    public readonly int ExtPort = FreePort();
    public string BaseUrl = "";
    public readonly HttpListener MisaTro = new();
    private WebApplication? _app;

    private static int FreePort()
    {
        var l = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
        l.Start();
        var port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    public string P(string name) => Path.Combine(Dir, name);

    public async Task InitializeAsync()
    {
        File.WriteAllText(P("camera_config.json"),
            $$"""{"name":"box","api_server_port":1,"ext_communication_port":{{ExtPort}},"cap":[{"no":1,"name":"cam1"}]}""");
        File.WriteAllText(P("boxid"), "lc4-box\n");
        Directory.CreateDirectory(P("ai"));
        for (var i = 0; i < 2; i++)
        {
            using var ff = Process.Start("ffmpeg", ["-loglevel", "error", "-f", "lavfi", "-i", "testsrc=size=160x120:rate=10", "-t", "4",
                "-output_ts_offset", $"{i * 4}", "-c:v", "libx264", "-f", "mpegts", P($"seg{i}.ts")]);
            await ff.WaitForExitAsync();
        }
        File.WriteAllBytes(P("thumb.jpg"), [0xFF, 0xD8, 0xFF, 0xD9]);

        await LocalDBContext.CreateDBAsync(P("local.db"));
        using (var db = new LocalDBContext(P("local.db")))
        {
            // two joined segments, then one after a gap that starts a new recording
            foreach (var (start, file, disc) in new[] { (T0, "seg0.ts", true), (T0 + 4, "seg1.ts", false), (T0 + 600, "seg0.ts", true) })
                db.MovieInfos.Add(new() { CameraNo = 1, StartTime = start, EndTime = start + 4, Duration = 4, MoviePath = P(file),
                    ThumbnailPath = P("thumb.jpg"), MovieSize = 100, ThumbnailSize = 4, Discontinuity = disc });
            db.AiDetectionEvents.Add(new() { EventId = "ev-1", CameraNo = 1, EventTime = T0 + 2, ImagePath = P("thumb.jpg"), ImageSize = 4, Parameters = "{}" });
            await db.SaveChangesAsync();
        }

        MisaTro.Prefixes.Add($"http://127.0.0.1:{ExtPort}/");
        MisaTro.Start();
        _app = apiserver::ApiServerHost.Build([
            "--urls=http://127.0.0.1:0",
            $"--DORVOVIK_LAUNCH_CONFIG_PATH={P("camera_config.json")}", $"--LOCALDB_FILEPATH={P("local.db")}",
            $"--BOXID_FILE_PATH={P("boxid")}", $"--MOUNT_ROOT_PATH={Dir}", $"--AICAMERA_CONFIG_FILE_DIR={P("ai")}",
            "--API_SERVER_USER=cap", "--API_SERVER_PASSWORD=cap"]);
        await _app.StartAsync();
        BaseUrl = _app.Urls.First();
    }

    // A client as lc4's ServerSessionService makes it: cookies kept, redirects not followed.
    public async Task<HttpClient> LoginAsync(string password = "cap")
    {
        var client = new HttpClient(new HttpClientHandler { CookieContainer = new(), AllowAutoRedirect = false }) { BaseAddress = new Uri(BaseUrl) };
        var resp = await client.PostAsync("/login", new FormUrlEncodedContent(new Dictionary<string, string> { ["username"] = "cap", ["password"] = password }));
        Assert.Equal(password == "cap" ? HttpStatusCode.OK : HttpStatusCode.Unauthorized, resp.StatusCode);
        return client;
    }

    public async Task DisposeAsync()
    {
        await _app!.StopAsync();
        MisaTro.Close();
        Directory.Delete(Dir, true);
    }
}

public class ApiServerTests(ApiServerFixture f) : IClassFixture<ApiServerFixture>
{
    private static JsonElement Json(string s) => JsonDocument.Parse(s).RootElement;

    [Fact]
    public async Task Session_LoginCookieGuardsApiUntilLogout()
    {
        var anon = await f.LoginAsync("wrong");
        Assert.Equal(HttpStatusCode.OK, (await anon.GetAsync("/api/health")).StatusCode);
        var refused = await anon.GetAsync("/api/cameras");
        Assert.Equal((HttpStatusCode.Found, "/login"), (refused.StatusCode, refused.Headers.Location?.ToString()));

        var client = await f.LoginAsync();
        Assert.Equal(HttpStatusCode.OK, (await client.GetAsync("/api/cameras")).StatusCode);
        await client.GetAsync("/logout");
        Assert.Equal(HttpStatusCode.Found, (await client.GetAsync("/api/cameras")).StatusCode);
    }

    [Fact]
    public async Task Settings_BoxIdConfigCamerasAiConfigStorage()
    {
        var c = await f.LoginAsync();
        Assert.Equal("lc4-box", await c.GetStringAsync("/api/boxid"));
        Assert.Equal(f.ExtPort, Json(await c.GetStringAsync("/api/config")).GetProperty("ext_communication_port").GetInt32());
        Assert.Equal("cam1", Json(await c.GetStringAsync("/api/cameras"))[0].GetProperty("name").GetString());

        Assert.Equal(HttpStatusCode.NotFound, (await c.GetAsync("/api/cameras/1/aiconfig")).StatusCode);
        await c.PostAsync("/api/cameras/1/aiconfig", new StringContent("""{"ActiveProcessor":"FrameDiff","Processors":[]}"""));
        Assert.Equal("FrameDiff", Json(await c.GetStringAsync("/api/cameras/1/aiconfig")).GetProperty("ActiveProcessor").GetString());

        var storage = Json(await c.GetStringAsync("/api/cameras/0/storage_info"));
        Assert.Equal(3 * 104 + 4, storage.GetProperty("recorded").GetInt64());
        Assert.True(storage.GetProperty("total").GetInt64() >= storage.GetProperty("free").GetInt64());
    }

    [Fact]
    public async Task CameraRoutes_ForwardedToMisaTroWithMethodBodyAndReply()
    {
        var c = await f.LoginAsync();
        var upstream = Task.Run(() =>
        {
            var ctx = f.MisaTro.GetContext();
            var body = new StreamReader(ctx.Request.InputStream).ReadToEnd();
            var reply = Encoding.UTF8.GetBytes($"{ctx.Request.HttpMethod} {ctx.Request.RawUrl} {body}");
            ctx.Response.StatusCode = 401;
            ctx.Response.AddHeader("x-dorvovik-timestamp", "42");
            ctx.Response.OutputStream.Write(reply);
            ctx.Response.Close();
        });
        var resp = await c.PostAsync("/api/cameras/3/set_capinfo?x=1", new StringContent("""{"no":3}"""));
        await upstream;
        Assert.Equal(HttpStatusCode.Unauthorized, resp.StatusCode);
        Assert.Equal("42", resp.Headers.GetValues("x-dorvovik-timestamp").Single());
        Assert.Equal("""POST /3/set_capinfo?x=1 {"no":3}""", await resp.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task Recordings_DatesGroupsAlertsEventInLocalDays()
    {
        var c = await f.LoginAsync();
        // T0 falls on the 15th at UTC+9 and on the 14th at UTC
        Assert.Equal("[15]", Json(await c.GetStringAsync("/api/cameras/1/recordings/dates?year=2023&month=11&tz_offset=540")).GetProperty("dates").GetRawText());
        Assert.Equal("[14]", Json(await c.GetStringAsync("/api/cameras/1/recordings/dates?year=2023&month=11&tz_offset=0")).GetProperty("dates").GetRawText());
        Assert.Equal("[]", await c.GetStringAsync("/api/cameras/1/recordings/groups?date=2023-11-14&tz_offset=540"));

        var groups = Json(await c.GetStringAsync("/api/cameras/1/recordings/groups?date=2023-11-15&tz_offset=540"));
        Assert.Equal(2, groups.GetArrayLength());
        Assert.Equal((ApiServerFixture.T0, 8, 2), (groups[0].GetProperty("start_time").GetInt64(),
            groups[0].GetProperty("duration").GetInt64(), groups[0].GetProperty("segment_count").GetInt32()));
        Assert.Equal(1, groups[1].GetProperty("thumbnails").GetArrayLength());

        var alerts = Json(await c.GetStringAsync("/api/cameras/1/recordings/alerts?date=2023-11-15&tz_offset=540")).GetProperty("events");
        Assert.Equal("ev-1", alerts[0].GetProperty("event_id").GetString());
        Assert.Equal(ApiServerFixture.T0 + 2, Json(await c.GetStringAsync("/api/events/ev-1")).GetProperty("event_time").GetInt64());
        Assert.Equal(HttpStatusCode.NotFound, (await c.GetAsync("/api/events/none")).StatusCode);
    }

    [Fact]
    public async Task PlaylistMp4Media_SegmentsJoinedAndServed()
    {
        var c = await f.LoginAsync();
        var playlist = await c.GetStringAsync($"/api/cameras/1/recordings/playlist.m3u8?start={ApiServerFixture.T0}&duration=604");
        var uris = playlist.Split('\n').Where(l => l.StartsWith("../media/")).ToList();
        Assert.Equal(3, uris.Count);
        Assert.Single(playlist.Split('\n'), "#EXT-X-DISCONTINUITY");   // only before the later recording
        var segment = await c.GetAsync(new Uri(new Uri(f.BaseUrl + "/api/cameras/1/recordings/playlist.m3u8"), uris[1]));
        Assert.Equal(File.ReadAllBytes(f.P("seg1.ts")), await segment.Content.ReadAsByteArrayAsync());

        var mp4 = await c.GetByteArrayAsync($"/api/cameras/1/recordings/mp4?start={ApiServerFixture.T0}&duration=8");
        Assert.Equal("ftyp", Encoding.ASCII.GetString(mp4, 4, 4));

        Assert.Equal(HttpStatusCode.OK, (await c.GetAsync($"/api/cameras/1/media/jpg?id={Uri.EscapeDataString(f.P("thumb.jpg"))}")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await c.GetAsync($"/api/cameras/1/media/json?id={Uri.EscapeDataString(f.P("camera_config.json"))}")).StatusCode);
    }

    [Fact]
    public async Task Notify_EntryEventPushedWithEventId()
    {
        var c = await f.LoginAsync();
        using var stream = new StreamReader(await c.GetStreamAsync("/api/notify"));
        await new HttpClient().PostAsync(f.BaseUrl + "/notify",
            new StringContent("""{"type":"entry_event","data":{"id":"ev-1"}}""", Encoding.UTF8, "application/json"));
        Assert.Equal("""data: {"type":"entry_event","data":{"event_id":"ev-1"}}""", await stream.ReadLineAsync());
        Assert.Equal("", await stream.ReadLineAsync());
    }
}
