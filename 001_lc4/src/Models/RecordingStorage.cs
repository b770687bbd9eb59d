namespace lc4.Models
{
    /// <summary>
    /// Where the box stores recordings (DeviceConfig.recording_storage; same JSON as the capture process's RecordingStorage).
    /// </summary>
    public class RecordingStorage
    {
        public string type { get; set; } = string.Empty;   // "ext_drive" | "smb"
        public string? path { get; set; }                  // Local path or SMB share path
        public Smb? smb { get; set; }
        public ExtDrive? ext_drive { get; set; }
        public int storage_limit_mb { get; set; } = 0;
    }

    public class Smb
    {
        public string unc_path { get; set; } = string.Empty;
        public string user { get; set; } = string.Empty;
        public string pass { get; set; } = string.Empty;
    }
}
