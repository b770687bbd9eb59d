using lc4.Models;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace lc4.Views.SystemSettings;

/// <summary>
/// Capacity of the recording storage: used and recorded share of the total, and the figures.
/// </summary>
public sealed partial class StorageInfoChart : UserControl
{
    public static readonly DependencyProperty StorageInfoProperty = DependencyProperty.Register(
        nameof(StorageInfo), typeof(StorageInfo), typeof(StorageInfoChart),
        new PropertyMetadata(null, (d, _) => ((StorageInfoChart)d).Update()));

    public StorageInfo? StorageInfo
    {
        get => (StorageInfo?)GetValue(StorageInfoProperty);
        set => SetValue(StorageInfoProperty, value);
    }

    public StorageInfoChart()
    {
        InitializeComponent();
        // Runs once here so the bars start at zero before any StorageInfo is set.
        Update();
    }

    private void Update()
    {
        var info = StorageInfo;
        // A missing value or a total of zero or less clears the bars and the text; it also keeps
        // the two divisions below from dividing by zero.
        if (info == null || info.total <= 0)
        {
            UsedBar.Value = 0;
            RecordedBar.Value = 0;
            UsageText.Text = "";
            return;
        }

        UsedBar.Value = (double)info.used / info.total;
        RecordedBar.Value = (double)info.recorded / info.total;
        UsageText.Text = string.Format(Services.Resources.GetString("StorageUsage"),
            ToGB(info.used), ToGB(info.total), ToGB(info.free), ToGB(info.recorded));
    }

    /// <summary>
    /// Binary gigabytes with one decimal, e.g. 1610612736 bytes gives "1.5 GB".
    /// </summary>
    private static string ToGB(long bytes) => (bytes / (1024.0 * 1024 * 1024)).ToString("0.0") + " GB";
}
