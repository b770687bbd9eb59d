namespace lc4.Models
{
    /// <summary>
    /// ONVIF PTZ settings of a camera (CapInfo.ptz_configuration; the capture process reads the same JSON).
    /// </summary>
    public class PTZConfiguration
    {
        public string service_host { get; set; } = string.Empty;   // ONVIF device service URL
        public string user { get; set; } = string.Empty;
        public string pass { get; set; } = string.Empty;
        public string profile_token { get; set; } = string.Empty;
        public string configuration_token { get; set; } = string.Empty;
        public bool enable_zoom { get; set; }
        /// <summary>OnvifPTZConfiguration as JSON text (ranges, default speeds, presets)</summary>
        public string config { get; set; } = string.Empty;
    }
}
