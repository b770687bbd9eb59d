/*
 * Starts the app as a single instance, sets up logging, and launches two child processes from
 * batch scripts: a watcher and a local API server. It waits for the API server to become ready,
 * then connects to this PC as a device through that server. The device and its cameras go into the
 * static Devices and Cameras collections, which other code shares. It then reopens the camera
 * windows that were saved earlier, may show the guide, and prompts for a camera if none exist.
 * Notification events from a device can open that camera's window with an alert, and both child
 * processes are stopped when the process exits.
 */
using H.NotifyIcon;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Navigation;
using Serilog;
using Serilog.Sinks.File;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace lc4
{
    /// <summary>
    /// アプリケーションのエントリ ポイント。 
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// Assigned on the UI thread in OnLaunched, so it holds null until launch.
        /// </summary>
        public static DispatcherQueue MainDispatcherQueue { get; private set; } = null!;
        public static ObservableCollection<Models.EllefenDevice> Devices { get; set; } = [];
        public static ObservableCollection<Models.Camera> Cameras { get; set; } = [];
        /// <summary>
        /// Loaded once, when the App type is initialized, and written back by Settings.Save after
        /// the guide is shown.
        /// </summary>
        public static Models.SystemSettings Settings { get; set; } = Models.SystemSettings.Load();
        /// <summary>
        /// Starts at Information; the constructor lowers it to Debug once the logger is built, and
        /// because the logger reads this switch, the level can change at runtime.
        /// </summary>
        public static Serilog.Core.LoggingLevelSwitch LogLevelSwitch { get; } = new(Serilog.Events.LogEventLevel.Information);
        public static string AppDataFolderPath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "JaldaRo", "LiveCapture4");

        private MainWindow _mainWindow = null!;
        /// <summary>
        /// Static so the named mutex stays referenced for the whole process; a second instance sees
        /// createdNew as false.
        /// </summary>
        private static Mutex? _mutex;

        private Services.Process.Watcher _watcher;
        private Services.Process.ApiServer _apiServer;

        /// <summary>
        /// シングルトンアプリケーション オブジェクトを初期化します。これは、実行される作成したコードの
        /// 最初の行であるため、main() または WinMain() と論理的に等価です。
        /// </summary>
        public App()
        {
            // initiallyOwned is true, so the first instance owns the mutex at once; any later
            // launch exits with code 0 before any UI or logging exists.
            _mutex = new Mutex(true, "LiveCapture4_Mutex_Name", out var createdNew);
            if (!createdNew)
            {
                Environment.Exit(0);
                return;
            }

            InitializeComponent();

            Services.Session.ServerSessionManager.SessionExpired += boxId =>
            {
                return;
            };

            InitLog();
            LogLevelSwitch.MinimumLevel = Serilog.Events.LogEventLevel.Debug;

            // The child processes are stopped when the process ends, including through the
            // Environment.Exit calls used for startup failure.
            AppDomain.CurrentDomain.ProcessExit += CurrentDomain_ProcessExit;

            // Script paths resolve against the app's install folder, not the working directory.
            string watcher = Path.Combine(AppContext.BaseDirectory, "watcher", "dorvovik.bat");
            string apiServer = Path.Combine(AppContext.BaseDirectory, "api_server", "api_server.bat");
            _watcher = new(watcher);
            _apiServer = new(apiServer);
        }

        private void InitLog()
        {
            string logFolder = Path.Combine(AppDataFolderPath, "logs");
            // Output goes to the debugger and to a daily rolling file under the app data folder;
            // 1024 * 1024 * 1024 gives a limit of 1,073,741,824 bytes per file, and only the 3
            // newest files are kept.
            Log.Logger = new LoggerConfiguration()
                .MinimumLevel.ControlledBy(LogLevelSwitch)
                .Enrich.FromLogContext()
                .WriteTo.Debug(outputTemplate: "[{Timestamp:HH:mm:ss} {Level:u3}] {Message:lj}{NewLine}{Exception}")
                .WriteTo.File(
                    path: Path.Combine(logFolder, "log-.txt"),
                    rollingInterval: RollingInterval.Day,
                    fileSizeLimitBytes: 1024 * 1024 * 1024,
                    retainedFileCountLimit: 3,
                    outputTemplate: "[{Timestamp:yyyy-MM-dd HH:mm:ss.fff} {Level:u3}] {Message:lj}{NewLine}{Exception}"
                )
                .CreateLogger();
            Log.Information("App starting up. Version={Version}", System.Reflection.Assembly.GetExecutingAssembly().GetName().Version);

            this.UnhandledException += App_UnhandledException;
        }

        private void App_UnhandledException(object sender, Microsoft.UI.Xaml.UnhandledExceptionEventArgs e)
        {
            // The logger is flushed here so the fatal entry reaches the file; e.Handled is not
            // set, so the exception still ends the app.
            Log.Fatal(e.Exception, "Unhandled exception occurred");
            Log.CloseAndFlush();
        }

        /// <summary>
        /// Runs in this order: start the watcher, initialize and start the API server, then wait up
        /// to 30 seconds for it to be ready. Each failed step throws into the catch, which logs the
        /// error and returns false.
        /// </summary>
        private async Task<bool> StartChildProcessesAsync()
        {
            try
            {
                if (_watcher.Start() == false)
                {
                    throw new Exception("Cloud not start Watcher!");
                }

                await _apiServer.InitializeAsync();

                if (_apiServer.Start() == false)
                {
                    throw new Exception("Cloud not start ApiServer!");
                }

                if ((await _apiServer.WaitForReadyAsync(TimeSpan.FromSeconds(30))) == false)
                {
                    throw new Exception("ApiServer startup could not be confirmed within 30 seconds.");
                }

                return true;
            }
            catch (Exception ex)
            {
                Log.Error(ex, "App StartChildProcessesAsync failed.");
                return false;
            }
        }

        /// <summary>
        /// アプリケーションが正常に起動したときに呼び出されます。
        /// </summary>
        /// <param name="args">起動の要求とプロセスの詳細</param>
        protected async override void OnLaunched(LaunchActivatedEventArgs args)
        {
            MainDispatcherQueue = DispatcherQueue.GetForCurrentThread();

            _mainWindow = new lc4.MainWindow();
            // The window is activated before the child processes start, so something is on screen
            // during the wait of up to 30 seconds.
            _mainWindow.Activate();
            if (await StartChildProcessesAsync() == false)
            {
                // Startup cannot continue without the API server, so the user sees an error and
                // the process exits with code 1.
                await Views.Dialogs.Popup.ShowErrorAsync(Services.Resources.GetString("CriticalError"));
                Environment.Exit(1);
            }

            List<Task> tasks = [
                _mainWindow.ShowOpeningAsync(5),
                ConnectDeviceAsync(Services.Resources.GetString("ThisPC"), $"http://127.0.0.1:{_apiServer.AppPort}", OSPlatform.Windows, "cap", "cap", true)
            ];
            // Each task is wrapped so that its failure is only logged; WhenAll then never throws,
            // and startup continues even if the local device failed to connect.
            await Task.WhenAll(tasks.Select(async t => { try { await t; } catch (Exception ex) { Log.Error(ex, "Opening task failed."); } }));

            // localhostが先頭になるように並び替え
            List<Models.EllefenDevice> tempList = [.. Devices.OrderByDescending(d => d.IsLocalDevice)];
            // The same collection instance is refilled, not replaced, so existing bindings see the
            // new order; OrderByDescending on a bool puts true first and keeps the rest in their
            // order.
            Devices.Clear();
            foreach (var item in tempList)
            {
                Devices.Add(item);
            }

            // 前回開いていたポップアップを復元
            RestoreOpenCameras();

            if (Settings.ShowGuide)
            {
                // The guide stops appearing only when OpenAsync returns true.
                Settings.ShowGuide = !await lc4.Views.Guide.GuideWindow.OpenAsync(Services.Resources.GetString("UsageTips"), typeof(Views.Guide.TasktrayGuidePanel));
                Settings.Save();
            }

            // Runs after the cameras have been loaded and windows restored, so the add dialog
            // opens only when no device reported any camera.
            if (Cameras.Count==0)
            {
                await AddCameraAsync();
            }
        }

        /// <summary>
        /// The device is added before its cameras load, so it stays in Devices even if loading them
        /// throws.
        /// </summary>
        public async Task AddDeviceAsync(Models.EllefenDevice device)
        {
                Devices.Add(device);

                await LoadCamerasAsync(device);
        }

        private async Task ConnectDeviceAsync(string name, string url, OSPlatform platform, string user, string pass, bool required = false)
        {
            var device = await Models.EllefenDevice.CreateDeviceAsync(name, url, platform, user, pass, required);
            await AddDeviceAsync(device);
            // The listener starts only after the cameras are loaded, so incoming events can be
            // matched against them.
            await device.StartNotifyEventListenerAsync(OnRecvNotifyEvent);
        }

        private async Task LoadCamerasAsync(Models.EllefenDevice device)
        {
            var cameras = await Services.Api.EllefenApiClient.GetCamerasAsync(device);
            foreach (var camera in cameras)
            {
                // This back-reference is what OnRecvNotifyEvent uses to match an event's BoxId.
                camera.Device = device;
                Cameras.Add(camera);
            }
        }

        /// <summary>
        /// Returns false when the dialog is cancelled or the add throws; otherwise it returns true,
        /// even when the server returned no camera.
        /// </summary>
        public static async Task<bool> AddCameraAsync()
        {
            // The first device, if any, is read; with none, the add-camera dialog reports the
            // error instead of this line throwing.
            _ = Devices.FirstOrDefault();

            (bool ok, Models.Camera? model) = await Views.ConnectCamera.ConnectCameraDialog.ShowAddCameraAsync();
            if(ok == false || model == null)
            {
                return false;
            }

            try
            {
                Models.Camera? r;
                // The loading popup is disposed at the end of the using block, before the camera
                // window opens.
                using(Views.Dialogs.Popup.ShowLoading(Services.Resources.GetString("AddingCamera")))
                {
                    r = await Services.Api.EllefenApiClient.AddCameraAsync(model);
                    // A null result is not added, so lookups in Cameras never meet a null entry.
                    if (r != null)
                        Cameras.Add(r);
                }

                if(r != null)
                {
                    Views.CameraPopup.CameraWindow.Open(r);
                }
                
            }
            catch (Exception e)
            {
                Log.Error(e, "MainWindow AddCamera failed.");
                Views.Dialogs.Popup.ShowError(Services.Resources.GetString("OperationCouldNotBeCompleted"));
                return false;
            }
            return true;
        }

        private void RestoreOpenCameras()
        {
            // Saved ids whose camera is no longer in Cameras are skipped silently.
            var cameraIds = Services.OpenCameraStore.Load();

            foreach (var cameraId in cameraIds)
            {
                var camera = Cameras.FirstOrDefault(x => x.CameraId == cameraId);
                if (camera != null)
                {
                    Views.CameraPopup.CameraWindow.Open(camera);
                }
            }
        }
        
        private void CurrentDomain_ProcessExit(object? sender, EventArgs e)
        {
            // The API server is stopped before the watcher.
            _apiServer.Stop();
            _watcher.Stop();
        }
        
        private async void OnRecvNotifyEvent(lc4.Services.NotifyEventListener.NotifyReceivedEventArgs args)
        {
            try
            {
                // Any other event type is ignored.
                if (args.EventType != "entry_event") return;
            
                var payload = args.GetPayload<Models.EntryEvent>();
                if (payload == null) return;

                var device = args.Device;
                // The notification carries only an event id; the camera number comes from this
                // second request to the same device.
                var evt = await Services.Api.EllefenApiClient.GetAIEventAsync(device, payload.event_id);
            
                Log.Information($"Recv entry_event BoxId={device.BoxId} CameraNo={evt.camera_no}");

                // デバイスとカメラ番号のみで特定
                var target = Cameras.FirstOrDefault(x => 
                    x.Device.BoxId == device.BoxId && x.no == evt.camera_no);

                // An event for a camera not in Cameras is logged but does nothing else.
                if (target is not null)
                {
                    evt.Camera = target;
                    // Only cameras with event_popup set open a window; Open may return null, and
                    // then no blink starts.
                    if (target.event_popup)
                    {
                        var wnd = Views.CameraPopup.CameraWindow.Open(target);
                        wnd?.StartAlertBlink(evt);
                    }
                }
            }
            catch (Exception ex)
            {
                // A failed event lookup is logged rather than escaping this async void handler.
                Log.Error(ex, "App OnRecvNotifyEvent failed.");
            }
        }
    }
}
