using dorvovik.Util;
using System.IO.Pipes;
using System.Text;
using System.Text.Json;

namespace dorvovik.Controller
{
    /// <summary>
    /// Pipe server for MisaTro (its DORVOVIKComunicator is the client). Five instances named
    /// "{PipeName}-0" .. "-4" each serve one request per connection:
    /// request = JSON {"request","body_size"}, a blank line, then body_size bytes;
    /// reply = JSON, a blank line, then optional raw bytes (the JPEG of get_video_frame).
    /// get_status, get_video_frame and get_version are answered here, the rest goes to
    /// OnRecvExtCommand. A thrown error is sent back as {"response":"&lt;message&gt;"}.
    /// </summary>
    public class ExtCommunicator : IDisposable
    {
        public class Request
        {
            public string request { get; set; } = "";
            public int body_size { get; set; }
        }

        public class Response
        {
            public string response { get; set; } = "";
        }

        public delegate Response RecvExtCommandHandler(Request request, byte[]? request_body);

        public event RecvExtCommandHandler? OnRecvExtCommand;

        /// <summary>
        /// One pipe name per slot; each name serves a single connection at a time.
        /// </summary>
        public const int MAX_CONNECTIONS = 5;

        public string PipeName { get; set; } = "";

        public string Status { get; set; } = "";

        private byte[]? _videoFrame;
        private long _videoFrameTimestamp;

        /// <summary>
        /// The latest JPEG; get_video_frame sends it with the Unix time in milliseconds at which
        /// it was set.
        /// </summary>
        public byte[]? VideoFrame
        {
            get => _videoFrame;
            set
            {
                _videoFrame = value;
                // The timestamp marks when the frame was set, not when it is requested.
                _videoFrameTimestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            }
        }

        private readonly CancellationTokenSource _cts = new();
        private readonly List<Task> _tasks = new();

        public void Start()
        {
            for (int i = 0; i < MAX_CONNECTIONS; i++)
            {
                string name = PipeName + "-" + i;
                _tasks.Add(Task.Run(() => ServeAsync(name, _cts.Token)));
            }
        }

        private async Task ServeAsync(string name, CancellationToken ct)
        {
            while (!ct.IsCancellationRequested)
            {
                try
                {
                    // One instance per name; a fresh one is created for each connection after the
                    // previous one is disposed.
                    using var pipe = new NamedPipeServerStream(name, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
                    await pipe.WaitForConnectionAsync(ct);
                    await HandleConnectionAsync(pipe, ct);
                }
                catch (OperationCanceledException) { break; }
                catch (Exception ex)
                {
                    Log.Error(ex);
                    // Keeps a failure that repeats from spinning; the delay itself is not
                    // cancellable.
                    await Task.Delay(100, CancellationToken.None);
                }
            }
        }

        private async Task HandleConnectionAsync(Stream pipe, CancellationToken ct)
        {
            // A malformed or truncated request header throws here, outside the try below, so that
            // client gets no reply and the error is logged in ServeAsync.
            var request = await ReadRequestAsync(pipe, ct);
            byte[]? body = null;
            // A body_size of zero or less means no body, and the handler gets null.
            if (request.body_size > 0)
            {
                body = new byte[request.body_size];
                await pipe.ReadExactlyAsync(body, ct);
            }

            Response response;
            byte[]? data = null;
            try
            {
                (response, data) = Dispatch(request, body);
            }
            catch (Exception ex)
            {
                Log.Error($"Request {request.request} failed: {ex.Message}");
                response = new Response { response = ex.Message };
            }

            // The runtime type is serialized so subclass fields (status, size, ...) are sent.
            var json = JsonSerializer.Serialize(response, response.GetType());
            // The blank line ends the JSON; raw data, if any, follows right after it.
            await pipe.WriteAsync(Encoding.UTF8.GetBytes(json + "\r\n\r\n"), ct);
            if (data != null)
            {
                await pipe.WriteAsync(data, ct);
            }
            await pipe.FlushAsync(ct);
        }

        private (Response, byte[]?) Dispatch(Request request, byte[]? body)
        {
            switch (request.request)
            {
                case "get_status":
                    return (new ExtCommunicatorHandler.GetStatusHandler.Response { response = "ok", status = Status }, null);
                case "get_version":
                    return (new ExtCommunicatorHandler.GetVersionHandler.Response { response = "ok", version = ModuleInfo.Version }, null);
                case "get_video_frame":
                    // Reading the field once makes size equal the length of the bytes actually
                    // sent.
                    var frame = _videoFrame;
                    if (frame == null)
                    {
                        throw new InvalidOperationException("No video frame yet!");
                    }
                    return (new ExtCommunicatorHandler.GetVideoFrameHandler.Response
                    {
                        response = "ok",
                        timestamp = _videoFrameTimestamp,
                        size = frame.Length,
                    }, frame);
                default:
                    // With no subscriber, unknown requests come back as an error reply.
                    var handler = OnRecvExtCommand ?? throw new InvalidOperationException("Unknown request type! " + request.request);
                    // Handler replies never carry raw data.
                    return (handler(request, body), null);
            }
        }

        /// <summary>
        /// Reads header lines up to the first empty line (CR bytes are ignored) and parses them as
        /// the request JSON.
        /// </summary>
        private static async Task<Request> ReadRequestAsync(Stream pipe, CancellationToken ct)
        {
            var json = new MemoryStream();
            var line = new MemoryStream();
            var one = new byte[1];
            while (true)
            {
                // One byte at a time, so nothing past the blank line (the body) is consumed here.
                if (await pipe.ReadAsync(one, ct) == 0)
                {
                    throw new EndOfStreamException("Pipe closed before the request header ended.");
                }
                if (one[0] == '\n')
                {
                    // A blank line before any JSON leaves empty input, which the deserializer
                    // rejects.
                    if (line.Length == 0) break;
                    // Lines are joined without a separator, so the JSON may span several lines.
                    line.WriteTo(json);
                    line.SetLength(0);
                }
                else if (one[0] != '\r')
                {
                    line.WriteByte(one[0]);
                }
            }
            // Property names match regardless of case.
            return JsonSerializer.Deserialize<Request>(json.ToArray(), new JsonSerializerOptions { PropertyNameCaseInsensitive = true })
                ?? throw new InvalidDataException("Request is null!");
        }

        public void Dispose()
        {
            _cts.Cancel();
            try
            {
                // Waits at most 5 seconds for the serve loops to end.
                Task.WaitAll(_tasks.ToArray(), TimeSpan.FromSeconds(5));
            }
            catch (AggregateException) { }
            _cts.Dispose();
        }
    }
}
