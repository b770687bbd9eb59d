namespace lc4.Models;

/// <summary>
/// Storage figures from a box; lowercase names match the JSON field names.
/// </summary>
public class StorageInfo {
    public long total { get; set; }
    public long used { get; set; }
    public long free { get; set; }
    public long recorded { get; set; }
}
