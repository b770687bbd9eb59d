using dorvovik.Util;
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;

namespace dorvovik.Controller
{
    /// <summary>
    /// Live frame server (TCP). Every client gets each frame as a 13-byte header followed by the
    /// JPEG: bytes 0-3 width and 4-7 height (int32 LE), 8-11 JPEG length (int32 LE), 12 the
    /// recording flag (1 while recording). A client still busy with the previous frame skips
    /// this one.
    /// </summary>
    public class FrameServer : IDisposable
    {
        public const int HeaderSize = 13;

        private class Client
        {
            public required TcpClient Tcp;
            public int Busy;
        }

        private readonly int _port;
        private TcpListener? _listener;
        private readonly CancellationTokenSource _cts = new();
        private readonly List<Client> _clients = new();

        public FrameServer(int port)
        {
            _port = port;
        }

        /// <summary>
        /// Listens on 127.0.0.1 only when accept_only_local is true, else on every address.
        /// </summary>
        public void Start(bool accept_only_local = true)
        {
            _listener = new TcpListener(accept_only_local ? IPAddress.Loopback : IPAddress.Any, _port);
            _listener.Start();
            _ = Task.Run(AcceptLoopAsync);
            Log.Info($"FrameServer listening on port {_port}");
        }

        private async Task AcceptLoopAsync()
        {
            while (!_cts.IsCancellationRequested)
            {
                try
                {
                    var tcp = await _listener!.AcceptTcpClientAsync(_cts.Token);
                    tcp.NoDelay = true;
                    lock (_clients) _clients.Add(new Client { Tcp = tcp });
                }
                catch (OperationCanceledException) { break; }
                catch (ObjectDisposedException) { break; }
                catch (Exception ex) { Log.Error(ex); }
            }
        }

        public static byte[] MakeHeader(int jpegLength, int width, int height, bool isRecording)
        {
            var header = new byte[HeaderSize];
            BinaryPrimitives.WriteInt32LittleEndian(header.AsSpan(0, 4), width);
            BinaryPrimitives.WriteInt32LittleEndian(header.AsSpan(4, 4), height);
            BinaryPrimitives.WriteInt32LittleEndian(header.AsSpan(8, 4), jpegLength);
            header[12] = (byte)(isRecording ? 1 : 0);
            return header;
        }

        /// <summary>
        /// Sends the frame to every connected client. Never throws: a client that fails is
        /// dropped.
        /// </summary>
        public async Task SendFrameAsync(byte[] jpeg, int width, int height, bool isRecording)
        {
            Client[] clients;
            lock (_clients) clients = _clients.ToArray();
            if (clients.Length == 0) return;

            var header = MakeHeader(jpeg.Length, width, height, isRecording);
            await Task.WhenAll(clients.Select(c => SendToAsync(c, header, jpeg)));
        }

        private async Task SendToAsync(Client client, byte[] header, byte[] jpeg)
        {
            if (Interlocked.CompareExchange(ref client.Busy, 1, 0) != 0) return;
            try
            {
                var stream = client.Tcp.GetStream();
                await stream.WriteAsync(header, _cts.Token);
                await stream.WriteAsync(jpeg, _cts.Token);
            }
            catch (Exception)
            {
                lock (_clients) _clients.Remove(client);
                client.Tcp.Dispose();
            }
            finally
            {
                Interlocked.Exchange(ref client.Busy, 0);
            }
        }

        public void Dispose()
        {
            _cts.Cancel();
            _listener?.Stop();
            lock (_clients)
            {
                foreach (var c in _clients) c.Tcp.Dispose();
                _clients.Clear();
            }
        }
    }
}
