/*
 * Runs an external launch script as a child process and restarts it whenever it exits. The
 * script's stdout lines are written to Serilog as information and its stderr lines as errors.
 * Start stops any earlier run, launches the process under _lock and begins a background loop that
 * checks every CheckInterval whether the process has exited. Stop cancels that loop, kills the
 * process tree and releases the process object; Dispose only calls Stop.
 */
using System.Diagnostics;
using System.IO;

namespace lc4.Services.Process;

public abstract class ProcessWatcher : IDisposable
{
    public string LaunchScriptPath { get; private set; } = string.Empty;

    public TimeSpan CheckInterval { get; set; } = TimeSpan.FromSeconds(1);

    /// <summary>
    /// Current child process: null before Start and after Stop, and replaced under _lock by both
    /// Start and the monitor loop.
    /// </summary>
    protected System.Diagnostics.Process? _watcherProcess;
    protected readonly object _lock = new object();
    /// <summary>
    /// Created on each Start and cleared by Stop; cancelling it ends MonitorLoopAsync.
    /// </summary>
    private CancellationTokenSource? _monitorCts;
    private Task? _monitorTask;


    public ProcessWatcher(string launchScriptPath)
    {
        this.LaunchScriptPath = launchScriptPath;
    }

    /// <summary>
    /// Starts the process with output/error redirection to Serilog.
    /// </summary>
    protected virtual bool StartProcess()
    {
        System.Diagnostics.Process? process;
        
        try
        {
            // Runs the script directly rather than through the shell, as stream redirection
            // requires, from the script's own folder and with no window.
            var startInfo = new ProcessStartInfo
            {
                FileName = LaunchScriptPath,
                Arguments = "",
                WorkingDirectory = Path.GetDirectoryName(LaunchScriptPath),
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true, // Enable Redirection
                RedirectStandardError = true
            };

            // EnableRaisingEvents is what makes the Exited handler fire.
            process = new System.Diagnostics.Process
            {
                StartInfo = startInfo,
                EnableRaisingEvents = true
            };

            // Wire up events to redirect output to Serilog
            process.OutputDataReceived += (s, e) =>
            {
                // Empty lines are skipped, as is the null Data that marks end of stream.
                if (!string.IsNullOrEmpty(e.Data)) {
                    Serilog.Log.Information(e.Data);
                }
            };
            
            process.ErrorDataReceived += (s, e) =>
            {
                if (!string.IsNullOrEmpty(e.Data)) {
                    Serilog.Log.Error(e.Data);
                }
            };
            
            process.Exited += (s, e) =>
            {
                Serilog.Log.Information($"[{this.GetType().Name}] Exit. (ExitCode={process.ExitCode})");
            };

            process.Start();
            JobObjectHelper.AssignToJob(process);

            // Begin async reading of streams
            process.BeginOutputReadLine();
            // Output and error events begin only after these calls, which must come after Start.
            process.BeginErrorReadLine();

            // The replaced process has exited; its handles are released here.
            this._watcherProcess?.Dispose();
            // The field is replaced only after a successful launch, so after a failed restart the
            // exited process stays here and the monitor tries again on its next tick.
            this._watcherProcess = process;
            return true;
        }
        catch (Exception ex)
        {
            Serilog.Log.Error(ex, $"[{this.GetType().Name}] StartProcess failed. [{LaunchScriptPath}]");
            // Failure is logged, not thrown; Start still begins the monitor loop.
            return false;
        }
    }

    public virtual bool Start()
    {
        // Stopping first cancels any earlier monitor loop and kills a running child, so one
        // instance has at most one child.
        this.Stop();

        bool result = false;

        if (string.IsNullOrEmpty(LaunchScriptPath))
        {
            throw new InvalidOperationException("LaunchScriptPath is not set!");
        }

        lock (_lock)
        {
            result = StartProcess();
        }

        _monitorCts = new CancellationTokenSource();
        // Not awaited; the loop runs in the background until Stop cancels it.
        _monitorTask = MonitorLoopAsync(_monitorCts.Token);

        // Reports only the first launch; later restarts are only logged.
        return result;
    }

    public virtual void Stop()
    {
        // Stop does not wait for the loop to finish; the loop notices cancellation at its next
        // delay.
        _monitorCts?.Cancel();
        _monitorCts?.Dispose();
        _monitorCts = null;
        _monitorTask = null;

        lock (_lock)
        {
            if (_watcherProcess != null && !_watcherProcess.HasExited)
            {
                try
                {
                    // Killing the whole tree also ends processes the script spawned; the wait is
                    // capped at 3 s.
                    _watcherProcess.Kill(entireProcessTree: true);
                    _watcherProcess.WaitForExit(3000);
                }
                catch (Exception ex)
                {
                    Serilog.Log.Error(ex, "Stop " + this.GetType().Name + " Failed.");
                }
            }
            _watcherProcess?.Dispose();
            _watcherProcess = null;
        }
    }

    private async Task MonitorLoopAsync(CancellationToken token)
    {
        try
        {
            while (!token.IsCancellationRequested)
            {
                await Task.Delay(CheckInterval, token).ConfigureAwait(false);

                lock (_lock)
                {
                    // Null means Stop ran or the first launch failed after Start's Stop, so the
                    // loop ends instead of restarting.
                    if (_watcherProcess is null)
                        return;

                    if (_watcherProcess.HasExited)
                    {
                        Serilog.Log.Warning("[" + this.GetType().Name + "] Process is down. Restarting...");
                        // The restart runs under the lock, so Stop and derived-class readers never
                        // see the field mid-replacement.
                        if (!StartProcess())
                        {
                            Serilog.Log.Error("[" + this.GetType().Name + "] Restart failed.");
                        }
                    }
                }
            }
        }
        catch (OperationCanceledException)
        {
            // Exit gracefully
        }
    }

    public void Dispose()
    {
        this.Stop();
    }
}

/// <summary>
/// Concrete ProcessWatcher that adds nothing to the base launch, logging and restart behaviour.
/// </summary>
public class Watcher : ProcessWatcher
{
    public Watcher(string launchScriptPath) : base(launchScriptPath)
    {
    }
}
