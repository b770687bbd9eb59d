/*
 * Runs an API server process from a launch script and waits for it to accept requests. Before
 * starting, it reads the server's port from a JSON config file in the common data folder. After
 * starting, it polls a local health endpoint on that port until it answers. InitializeAsync must
 * succeed before Start or WaitForReadyAsync will run. Launching, restarting and stopping come from
 * ProcessWatcher, whose _lock and _watcherProcess let the health loop see whether the process is
 * alive.
 */
using Serilog;
using System.IO;
using System.Net.Http;
using System.Text.Json;

namespace lc4.Services.Process
{
    public class ApiServer : ProcessWatcher
    {
        /// <summary>
        /// Default port used until LoadAppPortAsync reads an integer api_server_port from the
        /// config; only that method changes it.
        /// </summary>
        public int AppPort { get; private set; } = 50000;

        /// <summary>
        /// Delay between health-check attempts, also applied while the process is not running.
        /// </summary>
        public TimeSpan PollInterval { get; set; } = TimeSpan.FromMilliseconds(200);

        /// <summary>
        /// Set only after a successful InitializeAsync; Start and WaitForReadyAsync throw while it
        /// is false.
        /// </summary>
        private bool _initialized = false;

        public ApiServer(string launchScriptPath) : base(launchScriptPath) { }

        public async Task InitializeAsync(CancellationToken cancellationToken = default)
        {
            // Passing -1 removes the file-existence limit, so this waits until the config file
            // appears or the token is cancelled; any false result (read failures, missing key)
            // becomes an exception.
            if (!await LoadAppPortAsync(-1, cancellationToken))
            {
                throw new Exception("[ApiServer] Cloud not load app port!");
            }

            _initialized = true;
        }

        public override bool Start()
        {
            if (!_initialized)
                throw new InvalidOperationException("[ApiServer] You must call InitializeAsync before calling Start.");

            return base.Start();
        }

        public async Task<bool> WaitForReadyAsync(TimeSpan timeout, CancellationToken cancellationToken = default)
        {
            if (!_initialized)
                throw new InvalidOperationException("[ApiServer] You must call InitializeAsync before calling Start.");

            var healthCheckUrl = $"http://127.0.0.1:{AppPort}/api/health";
            // The linked token fires on caller cancellation or after the timeout; the outer catch
            // tells the two apart by checking the caller's own token.
            using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            timeoutCts.CancelAfter(timeout);
            var token = timeoutCts.Token;

            try
            {
                while (true)
                {
                    token.ThrowIfCancellationRequested();

                    bool processRunning;
                    // Read under the base-class lock because the monitor loop or Stop may replace
                    // or dispose _watcherProcess at the same time.
                    lock(_lock)
                        processRunning = _watcherProcess is not null && !_watcherProcess.HasExited;

                    // While the process is down, for example between a crash and the monitor's
                    // restart, no request is sent and the loop just waits another PollInterval.
                    if (processRunning)
                    {
                        try
                        {
                            // Each request is capped by the shared client's 2-second timeout; a
                            // non-success status falls through to the delay and is retried.
                            using var response = await _httpClient.GetAsync(healthCheckUrl, token).ConfigureAwait(false);
                            if (response.IsSuccessStatusCode)
                            {
                                Log.Information("[ApiServer] Ready.");
                                return true;
                            }
                        }
                        catch (OperationCanceledException) when (token.IsCancellationRequested)
                        {
                            // Only cancellation of the linked token is rethrown to the outer
                            // handler; an HttpClient timeout also surfaces as
                            // OperationCanceledException but with the token still live, so it
                            // lands in the general catch and polling continues.
                            throw;
                        }
                        catch (Exception)
                        {
                            // connection refused, timeout, DNS — keep polling
                        }
                    }

                    await Task.Delay(PollInterval, token).ConfigureAwait(false);
                }
            }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
                // Reached only when the timeout fired; if the caller cancelled, the exception
                // propagates instead of returning false.
                Log.Warning($"[ApiServer] Wait for ready timed out. (Timeout={timeout})");
                return false;
            }
        }

        /// <summary>
        /// Returns true only when the file holds an integer api_server_port; a negative
        /// timeoutMilliseconds means waiting for the file without limit.
        /// </summary>
        private async Task<bool> LoadAppPortAsync(int timeoutMilliseconds, CancellationToken ct)
        {
            var configFile = Path.Combine(App.CommonDataFolderPath, "dorvovik", "camera_config.json");

            // 1. Wait for File Existence
            // We poll at a reasonable interval to detect the file (e.g. 500ms)
            var pollInterval = TimeSpan.FromMilliseconds(500);
            var startTime = DateTime.UtcNow;
            while (!File.Exists(configFile))
            {
                // With timeoutMilliseconds 5000, the file is checked every 500 ms and the method
                // gives up at the first check after 5000 ms have elapsed.
                if (timeoutMilliseconds >= 0 && (DateTime.UtcNow - startTime).TotalMilliseconds > timeoutMilliseconds)
                {
                    Log.Error($"Warning: Timeout waiting for config file: {configFile}. Using default port: {AppPort}");
                    return false;
                }
                await Task.Delay(pollInterval, ct);
            }

            // 2. Read with Retry Strategy
            // Even after creation, the file might be locked or empty momentarily.
            const int maxRetries = 30;
            // Up to 30 attempts with 300 ms between them, which is 29 delays or about 8.7 s of
            // waiting plus read time.
            const int retryDelayMs = 300;
            int attempt = 1;

            while (attempt <= maxRetries)
            {
                try
                {
                    // Open with ReadWrite share mode to avoid blocking the writer process
                    using var fs = new FileStream(configFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                    
                    // An empty file is thrown as InvalidDataException so it is retried like a
                    // locked file, giving the writer time to finish.
                    if (fs.Length == 0)
                        throw new InvalidDataException("Config file is empty.");

                    using var json = await JsonDocument.ParseAsync(fs);
                    
                    // Safely extract property
                    if (json.RootElement.TryGetProperty("api_server_port", out var portProp) && portProp.TryGetInt32(out var port))
                    {
                        AppPort = port;
                        return true;
                    }
                    else
                    {
                        // Valid JSON but missing key. Technically not a file lock error, just missing data.
                        // We'll stop retrying here as it's likely a permanent config issue.
                        break; 
                    }
                }
                catch (Exception ex) when (ex is IOException || ex is JsonException || ex is InvalidDataException)
                {
                    // On the 30th failure the loop breaks without another delay and falls through
                    // to the final error return.
                    if (attempt == maxRetries) 
                    {
                        Log.Warning($"Failed to parse camera_config.json after {maxRetries} attempts: {ex.Message}");
                        break;
                    }

                    // Wait before retrying to give the writer time to finish
                    await Task.Delay(retryDelayMs, ct);
                }
                catch (Exception ex)
                {
                    // Unexpected exception (permissions, unauthorized access, etc.)
                    Log.Error("Unexpected error reading config: " + ex.Message);
                    // Exceptions other than I/O, JSON or empty-file errors end the load at once,
                    // with no retry.
                    return false;
                }

                attempt++;
            }

            // Reached after a missing or non-integer key or after all retries fail; AppPort keeps
            // its previous value.
            Log.Error("Could not load config!");

            return false;
        }


        /// <summary>
        /// Shared by every instance; the 2-second timeout stops a hanging server from stalling one
        /// health check for longer than that.
        /// </summary>
        private static readonly HttpClient _httpClient = new()
        {
            Timeout = TimeSpan.FromSeconds(2)
        };
    }
}
