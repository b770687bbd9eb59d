/*
 * Talks to an external module over local named pipes. Each call connects to one of five numbered
 * pipe instances and writes a JSON request header that ends in a blank line, followed by an
 * optional raw body. It then reads a line-based JSON reply from the same pipe. The public methods
 * pair a command string with a reply class from the nested types, and all of them except
 * SimpleAction throw unless the reply's response field is "ok". GetVideoFrame also reads the
 * binary frame that follows the reply header. A static counter, shared by all calls, rotates which
 * pipe instance is tried first.
 */
using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace MisaTro;

public class DORVOVIKComunicator
{
    /// <summary>
    /// body_size tells the module how many raw bytes follow the header. It is 0 when there is no
    /// body.
    /// </summary>
    public class Request
    {
        public string request { get; set; } = "";
        public int body_size { get; set; }
    }

    /// <summary>
    /// Base reply shape. Every reply carries response, and the typed methods compare it with "ok".
    /// </summary>
    public class Response
    {
        public string response { get; set; } = "";
    }
    public class GetVersionResponse : Response
    {
        public string version { get; set; } = "";
    }

    public class GetStatusResponse : Response
    {
        public string status { get; set; } = "";
    }

    /// <summary>
    /// timestamp and size come from the JSON header. frame is left out of JSON and is filled
    /// afterwards with exactly size bytes read straight from the pipe.
    /// </summary>
    public class GetVideoFrameResponse : Response
    {
        public long timestamp { get; set; }
        public int size { get; set; }

        [property: JsonIgnore]
        public byte[] frame { get; set; } = new byte[0];
    }

    public class GetHWInfoResponse : Response
    {
        public CPUInfo cpu { get; set; } = new CPUInfo();
        public MemoryInfo memory { get; set; } = new MemoryInfo();
        public string ip_address { get; set; } = "";
    }

    public class GetUsbDriveListResponse : Response
    {
        public List<BlockDevice> drives { get; set; } = new List<BlockDevice>();
    }

    public class CPUInfo
    {
        public int usage { get; set; }
        public float temp { get; set; }
    }

    public class MemoryInfo
    {
        public int total { get; set; }
        public int used { get; set; }
        public int available { get; set; }
        public int free { get; set; }
    }

    /// <summary>
    /// Drives form a tree through Children, for example a disk whose children are its partitions.
    /// Keys are matched case-insensitively when the reply is read.
    /// </summary>
    public class BlockDevice
    {
        public string Name { get; set; } = string.Empty;
        public string Size { get; set; } = string.Empty;
        public string Type { get; set; } = string.Empty;
        public string? MountPoint { get; set; }
        public string Transport { get; set; } = string.Empty;
        public string Vendor { get; set; } = string.Empty;
        public string Model { get; set; } = string.Empty;
        public string FileSystem { get; set; } = string.Empty;
        public string Label { get; set; } = string.Empty;
        public List<BlockDevice> Children { get; set; } = new List<BlockDevice>();
    }
    //パイプの同時接続は５つまで対応
    private const int MAX_CONNECTIONS = 5;

    private const int CONNECT_TIMEOUT_MS = 3000;

    /// <summary>
    /// Index of the first instance the next scan tries. It is shared by all calls and moves forward
    /// by one after each successful connect, wrapping from 4 back to 0.
    /// </summary>
    private static int NEXT_CONNECTION_ID = 0;

    private static NamedPipeClientStream? ConnectToDORVOVIK(string pipe_name)
    {
        // Instances are named "<pipe_name>-0" through "-4". The scan starts at NEXT_CONNECTION_ID
        // and wraps, so a start of 3 tries -3, -4, -0, -1 and -2. Each try can block up to 3 s.
        for (int n = 0, i = NEXT_CONNECTION_ID; n < MAX_CONNECTIONS; n++, i = (i + 1) % MAX_CONNECTIONS)
        {
            var connecting_pipe_name = pipe_name + "-" + i;

            var pipe = new NamedPipeClientStream(".", connecting_pipe_name, PipeDirection.InOut, PipeOptions.Asynchronous);
            try
            {
                pipe.Connect(CONNECT_TIMEOUT_MS);

                // The counter steps by one from its old value, not from the instance that
                // answered. For example, a scan starting at 1 that connects on -3 sets the next
                // start to 2.
                NEXT_CONNECTION_ID++;
                if (NEXT_CONNECTION_ID >= MAX_CONNECTIONS)
                {
                    NEXT_CONNECTION_ID = 0;
                }

                return pipe;
            }
            catch (Exception)
            {
                //pipe busyなので次のコネクショントライにトライ
                continue;
            }
        }
        // Reached only after all five instances fail. SendCommand turns this into a
        // TimeoutException.
        return null;
    }
    /// <summary>
    /// Returns the pipe already connected and with the request flushed. The caller owns the pipe,
    /// reads the reply from it and disposes it.
    /// </summary>
    private static NamedPipeClientStream SendCommand(string pipe_name, string command, byte[]? request_body = null)
    {
        var pipe = ConnectToDORVOVIK(pipe_name);
        if (pipe == null)
        {
            throw new TimeoutException("Could not connect to dorvovik!");
        }

        var request = new Request { request = command, body_size = request_body == null ? 0 : request_body.Length };
        var request_json = JsonSerializer.Serialize(request);
        pipe.Write(Encoding.UTF8.GetBytes(request_json));
        // The two CRLFs end the header with an empty line, so the module can find where any body
        // bytes begin.
        pipe.Write(Encoding.UTF8.GetBytes("\r\n"));
        pipe.Write(Encoding.UTF8.GetBytes("\r\n"));

        // The raw body goes straight after the header, and its length equals body_size.
        if (request_body != null)
        {
            pipe.Write(request_body);
        }

        pipe.Flush();

        return pipe;
    }


    /// <summary>
    /// Reads one byte at a time until it reaches an empty line or the end of the stream. It drops
    /// '\r', joins the non-empty lines with no separator into one JSON text, then deserializes it
    /// with case-insensitive names and skipped comments. Reading byte by byte stops exactly at the
    /// end of the header, so any binary payload that follows stays in the pipe for the caller.
    /// </summary>
    private static T WaitForResponse<T>(Stream pipe, CancellationToken ct)
    {
        // Cancelling closes the pipe, which ends a read that waits on a stalled module.
        using var cancel = ct.Register(pipe.Dispose);
        using var response_json_stream = new MemoryStream();

        int read = -1;
        var read_buffer = new MemoryStream();

        do
        {
            read = pipe.ReadByte();
            // For the reply {"response":"ok"}\r\n\r\n, the first '\n' flushes the line into the
            // JSON buffer. The second '\n' arrives with an empty line buffer and ends the read.
            if (read == '\n')
            {
                if (read_buffer.Length == 0)
                {
                    read_buffer.Close();
                    break;
                }
                response_json_stream.Write(read_buffer.ToArray());
                read_buffer.Close();
                read_buffer = new MemoryStream();
            }
            else if (read == '\r')//nop
            {

            }
            else
            {
                read_buffer.WriteByte((byte)read);
            }
        } while (read != -1);

        var response_json = Encoding.UTF8.GetString(response_json_stream.ToArray());

        var json_serializer_opt = new JsonSerializerOptions()
        {
            PropertyNameCaseInsensitive = true,
            ReadCommentHandling = JsonCommentHandling.Skip,
            AllowTrailingCommas = false
        };
        // A literal JSON null makes this return null, which is rejected just below.
        var response = JsonSerializer.Deserialize<T>(Encoding.UTF8.GetBytes(response_json), json_serializer_opt);

        if (response == null)
        {
            pipe.Close();
            pipe.Dispose();
            throw new NullReferenceException("Rresponse from dorvovik is null]");
        }

        return response;
    }

    public static GetVideoFrameResponse GetVideoFrame(string pipe_name, CancellationToken ct)
    {
        using var pipe = SendCommand(pipe_name, "get_video_frame");
        using var cancel = ct.Register(pipe.Dispose);
        // The reply header is read first, which leaves the frame bytes unread in the pipe for the
        // ReadExactly call below.
        GetVideoFrameResponse response = WaitForResponse<GetVideoFrameResponse>(pipe, ct);
        if (response.response != "ok" || response.size <= 0)
        {
            throw new Exception("Invalid response from dorvovik!");
        }

        response.frame = new byte[response.size];
        // Blocks until all size bytes have arrived. If the token is cancelled, the pipe is
        // disposed, which ends a wait that would otherwise hang.
        pipe.ReadExactly(response.frame, 0, response.size);

        return response;
    }

    public static GetHWInfoResponse GetHWInfo(string pipe_name, CancellationToken ct)
    {
        using var pipe = SendCommand(pipe_name, "get_hw_info");
        var response = WaitForResponse<GetHWInfoResponse>(pipe, ct);
        if (response.response != "ok")
        {
            throw new Exception("Invalid response from dorvovik!");
        }

        return response;
    }

    public static GetStatusResponse GetStatus(string pipe_name, CancellationToken ct)
    {
        using var pipe = SendCommand(pipe_name, "get_status");
        var response = WaitForResponse<GetStatusResponse>(pipe, ct);
        if (response.response != "ok")
        {
            throw new Exception("Invalid response from dorvovik!");
        }

        return response;
    }

    public static GetVersionResponse GetVersion(string pipe_name, CancellationToken ct)
    {
        using var pipe = SendCommand(pipe_name, "get_version");
        var response = WaitForResponse<GetVersionResponse>(pipe, ct);
        if (response.response != "ok")
        {
            throw new Exception("Invalid response from dorvovik!");
        }

        return response;
    }

    /// <summary>
    /// Same reply shape as GetStatus. Only the command string sent differs.
    /// </summary>
    public static GetStatusResponse GetRecStatus(string pipe_name, CancellationToken ct)
    {
        using var pipe = SendCommand(pipe_name, "get_rec_status");
        var response = WaitForResponse<GetStatusResponse>(pipe, ct);
        if (response.response != "ok")
        {
            throw new Exception("Invalid response from dorvovik!");
        }

        return response;
    }

    public static GetUsbDriveListResponse GetUsbDriveList(string pipe_name, CancellationToken ct)
    {
        using var pipe = SendCommand(pipe_name, "get_usb_drive_list");
        var response = WaitForResponse<GetUsbDriveListResponse>(pipe, ct);
        if (response.response != "ok")
        {
            // This is the only typed method that adds the module's response text to the exception
            // message.
            throw new Exception("Invalid response from dorvovik! " + response.response);
        }

        return response;
    }
    /// <summary>
    /// Sends any command with an optional UTF-8 body and returns the reply without checking
    /// response, so the caller decides what counts as success.
    /// </summary>
    public static Response SimpleAction(string pipe_name, string action, string? body = null, CancellationToken ct = default)
    {
        byte[]? body_bytes = null;
        if (body != null)
        {
            body_bytes = System.Text.Encoding.UTF8.GetBytes(body);
        }
        using var pipe = SendCommand(pipe_name, action, body_bytes);
        var response = WaitForResponse<Response>(pipe, ct);

        return response;
    }
}
