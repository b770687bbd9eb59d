// Stand-in for the API server lc4 talks to (lc4 starts it as api_server\api_server.bat; it is in none of
// the four parts). Only the routes lc4 calls: /login and /logout (session cookie), /api/health, box id,
// config, camera list, per-camera AI config, storage info, the recordings and AI events dorvovik writes
// (its LocalDB, read through 002's own LocalDBContext and MovieInfoQueryService), and the notify push.
// Camera routes are forwarded to MisaTro's ExtCommunicationServer, http://127.0.0.1:{ext_communication_port}/{no}/{action}.
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading.Channels;
using dorvovik.LocalDB;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.EntityFrameworkCore;

ApiServerHost.Build(args).Run();

public static class ApiServerHost
{
    private const string SessionCookie = "session";
    // A group is what its playlist plays: segments that follow on from each other. Their times are whole
    // seconds, so back-to-back segments can be a second apart.
    private const long GapThresholdSeconds = 2;

    /// <summary>
    /// Settings come from the environment or the command line (--KEY=value), with the names MisaTro uses:
    /// DORVOVIK_LAUNCH_CONFIG_PATH, LOCALDB_FILEPATH, BOXID_FILE_PATH, MOUNT_ROOT_PATH, AICAMERA_CONFIG_FILE_DIR,
    /// FFMPEG_PATH, plus API_SERVER_USER / API_SERVER_PASSWORD for /login. Without --urls the server listens on
    /// 127.0.0.1:{api_server_port} of the config file.
    /// </summary>
    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        var cfg = builder.Configuration;
        string Setting(string key) => cfg[key] ?? throw new InvalidOperationException($"Invalid enviroments! [{key}]");

        var configPath = Setting("DORVOVIK_LAUNCH_CONFIG_PATH");
        var dbPath = Setting("LOCALDB_FILEPATH");
        var boxIdPath = Setting("BOXID_FILE_PATH");
        var user = Setting("API_SERVER_USER");
        var password = Setting("API_SERVER_PASSWORD");
        var ffmpeg = cfg["FFMPEG_PATH"] ?? "ffmpeg";

        JsonNode ReadConfig()
        {
            // MisaTro が書き込み中でも読めるように ReadWrite 共有で開く
            using var fs = new FileStream(configPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            return JsonNode.Parse(fs)!;
        }

        builder.WebHost.UseUrls(cfg["urls"] ?? $"http://127.0.0.1:{ReadConfig()["api_server_port"]}");
        var app = builder.Build();

        var sessions = new ConcurrentDictionary<string, byte>();
        var listeners = new ConcurrentDictionary<Channel<string>, string>();   // notify channel -> session
        var upstream = new HttpClient();
        var contentTypes = new FileExtensionContentTypeProvider();
        contentTypes.Mappings[".ts"] = "video/mp2t";

        // /api/* needs a session (health is polled before login). lc4 treats the 302 as an expired session.
        app.Use(async (ctx, next) =>
        {
            if (ctx.Request.Path.StartsWithSegments("/api") && ctx.Request.Path != "/api/health"
                && !(ctx.Request.Cookies.TryGetValue(SessionCookie, out var token) && sessions.ContainsKey(token)))
            {
                ctx.Response.Redirect("/login");
                return;
            }
            await next();
        });

        app.MapPost("/login", async (HttpContext ctx) =>
        {
            var form = await ctx.Request.ReadFormAsync();
            if (form["username"] != user || form["password"] != password)
                return Results.Unauthorized();
            var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
            sessions[token] = 0;
            ctx.Response.Cookies.Append(SessionCookie, token, new CookieOptions { HttpOnly = true, Path = "/" });
            return Results.Ok();
        });

        app.MapGet("/logout", (HttpContext ctx) =>
        {
            if (ctx.Request.Cookies.TryGetValue(SessionCookie, out var token) && sessions.TryRemove(token, out _))
            {
                foreach (var (ch, owner) in listeners)
                    if (owner == token) ch.Writer.TryComplete();
            }
            ctx.Response.Cookies.Delete(SessionCookie);
            return Results.Ok();
        });

        app.MapGet("/api/health", () => Results.Ok());

        app.MapGet("/api/boxid", () => Results.Text(File.ReadAllText(boxIdPath).Trim()));
        app.MapPost("/api/boxid", async (HttpRequest req) =>
        {
            using var reader = new StreamReader(req.Body);
            await File.WriteAllTextAsync(boxIdPath, (await reader.ReadToEndAsync()).Trim());
            return Results.Ok();
        });

        app.MapGet("/api/config", () => Results.Text(ReadConfig().ToJsonString(), "application/json"));
        app.MapPost("/api/config", (HttpContext ctx) => ForwardAsync(ctx, 0, "set_config"));
        app.MapGet("/api/cameras", () => Results.Text((ReadConfig()["cap"] ?? new JsonArray()).ToJsonString(), "application/json"));

        // MisaTro が既定ファイルからコピーするカメラごとの AI 設定
        string AiConfigPath(int no) => Path.Combine(Setting("AICAMERA_CONFIG_FILE_DIR"), $"{no}.json");
        app.MapGet("/api/cameras/{no:int}/aiconfig", (int no) =>
            File.Exists(AiConfigPath(no)) ? Results.Text(File.ReadAllText(AiConfigPath(no)), "application/json") : Results.NotFound());
        app.MapPost("/api/cameras/{no:int}/aiconfig", async (int no, HttpRequest req) =>
        {
            await using (var fs = File.Create(AiConfigPath(no)))
                await req.Body.CopyToAsync(fs);
            return Results.Ok();
        });

        app.MapGet("/api/cameras/0/storage_info", async () =>
        {
            var drive = new DriveInfo(Path.GetFullPath(Setting("MOUNT_ROOT_PATH")));
            using var db = new LocalDBContext(dbPath);
            var recorded = await db.MovieInfos.SumAsync(m => m.MovieSize + m.ThumbnailSize)
                + await db.AiDetectionEvents.SumAsync(e => (long)e.ImageSize);
            return Results.Json(new
            {
                total = drive.TotalSize,
                used = drive.TotalSize - drive.TotalFreeSpace,
                free = drive.AvailableFreeSpace,
                recorded
            });
        });

        // その他のカメラ操作はすべて MisaTro へ (method, body, 応答をそのまま)
        async Task ForwardAsync(HttpContext ctx, int no, string action)
        {
            var url = $"http://127.0.0.1:{ReadConfig()["ext_communication_port"]}/{no}/{action}{ctx.Request.QueryString}";
            using var req = new HttpRequestMessage(new HttpMethod(ctx.Request.Method), url);
            var body = new MemoryStream();
            await ctx.Request.Body.CopyToAsync(body);
            if (body.Length > 0)
            {
                req.Content = new ByteArrayContent(body.ToArray());
                if (ctx.Request.ContentType != null)
                    req.Content.Headers.TryAddWithoutValidation("Content-Type", ctx.Request.ContentType);
            }
            HttpResponseMessage resp;
            try
            {
                resp = await upstream.SendAsync(req, ctx.RequestAborted);
            }
            catch (HttpRequestException)
            {
                ctx.Response.StatusCode = StatusCodes.Status502BadGateway;
                return;
            }
            using (resp)
            {
                ctx.Response.StatusCode = (int)resp.StatusCode;
                foreach (var h in resp.Headers.Where(h => h.Key.StartsWith("x-", StringComparison.OrdinalIgnoreCase)))
                    ctx.Response.Headers[h.Key] = h.Value.ToArray();
                if (resp.Content.Headers.ContentType != null)
                    ctx.Response.ContentType = resp.Content.Headers.ContentType.ToString();
                await resp.Content.CopyToAsync(ctx.Response.Body);
            }
        }
        app.Map("/api/capture/{no:int}/{action}", (HttpContext ctx, int no, string action) => ForwardAsync(ctx, no, action));
        app.Map("/api/cameras/{no:int}/{action}", (HttpContext ctx, int no, string action) => ForwardAsync(ctx, no, action));

        // ---- recordings (dorvovik's MovieInfos / AiDetectionEvents) ----
        // tz_offset is lc4's local offset from UTC in minutes; date is a local calendar day.
        static long DayStart(string date, int tzOffset)
            => new DateTimeOffset(DateTime.ParseExact(date, "yyyy-MM-dd", CultureInfo.InvariantCulture), TimeSpan.FromMinutes(tzOffset)).ToUnixTimeSeconds();

        static object ToAIEvent(LocalDBContext.AiDetectionEvent e)
            => new { event_id = e.EventId, camera_no = e.CameraNo, event_time = e.EventTime, image_path = e.ImagePath, parameters = e.Parameters };

        // Segments that overlap [start, start + duration]; times are whole seconds, so a segment
        // shorter than a second may start and end at the group's end.
        async Task<List<LocalDBContext.MovieInfo>> SegmentsAsync(int no, long start, long duration)
        {
            using var db = new LocalDBContext(dbPath);
            return await db.MovieInfos
                .Where(m => m.CameraNo == no && m.StartTime <= start + duration && m.EndTime >= start)
                .OrderBy(m => m.StartTime)
                .ToListAsync();
        }

        app.MapGet("/api/cameras/{no:int}/recordings/dates", async (int no, int year, int month, int tz_offset) =>
        {
            var offset = TimeSpan.FromMinutes(tz_offset);
            var from = new DateTimeOffset(year, month, 1, 0, 0, 0, offset);
            long start = from.ToUnixTimeSeconds(), end = from.AddMonths(1).ToUnixTimeSeconds();
            using var db = new LocalDBContext(dbPath);
            var times = await db.MovieInfos
                .Where(m => m.CameraNo == no && m.StartTime >= start && m.StartTime < end)
                .Select(m => m.StartTime)
                .ToListAsync();
            return Results.Json(new { dates = times.Select(t => DateTimeOffset.FromUnixTimeSeconds(t).ToOffset(offset).Day).Distinct().Order() });
        });

        app.MapGet("/api/cameras/{no:int}/recordings/groups", async (int no, string date, int tz_offset) =>
        {
            var start = DayStart(date, tz_offset);
            using var db = new LocalDBContext(dbPath);
            var videos = await MovieInfoQueryService.GetContinuousVideosAsync(db, no, start, start + 86400 - 1, GapThresholdSeconds);
            var segments = await db.MovieInfos
                .Where(m => m.CameraNo == no && m.StartTime >= start && m.StartTime < start + 86400)
                .OrderBy(m => m.StartTime)
                .ToListAsync();
            // Each segment belongs to the last continuous video that starts at or before it.
            var bySegment = segments.ToLookup(s => videos.Last(v => v.StartTime <= s.StartTime));
            return Results.Json(videos.Select(v => new
            {
                start_time = v.StartTime,
                end_time = v.EndTime,
                duration = v.EndTime - v.StartTime,
                segment_count = bySegment[v].Count(),
                thumbnails = bySegment[v].Where(s => s.ThumbnailPath != "").Select(s => new { start_time = s.StartTime, path = s.ThumbnailPath }),
                movie_ids = bySegment[v].Select(s => s.Id.ToString())
            }));
        });

        app.MapGet("/api/cameras/{no:int}/recordings/alerts", async (int no, string date, int tz_offset) =>
        {
            var start = DayStart(date, tz_offset);
            using var db = new LocalDBContext(dbPath);
            var events = await db.AiDetectionEvents
                .Where(e => e.CameraNo == no && e.EventTime >= start && e.EventTime < start + 86400)
                .OrderBy(e => e.EventTime)
                .ToListAsync();
            return Results.Json(new { events = events.Select(ToAIEvent) });
        });

        app.MapGet("/api/events/{id}", async (string id) =>
        {
            using var db = new LocalDBContext(dbPath);
            var e = await db.AiDetectionEvents.FindAsync(id);
            return e == null ? Results.NotFound() : Results.Json(ToAIEvent(e));
        });

        // HLS (VOD) of the recorded MPEG-TS segments; each segment is fetched through the media route.
        app.MapGet("/api/cameras/{no:int}/recordings/playlist.m3u8", async (int no, long start, long duration) =>
        {
            var segs = await SegmentsAsync(no, start, duration);
            if (segs.Count == 0) return Results.NotFound();
            var sb = new StringBuilder("#EXTM3U\n#EXT-X-VERSION:3\n#EXT-X-PLAYLIST-TYPE:VOD\n#EXT-X-MEDIA-SEQUENCE:0\n");
            sb.Append($"#EXT-X-TARGETDURATION:{(int)Math.Ceiling(segs.Max(s => s.Duration))}\n");
            for (var i = 0; i < segs.Count; i++)
            {
                if (i > 0 && segs[i].Discontinuity)
                    sb.Append("#EXT-X-DISCONTINUITY\n");
                var ext = Path.GetExtension(segs[i].MoviePath).TrimStart('.').ToLowerInvariant();
                sb.Append(CultureInfo.InvariantCulture, $"#EXTINF:{segs[i].Duration:0.000},\n../media/{ext}?id={Uri.EscapeDataString(segs[i].MoviePath)}\n");
            }
            sb.Append("#EXT-X-ENDLIST\n");
            return Results.Text(sb.ToString(), "application/vnd.apple.mpegurl");
        });

        // ffmpeg (concat demuxer) joins the segments into one mp4.
        app.MapGet("/api/cameras/{no:int}/recordings/mp4", async (int no, long start, long duration) =>
        {
            var segs = await SegmentsAsync(no, start, duration);
            if (segs.Count == 0) return Results.NotFound();
            var dir = Directory.CreateTempSubdirectory("api_server-");
            try
            {
                var list = Path.Combine(dir.FullName, "list.txt");
                var output = Path.Combine(dir.FullName, "out.mp4");
                await File.WriteAllLinesAsync(list, segs.Select(s => $"file '{s.MoviePath.Replace("'", @"'\''")}'"));
                var psi = new ProcessStartInfo(ffmpeg) { RedirectStandardError = true };
                foreach (var a in new[] { "-hide_banner", "-loglevel", "error", "-f", "concat", "-safe", "0", "-i", list, "-c", "copy", "-movflags", "+faststart", output })
                    psi.ArgumentList.Add(a);
                using var p = Process.Start(psi)!;
                var err = await p.StandardError.ReadToEndAsync();
                await p.WaitForExitAsync();
                return p.ExitCode == 0 ? Results.Bytes(await File.ReadAllBytesAsync(output), "video/mp4") : Results.Problem(err);
            }
            finally
            {
                dir.Delete(true);
            }
        });

        // A recorded file by its path in the DB: segment, thumbnail or event image.
        app.MapGet("/api/cameras/{no:int}/media/{ext}", async (int no, string ext, string id) =>
        {
            using var db = new LocalDBContext(dbPath);
            var known = await db.MovieInfos.AnyAsync(m => m.CameraNo == no && (m.MoviePath == id || m.ThumbnailPath == id))
                || await db.AiDetectionEvents.AnyAsync(e => e.CameraNo == no && e.ImagePath == id);
            if (!known || !File.Exists(id)) return Results.NotFound();
            return Results.File(id, contentTypes.TryGetContentType("." + ext, out var ct) ? ct : "application/octet-stream");
        });

        // ---- notify: MisaTro posts {type, data}; each logged-in client gets it over SSE ----
        app.MapPost("/notify", async (HttpRequest req) =>
        {
            var msg = (await JsonNode.ParseAsync(req.Body))!.AsObject();
            // lc4 reads entry events as EntryEvent{event_id}
            if ((string?)msg["type"] == "entry_event" && msg["data"] is JsonObject data && data["id"] is JsonNode id)
            {
                data.Remove("id");
                data["event_id"] = id;
            }
            var line = msg.ToJsonString();
            foreach (var ch in listeners.Keys)
                ch.Writer.TryWrite(line);
            return Results.Ok();
        });

        app.MapGet("/api/notify", async (HttpContext ctx) =>
        {
            var ch = Channel.CreateUnbounded<string>();
            listeners[ch] = ctx.Request.Cookies[SessionCookie]!;
            try
            {
                ctx.Response.ContentType = "text/event-stream";
                ctx.Response.Headers.CacheControl = "no-cache";
                await ctx.Response.Body.FlushAsync(ctx.RequestAborted);   // headers go out now, before the first event
                await foreach (var line in ch.Reader.ReadAllAsync(ctx.RequestAborted))
                {
                    await ctx.Response.WriteAsync($"data: {line}\n\n", ctx.RequestAborted);
                    await ctx.Response.Body.FlushAsync(ctx.RequestAborted);
                }
            }
            catch (OperationCanceledException)
            {
                // the client went away
            }
            finally
            {
                listeners.TryRemove(ch, out _);
            }
        });

        return app;
    }
}
