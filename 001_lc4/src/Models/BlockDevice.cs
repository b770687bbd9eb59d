namespace lc4.Models
{
    /// <summary>
    /// A block device of get_usb_drive_list (as the box lists it, with its partitions as Children).
    /// </summary>
    public class BlockDevice
    {
        public string Name { get; set; } = string.Empty;
        public string Size { get; set; } = string.Empty;
        public string Type { get; set; } = string.Empty;
        public string? MountPoint { get; set; }
        public string Transport { get; set; } = string.Empty;
        public string Vendor { get; set; } = string.Empty;
        public string Model { get; set; } = string.Empty;
        public string FileSystem { get; set; } = string.Empty;
        public string Label { get; set; } = string.Empty;
        public List<BlockDevice> Children { get; set; } = new List<BlockDevice>();
    }
}
