namespace misatro.Util;

public class OneShotTimer : IDisposable
{
    private readonly Task _timerTask;
    private readonly CancellationTokenSource _cts = new();
    public event EventHandler Elapsed;

    public OneShotTimer(DateTimeOffset targetTime) : this(targetTime - DateTimeOffset.Now)
    {
    }

    public OneShotTimer(TimeSpan delay)
    {
        // A target time in the past or a negative delay fires at once, because Task.Delay would
        // throw on a negative span.
        if (delay < TimeSpan.Zero)
        {
            delay = TimeSpan.Zero;
        }

        // The delay starts here; Elapsed is raised on a pool thread, not inside the constructor, so a
        // handler attached right after it is called even for a zero delay.
        _timerTask = RunAsync(delay, _cts.Token);
    }

    private async Task RunAsync(TimeSpan delay, CancellationToken cancellationToken)
    {
        try
        {
            await Task.Yield();
            await Task.Delay(delay, cancellationToken);
            Elapsed?.Invoke(this, EventArgs.Empty);
        }
        catch (OperationCanceledException)
        {
            // キャンセルされた場合は何もしない
        }
    }

    public void Dispose()
    {
        // Cancelling a pending delay makes RunAsync swallow the cancellation and skip Elapsed.
        _cts.Cancel();
        _cts.Dispose();
    }

}
