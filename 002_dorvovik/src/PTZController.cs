using dorvovik.Util;
using Onvif.Core.Client.Camera;
using Onvif.Core.Client.Common;
using System.Text.Json;

namespace dorvovik
{
    /// <summary>
    /// PTZ over ONVIF (Onvif.Core) for one camera profile. The device is looked up in the
    /// background; IsActive turns true once its PTZ service is found.
    /// </summary>
    public class PTZController : IDisposable
    {
        /// <summary>
        /// PTZ_CONFIGURATION as MisaTro passes it (lc4 writes it when the camera is added).
        /// config is the JSON of lc4's OnvifPTZConfiguration (ranges, speeds, presets).
        /// </summary>
        public class PTZConfiguration
        {
            public string service_host { get; set; } = "";
            public string user { get; set; } = "";
            public string pass { get; set; } = "";
            public string profile_token { get; set; } = "";
            public string configuration_token { get; set; } = "";
            public bool enable_zoom { get; set; }
            public string config { get; set; } = "";

            public static PTZConfiguration Load(string json)
            {
                return JsonSerializer.Deserialize<PTZConfiguration>(json, new JsonSerializerOptions
                {
                    PropertyNameCaseInsensitive = true,
                    ReadCommentHandling = JsonCommentHandling.Skip,
                }) ?? throw new Exception("Fail to parse!");
            }
        }

        private readonly PTZConfiguration _config;
        private Camera? _camera;

        public bool IsActive => _camera?.Ptz != null;

        public PTZController(PTZConfiguration config)
        {
            _config = config;
            _ = Task.Run(() =>
            {
                var camera = Camera.Create(new Account(config.service_host, config.user, config.pass), e => Log.Error("PTZ: " + e.Message));
                if (camera != null && camera.Ptz == null)
                {
                    Log.Error($"PTZ: {config.service_host} has no PTZ service!");
                }
                _camera = camera;
            });
        }

        private Onvif.Core.Client.Ptz.PTZClient Ptz => _camera?.Ptz ?? throw new InvalidOperationException("PTZ control is unavailable!");

        private PTZVector Vector(float pan, float tilt, float zoom) => new()
        {
            PanTilt = new Vector2D { x = pan, y = tilt },
            Zoom = _config.enable_zoom ? new Vector1D { x = zoom } : null,
        };

        /// <summary>
        /// Moves at the given speeds (-1 .. 1) until StopAsync or timeoutSec seconds.
        /// </summary>
        public Task ContinuousMoveAsync(float pan, float tilt, float zoom, int timeoutSec)
        {
            var v = Vector(pan, tilt, zoom);
            return Ptz.ContinuousMoveAsync(_config.profile_token, new PTZSpeed { PanTilt = v.PanTilt, Zoom = v.Zoom }, $"PT{timeoutSec}S");
        }

        public Task AbsoluteMoveAsync(float pan, float tilt, float zoom)
            => Ptz.AbsoluteMoveAsync(_config.profile_token, Vector(pan, tilt, zoom), null);

        public Task RelativeMoveAsync(float pan, float tilt, float zoom)
            => Ptz.RelativeMoveAsync(_config.profile_token, Vector(pan, tilt, zoom), null);

        public Task StopAsync()
            => Ptz.StopAsync(_config.profile_token, true, _config.enable_zoom);

        public void Dispose()
        {
            _camera = null;
        }
    }
}
