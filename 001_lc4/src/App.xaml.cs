/*
 * Runs the application's startup, shutdown and shared state: it enforces a single instance, sets
 * up logging and toast notifications, starts the watcher and API-server child processes, then
 * loads devices and cameras into static observable collections. OnLaunched drives the order of
 * startup: child processes, device and camera loading alongside the opening animation, licence
 * check, restoring windows, the guide and the first-camera prompt. Notifications from the API
 * server's event stream become camera popups and toasts, and clicks on those toasts come back
 * through NotificationManager_NotificationInvoked. Clicks that arrive before IsInitialized is set
 * are queued and replayed at the end of OnLaunched. ExitApp tears everything down in a fixed order
 * and ends the process.
 */
using lc4.Views.Dialogs;
using lc4.Views.CameraPopup;
using lc4.Views.ConnectCamera;
using lc4.Views.Guide;
using lc4.Native;
using lc4.Models;
using lc4.Services;
using lc4.Services.Api;
using lc4.Services.Session;
using lc4.Services.Process;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.Windows.AppLifecycle;
using Microsoft.Windows.AppNotifications;
using Microsoft.Windows.AppNotifications.Builder;
using Serilog;
using Serilog.Core;
using Serilog.Events;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace lc4
{
    // To learn more about WinUI 3, see https://docs.microsoft.com/windows/apps/winui/winui3/.
    public partial class App : Application
    {
        /// <summary>
        /// Captured on the UI thread in OnLaunched; stays null until then, so handlers that enqueue
        /// through it do nothing if they run earlier.
        /// </summary>
        public static DispatcherQueue? MainDispatcherQueue {  get; private set; } = null;

        private MainWindow? _mainWindow = null;


        /// <summary>
        /// Shared by all windows; OnLaunched reorders it so the local device sits at index 0, and
        /// ClearRegisteredDevices disposes every entry before emptying it.
        /// </summary>
        public static ObservableCollection<EllefenDevice> Devices { get; set; } = [];
        public static ObservableCollection<Camera> Cameras { get; set; } = [];

        /// <summary>
        /// Returns the first device flagged as local and throws InvalidOperationException when none
        /// is loaded yet, for example before OnLaunched has finished registering devices.
        /// </summary>
        public static EllefenDevice LocalDevice
        {
            get
            {
                var localDevice = Devices.FirstOrDefault(d => d.IsLocalDevice);
                if (localDevice == null)
                    throw new InvalidOperationException("Cloud not find local device!");
                return localDevice;
            }
        }

        // settings 
        public static SystemSettings Settings { get; set; } = SystemSettings.Load();
        /// <summary>
        /// Starts at Information; InitLog makes the whole logger follow this switch, so raising or
        /// lowering its MinimumLevel at runtime changes what is written without rebuilding the
        /// logger.
        /// </summary>
        public static LoggingLevelSwitch LogLevelSwitch { get; } = new LoggingLevelSwitch(LogEventLevel.Information);

        /// <summary>
        /// Creates the folder on every read, so callers can write into the returned path straight
        /// away.
        /// </summary>
        static public string TempFolderPath
        {
            get
            {
                var folder = Path.Combine(Path.GetTempPath(), "JaldaRo", "LiveCapture4");
                Directory.CreateDirectory(folder);
                return folder;
            }
        }
        static public string UserDataFolderPath
        {
            get
            {
                var folder =  Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "JaldaRo", "LiveCapture4"); ;
                Directory.CreateDirectory(folder);
                return folder;
            }
        }
        /// <summary>
        /// Unlike the two properties above, this does not create the folder.
        /// </summary>
        static public string CommonDataFolderPath
        {
            get
            {
                return  Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "JaldaRo", "LiveCapture4");
            }
        }


        // child process
        private Watcher? _watcher;
        private ApiServer? _apiServer;


        /// <summary>
        /// Set only at the end of OnLaunched; until then toast clicks are queued instead of
        /// handled.
        /// </summary>
        public bool IsInitialized { get; private set; }
        private bool _startupCanceledByUser;


        // notify event list (for launch process time)
        private List<AppNotificationActivatedEventArgs> _notifyActionEventList = [];


        /// <summary>
        /// Constructs the child-process wrappers but does not start them; OnLaunched starts them
        /// after the main window exists.
        /// </summary>
        public App()
        {
            // Check Multi-instance launch
            if (!SingleInstanceService.IsLaunchOK)
            {
                // A second instance shows a message and exits before XAML or logging is set up, so
                // nothing is logged for it.
                NativeMethods.MessageBoxW(IntPtr.Zero, Services.Resources.GetString("LC4IsAlreadyRunning"), "LiveCapture4", 0x30);
                Environment.Exit(0);
                return;
            }

            // initialize XAML
            this.InitializeComponent();

            // log
            InitLog();

            // Notification
            try
            {
                var iconPath = Path.Combine(AppContext.BaseDirectory, "Assets", "AppIcon.png");
                var notificationManager = AppNotificationManager.Default;
                // A failure anywhere in this block is only logged, so the app still starts, just
                // without toast support.
                notificationManager.NotificationInvoked += NotificationManager_NotificationInvoked;
                notificationManager.Register("LiveCapture4", new Uri(iconPath));
                var appInstance = AppInstance.GetCurrent();
                // Activated covers activations that reach the already-running instance; a click
                // that launched the process is read back in OnLaunched instead.
                appInstance.Activated += AppInstance_Activated;
            }
            catch (Exception ex)
            {
                Log.Error(ex, "AppNotificationManager Register failed.");
            }

            // quit gracefully
            AppDomain.CurrentDomain.ProcessExit += CurrentDomain_ProcessExit;

            ServerSessionManager.SessionExpired += boxId => { };

            LogLevelSwitch.MinimumLevel = LogEventLevel.Information;

            // Start child processes
            var watcherScript = Path.Combine(AppContext.BaseDirectory, "watcher", "dorvovik_release.bat");
            var apiServerScript = Path.Combine(AppContext.BaseDirectory, "api_server", "api_server.bat");
            _watcher = new Watcher(watcherScript);
            _apiServer = new ApiServer(apiServerScript);
        }

        /// <summary>
        /// Logs to the debugger output and to one file per day under the common data folder; each
        /// file is capped at 1024*1024*1024 bytes (1 GiB) and, with rolling on size turned off,
        /// writing stops for that day once the cap is hit, while only the newest 3 files are kept.
        /// </summary>
        void InitLog()
        {
            var logFolder = Path.Combine(CommonDataFolderPath, "logs");
            Log.Logger = new LoggerConfiguration()
                .MinimumLevel.ControlledBy(LogLevelSwitch)
                .Enrich.FromLogContext()
                .WriteTo.Debug(outputTemplate: "[{Timestamp:HH:mm:ss} {Level:u3}] {Message:lj}{NewLine}{Exception}")
                .WriteTo.File(
                    path: Path.Combine(logFolder, "log-.txt"),
                    shared: false,
                    fileSizeLimitBytes: 1024 * 1024 * 1024,
                    rollingInterval: RollingInterval.Day,
                    restrictedToMinimumLevel: LogEventLevel.Verbose,
                    rollOnFileSizeLimit: false,
                    retainedFileCountLimit: 3,
                    buffered: false,
                    outputTemplate: "[{Timestamp:yyyy-MM-dd HH:mm:ss.fff} {Level:u3}] {Message:lj}{NewLine}{Exception}"
                )
                .CreateLogger();

            // The blank lines and banner mark where a new run starts inside a daily file that may
            // already hold earlier runs.
            Log.Information("");
            Log.Information("");
            Log.Information("_/_/_/_/_/_/_/_/_/_/_/_/_/_/_/_/_/_/_/_/_/_/_/_/_/_/_/_/_/_/_/_/_/_/_/_/_/");
            Log.Information("");
            Log.Information("App starting up. Version={Version}", System.Reflection.Assembly.GetExecutingAssembly().GetName().Version);
            Log.Information("");
            Log.Information("_/_/_/_/_/_/_/_/_/_/_/_/_/_/_/_/_/_/_/_/_/_/_/_/_/_/_/_/_/_/_/_/_/_/_/_/_/");
            Log.Information("");


            UnhandledException += App_UnhandledException;
        }
        /// <summary>
        /// Flushes right away so the fatal entry reaches the file even if the process dies right
        /// after this handler.
        /// </summary>
        private void App_UnhandledException(object sender, Microsoft.UI.Xaml.UnhandledExceptionEventArgs e)
        {
            Log.Fatal(e.Exception, "Unhandled exception occurred");
            Log.CloseAndFlush();
        }

        /// <summary>
        /// Returns true only when the watcher started and the API server reports ready; a failure
        /// in either ends up in the general catch and returns false with _startupCanceledByUser
        /// still false, which makes OnLaunched show the critical-error popup.
        /// </summary>
        private async Task<bool> StartChildProcessesAsync()
        {
            try
            {
                // Watcher
                if (!_watcher!.Start()) 
                    throw new Exception("Cloud not start Watcher!");

                // Disposed when the method returns, which is only after startupTask has finished
                // or faulted.
                using var cts = new CancellationTokenSource();

                // ApiServer
                var startupTask = StartApiServerAsync(cts.Token);

                // ApiServer 起動が 10 秒以上かかる場合はローディング dialog を表示して待つ。
                // Startup is only awaited silently for 10 seconds. After that a cancelable loading
                // dialog appears, and its token cancels cts. The resulting
                // OperationCanceledException from startupTask is what marks the startup as
                // canceled by the user.
                if (await Task.WhenAny(startupTask, Task.Delay(TimeSpan.FromSeconds(10))) != startupTask)
                {
                    // Example: a server ready in 3 seconds wins the WhenAny race and no dialog is
                    // shown; one needing 25 seconds shows this dialog at the 10-second mark until
                    // it is ready or cancelled.
                    using var loading = Popup.ShowCancelableLoading(Services.Resources.GetString("InitializingMessage"), Services.Resources.GetString("Initializing"));
                    var ct = loading.CancellationToken;
                    // Disposed before the loading dialog, as using variables are released in
                    // reverse order, so closing the dialog cannot cancel cts afterwards.
                    using var cancelReg = ct.Register(() => cts.Cancel());
                    await startupTask;
                }
                else
                {
                    await startupTask;
                }

                return true;
            }
            catch (OperationCanceledException)
            {
                Log.Information("App startup canceled by user.");
                _startupCanceledByUser = true;
                return false;
            }
            catch (Exception ex)
            {
                Log.Error(ex, "App StartChildProcessesAsync failed.");
                return false;
            }
        }
        /// <summary>
        /// Order matters: initialise, start the process, then wait with no time limit, so only
        /// cancellation of ct or a false result ends a slow wait.
        /// </summary>
        private async Task StartApiServerAsync(CancellationToken ct)
        {
            await _apiServer!.InitializeAsync(ct);

            // Start external process.
            if (!_apiServer.Start())
                throw new Exception("Cloud not start ApiServer!");

            // Wait for listening.
            if (!await _apiServer.WaitForReadyAsync(Timeout.InfiniteTimeSpan, ct))
                throw new Exception("ApiServer startup failed.");
        }

        /// <summary>
        /// Stops then disposes each child, the watcher first; the null-conditional calls skip a
        /// child that was never created.
        /// </summary>
        private void TerminateChildProcesses()
        {
            _watcher?.Stop();
            _watcher?.Dispose();
            _apiServer?.Stop();
            _apiServer?.Dispose();
        }

        /// <summary>
        /// The main window is created and activated before the child processes start, and a failed
        /// or cancelled start exits the app before any device is loaded.
        /// </summary>
        protected override async void OnLaunched(LaunchActivatedEventArgs args)
        {
            // run in UIThread.
            MainDispatcherQueue = DispatcherQueue.GetForCurrentThread();

            _mainWindow = new MainWindow();
            _mainWindow.Activate();

            if(!await StartChildProcessesAsync())
            {
                if (!_startupCanceledByUser)
                {
                    await Popup.ShowErrorAsync(Services.Resources.GetString("CriticalError"));
                }
                ExitApp();
                return;
            }

            // Device registration runs at the same time as the 5-argument opening animation rather
            // than after it.
            var tasks = CreateRegisteredDeviceTaskList();

            // run MainWindow opening animation as a task
            tasks.Add(_mainWindow.ShowOpeningAsync(5));
            // Each task is wrapped so a failure is logged without faulting WhenAll; startup
            // continues even if device registration failed, and LicenseInfo may then be null.
            await Task.WhenAll(tasks.Select(async t =>
            {
                try
                {
                    await t;
                }
                catch (Exception ex)
                {
                    Log.Error(ex, "Opening task failed.");
                }
                return;
            }));

            // check license
            if (_mainWindow.LicenseInfo != null && _mainWindow.LicenseInfo.Check != LicenseCheck.Valid && _mainWindow.LicenseInfo.Check != LicenseCheck.NotFound)
            {
                await Popup.ShowErrorAsync(Services.Resources.GetString("CriticalError"));
                // The exit is queued on the UI dispatcher instead of being run inline after the
                // popup closes.
                MainDispatcherQueue.TryEnqueue(() => { ExitApp();  });
                return;
            }

            // Move LocalDevice to Devices[0]
            List<EllefenDevice> devices = [.. Devices.OrderByDescending(d => d.IsLocalDevice)];
            Devices.Clear();
            foreach (var device in devices)
            {
                Devices.Add(device);
            }

            // Must run after devices and cameras are loaded, since it looks cameras up by id in
            // Cameras.
            RestoreOpenCameras();

            if (Settings.ShowGuide)
            {
                // A true result from the guide turns the flag off, so the guide stops appearing on
                // later launches; the setting is saved right away.
                Settings.ShowGuide = !await GuideWindow.OpenAsync(Services.Resources.GetString("UsageTips"), typeof(TasktrayGuidePanel));
                Settings.Save();
            }

            // With no camera loaded or restored, the user is prompted to add one.
            if (Cameras.Count == 0)
            {
                await AddCameraAsync();
            }

            if (Settings.EnableVersionCheck)
            {
                await LatestVersionCheckService.ShowNotificationWhenLatestVersionAvailableAsync();
            }

            IsInitialized = true;

            // Action Notify Event from process launch time.
            var info = AppInstance.GetCurrent().GetActivatedEventArgs();
            if (info.Kind == ExtendedActivationKind.AppNotification)
            {
                NotificationManager_NotificationInvoked(AppNotificationManager.Default, (AppNotificationActivatedEventArgs)info.Data);
            }
            foreach (var e in _notifyActionEventList)
            {
                NotificationManager_NotificationInvoked(AppNotificationManager.Default, e);
            }
            _notifyActionEventList.Clear();
        }
        
        /// <summary>
        /// Registers exactly one device: the local API server on the loopback address at the port
        /// reported by _apiServer.
        /// </summary>
        private List<Task> CreateRegisteredDeviceTaskList()
        {
            return
            [
                InitializeRegisteredDeviceAsync($"http://127.0.0.1:{_apiServer!.AppPort}", OSPlatform.Windows, "cap", "cap"),
            ];
        }
        /// <summary>
        /// Disposes each device before clearing, and clears Cameras too, since every camera refers
        /// to one of these devices.
        /// </summary>
        private void ClearRegisteredDevices()
        {
            foreach (var device in Devices)
            {
                device.Dispose();
            }
            Devices.Clear();
            Cameras.Clear();
        }

        /// <summary>
        /// The device is added before its cameras are loaded, so Devices can briefly hold a device
        /// with no cameras.
        /// </summary>
        public async Task AddDeviceAsync(EllefenDevice device)
        {
            Devices.Add(device);
            await LoadCamerasAsync(device);
        }

        /// <summary>The local box's licence as last read (shown by MainWindow and About).</summary>
        public static LicenseInfo? LicenseInfo => (Current as App)?._mainWindow?.LicenseInfo;
        public static event EventHandler<LicenseInfo>? LicenseInfoChanged;

        /// <summary>
        /// Reads the local box's licence again, e.g. after an activation, and updates the labels.
        /// </summary>
        public static async Task RefreshLicenseInfoAsync(EllefenDevice device)
        {
            // Returns quietly for non-local devices or when no main window exists; errors from the
            // check are logged, not thrown.
            if (!device.IsLocalDevice || Current is not App app || app._mainWindow == null) return;
            try
            {
                var info = await device.CheckLicenseAsync();
                app._mainWindow.LicenseInfo = info;
                LicenseInfoChanged?.Invoke(app, info);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "RefreshLicenseInfoAsync failed.");
            }
        }

        /// <summary>
        /// Steps run in order: create, add and load cameras, start the event listener, and only for
        /// the local device read its licence.
        /// </summary>
        private async Task InitializeRegisteredDeviceAsync(string url, OSPlatform platform, string user, string pass)
        {
            var device = await EllefenDevice.CreateDeviceAsync(url, platform, user, pass);
            await AddDeviceAsync(device);

            await device.StartNotifyEventListenerAsync(OnRecvApiServerNotifyEvent);

            if (device.IsLocalDevice)
            {
                _mainWindow!.LicenseInfo = await device.CheckLicenseAsync();
            }
        }

        private async Task LoadCamerasAsync(EllefenDevice device)
        {
            var cameras = await EllefenApiClient.GetCamerasAsync(device);
            foreach (var camera in cameras)
            {
                // The back-reference is set before adding, because GetCamera matches on
                // camera.Device.BoxId.
                camera.Device = device;
                Cameras.Add(camera);
            }
        }

        /// <summary>
        /// Returns false when the dialog is cancelled or yields no camera, and also after a failed
        /// add, which is logged and shown as an error popup.
        /// </summary>
        public async static Task<bool> AddCameraAsync()
        {
            var (ok, camera) = await ConnectCameraDialog.ShowAddCameraAsync();
            if (!ok || camera == null) return false;

            try
            {
                Camera added;
                // The loading popup is disposed before the camera window opens, so it covers only
                // the API call.
                using (Popup.ShowLoading(Services.Resources.GetString("AddingCamera")))
                {
                    added = await EllefenApiClient.AddCameraAsync(camera);
                    Cameras.Add(added);
                }
                if (added != null)
                    CameraWindow.Open(added);
                return true;
            }
            catch (Exception ex)
            {
                Log.Error(ex, "MainWindow AddCamera failed.");
                Popup.ShowError(Services.Resources.GetString("OperationCouldNotBeCompleted"));
                return false;
            }
        }
        /// <summary>
        /// The server delete comes first; if it throws, the local collection and window are left
        /// unchanged and the exception is rethrown to the caller.
        /// </summary>
        public async static Task DeleteCameraAsync(Camera camera)
        {
            try
            {
                await EllefenApiClient.DeleteCameraAsync(camera);
                Cameras.Remove(camera);
                CameraWindow.Close(camera);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "App DeleteCameraAsync failed");
                throw;
            }
        }
        

        /// <summary>
        /// Matches on both the device's box id and the camera number, since numbers can repeat
        /// across devices; returns null when nothing matches.
        /// </summary>
        public static Camera? GetCamera(string device_id, int camera_no)
        {
            return Cameras.FirstOrDefault(x => x.Device.BoxId == device_id && x.no == camera_no);
        }

        private void RestoreOpenCameras()
        {
            // Stored ids that no longer match a loaded camera are skipped without any message.
            foreach (var cameraId in OpenCameraStore.Load())
            {
                var camera = Cameras.FirstOrDefault(x => x.CameraId == cameraId);
                if (camera != null)
                    CameraWindow.Open(camera);
            }
        }

        /// <summary>
        /// Stops the API server before the watcher; unlike TerminateChildProcesses it does not
        /// dispose either one.
        /// </summary>
        private void CurrentDomain_ProcessExit(object? sender, EventArgs e)
        {
            _apiServer!.Stop();
            _watcher!.Stop();
        }


        /// <summary>
        /// Only entry_event messages are acted on; the payload carries just an event id, so the
        /// full event is fetched before the camera is looked up.
        /// </summary>
        private async void OnRecvApiServerNotifyEvent(NotifyEventListener.NotifyReceivedEventArgs args)
        {
            try
            {
                if (args.EventType == "entry_event")
                {
                    var ee = args.GetPayload<EntryEvent>();
                    if (ee == null)
                        return;

                    var device = args.Device;
                    var evt = await EllefenApiClient.GetAIEventAsync(device, ee.event_id);
                    Log.Information($"Recv entry_event BoxId={device.BoxId} CameraNo={evt.camera_no}");

                    var camera = GetCamera(device.BoxId, evt.camera_no);
                    if (camera != null)
                    {
                        evt.Camera = camera;

                        if (camera.event_popup)
                        {
                            var win = CameraWindow.Open(camera);
                            // The 15 is passed straight to StartAlertBlink; a null window skips
                            // the blink.
                            win?.StartAlertBlink(evt, 15);
                        }

                        if (camera.event_app_notify)
                        {
                            var imageBytes = await EllefenApiClient.GetContentAsync(camera, evt.image_path);

                            // Naming the cached file by its SHA-256 hex (64 characters plus
                            // ".jpg") means identical image bytes reuse one file, which is written
                            // only the first time.
                            var sha = Convert.ToHexString(SHA256.HashData(imageBytes)) + ".jpg";
                            var cachePath = Path.Combine(TempFolderPath, sha);
                            if (!File.Exists(cachePath))
                            {
                                File.WriteAllBytes(cachePath, imageBytes);
                            }

                            // event_time is read as Unix seconds and turned into local time, then
                            // formatted with the "f" pattern (full date, short time) in the UI
                            // culture.
                            var info = DateTimeOffset.FromUnixTimeSeconds(evt.event_time).LocalDateTime;
                            var featureStr = info.ToString("f", CurrentUILanguage.Culture);

                            // The action, event and device_id arguments are what the openEvent
                            // branch of NotificationManager_NotificationInvoked reads back when
                            // this toast is clicked.
                            var notification = new AppNotificationBuilder()
                                .AddArgument("action", "openEvent")
                                .AddArgument("event", JsonSerializer.Serialize(evt))
                                .AddArgument("device_id", device.BoxId)
                                .AddText(Services.Resources.GetString("Detected"))
                                .AddText($"{camera.Device.Name} {camera.name}")
                                .AddText(featureStr)
                                .SetHeroImage(new Uri(cachePath))
                                .BuildNotification();
                            AppNotificationManager.Default.Show(notification);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // A failed request is logged rather than escaping this async void handler.
                Log.Error(ex, "App OnRecvApiServerNotifyEvent failed.");
            }
        }

        private void AppInstance_Activated(object? sender, AppActivationArguments args)
        {
            Log.Information("AppInstance Activated. Kind={Kind}", args.Kind);

            if (args.Kind == ExtendedActivationKind.AppNotification)
            {
                NotificationManager_NotificationInvoked(AppNotificationManager.Default, (AppNotificationActivatedEventArgs)args.Data);
            }
        }
        private void NotificationManager_NotificationInvoked(AppNotificationManager sender, AppNotificationActivatedEventArgs args)
        {
            Log.Information("Recv NotificationManager_NotificationInvoked");

            // A toast without an action argument is dropped, even before initialisation, so it is
            // never queued.
            if (!args.Arguments.TryGetValue("action", out var action)) return;

            if (!IsInitialized)
            {
                _notifyActionEventList.Add(args);
                return;
            }

            // Only absolute http or https URLs are handed to the shell; any other scheme is
            // ignored without any message.
            if (action == "openUrl" && args.Arguments.TryGetValue("url", out var url))
            {
                if (Uri.TryCreate(url, UriKind.Absolute, out var uri) &&
                    (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps))
                {
                    Process.Start(new ProcessStartInfo { FileName = uri.AbsoluteUri, UseShellExecute = true });
                }
            }
            else if (action == "openEvent" && args.Arguments.TryGetValue("event", out var evt_str) && args.Arguments.TryGetValue("device_id", out var device_id))
            {
                try
                {
                    // The event is rebuilt from the JSON added to the toast; its Camera is
                    // assigned again from the current collection, looked up by device_id and
                    // camera number.
                    var evt = JsonSerializer.Deserialize<AIEvent>(evt_str);
                    if (evt != null)
                    {
                        var camera = GetCamera(device_id, evt.camera_no);
                        if (camera != null)
                        {
                            evt.Camera = camera;

                            // focus on MainDisoatchurQueue
                            MainDispatcherQueue?.TryEnqueue(() =>
                            {
                                // Runs through the dispatcher captured in OnLaunched so the window
                                // is opened on the UI thread.
                                CameraWindow.Open(camera, evt);
                            });
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.Error(ex, "NotificationInvoked openEvent failed.");
                }
            }
        }

        /// <summary>
        /// Teardown order: dispose devices and clear collections, stop the child processes, dispose
        /// sessions, flush the log, then end the process with exit code 1.
        /// </summary>
        public static void ExitApp()
        {
            (Application.Current as App)!.ClearRegisteredDevices();
            (Application.Current as App)!.TerminateChildProcesses();
            ServerSessionManager.DisposeAll();
            Log.CloseAndFlush();
            Environment.Exit(1);
        }
    }
}
