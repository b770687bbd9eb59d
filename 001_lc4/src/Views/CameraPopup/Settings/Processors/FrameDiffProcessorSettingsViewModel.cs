/*
 * Edits the motion-detection settings of a camera processor: a polygon detection area, outline
 * width, frame interval and sensitivity. Load reads each value from an AIProcessorConfig, using
 * defaults for missing keys, and ApplyAsync writes them back under the same keys. The polygon
 * changes only through the area editor command.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using lc4.Models;
using lc4.Services;

namespace lc4.Views.CameraPopup.Settings.Processors;

public partial class FrameDiffProcessorSettingsViewModel : ProcessorSettingsViewModel
{
    /// <summary>
    /// ApplyAsync copies this into config.Type, which links a saved config to this processor.
    /// </summary>
    public const string TypeName = "FrameDiffProcessor";
    public override string Type => TypeName;

    public override string DisplayName => Resources.GetString("MotionDetection");

    [ObservableProperty][NotifyPropertyChangedFor(nameof(DetectionAreaPointsStatus))]
    private List<Windows.Foundation.Point> _detectionAreaPoints = new();

    /// <summary>
    /// Any non-empty list counts as configured, whatever its point count.
    /// </summary>
    public string DetectionAreaPointsStatus => Resources.GetString(DetectionAreaPoints.Count == 0 ? "NotConfigured" : "Configured");

    [ObservableProperty]
    private int _polyLineWidth = 2;    // 边框线宽(像素)

    [ObservableProperty]
    private int _detectionFrameInterval = 3;    // 检测间隔

    [ObservableProperty][NotifyPropertyChangedFor(nameof(SensitivityDescription))]
    private int _sensitivity = 3;  // 灵敏度(1~5,值越大越灵敏越容易触发)

    /// <summary>
    /// A value outside 1 to 5, such as 0 loaded from a config, gives an empty description.
    /// </summary>
    public string SensitivityDescription => Sensitivity switch
    {
        1   => Resources.GetString("SensitivityLevelDesc1"),
        2   => Resources.GetString("SensitivityLevelDesc2"),
        3   => Resources.GetString("SensitivityLevelDesc3"),
        4   => Resources.GetString("SensitivityLevelDesc4"),
        5   => Resources.GetString("SensitivityLevelDesc5"),
        _   => string.Empty,
    };

    public override void Load(AIProcessorConfig config)
    {
        using(BeginInitialization())
        {
            // A missing or null "ROIPoly" entry gives an empty list, so the status reads not
            // configured.
            DetectionAreaPoints = config.Get<Windows.Foundation.Point[]>("ROIPoly", null) is Windows.Foundation.Point[] points ? points.ToList() : new();
            // These defaults match the field initializers, so a config without these keys loads
            // the same values as a new instance.
            PolyLineWidth = config.Get(nameof(PolyLineWidth), 2);
            DetectionFrameInterval = config.Get(nameof(DetectionFrameInterval), 3);
            Sensitivity = config.Get(nameof(Sensitivity), 3);
        }
    }

    public override Task ApplyAsync(AIProcessorConfig config)
    {
        config.Type = Type;
        config.Set(nameof(PolyLineWidth), PolyLineWidth);
        // This key has to match the one Load reads, unlike the others, which use property names.
        config.Set("ROIPoly", DetectionAreaPoints);
        config.Set(nameof(DetectionFrameInterval), DetectionFrameInterval);
        config.Set(nameof(Sensitivity), Sensitivity);

        return Task.CompletedTask;
    }

    [RelayCommand]
    private async Task SetDetectionAreaAsync()
    {
        // The editor is built from the camera, so without one the current area stays unchanged.
        if(Camera is null)
        {
            return;
        }

        var popup = new Controls.DetectionAreaEditor(Camera);
        popup.SetPoints(DetectionAreaPoints);
        if(await Dialogs.Dialog.ShowDialogAsync(Resources.GetString("DetectionAreaSettings"), Resources.GetString("Update"),
                                                Resources.GetString("Cancel"), popup, XamlRoot)
            && popup.CanSave)
        {
            // The list is copied so later edits in the editor do not change the saved area unless
            // the user confirms again. An outline still being drawn (CanSave false) is not taken.
            DetectionAreaPoints = popup.Points.ToList();
        }
        // Runs on both confirm and cancel, after any points have been copied.
        popup.Stop();
    }
}
