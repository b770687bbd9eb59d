using System.Net;
using System.Text.Json;
using lc4.Models;
using lc4.Services.Session;
using Microsoft.UI.Dispatching;
using Serilog;

namespace lc4.Services;

/// <summary>
/// Receives the notifications the API server pushes: GET /api/notify with the session cookie,
/// answered as Server-Sent Events, one notification a "data: {"type":...,"data":{...}}" line
/// followed by a blank line. The stream is opened again whenever it ends or fails.
/// </summary>
public sealed class NotifyEventListener : IDisposable
{
    public sealed class NotifyReceivedEventArgs
    {
        private readonly JsonElement _data;

        public string EventType { get; }
        public EllefenDevice Device { get; }

        public NotifyReceivedEventArgs(EllefenDevice device, string eventType, JsonElement data)
        {
            Device = device;
            EventType = eventType;
            _data = data;
        }

        /// <summary>The notification's "data" object; null when it has none.</summary>
        public T? GetPayload<T>() =>
            _data.ValueKind == JsonValueKind.Object ? _data.Deserialize<T>() : default;
    }

    private static readonly TimeSpan ReconnectDelay = TimeSpan.FromSeconds(3);

    private readonly EllefenDevice _device;
    private readonly DispatcherQueue? _dispatcherQueue;
    private readonly Action<NotifyReceivedEventArgs> _received;
    private CancellationTokenSource? _cts;

    public NotifyEventListener(EllefenDevice device, DispatcherQueue? dispatcherQueue, Action<NotifyReceivedEventArgs> received)
    {
        _device = device;
        _dispatcherQueue = dispatcherQueue;
        _received = received;
    }

    /// <summary>
    /// Starts listening in the background; connection failures are logged and retried, not thrown.
    /// </summary>
    public Task StartAsync()
    {
        Stop();
        _cts = new CancellationTokenSource();
        var ct = _cts.Token;
        _ = Task.Run(() => ListenLoopAsync(ct), ct);
        return Task.CompletedTask;
    }

    public void Stop()
    {
        _cts?.Cancel();
        _cts?.Dispose();
        _cts = null;
    }

    public void Dispose() => Stop();

    private async Task ListenLoopAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                await ReadStreamAsync(ct);
                Log.Information("NotifyEventListener stream ended. BoxId={BoxId}", _device.BoxId);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                return;
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "NotifyEventListener connection failed. BoxId={BoxId}", _device.BoxId);
            }

            try
            {
                await Task.Delay(ReconnectDelay, ct);
            }
            catch (OperationCanceledException)
            {
                return;
            }
        }
    }

    private async Task ReadStreamAsync(CancellationToken ct)
    {
        var session = _device.Session;
        using var request = new HttpRequestMessage(HttpMethod.Get, "/api/notify");
        request.Headers.Accept.ParseAdd("text/event-stream");
        using var response = await session.HttpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);
        if (response.StatusCode == HttpStatusCode.Found)
        {
            ServerSessionManager.NotifySessionExpired(_device.BoxId);
            return;
        }
        response.EnsureSuccessStatusCode();

        using var stream = await response.Content.ReadAsStreamAsync(ct);
        using var reader = new StreamReader(stream);
        var data = new List<string>();
        while (await reader.ReadLineAsync(ct) is string line)
        {
            if (line.Length == 0)
            {
                // A blank line ends one event.
                if (data.Count > 0) Dispatch(string.Join("\n", data));
                data.Clear();
            }
            else if (line.StartsWith("data:"))
            {
                data.Add(line.Substring(5).TrimStart(' '));
            }
            // Comments (":") and other fields are not used.
        }
    }

    private void Dispatch(string json)
    {
        NotifyReceivedEventArgs args;
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            var type = root.TryGetProperty("type", out var t) ? t.GetString() ?? "" : "";
            var data = root.TryGetProperty("data", out var d) ? d.Clone() : default;
            args = new NotifyReceivedEventArgs(_device, type, data);
        }
        catch (JsonException ex)
        {
            Log.Warning(ex, "NotifyEventListener: malformed notification {Json}", json);
            return;
        }

        if (_dispatcherQueue == null || !_dispatcherQueue.TryEnqueue(() => _received(args)))
            _received(args);
    }
}
