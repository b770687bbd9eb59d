namespace lc4.Models
{
    public class ExtDrive
    {
        /// <summary>Device path (e.g. /dev/sdb1)</summary>
        public string device_path { get; set; } = string.Empty;
        /// <summary>Disk label</summary>
        public string label { get; set; } = string.Empty;
    }
}
