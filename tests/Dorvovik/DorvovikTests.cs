extern alias dorvovik;

using System.Buffers.Binary;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Microsoft.Data.Sqlite;
using MisaTro;
using Tests.MisaTro;
using Xunit;

namespace Tests.Dorvovik;

// dorvovik run as MisaTro launches it (camera 1, its env), on an ffmpeg test picture, temp storage and
// loopback ports; MisaTro's own pipe client (DORVOVIKComunicator, linked from 004) talks to it.
public sealed class DorvovikFixture : IAsyncLifetime
{
    public readonly string Dir = Directory.CreateTempSubdirectory("dorvovik").FullName;
    public readonly int FramePort = MisaTroHost.FreePort();
    public string Db => Path.Combine(Dir, "local.db");
    public string PipeName => _process!.Id.ToString();
    private Process? _process;

    public async Task InitializeAsync()
    {
        var psi = new ProcessStartInfo("dotnet", [typeof(dorvovik::dorvovik.DORVOVIK).Assembly.Location, "1"])
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        psi.Environment["BOXID"] = "lc4-test";
        psi.Environment["LOCALDB_FILEPATH"] = Db;
        psi.Environment["MOUNT_ROOT_PATH"] = Path.Combine(Dir, "mnt");
        psi.Environment["FRAME_SERVER_PORT_BASE"] = (FramePort - 1).ToString();
        psi.Environment["AI_FRAME_SERVER_PORT_BASE"] = (MisaTroHost.FreePort() - 1).ToString();
        psi.Environment["INPUT_VIDEO_TYPE"] = "rtsp";
        psi.Environment["INPUT_VIDEO_COMMAND"] = "-re -f lavfi -i testsrc=size=320x240:rate=10";
        psi.Environment["ENCODE_COMMAND"] = "-c:v libx264 -preset ultrafast -g 5 -pix_fmt yuv420p";
        psi.Environment["ENABLE_RECORD_MOVIE"] = "true";
        psi.Environment["STARTUP_RECORDING"] = "false";
        psi.Environment["RECORDING_STORAGE"] = """{"type":"ext_drive","path":"rec","storage_limit_mb":1}""";
        psi.Environment["MOVIE_DURATION_SEC"] = "1";
        _process = Process.Start(psi)!;
        _process.OutputDataReceived += (_, _) => { };
        _process.ErrorDataReceived += (_, _) => { };
        _process.BeginOutputReadLine();
        _process.BeginErrorReadLine();

        for (var i = 0; i < 100; i++)
        {
            try
            {
                if (DORVOVIKComunicator.GetStatus(PipeName, default).status == "Active") return;
            }
            catch (Exception) { }
            await Task.Delay(200);
        }
        throw new TimeoutException("dorvovik did not become Active");
    }

    public Task DisposeAsync()
    {
        _process?.Kill(true);
        _process?.WaitForExit(5000);
        return Task.CompletedTask;
    }

    public static async Task<(byte[] header, byte[] jpeg)> ReadFrameAsync(NetworkStream s)
    {
        var header = new byte[13];
        await s.ReadExactlyAsync(header);
        var jpeg = new byte[BinaryPrimitives.ReadInt32LittleEndian(header.AsSpan(8, 4))];
        await s.ReadExactlyAsync(jpeg);
        return (header, jpeg);
    }

    public List<(long start, long size, string path, string thumb, int disc)> Movies()
    {
        using var c = new SqliteConnection($"Data Source={Db}");
        c.Open();
        using var cmd = c.CreateCommand();
        cmd.CommandText = "SELECT StartTime, MovieSize, MoviePath, ThumbnailPath, Discontinuity FROM MovieInfos ORDER BY StartTime";
        using var r = cmd.ExecuteReader();
        var list = new List<(long, long, string, string, int)>();
        while (r.Read()) list.Add((r.GetInt64(0), r.GetInt64(1), r.GetString(2), r.GetString(3), r.GetInt32(4)));
        return list;
    }
}

[CollectionDefinition("dorvovik")]
public class DorvovikCollection : ICollectionFixture<DorvovikFixture> { }

[Collection("dorvovik")]
public class DorvovikTests(DorvovikFixture f)
{
    [Fact]
    public async Task FramePortSendsHeaderThenJpeg()
    {
        using var client = new TcpClient();
        await client.ConnectAsync(IPAddress.Loopback, f.FramePort);
        var (header, jpeg) = await DorvovikFixture.ReadFrameAsync(client.GetStream());

        Assert.Equal(320, BinaryPrimitives.ReadInt32LittleEndian(header.AsSpan(0, 4)));
        Assert.Equal(240, BinaryPrimitives.ReadInt32LittleEndian(header.AsSpan(4, 4)));
        Assert.Equal([0xFF, 0xD8], jpeg[..2]);
        Assert.Equal([0xFF, 0xD9], jpeg[^2..]);
        Assert.Equal(0, header[12]);
    }

    [Fact]
    public void PipeAnswersStatusFrameAndErrors()
    {
        Assert.Equal("Active", DORVOVIKComunicator.GetStatus(f.PipeName, default).status);
        var frame = DORVOVIKComunicator.GetVideoFrame(f.PipeName, default);
        Assert.Equal(frame.size, frame.frame.Length);
        Assert.Equal([0xFF, 0xD8], frame.frame[..2]);
        Assert.True(frame.timestamp > 0);

        // A failing command is an error reply on the same pipe, not a dropped connection.
        var ptz = DORVOVIKComunicator.SimpleAction(f.PipeName, "ptz_control", """{"action":"stop","pan":0,"tilt":0,"zoom":0}""");
        Assert.Contains("PTZ control is unavailable", ptz.response);
        Assert.StartsWith("Unknown request type", DORVOVIKComunicator.SimpleAction(f.PipeName, "no_such_request").response);
    }

    [Fact]
    public async Task RecordingWritesSegmentsRowsAndPrunesOldest()
    {
        // Two old 700 kB segments put the storage over its 1 MB limit once a new one is saved.
        var old = new[] { Path.Combine(f.Dir, "old0.ts"), Path.Combine(f.Dir, "old1.ts") };
        using (var c = new SqliteConnection($"Data Source={f.Db}"))
        {
            c.Open();
            for (var i = 0; i < 2; i++)
            {
                File.WriteAllBytes(old[i], new byte[10]);
                using var cmd = c.CreateCommand();
                cmd.CommandText = "INSERT INTO MovieInfos VALUES ($id, 1, $t, $t, 1, 0, 0, 'h264', $p, '', 700000, 0, 0)";
                cmd.Parameters.AddWithValue("$id", Guid.NewGuid().ToString().ToUpperInvariant());
                cmd.Parameters.AddWithValue("$t", 1000 + i);
                cmd.Parameters.AddWithValue("$p", old[i]);
                cmd.ExecuteNonQuery();
            }
        }

        Assert.Equal("ok", DORVOVIKComunicator.SimpleAction(f.PipeName, "start_rec", """{"duration_sec":4}""").response);
        Assert.Equal("Recording", DORVOVIKComunicator.GetRecStatus(f.PipeName, default).status);
        using (var client = new TcpClient())
        {
            await client.ConnectAsync(IPAddress.Loopback, f.FramePort);
            Assert.Equal(1, (await DorvovikFixture.ReadFrameAsync(client.GetStream())).header[12]);
        }
        // A shorter timed start (an event's) does not cut the running recording short.
        Assert.Equal("ok", DORVOVIKComunicator.SimpleAction(f.PipeName, "start_rec", """{"duration_sec":1}""").response);
        await Task.Delay(2000);
        Assert.Equal("Recording", DORVOVIKComunicator.GetRecStatus(f.PipeName, default).status);
        await Task.Delay(3000);
        Assert.Equal("Stopped", DORVOVIKComunicator.GetRecStatus(f.PipeName, default).status);
        await Task.Delay(500);

        var movies = f.Movies();
        Assert.False(File.Exists(old[0]));
        Assert.True(File.Exists(old[1]));
        Assert.Equal(old[1], movies[0].path);
        var recorded = movies.Skip(1).ToList();
        Assert.True(recorded.Count >= 2);
        Assert.Equal([1, 0], recorded.Take(2).Select(m => m.disc));
        Assert.All(recorded, m =>
        {
            Assert.StartsWith(Path.Combine(f.Dir, "mnt", "1", "rec", "Movie", "1"), m.path);
            Assert.Equal(new FileInfo(m.path).Length, m.size);
            Assert.Equal(0x47, File.ReadAllBytes(m.path)[0]);
            Assert.True(File.Exists(m.thumb));
        });
    }

    [Fact]
    public void EntryEventStoresImageAndRow()
    {
        var body = $$"""{"timestamp":1700000000,"image_data":"{{Convert.ToBase64String([0xFF, 0xD8, 1, 2, 0xFF, 0xD9])}}","parameters":"{\"label\":\"person\"}"}""";
        var id = DORVOVIKComunicator.SimpleAction(f.PipeName, "entry_event", body).response;

        using var c = new SqliteConnection($"Data Source={f.Db}");
        c.Open();
        using var cmd = c.CreateCommand();
        cmd.CommandText = "SELECT CameraNo, EventTime, ImagePath, ImageSize, Parameters FROM AiDetectionEvents WHERE EventId = $id";
        cmd.Parameters.AddWithValue("$id", id);
        using var r = cmd.ExecuteReader();
        Assert.True(r.Read());
        Assert.Equal(1, r.GetInt32(0));
        Assert.Equal(1700000000, r.GetInt64(1));
        Assert.Equal(Path.Combine(f.Dir, "mnt", "1", "rec", "Event", "1", "1700000000.jpg"), r.GetString(2));
        Assert.Equal(6, r.GetInt32(3));
        Assert.Equal("""{"label":"person"}""", r.GetString(4));
        Assert.Equal(6, new FileInfo(r.GetString(2)).Length);
    }

    [Fact]
    public void DbFileIsReadWriteForOwnerAndGroupOnly()
    {
        Assert.Equal(UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.GroupRead | UnixFileMode.GroupWrite,
            File.GetUnixFileMode(f.Db));
    }
}
