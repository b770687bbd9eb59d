using lc4.Services;
using lc4.Services.Api;
using lc4.Services.Session;
using Serilog;
using System.Runtime.InteropServices;
using static lc4.Services.NotifyEventListener;

namespace lc4.Models;

/// <summary>
/// Wraps one box by its BoxId; the session itself lives in ServerSessionManager, so the manager
/// must hold a session for BoxId before any member that reaches Session is used.
/// </summary>
public class EllefenDevice {
    public string BoxId { get; private set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public OSPlatform Platform { get; private set; } = OSPlatform.Linux;
    public DeviceConfig Config { get; private set; } = new();
    private NotifyEventListener? _notifyEventListener;

    public bool IsLocalDevice => new[] { "localhost", "127.0.0.1" }.Any(s => Host.Contains(s));
    public string Label => IsLocalDevice ? Name : $"{Name}({Host})";
    public string Host => new Uri(Session.BaseUrl).Host;
    public int Port => new Uri(Session.BaseUrl).Port;
    public bool IsRecordingStorageConfigured => Config.IsRecordingStorageConfigured;
    /// <summary>
    /// Looked up on every access; throws when no session is registered for BoxId.
    /// </summary>
    public ServerSessionService Session {
        get {
            ServerSessionService? session = ServerSessionManager.Get(BoxId);
            return session ?? throw new InvalidComObjectException($"ServerSession is not created! [{BoxId}");
        }
    }

    public EllefenDevice(string boxId, OSPlatform platform) {
        BoxId = boxId;
        Platform = platform;

        // Touches Session so a device without a registered session fails at construction instead
        // of on first use.
        _ = Session;
    }

    public Task StartNotifyEventListenerAsync(Action<NotifyReceivedEventArgs> recv) {
        // Only one listener per device; the previous one is disposed before a new one replaces it.
        if (_notifyEventListener != null) {
            _notifyEventListener.Dispose();
            _notifyEventListener = null;
        }

        _notifyEventListener = new NotifyEventListener(this, App.MainDispatcherQueue, recv, null);
        return _notifyEventListener.StartAsync();
    }

    public async Task ReloadConfigAsync() {
        DeviceConfig? config = await EllefenApiClient.GetDeviceConfigAsync(this);
        // A null result keeps the last loaded config rather than clearing it.
        if (config != null) {
            Config = config;
        }
    }

    public async Task UpdateRecordingStorageAsync(RecordingStorage storage) {
        // This changes the shared Config object before the call, so if the server call throws, the
        // local config already holds the new value.
        Config.recording_storage = storage;
        await UpdateConfigAsync(Config);
    }

    public async Task SetAIModelAsync(string aiModelType) {
        Config.ai_model_type = aiModelType;
        await UpdateConfigAsync(Config);
    }

    private async Task UpdateConfigAsync(DeviceConfig config) {
        await EllefenApiClient.SetDeviceConfigAsync(this, config);
        // Config is replaced only after the server call returns, so a throw skips this assignment.
        Config = config;
    }

    /// <summary>
    /// Order matters: login, then resolve the BoxId, then register the session, and only then build
    /// the device, because its constructor needs the registered session.
    /// </summary>
    public static async Task<EllefenDevice> CreateDeviceAsync(string name, string baseUrl, OSPlatform platform, string user, string pass, bool autoGenerateBoxId = false) {
        // Create session and login.
        ServerSessionService sss = new ServerSessionService(baseUrl);
        await sss.LoginAsync(user, pass);

        // Get BoxId and register ServerSessionService.
        string boxId = await EllefenApiClient.GetBoxIdAsync(sss);

        if (string.IsNullOrEmpty(boxId)) {
            if (autoGenerateBoxId) {
                // A fresh GUID with the "lc4-" prefix is written back to the box so later runs
                // read the same identifier.
                boxId = $"lc4-{Guid.NewGuid()}";
                await EllefenApiClient.SetBoxIdAsync(sss, boxId);
            }
            else {
                throw new Exceptions.EmptyBoxIdException();
            }
        }

        // Must happen before the EllefenDevice constructor below, which throws if no session is
        // registered for boxId.
        ServerSessionManager.Add(boxId, sss);

        // Create device and load its config.
        EllefenDevice device = new EllefenDevice(boxId, platform) { Name = name };
        await device.ReloadConfigAsync();

        return device;
    }
}
