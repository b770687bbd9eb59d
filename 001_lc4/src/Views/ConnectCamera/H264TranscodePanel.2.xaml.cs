using System;
using System.Text.RegularExpressions;
using Microsoft.UI.Xaml.Controls;
namespace lc4.Views.ConnectCamera;

public sealed partial class H264TranscodePanel : UserControl
{
    /// <summary>
    /// BuildEncodeCommand rewrites the -b:v, -g and -keyint_min values in this string by pattern,
    /// so those flags must keep the "flag value" form.
    /// </summary>
    public const string EncodeCommand = "-c:v libx264 -b:v 1024k -profile:v baseline -level 4.0 -pix_fmt yuv420p -preset ultrafast -g 30 -keyint_min 30 -forced-idr 1 -c:a aac -ar 48000 -ab 128k";
    public H264TranscodePanel()
    {
        InitializeComponent();

        // Values are set through Text, so Validate, which parses Text, sees the same defaults.
        EncodeBitrateNumberBox.Text = "1024"; // 默认码率 1024 kbps
        ChangeSizeAndFramerateSwitch.IsOn = false;
        VideoSizeWidthNumberBox.Text = "1280"; // 默认宽度 1280
        VideoSizeHeightNumberBox.Text = "720"; // 默认高度 720
        VideoFramerateNumberBox.Text = "10"; // 默认帧率 10
    }
    private void ChangeSizeAndFramerateSwitch_Toggled(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
    {
        if (sender is ToggleSwitch ts)
        {
            ChangeSizeAndFrameratePanel.Visibility = ts.IsOn ? Microsoft.UI.Xaml.Visibility.Visible : Microsoft.UI.Xaml.Visibility.Collapsed;
        }
    }

    public (bool isValid, string? error) Validate()
    {
        if (!int.TryParse(EncodeBitrateNumberBox.Text, out int bitrate) || bitrate < 100)
        {
            return (false, Services.Resources.GetString("InvalidEncodeBitrate"));
        }

        if (ChangeSizeAndFramerateSwitch.IsOn)
        {
            if (!int.TryParse(VideoSizeWidthNumberBox.Text, out int width) ||
                !int.TryParse(VideoSizeHeightNumberBox.Text, out int height) ||
                width < 100 || height < 100)
            {
                return (false, Services.Resources.GetString("InvalidVideoResolution"));
            }

            // The frame rate is checked only for being a whole number here, with no lower bound,
            // unlike the bitrate and size checks.
            if (!int.TryParse(VideoFramerateNumberBox.Text, out int fps))
            {
                return (false, Services.Resources.GetString("InvalidFramerate"));
            }
        }

        return (true, null);
    }

    public string BuildEncodeCommand()
    {
        // Value is NaN when the box is empty; the build then falls back to 1024 kbps, matching the
        // default in EncodeCommand.
        int bitrate = EncodeBitrateNumberBox.Value is double.NaN ? 1024 : (int)Math.Round(EncodeBitrateNumberBox.Value);

        string cmd = EncodeCommand;

        // 替换码率
        cmd = Regex.Replace(cmd, @"-b:v \S+", $"-b:v {bitrate}k");

        // 替换帧率（可选）
        if (ChangeSizeAndFramerateSwitch.IsOn)
        {
            int fps = VideoFramerateNumberBox.Value is double.NaN ? 10 : (int)Math.Round(VideoFramerateNumberBox.Value);
            int gop = fps * 2; // GOP 一般是帧率的 2 倍
            // These NaN fallbacks (320x240) differ from the 1280x720 the constructor puts in the
            // boxes.
            int width = VideoSizeWidthNumberBox.Value is double.NaN ? 320 : (int)Math.Round(VideoSizeWidthNumberBox.Value);
            int height = VideoSizeHeightNumberBox.Value is double.NaN ? 240 : (int)Math.Round(VideoSizeHeightNumberBox.Value);

            // 替换 GOP
            cmd = Regex.Replace(cmd, @"-g \d+", $"-g {gop}");
            // With the switch on, -g and -keyint_min are both set to twice the frame rate, so a
            // keyframe comes every two seconds; at the default 10 fps both become 20.
            cmd = Regex.Replace(cmd, @"-keyint_min \d+", $"-keyint_min {gop}");

            // 添加分辨率和帧率
            cmd += $" -s {width}x{height} -r {fps} ";
        }

        return cmd;
    }
}
