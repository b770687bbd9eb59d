using System.Text.Json.Serialization;
using Onvif.Core.Client.Camera;
using Onvif.Core.Client.Common;
using Onvif.Core.Discovery;

namespace MisaTro.Util;

/// <summary>
/// ONVIF カメラの検索 (WS-Discovery) とプロファイル取得。JSON は lc4 の OnvifCamera/OnvifProfile の形。
/// </summary>
public static class OnvifDeviceSearcher
{
    /// <summary>
    /// Replies arriving after this many seconds are missed, so slow cameras do not appear.
    /// </summary>
    private const int DISCOVERY_TIMEOUT_SEC = 2;

    public class OnvifCamera
    {
        public string name { get; set; } = "";
        public string address { get; set; } = "";
        public string service_host { get; set; } = "";
        public bool need_login { get; set; }
        public string user { get; set; } = "";
        /// <summary>
        /// This is serialized as "pass", the same key that PTZConfiguration uses.
        /// </summary>
        [JsonPropertyName("pass")]
        public string password { get; set; } = "";
    }

    public class OnvifPTZConfiguration
    {
        public string configuration_token { get; set; } = "";
        /// <summary>
        /// These are null when the device reports no range or speed, which means unknown rather
        /// than zero.
        /// </summary>
        public float? pan_min { get; set; }
        public float? pan_max { get; set; }
        public float? tilt_min { get; set; }
        public float? tilt_max { get; set; }
        public float? zoom_min { get; set; }
        public float? zoom_max { get; set; }
        public float? default_pan_speed { get; set; }
        public float? default_tilt_speed { get; set; }
        public float? default_zoom_speed { get; set; }
    }

    public class OnvifProfile
    {
        public string profile_token { get; set; } = "";
        public string name { get; set; } = "";
        public string audio_codec { get; set; } = "";
        public string video_codec { get; set; } = "";
        public string streaming_url { get; set; } = "";
        public string snapshot_url { get; set; } = "";
        public int video_framerate { get; set; }
        public int video_width { get; set; }
        public int video_height { get; set; }
        public OnvifPTZConfiguration? ptz_config { get; set; }
    }

    public static async Task<List<OnvifCamera>> GetOnvifCamerasAsync()
    {
        var cameras = new List<OnvifCamera>();
        foreach (var device in await new WSDiscovery().Discover(DISCOVERY_TIMEOUT_SEC))
        {
            // The first XAddr that parses as an absolute URI is used. A device with none is
            // skipped.
            var xaddr = device.XAdresses.Select(x => Uri.TryCreate(x, UriKind.Absolute, out var u) ? u : null).FirstOrDefault(u => u != null);
            if (xaddr == null) continue;

            // 認証なしでプロファイルが読めなければログインが必要
            var need_login = true;
            // The probe uses empty credentials. If Create returns null or GetProfilesAsync throws,
            // need_login stays true, so an unreachable camera is also reported as needing login.
            var camera = Camera.Create(new Account(xaddr.Authority, "", ""), e => Log.Debug(e.Message));
            if (camera != null)
            {
                try
                {
                    await camera.Media.GetProfilesAsync();
                    need_login = false;
                }
                catch (Exception e)
                {
                    Log.Debug(e.Message);
                }
            }

            // The name falls back to the model when empty. address is the host alone, while
            // service_host keeps any non-default port, e.g. "host:8080".
            cameras.Add(new OnvifCamera
            {
                name = device.Name.Length > 0 ? device.Name : device.Model,
                address = xaddr.Host,
                service_host = xaddr.Authority,
                need_login = need_login,
            });
        }
        return cameras;
    }

    /// <summary>
    /// A failure in GetStreamUriAsync throws and ends the whole listing. A missing snapshot URI
    /// only logs a warning and leaves "".
    /// </summary>
    public static async Task<List<OnvifProfile>> GetOnvifProfilesAsync(Camera camera)
    {
        var profiles = new List<OnvifProfile>();
        foreach (var p in (await camera.Media.GetProfilesAsync()).Profiles)
        {
            var stream = await camera.Media.GetStreamUriAsync(new StreamSetup(), p.token);
            var snapshot = "";
            try
            {
                snapshot = (await camera.Media.GetSnapshotUriAsync(p.token)).Uri;
            }
            catch (Exception e)
            {
                Log.Warn($"No snapshot uri [{p.token}] {e.Message}");
            }
            var ptz = p.PTZConfiguration;
            // Without a video encoder configuration, framerate, width and height are 0. Zoom uses
            // XRange because ONVIF's zoom space is one-dimensional.
            profiles.Add(new OnvifProfile
            {
                profile_token = p.token,
                name = p.Name,
                audio_codec = p.AudioEncoderConfiguration?.Encoding ?? "",
                video_codec = p.VideoEncoderConfiguration?.Encoding ?? "",
                streaming_url = stream.Uri,
                snapshot_url = snapshot,
                video_framerate = p.VideoEncoderConfiguration?.RateControl.FrameRateLimit ?? 0,
                video_width = p.VideoEncoderConfiguration?.Resolution.Width ?? 0,
                video_height = p.VideoEncoderConfiguration?.Resolution.Height ?? 0,
                ptz_config = ptz == null ? null : new OnvifPTZConfiguration
                {
                    configuration_token = ptz.token,
                    pan_min = ptz.PanTiltLimits?.Range.XRange.Min,
                    pan_max = ptz.PanTiltLimits?.Range.XRange.Max,
                    tilt_min = ptz.PanTiltLimits?.Range.YRange.Min,
                    tilt_max = ptz.PanTiltLimits?.Range.YRange.Max,
                    zoom_min = ptz.ZoomLimits?.Range.XRange.Min,
                    zoom_max = ptz.ZoomLimits?.Range.XRange.Max,
                    default_pan_speed = ptz.DefaultPTZSpeed?.PanTilt?.x,
                    default_tilt_speed = ptz.DefaultPTZSpeed?.PanTilt?.y,
                    default_zoom_speed = ptz.DefaultPTZSpeed?.Zoom?.x,
                },
            });
        }
        return profiles;
    }
}
