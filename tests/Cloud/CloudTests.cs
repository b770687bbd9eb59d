extern alias dorvovik;

using System.Diagnostics;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using Amazon;
using Amazon.Runtime;
using Amazon.S3;
using Amazon.S3.Model;
using Amazon.SQS;
using Ellefen.Key;
using Tests.MisaTro;
using Xunit;
using D = dorvovik::dorvovik;
using dorvovik::dorvovik.TelteVan;
using BoxSignIn = dorvovik::MisaTro.TelteVan.BoxSignIn;
using static dorvovik::dorvovik.LocalDB.LocalDBContext;

namespace Tests.Cloud;

// dorvovik (camera 1, ffmpeg test picture, temp storage) run in this process by its own RunAsync, signed in
// to the sign-in stand-in with a GarraRix key, against s3rver and the SQS stand-in (stubs/cloud). The
// sign-in manager refuses to run off Windows, so its three values are set here as its SignInAsync sets them.
// Commands reach it as the cloud sends them: on the SQS queue its receiver polls.
public sealed class CloudFixture : IAsyncLifetime
{
    public const string BoxId = "lc4-cloud";
    public readonly string Dir = Directory.CreateTempSubdirectory("cloud").FullName;
    public string Db => Path.Combine(Dir, "local.db");
    public string Root => Path.Combine(Dir, "mnt", "1", "rec");
    public D.DORVOVIK Box = null!;
    public AmazonS3Client S3 = null!;
    public AmazonSQSClient Sqs = null!;
    private readonly List<Process> _procs = new();
    private Task? _run;

    private string Serve(string script, params string[] args)
    {
        var port = MisaTroHost.FreePort();
        var psi = new ProcessStartInfo("node") { WorkingDirectory = Path.Combine(MisaTroHost.Root, "stubs", "cloud") };
        foreach (var a in args.Prepend(script)) psi.ArgumentList.Add(a == "PORT" ? port.ToString() : a);
        _procs.Add(Process.Start(psi)!);
        Until(() => { try { using var c = new TcpClient("127.0.0.1", port); return true; } catch (SocketException) { return false; } });
        return $"http://127.0.0.1:{port}";
    }

    public static void Until(Func<bool> cond) => MisaTroHost.Until(cond, 20000);

    public async Task InitializeAsync()
    {
        // The key folder is set before EnsureCreated, so the key is made in this temp folder and
        // deleted with it.
        Environment.SetEnvironmentVariable(GarraRix.KeyDirEnv, Path.Combine(Dir, "key"));
        GarraRix.EnsureCreated();
        var s3 = Serve("s3_server.js", "PORT", Path.Combine(Dir, "s3"), "frames", "results");
        var sqs = Serve("sqs_server.js", "PORT");
        var signin = Serve("signin_server.js", "PORT", sqs, "S3RVER", "S3RVER", $"{BoxId}={GarraRix.GetPublicKeyBase64()}");
        Environment.SetEnvironmentVariable("AWS_ENDPOINT_URL_S3", s3);
        Environment.SetEnvironmentVariable("AWS_ENDPOINT_URL_SQS", sqs);
        S3 = new AmazonS3Client(new BasicAWSCredentials("S3RVER", "S3RVER"), new AmazonS3Config { ServiceURL = s3, ForcePathStyle = true });
        Sqs = new AmazonSQSClient(new BasicAWSCredentials("cloud", "cloud"), new AmazonSQSConfig { ServiceURL = sqs });

        var signIn = new BoxSignIn(new BoxSignInOptions { Endpoint = signin, DeviceId = BoxId, CameraNo = 1, SignBase64 = GarraRix.SignBase64 });
        var manager = typeof(EllefenSignInManager);
        // Region and Credentials go in before Session; Session comes from the same signIn object,
        // which must already be signed in.
        manager.GetProperty(nameof(EllefenSignInManager.Region))!.SetValue(null, RegionEndpoint.APNortheast1);
        manager.GetProperty(nameof(EllefenSignInManager.Credentials))!.SetValue(null, signIn);
        manager.GetProperty(nameof(EllefenSignInManager.Session))!.SetValue(null, await signIn.GetSessionAsync());

        // Must be set before the box is built. Root (mnt/1/rec) is this mount root plus the
        // storage "path" of "rec".
        dorvovik::dorvovik.Util.MountUtil.MountRootPath = Path.Combine(Dir, "mnt", "1");
        Box = new D.DORVOVIK
        {
            BoxId = BoxId, CameraNo = 1, PipeName = "cloud-" + Environment.ProcessId, LocalDBFilePath = Db,
            InputVideoType = "rtsp", InputVideoCommand = "-re -f lavfi -i testsrc=size=320x240:rate=10",
            EncodeCommand = "-c:v libx264 -preset ultrafast -g 5 -pix_fmt yuv420p", MovieDurationSec = 1,
            StorageInfo = dorvovik::dorvovik.Models.RecordingStorage.Load("""{"type":"ext_drive","path":"rec","storage_limit_mb":0}"""),
            FrameServerPort = MisaTroHost.FreePort(), AIFrameServerPort = MisaTroHost.FreePort(), IsEnableTelteVan = true,
        };
        // RunAsync runs until the SIGINT sent in DisposeAsync; the tests start only once the
        // camera is Active.
        _run = Task.Run(Box.RunAsync);
        Until(() => Box.Status == D.DORVOVIK.CameraStatus.Active);
    }

    /// <summary>Puts a command on the box's queue as the cloud does, sent ageSec seconds ago.</summary>
    public Task Send(string action, string parameters, int ageSec = 0) => Sqs.SendMessageAsync(EllefenSignInManager.Session.QueueUrl,
        $$"""{"action":"{{action}}","request_time":"{{DateTime.UtcNow.AddSeconds(-ageSec):yyyy-MM-ddTHH:mm:ssZ}}","parameters":{{parameters}}}""");

    /// <summary>
    /// A missing object gives null rather than an exception, so Until can poll for an object that
    /// is still to come.
    /// </summary>
    public async Task<byte[]?> GetAsync(string bucket, string key)
    {
        try
        {
            using var o = await S3.GetObjectAsync(bucket, key);
            using var ms = new MemoryStream();
            await o.ResponseStream.CopyToAsync(ms);
            return ms.ToArray();
        }
        catch (AmazonS3Exception e) when (e.StatusCode == HttpStatusCode.NotFound) { return null; }
    }

    public async Task DisposeAsync()
    {
        // Ctrl+C (SIGINT) to this process: RunAsync's handler cancels the pass, Stop runs, and the loop
        // ends; the handler added here keeps the signal from ending the test run.
        Console.CancelKeyPress += (_, e) => e.Cancel = true;
        Process.Start("kill", ["-INT", Environment.ProcessId.ToString()]).WaitForExit();
        if (_run != null) await _run.WaitAsync(TimeSpan.FromSeconds(15));
        foreach (var p in _procs) { p.Kill(true); p.WaitForExit(); }
        Directory.Delete(Dir, true);
    }
}

[CollectionDefinition("cloud")]
public class CloudCollection : ICollectionFixture<CloudFixture> { }

[Collection("cloud")]
public class CloudTests(CloudFixture f)
{
    /// <summary>
    /// Here it is "live/lc4-cloud-1.jpg".
    /// </summary>
    private const string LiveKey = $"live/{CloudFixture.BoxId}-1.jpg";

    [Fact]
    public async Task LivePutsLatestFrameWithRecordingFlagUntilStreamingSecEnds()
    {
        // Recording is started first, so the frame the test waits for has is-recording set to "1".
        await f.Send("live", """{"command":"start_rec"}""");
        await f.Send("live", """{"command":"start","streaming_sec":2,"bucket_name":"frames"}""");
        CloudFixture.Until(() =>
        {
            // Before the first put, the 404 surfaces through .Result as an AggregateException.
            try { return f.S3.GetObjectMetadataAsync("frames", LiveKey).Result.Metadata["is-recording"] == "1"; }
            catch (AggregateException) { return false; }
        });
        Assert.Equal([0xFF, 0xD8], (await f.GetAsync("frames", LiveKey))![..2]);

        // After streaming_sec no frame is put any more.
        await Task.Delay(2500);
        await f.S3.DeleteObjectAsync("frames", LiveKey);
        await Task.Delay(1000);
        Assert.Null(await f.GetAsync("frames", LiveKey));
        // The fixture is shared by the whole collection, so recording is turned off again for the
        // other tests.
        await f.Send("live", """{"command":"stop_rec"}""");
    }

    [Theory]
    [InlineData("query_movie_info", "a@978307200 b@978307210 c@978308200")]
    [InlineData("query_ai_detect_event", "e1@978307205 e2@978309005")]
    [InlineData("query_movie_group", "978307200:[978307200-978307220,978308200-978308210]/[e1] 978309000:[]/[e2]")]
    public async Task QueryWritesGzipNdjsonOfTheDbRows(string kind, string expected)
    {
        // Rows of 2001-01-01 00:00 UTC onwards; camera 2's and those past end_time stay out.
        const long t = 978307200;
        var ids = new Dictionary<string, string>();
        using (var db = new dorvovik::dorvovik.LocalDB.LocalDBContext(f.Db))
        {
            // The three theory cases share one database, so the rows are added only by the first
            // case to run.
            if (!db.MovieInfos.Any(m => m.StartTime == t))
            {
                foreach (var (name, cam, start, end) in new[] { ("a", 1, t, t + 10), ("b", 1, t + 10, t + 20), ("c", 1, t + 1000, t + 1010), ("x", 2, t, t + 10), ("y", 1, t + 7200, t + 7210) })
                    db.MovieInfos.Add(new MovieInfo { Id = Guid.NewGuid(), CameraNo = cam, StartTime = start, EndTime = end, MoviePath = name });
                foreach (var (name, cam, time) in new[] { ("e1", 1, t + 5), ("e2", 1, t + 1805), ("e3", 2, t + 5), ("e4", 1, t + 7200) })
                    db.AiDetectionEvents.Add(new AiDetectionEvent { EventId = name, CameraNo = cam, EventTime = time });
                await db.SaveChangesAsync();
            }
        }

        // A key per kind keeps one case from reading another case's result.
        var key = $"q/{kind}.ndjson.gz";
        // The window is t to t+3600. This leaves out y and e4 (t+7200) as well as camera 2's x and
        // e3. In query_movie_group, a and b touch at t+10 and show as one span,
        // 978307200-978307220. e2 at t+1805 falls in the group that starts at 978309000 (t+1800).
        await f.Send("query", $$"""{"command":"{{kind}}","start_time":{{t}},"end_time":{{t + 3600}},"result_bucket_name":"results","result_key":"{{key}}"}""");
        CloudFixture.Until(() => f.GetAsync("results", key).Result != null);
        using var gz = new GZipStream(new MemoryStream((await f.GetAsync("results", key))!), CompressionMode.Decompress);
        // NDJSON has one JSON object per line. The trailing newline gives an empty entry, which is
        // dropped.
        var rows = new StreamReader(gz).ReadToEnd().Split('\n', StringSplitOptions.RemoveEmptyEntries).Select(l => JsonDocument.Parse(l).RootElement);

        string Row(JsonElement r) => kind switch
        {
            "query_movie_info" => $"{r.GetProperty("MoviePath").GetString()}@{r.GetProperty("StartTime")}",
            "query_ai_detect_event" => $"{r.GetProperty("EventId").GetString()}@{r.GetProperty("EventTime")}",
            _ => $"{r.GetProperty("StartTime")}:[{string.Join(",", r.GetProperty("Videos").EnumerateArray().Select(v => $"{v.GetProperty("StartTime")}-{v.GetProperty("EndTime")}"))}]"
                 + $"/[{string.Join(",", r.GetProperty("Events").EnumerateArray().Select(e => e.GetProperty("EventId").GetString()))}]",
        };
        Assert.Equal(expected, string.Join(" ", rows.Select(Row)));
    }

    [Fact]
    public async Task UploadPutsRecordedSegmentAndRefusesPathsOutsideTheRoot()
    {
        await f.Send("live", """{"command":"start_rec"}""");
        string? segment = null;
        CloudFixture.Until(() =>
        {
            using var db = new dorvovik::dorvovik.LocalDB.LocalDBContext(f.Db);
            // Only segments under this fixture's Root count, not the rows added by the query test.
            segment = db.MovieInfos.Where(m => m.MoviePath.StartsWith(f.Root)).Select(m => m.MoviePath).FirstOrDefault();
            return segment != null;
        });
        await f.Send("live", """{"command":"stop_rec"}""");

        // The refused upload is queued first, so it has been handled once the next one is in.
        var outside = Path.Combine(f.Dir, "mnt", "outside.ts");
        File.WriteAllBytes(outside, [0x47]);
        // Root/../.. resolves to Dir/mnt, which is where outside.ts was written: outside Root but
        // an existing file.
        await f.Send("upload", $$"""{"bucket_name":"results","key":"outside.ts","filepath":"{{f.Root}}/../../{{Path.GetFileName(outside)}}"}""");
        await f.Send("upload", $$"""{"bucket_name":"results","key":"seg.ts","filepath":"{{segment}}"}""");
        CloudFixture.Until(() => f.GetAsync("results", "seg.ts").Result != null);
        Assert.Equal(File.ReadAllBytes(segment!), await f.GetAsync("results", "seg.ts"));
        Assert.Null(await f.GetAsync("results", "outside.ts"));
    }

    [Fact]
    public async Task ReceiverDropsStaleCommands()
    {
        // The stale command is back-dated 301 s. It is queued before the fresh one, so once
        // sqs-fresh.jpg is in, the stale one has been handled.
        await f.Send("upload", """{"bucket_name":"results","key":"sqs-stale.jpg","filepath":"live_frame"}""", 301);
        await f.Send("upload", """{"bucket_name":"results","key":"sqs-fresh.jpg","filepath":"live_frame"}""");

        CloudFixture.Until(() => f.GetAsync("results", "sqs-fresh.jpg").Result != null);
        Assert.Equal([0xFF, 0xD8], (await f.GetAsync("results", "sqs-fresh.jpg"))![..2]);
        Assert.Null(await f.GetAsync("results", "sqs-stale.jpg"));
    }
}
