/*
 * Receives a stream of length-prefixed JPEG frames over either a WebSocket or a raw TCP connection
 * and shows the latest one, scaled to fit, inside a Win2D canvas. Connect or ConnectTcp stores the
 * target, then StartReceiveLoop cancels any earlier loop and runs one receive loop on the thread
 * pool, which reconnects with a doubling delay after failures or timeouts. Each frame's 13-byte
 * header carries a little-endian payload length at offset 8 and a recording flag at offset 12. The
 * payload is decoded off the UI thread and left in a pending slot under a lock. A UI-thread timer
 * invalidates the canvas at TargetFps, and the draw handler promotes the pending bitmap, so
 * decoding rate and drawing rate stay independent. State, recording and error events are
 * marshalled to the UI thread through the dispatcher queue captured in the constructor.
 */
using Microsoft.Graphics.Canvas;
using Microsoft.Graphics.Canvas.UI.Xaml;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Serilog;
using System;
using System.Buffers;
using System.Buffers.Binary;
using System.IO;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading;
using System.Threading.Tasks;
using Windows.Storage.Streams;

namespace lc4.Views.Controls;

/// <summary>
/// 受信タイムアウトを表す例外（内部用）。
/// 読み取りが設定時間内に完了しなかった場合に発生し、<see cref="StreamingPanelState.ReceiveTimeout"/> へ遷移する。
/// </summary>
public sealed class ReceiveTimeoutException : Exception
{
    /// <summary>
    /// 受信タイムアウトを知らせる例外を初期化する。
    /// </summary>
    public ReceiveTimeoutException() : base("Receive timed out.") { }
}

/// <summary>
/// WebSocket/TCP で受信したフレームを Win2D で描画するストリーミングパネル（WinUI コントロール）。
/// </summary>
/// <remarks>
/// ストリーミングパスでは Win2D 依存を維持する方針のため、<see cref="Microsoft.UI.Xaml.Controls.Grid"/> を継承する。
/// </remarks>
public sealed class StreamingPanel : Grid, IDisposable
{
    /// <summary>共通ヘッダのサイズ（バイト）。</summary>
    private const int HeaderSize = 13;

    /// <summary>受信バッファのサイズ（バイト）。</summary>
    private const int ReceiveBufferSize = 1024 * 1024;

    /// <summary>最大フレーム（JPEG データ）サイズの上限（バイト）。</summary>
    private const int MaxFrameBytes = 64 * 1024 * 1024;

    /// <summary>
    /// フレーム受信 1 回あたりの既定タイムアウト（秒）。
    /// </summary>
    private const int DefaultReceiveTimeoutSec = 10;

    /// <summary>
    /// <see cref="TargetFpsProperty"/> の変更を監視し、Timer を更新するコールバック。
    /// ストリーム受信負荷を画面描画負荷から切り離す（スロットリング）。
    /// </summary>
    private static void OnTargetFpsChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is StreamingPanel panel)
        {
            // The cast holds because the property is registered as int; a changed value reaches
            // the timer only through this call, since the default of 15 is applied separately in
            // the constructor.
            panel.ApplyRenderInterval((int)e.NewValue);
        }
    }

    /// <summary>
    /// FPS から再描画タイマーの周期を算出して反映する。
    /// </summary>
    private void ApplyRenderInterval(int fps)
    {
        // Clamping keeps the division finite: TargetFps 15 gives an interval of 1/15 s, about 66.7
        // ms, while 0 or any negative value is treated as 1 fps, a one-second interval.
        int value = Math.Max(1, fps);

        _renderTimer.Interval = TimeSpan.FromSeconds(1.0 / value);
    }

    /// <summary>「TargetFps」 プロパティを表す。</summary>
    /// <remarks>ストリーム受信と Win2D 描画速度を分離し、受信負荷低減のための目標 FPS である。</remarks>
    public static readonly DependencyProperty TargetFpsProperty =
        DependencyProperty.Register(
            nameof(TargetFps),
            typeof(int),
            typeof(StreamingPanel),
            new PropertyMetadata(15, OnTargetFpsChanged));

    /// <summary>再描画の目標 FPS を取得または設定する。</summary>
    public int TargetFps
    {
        get => (int)GetValue(TargetFpsProperty);
        set => SetValue(TargetFpsProperty, value);
    }

    /// <summary>「TcpPort」 プロパティを表す。</summary>
    public int TcpPort { get; set; } = 5000;

    /// <summary>「BackgroundColor」 プロパティを表す。</summary>
    public Windows.UI.Color BackgroundColor { get; set; } = Colors.Black;

    /// <summary>描画用キャンバスリソースを保持するデバイス。</summary>
    private readonly CanvasDevice _canvasDevice;

    /// <summary>実際の描画対象となる Win2D コントロール。</summary>
    private readonly CanvasControl _canvas;

    /// <summary>UI スレッドへのマーシャリング用ディスパッチャー。</summary>
    private readonly DispatcherQueue _dispatcherQueue;

    /// <summary>スロットリング用の再描画トリガータイマー。</summary>
    private readonly DispatcherQueueTimer _renderTimer;

    /// <summary>ビットマップ差し替え時の同期ガードオブジェクト。</summary>
    private readonly object _bitmapLock = new();

    /// <summary>現在描画中のビットマップ。</summary>
    private CanvasBitmap? _currentBitmap;

    /// <summary>次の Draw で使用される、デコード済みの待機ビットマップ。</summary>
    private CanvasBitmap? _pendingBitmap;

    /// <summary>受信ループのキャンセル用トークンソース。</summary>
    private CancellationTokenSource? _cts;

    /// <summary>受信ループが稼働しているタスク参照。</summary>
    private Task? _receiveTask;

    /// <summary>現在のパネル状態。</summary>
    private StreamingPanelState _state;

    /// <summary>「UseTcp」 プロパティを表す。</summary>
    public bool UseTcp { get; set; }

    /// <summary>「StreamUri」 プロパティを表す。</summary>
    public Uri? StreamUri { get; set; }

    /// <summary>別途確立したセッション Cookie をストリーミング WebSocket に提示するためのヘッダ値。</summary>
    public string? SessionCookieHeader { get; set; }

    /// <summary>「TcpHost」 プロパティを表す。</summary>
    public string? TcpHost { get; set; }

    /// <summary>「IsRecording」 プロパティを表す。</summary>
    public bool IsRecording { get; private set; }

    /// <summary>録画状態が切り替わったときに発生する。</summary>
    public event EventHandler<bool>? RecordingStateChanged;

    /// <summary>受信エラーが発生したときに発生する。</summary>
    public event EventHandler<Exception>? ConnectionError;

    /// <summary>ストリーミングパネルの状態が変化したときに発生する。</summary>
    public event EventHandler<StreamingPanelState>? StateChanged;

    /// <summary>ストリーミングパネルの現在状態を取得する。</summary>
    public StreamingPanelState State
    {
        get => _state;
        private set
        {
            // Assigning the current state again raises no event, so repeated Connecting or Stopped
            // transitions during reconnects stay silent.
            if (value != _state)
            {
                _state = value;
                // The setter runs on receive-loop threads as well as the UI thread, so the event
                // is queued to the dispatcher; the handler reads _state when the queued callback
                // runs, not the value assigned here.
                _dispatcherQueue.TryEnqueue(() => StateChanged?.Invoke(this, _state));
            }
        }
    }

    /// <summary>
    /// 新しい StreamingPanel インスタンスを初期化する。
    /// </summary>
    /// <exception cref="InvalidOperationException">メインスレッドから作成されていない場合</exception>
    public StreamingPanel()
    {
        // The creating thread's dispatcher queue is kept for every later UI call, so construction
        // fails at once on a thread that has none.
        _dispatcherQueue = DispatcherQueue.GetForCurrentThread()
            ?? throw new InvalidOperationException("You must create on MainThread!");

        Background = new SolidColorBrush(Colors.Transparent);

        // The shared device is used both by the canvas and by CanvasBitmap.LoadAsync, so decoded
        // bitmaps belong to the same device the control draws with.
        _canvasDevice = CanvasDevice.GetSharedDevice();
        _canvas = new CanvasControl
        {
            CustomDevice = _canvasDevice,
            HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Stretch,
            VerticalAlignment = Microsoft.UI.Xaml.VerticalAlignment.Stretch
        };
        _canvas.Draw += Canvas_Draw;
        Children.Add(_canvas);

        HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Stretch;
        VerticalAlignment = Microsoft.UI.Xaml.VerticalAlignment.Stretch;

        // 再描画をスロットリング（ストリーム側の受信頻度とは分離）
        _renderTimer = _dispatcherQueue.CreateTimer();
        // Setting the interval here is needed because the property-changed callback does not run
        // for the registered default value.
        ApplyRenderInterval(TargetFps);
        // The timer only requests a redraw; Canvas_Draw then takes whatever frame is pending, so
        // frames arriving faster than the timer are replaced before they are shown.
        _renderTimer.Tick += (_, __) => _canvas.Invalidate();
        // The timer runs from construction until Dispose whether or not a stream is connected;
        // with no bitmap the draw just clears to BackgroundColor.
        _renderTimer.Start();
    }

    /// <summary>
    /// 設定された URI（モード）に応じて受信ループを起動する。
    /// </summary>
    /// <exception cref="InvalidOperationException">接続先が未設定の場合</exception>
    public void Connect()
    {
        StartReceiveLoop();
    }

    /// <summary>
    /// WebSocket で指定 URI に接続し、受信を開始する。
    /// </summary>
    /// <param name="uri">接続先 URI</param>
    public void Connect(Uri uri)
    {
        UseTcp = false;
        StreamUri = uri;
        // Any SessionCookieHeader set earlier stays in place and is sent on this connection too.
        Connect();
    }

    /// <summary>
    /// 別途確立したセッション情報を提示して WebSocket 受信を開始する。
    /// </summary>
    /// <remarks>
    /// セッション Cookie は <paramref name="sessionCookieHeader"/> 経由で受け渡し、
    /// WebSocket 接続時の Cookie ヘッダとして送信する。
    /// </remarks>
    public void Connect(Uri uri, string sessionCookieHeader)
    {
        // The cookie is stored on the control, so it is also sent on every reconnect attempt and
        // on later calls to Connect(Uri).
        SessionCookieHeader = sessionCookieHeader;
        Connect(uri);
    }

    /// <summary>
    /// TCP で指定ホスト・ポートに接続し、受信を開始する。
    /// </summary>
    /// <param name="host">ホスト名</param>
    /// <param name="port">ポート番号</param>
    public void ConnectTcp(string host, int port)
    {
        UseTcp = true;
        TcpHost = host;
        TcpPort = port;
        Connect();
    }

    /// <summary>
    /// 既存の受信ループを停止し、対象設定を検証して新たに受信ループを起動する。
    /// </summary>
    /// <exception cref="InvalidOperationException">接続先が未設定の場合</exception>
    private void StartReceiveLoop()
    {
        // Stopping first keeps at most one receive loop per panel; it runs before validation, so a
        // failed validation still leaves the panel stopped with no loop.
        Disconnect();

        // Only the target of the selected mode is checked: TCP mode ignores StreamUri and
        // WebSocket mode ignores TcpHost.
        if (UseTcp)
        {
            if (string.IsNullOrWhiteSpace(TcpHost))
            {
                throw new InvalidOperationException("TcpHostが設定されていません。");
            }
        }
        else if (StreamUri is null)
        {
            throw new InvalidOperationException("StreamUriが設定されていません。");
        }

        _cts = new CancellationTokenSource();
        var ct = _cts.Token;
        // The token is copied into a local so the loop keeps it even after Disconnect disposes and
        // clears _cts; the lambda reads the host, port or URI when it starts on the thread pool.
        _receiveTask = Task.Run(() => UseTcp
            ? TcpReceiveLoopAsync(TcpHost!, TcpPort, ct)
            : WebSocketReceiveLoopAsync(StreamUri!, ct));
    }

    /// <summary>
    /// 稼働中の受信ループを停止し、状態を <see cref="StreamingPanelState.Stopped"/> にする。
    /// </summary>
    public void Disconnect()
    {
        try
        {
            _cts?.Cancel();
            // Waiting is bounded to two seconds so the caller cannot hang on a slow loop; a
            // faulted or cancelled task surfaces as AggregateException and is swallowed below.
            _receiveTask?.Wait(TimeSpan.FromSeconds(2));
        }
        catch (AggregateException)
        {
            // キャンセル・タイムアウトは想定内であり、握りつぶしても業務継続に影響しない。
        }
        finally
        {
            _cts?.Dispose();
            _cts = null;
            _receiveTask = null;
        }

        // This runs on the calling thread, so the loop's own Stopped transition on cancellation
        // usually changes nothing and raises no second event.
        State = StreamingPanelState.Stopped;
    }

    /// <summary>
    /// WebSocket で再接続を試行しながら受信ループを継続する。
    /// </summary>
    private async Task WebSocketReceiveLoopAsync(Uri uri, CancellationToken ct)
    {
        // One 1 MiB buffer is rented for the whole life of the loop and shared by every connection
        // attempt; it is returned only when the loop ends.
        var buffer = ArrayPool<byte>.Shared.Rent(ReceiveBufferSize);
        // The reconnect delay starts at one second and doubles after each cycle up to ten seconds:
        // 1, 2, 4, 8, 10, 10 seconds.
        var backoff = TimeSpan.FromSeconds(1);
        var maxBackoff = TimeSpan.FromSeconds(10);

        try
        {
            while (!ct.IsCancellationRequested)
            {
                // A new ClientWebSocket is created for each attempt because one instance cannot be
                // connected again after use.
                using var ws = new ClientWebSocket();
                if (!string.IsNullOrEmpty(SessionCookieHeader))
                {
                    ws.Options.SetRequestHeader("Cookie", SessionCookieHeader);
                }
                try
                {
                    State = StreamingPanelState.Connecting;
                    await ws.ConnectAsync(uri, ct).ConfigureAwait(false);
                    // A successful connect resets the delay, so the next failure waits only one
                    // second again.
                    backoff = TimeSpan.FromSeconds(1);
                    State = StreamingPanelState.Playing;

                    await ReceiveFramesAsync(ws, buffer, DefaultReceiveTimeoutSec, ct).ConfigureAwait(false);
                    // Reaching here means the server closed the socket or its state left Open; the
                    // loop then waits and reconnects.
                    State = StreamingPanelState.Stopped;
                }
                catch (OperationCanceledException)
                {
                    State = StreamingPanelState.Stopped;
                    return;
                }
                catch (ReceiveTimeoutException)
                {
                    // A timeout is not reported through ConnectionError; it only changes State and
                    // leads to a reconnect.
                    State = StreamingPanelState.ReceiveTimeout;
                }
                catch (Exception ex)
                {
                    Log.Error(ex, "StreamingPanel.WebSocketReceiveLoopAsync failed.");
                    // Any other failure, such as a refused connection, is logged and reported,
                    // then retried after the delay.
                    RaiseConnectionError(ex);
                }

                // 再接続待機（連続障害時はバックオフで小休止）
                if (ct.IsCancellationRequested)
                {
                    return;
                }

                try
                {
                    await Task.Delay(backoff, ct).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    return;
                }

                // Example: after a delay of 8 seconds the next is min(16, 10) = 10, so repeated
                // failures settle at one attempt every ten seconds.
                backoff = TimeSpan.FromSeconds(
                    Math.Min(backoff.TotalSeconds * 2, maxBackoff.TotalSeconds));
            }
        }
        finally
        {
            ArrayPool<byte>.Shared.Return(buffer);
        }
    }

    /// <summary>
    /// WebSocket から受信する Binary メッセージを 1 フレーム単位で処理する。
    /// </summary>
    private async Task ReceiveFramesAsync(ClientWebSocket ws, byte[] buffer, int recvTimeoutSec, CancellationToken ct)
    {
        // The stream collects the fragments of one message and is reused across messages by
        // resetting its length, which keeps its grown capacity.
        using var ms = new MemoryStream(ReceiveBufferSize);

        while (ws.State == WebSocketState.Open && !ct.IsCancellationRequested)
        {
            ms.SetLength(0);
            ms.Position = 0;

            ValueWebSocketReceiveResult result;
            do
            {
                try
                {
                    // The timeout applies to each ReceiveAsync call, so a large message needs each
                    // fragment, not the whole message, within recvTimeoutSec seconds.
                    using var recvTimeoutCts = new CancellationTokenSource(TimeSpan.FromSeconds(recvTimeoutSec));
                    using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, recvTimeoutCts.Token);
                    result = await ws.ReceiveAsync(buffer.AsMemory(), linked.Token).ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (!ct.IsCancellationRequested)
                {
                    // An OperationCanceledException while the outer token is still live is treated
                    // as the receive timeout and turned into ReceiveTimeoutException.
                    throw new ReceiveTimeoutException();
                }

                if (ct.IsCancellationRequested)
                {
                    return;
                }

                if (result.MessageType == WebSocketMessageType.Close)
                {
                    // A Close message is answered with a normal closure and ends this method; the
                    // caller then marks the panel stopped and reconnects.
                    await ws.CloseAsync(WebSocketCloseStatus.NormalClosure, "closing", ct).ConfigureAwait(false);
                    return;
                }

                ms.Write(buffer, 0, result.Count);
            }
            while (!result.EndOfMessage);

            // Text messages are read to their end and then dropped.
            if (result.MessageType == WebSocketMessageType.Binary)
            {
                // GetBuffer returns the underlying array, which may be longer than the data, so
                // the real length is passed; decoding is awaited before the next receive, so
                // frames are handled one at a time.
                await HandleWebSocketPacketAsync(ms.GetBuffer(), (int)ms.Length).ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// WebSocket で受信した 1 メッセージを、共通ヘッダ/JPEG ペイロードに分解してデコードへ渡す。
    /// </summary>
    private async Task HandleWebSocketPacketAsync(byte[] data, int length)
    {
        if (length < HeaderSize)
        {
            return;
        }

        // The first eight header bytes are not read here; bytes 8 to 11 hold the payload length as
        // unsigned little-endian and byte 12 is nonzero while recording.
        var totalLength = BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(8, 4));
        bool isRecording = data[12] != 0;

        // Empty payloads and payloads over 64 MiB are dropped silently, which also keeps the later
        // int cast in range.
        if (totalLength == 0 || totalLength > MaxFrameBytes)
        {
            return;
        }

        // Example: a header announcing 5000 bytes needs a message of at least 5013 bytes; shorter
        // messages are dropped and bytes past that point are ignored. The sum mixes int and uint,
        // so it is computed as long and cannot overflow.
        if (length < HeaderSize + totalLength)
        {
            return;
        }

        await DecodeAndQueueBitmapAsync(data, HeaderSize, (int)totalLength, isRecording).ConfigureAwait(false);
    }

    /// <summary>
    /// TCP フレームを受信してデコードキューへ渡す（明示ループで再帰 async を回避）。
    /// </summary>
    private async Task TcpReceiveLoopAsync(string host, int port, CancellationToken ct)
    {
        var backoff = TimeSpan.FromSeconds(1);
        var maxBackoff = TimeSpan.FromSeconds(10);
        // The header buffer is allocated once and reused for every frame and every connection
        // attempt.
        var header13 = new byte[HeaderSize];

        while (!ct.IsCancellationRequested)
        {
            TcpClient? client = null;
            NetworkStream? tcpStream = null;

            try
            {
                State = StreamingPanelState.Connecting;

                client = new TcpClient();
                // These socket timeouts govern synchronous socket calls; the asynchronous reads
                // below are bounded by ReadExactWithTimeoutAsync instead.
                client.ReceiveTimeout = 10000;
                client.SendTimeout = 10000;
                await client.ConnectAsync(host, port, ct).ConfigureAwait(false);
                client.NoDelay = true;
                backoff = TimeSpan.FromSeconds(1);
                State = StreamingPanelState.Playing;

                tcpStream = client.GetStream();
                while (!ct.IsCancellationRequested)
                {
                    // 共通ヘッダ(13B)を受信
                    await ReadExactWithTimeoutAsync(client, tcpStream!, header13, HeaderSize, DefaultReceiveTimeoutSec, ct)
                        .ConfigureAwait(false);
                    // Unlike the WebSocket path, the length is read as a signed int, so a value
                    // with the top bit set comes out negative and is rejected below.
                    int length = BinaryPrimitives.ReadInt32LittleEndian(header13.AsSpan(8, 4));
                    bool isRecording = header13[12] != 0;

                    if (length <= 0 || length > MaxFrameBytes)
                    {
                        // A bad length means the byte stream can no longer be split into frames,
                        // so the connection is abandoned: the exception is logged, reported
                        // through ConnectionError, and the loop reconnects.
                        throw new InvalidDataException($"不正なフレーム長です: {length}（同期ずれの可能性）");
                    }

                    // The pool may hand out a larger array; only the first length bytes are filled
                    // and decoded.
                    byte[] buffer = ArrayPool<byte>.Shared.Rent(length);
                    try
                    {
                        // The ten-second limit covers the whole payload, so a frame must arrive
                        // completely within that time regardless of its size.
                        await ReadExactWithTimeoutAsync(
                                client,
                                tcpStream!,
                                buffer,
                                length,
                                DefaultReceiveTimeoutSec,
                                ct)
                            .ConfigureAwait(false);
                        // The buffer is returned to the pool only after this awaited decode has
                        // finished reading from it.
                        await DecodeAndQueueBitmapAsync(buffer, 0, length, isRecording).ConfigureAwait(false);
                    }
                    finally
                    {
                        ArrayPool<byte>.Shared.Return(buffer);
                    }
                }

                // The inner loop exits only on cancellation, so this line runs just before the
                // cancellation check below ends the loop.
                State = StreamingPanelState.Stopped;
            }
            catch (OperationCanceledException)
            {
                State = StreamingPanelState.Stopped;
                return;
            }
            catch (ReceiveTimeoutException)
            {
                State = StreamingPanelState.ReceiveTimeout;
            }
            catch (Exception ex)
            {
                Log.Error(ex, "StreamingPanel.TcpReceiveLoopAsync failed.");
                RaiseConnectionError(ex);
            }
            finally
            {
                // Stream and client are closed in separate guarded steps, so an exception from one
                // still lets the others run and no cleanup error replaces the outcome handled
                // above.
                try
                {
                    tcpStream?.Dispose();
                }
                catch
                {
                    // クローズ中の例外は復旧判断に不要なため破棄
                }

                try
                {
                    client?.Close();
                }
                catch
                {
                    // 同上
                }

                try
                {
                    client?.Dispose();
                }
                catch
                {
                    // 同上
                }
            }

            // 再接続待機（キャンセル要求時は終了）
            if (ct.IsCancellationRequested)
            {
                return;
            }

            try
            {
                await Task.Delay(backoff, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                return;
            }

            // The same doubling as the WebSocket loop: 1, 2, 4, 8, then 10 seconds per retry until
            // a connect succeeds.
            backoff = TimeSpan.FromSeconds(
                Math.Min(backoff.TotalSeconds * 2, maxBackoff.TotalSeconds));
        }
    }

    /// <summary>ストリームから指定サイズ分のバイトを完全に読み出す。</summary>
    private static async Task ReadExactAsync(NetworkStream stream, byte[] buffer, int count, CancellationToken ct)
    {
        int offset = 0;
        // ReadAsync may return fewer bytes than asked, so the loop keeps reading, placing each
        // chunk after the previous one, until count bytes are in place.
        while (offset < count)
        {
            int read = await stream.ReadAsync(buffer.AsMemory(offset, count - offset), ct).ConfigureAwait(false);
            // A zero-byte read means the peer closed the connection; it becomes an IOException so
            // a partial frame never reaches the decoder.
            if (read == 0)
            {
                throw new IOException("接続がリモート側で閉じられました (EOF)");
            }

            offset += read;
        }
    }

    /// <summary>
    /// TCP から指定バイト数を読み取り、タイムアウトによる失敗を <see cref="ReceiveTimeoutException"/> として区別する。
    /// </summary>
    /// <remarks>
    /// タイムアウトまたはキャンセル時はクライアントを閉じて読み取りを中断させる。
    /// </remarks>
    private static async Task ReadExactWithTimeoutAsync(
        TcpClient client, NetworkStream stream,
        byte[] buffer, int count, int timeoutSec, CancellationToken ct)
    {
        using var timeoutCts = new CancellationTokenSource(TimeSpan.FromSeconds(timeoutSec));
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, timeoutCts.Token);
        // When either the timeout or the outer token fires, closing the client makes a pending
        // socket read fail instead of waiting.
        using var registration = linked.Token.Register(() =>
        {
            try
            {
                client.Close();
            }
            catch
            {
                // クローズ中の例外は無視する
            }
        });

        try
        {
            // One timeout covers all the reads of this call together, not each chunk.
            await ReadExactAsync(stream, buffer, count, linked.Token).ConfigureAwait(false);
        }
        catch (Exception) when (timeoutCts.IsCancellationRequested && !ct.IsCancellationRequested)
        {
            // An error counts as a timeout only when the timeout fired and the outer token did
            // not; on outer cancellation the read's own exception passes through unchanged.
            throw new ReceiveTimeoutException();
        }
    }

    /// <summary>生バイト列をデコードしてビットマップを準備する。</summary>
    /// <remarks>
    /// デコードは UI スレッド外で実施し、完了したビットマップをロック下で待機ビットマップへ差し替える。
    /// 次回 <see cref="Canvas_Draw"/> がロック下で現行ビットマップを破棄して切り替える。
    /// </remarks>
    private async Task DecodeAndQueueBitmapAsync(byte[] jpegBuffer, int offset, int length, bool isRecording)
    {
        try
        {
            // LoadAsync reads from a random-access stream, so the bytes are copied into one; the
            // write leaves the position at the end, and seeking back to 0 lets the decoder start
            // at the first byte.
            using var stream = new InMemoryRandomAccessStream();
            await stream.WriteAsync(jpegBuffer.AsBuffer(offset, length)).AsTask().ConfigureAwait(false);
            stream.Seek(0);

            var bitmap = await CanvasBitmap.LoadAsync(_canvasDevice, stream).AsTask().ConfigureAwait(false);
            lock (_bitmapLock)
            {
                // If a second frame is decoded before the next draw, the older pending bitmap is
                // disposed unseen, so only the newest frame waits.
                _pendingBitmap?.Dispose();
                _pendingBitmap = bitmap;
            }

            // The flag is compared and stored on the receive thread; only the event goes to the UI
            // thread, carrying the value captured for this frame.
            if (isRecording != IsRecording)
            {
                IsRecording = isRecording;
                _dispatcherQueue.TryEnqueue(() =>
                {
                    RecordingStateChanged?.Invoke(this, isRecording);
                });
            }
        }
        catch (Exception ex)
        {
            // Decode failures are caught here, so a corrupt frame is reported without ending the
            // receive loop or its connection.
            Log.Error(ex, "StreamingPanel.DecodeAndQueueBitmapAsync failed.");
            RaiseConnectionError(ex);
        }
    }

    /// <summary>UI スレッドで接続エラーを通知する。</summary>
    private void RaiseConnectionError(Exception ex)
    {
        // If the dispatcher queue no longer accepts work, TryEnqueue returns false and the
        // notification is dropped.
        _dispatcherQueue.TryEnqueue(() =>
        {
            ConnectionError?.Invoke(this, ex);
        });
    }

    /// <summary>現行ビットマップをレイアウト矩形へ描画する。</summary>
    private void Canvas_Draw(CanvasControl sender, CanvasDrawEventArgs args)
    {
        CanvasDrawingSession ds = args.DrawingSession;
        ds.Clear(BackgroundColor);

        CanvasBitmap? bitmap;
        lock (_bitmapLock)
        {
            // The pending frame is promoted only here, on the UI thread, and the replaced current
            // bitmap is disposed; decoding threads only dispose _pendingBitmap, never the bitmap
            // taken for drawing.
            if (_pendingBitmap is not null)
            {
                _currentBitmap?.Dispose();
                _currentBitmap = _pendingBitmap;
                _pendingBitmap = null;
            }

            bitmap = _currentBitmap;
        }

        // Before the first frame arrives, the canvas shows only the cleared background.
        if (bitmap is null)
        {
            return;
        }

        double ctrlWidth = sender.ActualWidth;
        double ctrlHeight = sender.ActualHeight;
        // A control that has not been laid out has zero size and would give a zero scale, so
        // nothing is drawn.
        if (ctrlWidth <= 0 || ctrlHeight <= 0)
        {
            return;
        }

        var bitmapSize = bitmap.Size;
        if (bitmapSize.Width <= 0 || bitmapSize.Height <= 0)
        {
            return;
        }

        // Stretch.Uniform 相当のスケーリング
        double scale = Math.Min(ctrlWidth / bitmapSize.Width, ctrlHeight / bitmapSize.Height);
        // Example: an 800 by 600 control and a 1920 by 1080 frame give scale min(0.417, 0.556) =
        // 0.417, a drawn size of 800 by 450 and offsets 0 and 75, so the frame is centered with
        // bands above and below.
        double drawWidth = bitmapSize.Width * scale;
        double drawHeight = bitmapSize.Height * scale;
        double drawX = (ctrlWidth - drawWidth) / 2;
        double drawY = (ctrlHeight - drawHeight) / 2;

        var destRect = new Windows.Foundation.Rect(drawX, drawY, drawWidth, drawHeight);
        ds.DrawImage(bitmap, destRect, bitmap.Bounds);
    }

    /// <inheritdoc />
    public void Dispose()
    {
        // Disconnect runs first to cancel the receive loop before the timer, the draw handler and
        // the bitmaps are released.
        Disconnect();
        _renderTimer.Stop();
        _canvas.Draw -= Canvas_Draw;

        // Both slots are disposed under the lock because a decode still finishing on another
        // thread may be replacing the pending bitmap.
        lock (_bitmapLock)
        {
            _currentBitmap?.Dispose();
            _currentBitmap = null;
            _pendingBitmap?.Dispose();
            _pendingBitmap = null;
        }

        Children.Remove(_canvas);
        // RemoveFromVisualTree lets the Win2D control release its resources after it has been
        // taken out of the panel.
        _canvas.RemoveFromVisualTree();
    }
}
