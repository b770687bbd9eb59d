/*
 * Shapes for ONVIF results: found cameras, media profiles with stream and snapshot URLs, and each
 * profile's optional PTZ configuration with axis ranges, speeds, current position and presets,
 * while OnvifCameras and OnvifProfiles wrap the lists in objects.
 */
using System.Collections.Generic;

namespace lc4.Models
{
    /// <summary>
    /// An ONVIF device found by get_onvif_camera_list.
    /// </summary>
    public class OnvifCamera
    {
        public string name { get; set; } = string.Empty;
        public string address { get; set; } = string.Empty;
        public string service_host { get; set; } = string.Empty;   // device service URL
        public bool need_login { get; set; }
    }

    public class OnvifPTZPreset
    {
        public string token { get; set; } = string.Empty;
        public string name { get; set; } = string.Empty;
        /// <summary>
        /// Nullable positions let a preset without a value for an axis keep it null instead of
        /// showing 0.
        /// </summary>
        public float? pan_position { get; set; }
        public float? tilt_position { get; set; }
        public float? zoom_position { get; set; }
    }

    public class OnvifPTZConfiguration
    {
        public string configuration_token { get; set; } = string.Empty;
        /// <summary>
        /// Each bound, speed and current value is nullable, so an axis with no reported value stays
        /// null rather than reading as 0.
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
        public float? current_pan { get; set; }
        public float? current_tilt { get; set; }
        public float? current_zoom { get; set; }
        /// <summary>
        /// Null here means no preset list was given, which is not the same as an empty list.
        /// </summary>
        public List<OnvifPTZPreset>? presets { get; set; }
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
        /// <summary>
        /// Null when the profile carries no PTZ configuration.
        /// </summary>
        public OnvifPTZConfiguration? ptz_config { get; set; } = null;
    }
    public class OnvifCameras
    {
        /// <summary>
        /// The list starts empty rather than null, so an object built without it can still be
        /// enumerated.
        /// </summary>
        public List<OnvifCamera> cameras { get; set; } = new();
    }
    public class OnvifProfiles
    {
        public List<OnvifProfile> profiles { get; set; } = new();
    }
}
