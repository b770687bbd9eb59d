/*
 * Represents one remote device reached through a server session stored in ServerSessionManager
 * under the device's BoxId. CreateDeviceAsync is the full setup path: it logs in, asks the server
 * for the box id, registers the session, builds the device and loads its config. Host, Port and
 * every API call go through the Session property, which looks the session up again on each access
 * and throws if none is registered. Config changes are applied to the cached DeviceConfig and then
 * pushed to the server. The device also owns at most one notify listener, and Dispose stops and
 * disposes it.
 */
using lc4.Exceptions;
using lc4.Services;
using lc4.Services.Api;
using lc4.Services.Session;
using lc4.Views.Dialogs;
using Serilog;
using System.Net.Http;
using System.Runtime.InteropServices;

namespace lc4.Models
{
    public class EllefenDevice : IDisposable
    {
        private OSPlatform _platform = OSPlatform.Linux;
        private NotifyEventListener? _notifyEventListener;

        public OSPlatform Platform
        {
            get
            {
                return _platform;
            }
            private set
            {
                _platform = value;
            }
        }
        /// <summary>
        /// Whether this device is the local device itself.
        /// </summary>
        public bool IsLocalDevice
        {
            get
            {
                return new string[] { "localhost", "127.0.0.1" }.Any(s => Host.Contains(s)) ? true : false;
            }
        }

        public string Name { get { return Config.name; } }
        public string Label
        {
            get
            {
                return IsLocalDevice ? Name : Name + "(" + Host + ")";
            }
        }

        public string Host
        {
            get
            {
                // BaseUrl is parsed again on every read, and the Uri constructor throws if it is
                // not an absolute URI.
                return new Uri(Session.BaseUrl).Host;
            }
        }
        public int Port
        {
            get
            {
                // If the URL has no explicit port, Uri returns the scheme default, such as 80 for
                // http.
                return new Uri(Session.BaseUrl).Port;
            }
        }

        public string BoxId { get; private set; } = string.Empty;
        public DeviceConfig Config { get; private set; } = new DeviceConfig();

        public bool IsRecordingStorageConfigured
        {
            get { return Config.IsRecordingStorageConfigured; }
        }

        public ServerSessionService Session
        {
            get
            {
                // The lookup runs on every access, so the result always reflects what the manager
                // currently holds for BoxId.
                var session = ServerSessionManager.Get(BoxId);
                if (session == null)
                {
                    throw new InvalidComObjectException("ServerSession is not created! [" + BoxId);
                }
                return session;
            }
        }

        public EllefenDevice(string boxId, OSPlatform platform)
        {
            BoxId = boxId;
            Platform = platform;

            // The discarded read forces the session lookup, so construction throws if no session
            // is registered for boxId.
            _ = Session;
        }

        public async Task ReloadConfigAsync() {
            var config = await EllefenApiClient.GetDeviceConfigAsync(this);
            // A null result leaves the previous Config in place.
            if (config != null) Config = config;
        }

        public async Task UpdateRecordingStorageAsync(RecordingStorage storage)
        {
            // The cached Config object is changed before the request, so it keeps the new value
            // even if SetDeviceConfigAsync throws.
            Config.recording_storage = storage;
            await UpdateConfigAsync(Config);
        }

        public async Task SetAIModelAsync(string aiModelType)
        {
            Config.ai_model_type = aiModelType;
            await UpdateConfigAsync(Config);
        }

        private async Task UpdateConfigAsync(DeviceConfig config)
        {
            await EllefenApiClient.SetDeviceConfigAsync(this, config);
            // Config is only replaced after the server call returns without throwing.
            Config = config;
        }

        public Task StartNotifyEventListenerAsync(Action<NotifyEventListener.NotifyReceivedEventArgs> recv)
        {
            // Any previous listener is disposed first, so the device holds only one listener at a
            // time.
            if (_notifyEventListener != null)
            {
                _notifyEventListener.Dispose();
                _notifyEventListener = null;
            }

            _notifyEventListener = new NotifyEventListener(this, App.MainDispatcherQueue, recv);
            // The caller receives the listener's own start task.
            return _notifyEventListener.StartAsync();
        }

        public static async Task<EllefenDevice?> CreateDeviceAsync(string baseUrl, OSPlatform platform, string user, string pass)
        {
            var session = new ServerSessionService(baseUrl);
            // Login must finish first, because the box id query runs through this session.
            await session.LoginAsync(user, pass);

            var boxId = await EllefenApiClient.GetBoxIdAsync(session);
            // A null or empty box id stops setup here, before the session is registered.
            if (string.IsNullOrEmpty(boxId)) throw new EmptyBoxIdException();
            // Registration has to come before the constructor, because the constructor reads
            // Session by BoxId.
            ServerSessionManager.Add(boxId, session);

            var device = new EllefenDevice(boxId, platform);
            await device.ReloadConfigAsync();

            return device;
        }

        public void Dispose()
        {
            // Both calls are null-safe, but the field is not cleared afterwards.
            _notifyEventListener?.Stop();
            _notifyEventListener?.Dispose();
        }

        #region License

        /// <summary>
        /// Each license method forwards this device to the matching EllefenApiClient call and
        /// returns that task unchanged.
        /// </summary>
        public Task<ActivationResult> ActivateLicenseAsync(string licenseId)
        {
            return EllefenApiClient.ActivateLicenseAsync(this, licenseId);
        }

        public Task<LicenseInfo> CheckLicenseAsync()
        {
            return EllefenApiClient.GetLicenseInfoAsync(this);
        }

        public Task<string> ExportLicenseRequestAsync(string licenseId)
        {
            return EllefenApiClient.ExportLicenseRequestAsync(this, licenseId);
        }

        public Task<LicenseInfo> ImportLicenseAsync(string licenseJson)
        {
            return EllefenApiClient.ImportLicenseAsync(this, licenseJson);
        }

        public Task<string> GetDeviceKeyStatusAsync()
        {
            return EllefenApiClient.GetDeviceKeyStatusAsync(this);
        }

        #endregion
    }
}
