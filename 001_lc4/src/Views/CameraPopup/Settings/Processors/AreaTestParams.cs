/*
 * Area test settings, defaulting to five foot points, two required hits, threshold 0.3 and region
 * "all".
 */
using Microsoft.UI.Dispatching;

namespace lc4.Views.CameraPopup.Settings.Processors;

public class AreaTestParams
{
    public int FootPoints { get; set; } = 5;
    public int MinHitPoints { get; set; } = 2;
    public double Threshold { get; set; } = 0.3;
    public string Region { get; set; } = "all";
}
