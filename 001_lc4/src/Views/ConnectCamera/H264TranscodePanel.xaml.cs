/*
 * Builds an ffmpeg-style H.264/AAC encode argument string from the user's settings in this panel.
 * The constructor fills the boxes with defaults, and the toggle handler shows or hides the
 * size-and-framerate panel. Validate checks the box text. BuildEncodeCommand edits the fixed
 * EncodeCommand template using the box values and does no range checks of its own.
 */
namespace lc4.Views.ConnectCamera;

using lc4.Services;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using System;
using System.Text.RegularExpressions;

public sealed partial class H264TranscodePanel : UserControl
{
    /// <summary>
    /// BuildEncodeCommand rewrites the -b:v, -g and -keyint_min values in this template by regex,
    /// so if one of those flags is removed here, its replace silently changes nothing.
    /// </summary>
    public const string EncodeCommand = "-c:v libx264 -b:v 1024k -profile:v baseline -level 4.0 -pix_fmt yuv420p -preset ultrafast -g 30 -keyint_min 30 -forced-idr 1 -c:a aac -ar 48000 -ab 128k";

    public H264TranscodePanel()
    {
        this.InitializeComponent();
        this.EncodeBitrateNumberBox.Text = "1024";
        this.ChangeSizeAndFramerateSwitch.IsOn = false;
        this.VideoSizeWidthNumberBox.Text = "1280";
        this.VideoSizeHeightNumberBox.Text = "720";
        this.VideoFramerateNumberBox.Text = "10";
    }

    private void ChangeSizeAndFramerateSwitch_Toggled(object sender, RoutedEventArgs e)
    {
        if (sender is ToggleSwitch tg)
        {
            this.ChangeSizeAndFrameratePanel.Visibility = tg.IsOn ? Visibility.Visible : Visibility.Collapsed;
        }
    }

    /// <summary>
    /// Validates the current settings before enabling this codec.
    /// </summary>
    /// <returns>Validate result and error message.</returns>
    public (bool result, string? message) Validate()
    {
        // Bitrate is in kbit/s, matching the k suffix added in BuildEncodeCommand. Non-numeric
        // text or values below 100 fail.
        if (!int.TryParse(this.EncodeBitrateNumberBox.Text, out int bitrate) || bitrate < 100)
        {
            return (false, Services.Resources.GetString("InvalidEncodeBitrate"));
        }

        if (this.ChangeSizeAndFramerateSwitch.IsOn)
        {
            if (!int.TryParse(this.VideoSizeWidthNumberBox.Text, out int width) ||
                !int.TryParse(this.VideoSizeHeightNumberBox.Text, out int height) ||
                width < 100 ||
                height < 100)
            {
                return (false, Services.Resources.GetString("InvalidVideoResolution"));
            }

            // Framerate only has to parse as an integer, with no lower bound here.
            if (!int.TryParse(this.VideoFramerateNumberBox.Text, out int _))
            {
                return (false, Services.Resources.GetString("InvalidFramerate"));
            }
        }

        return (true, null);
    }

    public string BuildEncodeCommand()
    {
        // Reads Value rather than Text, and an empty box gives NaN, so 1024 is used.
        int bitrate = double.IsNaN(this.EncodeBitrateNumberBox.Value) ? 1024 : (int)Math.Round(this.EncodeBitrateNumberBox.Value);
        string command = Regex.Replace(EncodeCommand, @"-b:v \S+", $"-b:v {bitrate}k");

        if (this.ChangeSizeAndFramerateSwitch.IsOn)
        {
            int framerate = double.IsNaN(this.VideoFramerateNumberBox.Value) ? 10 : (int)Math.Round(this.VideoFramerateNumberBox.Value);
            // Keyframe interval of two seconds' worth of frames: at 10 fps, -g 30 and -keyint_min
            // 30 both become 20.
            int gop = framerate * 2;
            // These 320x240 fallbacks differ from the constructor's 1280x720 and apply only when a
            // box reads NaN.
            int width = double.IsNaN(this.VideoSizeWidthNumberBox.Value) ? 320 : (int)Math.Round(this.VideoSizeWidthNumberBox.Value);
            int height = double.IsNaN(this.VideoSizeHeightNumberBox.Value) ? 240 : (int)Math.Round(this.VideoSizeHeightNumberBox.Value);

            command = Regex.Replace(command, @"-g \d+", $"-g {gop}");
            command = Regex.Replace(command, @"-keyint_min \d+", $"-keyint_min {gop}");
            // The template has no -s or -r, so these are appended rather than substituted, and the
            // result ends with a space.
            command += $" -s {width}x{height} -r {framerate} ";
        }

        return command;
    }
}
