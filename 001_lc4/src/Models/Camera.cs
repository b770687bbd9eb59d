using CommunityToolkit.Mvvm.ComponentModel;
using System;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace lc4.Models
{
    public partial class Camera : ObservableObject
    {
        // Fixed value set at the time of registration (not displayed in the UI)
        public int no { get; set; } = -1;                 // Camera number [1..n]
        [ObservableProperty]
        public partial string name { get; set; } = "";                   // Camera name
        /// <summary>
        /// Throws NullReferenceException while Device is unset, as it is after deserialization
        /// until a device is assigned; it is not serialized, so Copy works without a device.
        /// </summary>
        [JsonIgnore]
        public string CameraId => $"{Device.BoxId}-{no}";       // Camera ID. Combination of Device.BoxId and no.
        public string input_video_command { get; set; } = "";   // Input video capture command
        public string input_video_type { get; set; } = "";      // Input video type :[local|onvif|rtsp]
        
        public string encode_command { get; set; } = "";        // Encoding command
        public bool enable_aicamera { get; set; } = false;         // AI Camera Enabled
        public enum InputVideoType
        {
            Local,      // Local camera
            Onvif,      // ONVIF camera
            Rtsp,       // RTSP camera
            None        // Not configured
        };
        public InputVideoType Type
        {
            get
            {
                // Matching is exact and case-sensitive; "Local" or an empty string map to None.
                if (input_video_type == "local") return InputVideoType.Local;
                if (input_video_type == "onvif") return InputVideoType.Onvif;
                if (input_video_type == "rtsp") return InputVideoType.Rtsp;
                return InputVideoType.None;
            }
        }
        public string description { get; set; } = "";             // Source that can regenerate the camera
        [JsonIgnore]
        public InputDescription Description
        {
            get
            {
                try
                {
                    // Returns null when description is empty or not valid JSON, and can also
                    // return null for the JSON literal null; callers must check.
                    return JsonSerializer.Deserialize<InputDescription>(this.description);
                }
                catch (Exception)
                {
                    return null;
                }
            }
        }
        public class InputDescription
        {
            public string video { get; set; } = string.Empty;                 // Video device file name
            public string video_encod_config { get; set; } = string.Empty;    // Video encoding configuration
            public string audio { get; set; } = string.Empty;                 // Audio device file name
            public string path { get; set; } = string.Empty;                  // Image/video output path
        }
        /// <summary>
        /// PTZ counts as available only when a configuration object is present.
        /// </summary>
        public bool IsEnablePTZ => ptz_configuration != null;
        public Camera Copy()
        {
            var original = this;
            var options = new JsonSerializerOptions
            {
            };
            // The deep copy goes through a JSON round trip, so [JsonIgnore] members such as Device
            // are lost and the ConnectionChanged subscribers are not carried over.
            var tmp = JsonSerializer.Serialize(original, options);
            var copy = JsonSerializer.Deserialize<Camera>(tmp);
            if(copy == null)
            {
                throw new InvalidOperationException("Deep copy failed.");
            }

            // Manually copy the Device reference as it's not part of deep copy
            copy.Device = Device;
            return copy;
        }
        [JsonIgnore]
        public EllefenDevice Device { get; set; } = null;

        // Stream settings
        public bool startup_recording { get; set; } = false;            // Recording on startup
        public bool event_recording { get; set; } = false;              // Event recording
        public int event_recording_duration_sec { get; set; } = 30;     // Event recording duration
        public bool event_popup { get; set; } = true;                   // AI event popup notification

        [ObservableProperty]
        public partial bool IsRecording { get; set; } = false;    // Is recording in progress

        // Encoding settings
        public bool enable_record_movie { get; set; } = true;           // Save as movie
        public bool auto_reconnect { get; set; } = false;               // Auto-reconnect
        /// <summary>
        /// 21600 seconds is 6 × 3600, that is six hours.
        /// </summary>
        public int auto_reconnect_interval_sec { get; set; } = 21600;   // Auto-reconnect interval every 6 hours

        // Detection and notification
        public bool event_sound { get; set; } = false;
        public double event_sound_volunme_level { get; set; } = 0.5; // Sound playback volume level [0.0 - 1.0]
        public string event_sound_filepath { get; set; } = "";  // Absolute sound file path
        public bool event_app_notify { get; set; } = true;      // Notify the app (toast) of AI events

        // Input source connection
        public event EventHandler ConnectionChanged;
        public void ChangeConnection(InputVideoType type, string input, string encode, InputDescription desc)
        {
            switch (type)
            {
                case InputVideoType.Local: input_video_type = "local";
                    break;
                case InputVideoType.Onvif: input_video_type = "onvif";
                    break;
                case InputVideoType.Rtsp: input_video_type = "rtsp";
                    break;
                // None or any unknown value clears the type, and Type then reads back as None.
                default:input_video_type = "";
                    break;
            }
            input_video_command = input;
            encode_command = encode;
            // A null desc is written as the text "null", which Description then reads back as
            // null.
            description = JsonSerializer.Serialize(desc);

            // Raised after all fields are updated, so handlers see the new connection as a whole.
            ConnectionChanged?.Invoke(this, EventArgs.Empty);
        }
        public PTZConfiguration ptz_configuration { get; set; } = null;
    }
}
