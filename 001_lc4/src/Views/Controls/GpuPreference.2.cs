namespace lc4.Views.Controls;

/// <summary>
/// How rendering selects the GPU; ForceSoftware skips hardware.
/// </summary>
public enum GpuPreference {
    Auto = 0,
    ForceSoftware = 1,
}
