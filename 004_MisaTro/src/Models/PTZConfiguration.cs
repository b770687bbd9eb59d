namespace MisaTro.Models
{
    /// <summary>
    /// カメラの PTZ 設定 (lc4 が作り、dorvovik に PTZ_CONFIGURATION として渡す JSON)。
    /// config は ONVIF の PTZ 設定 (OnvifPTZConfiguration) の JSON。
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
    }
}
