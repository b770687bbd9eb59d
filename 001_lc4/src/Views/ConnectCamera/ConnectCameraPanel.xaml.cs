/*
 * Dialog content that lets the user pick a video source on a chosen target device and turns that
 * choice into ffmpeg input and encode arguments plus a description, stored in Result. A
 * connection-type picker drives three flows. The local flow searches capture devices through
 * EllefenApiClient using the target device's Session, then narrows device, format, size and frame
 * rate through chained SelectionChanged handlers. The ONVIF flow searches cameras, takes
 * credentials when a camera needs them, and narrows to a profile; the RTSP flow takes a typed URL.
 * Selection fields and lists such as _videoDevices, _sortedSizeList and _onvifProfiles are kept
 * aligned with combo-box indexes. Through IDialogContent, Validate checks the active flow and
 * reports its first problem in an info bar, and OnConfirm builds Result for the same flow, then
 * stamps the name and target device.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using lc4.Models;
using static lc4.Models.Camera;
using lc4.Services;
using lc4.Services.Api;
using lc4.Views.Dialogs;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Markup;
using Serilog;

namespace lc4.Views.ConnectCamera;

public sealed partial class ConnectCameraPanel : UserControl, IDialogContent
{
    /// <summary>
    /// Output of the panel, read after OnConfirm. InputCommand and EncodeCommand are ffmpeg
    /// argument fragments. PTZConfiguration is set only by the ONVIF flow when the chosen profile
    /// carries a PTZ configuration, and Type stays None until a flow fills it.
    /// </summary>
    public class ConnectCameraResult
    {
        public PTZConfiguration? PTZConfiguration { get; set; }
        public EllefenDevice? TargetDevice { get; set; }
        public InputVideoType Type { get; set; } = InputVideoType.None;
        public string InputCommand { get; set; } = string.Empty;
        public string EncodeCommand { get; set; } = string.Empty;
        public InputDescription Description { get; set; } = new();
        public string Name { get; set; } = string.Empty;
    }

    /// <summary>
    /// Values must match the order of the items in ConnectionTypeComboBox, because its
    /// SelectedIndex is cast straight to this enum; reordering either side changes which flow runs.
    /// An index of -1 casts to no member and falls into the default branches.
    /// </summary>
    private enum ConnectionType
    {
        Local,
        Onvif,
        Rtsp
    }

    /// <summary>
    /// Current local selections, set by the populate methods and reset to null on each new search,
    /// so ValidateLocal fails until the cascade picks new values.
    /// </summary>
    private VideoCaptureDevice? _selectedDevice;
    private CaptureFormat? _selectedFormat;
    private OnvifCamera? _selectedOnvifCamera;
    private OnvifProfile? _selectedOnvifProfile;
    private List<VideoCaptureDevice> _videoDevices = new();
    private List<AudioCaptureDevice> _audioDevices = new();
    /// <summary>
    /// Frame sizes of the chosen format, in the same order as the FrameSizeComboBox items, so a
    /// combo index reads the matching size here.
    /// </summary>
    private List<CaptureSize> _sortedSizeList = new();
    private List<OnvifCamera> _onvifCameras = new();
    private List<OnvifProfile> _onvifProfiles = new();
    /// <summary>
    /// Used when transcoding is off for ONVIF and RTSP sources: the video stream is copied
    /// unchanged and the audio is re-encoded to AAC at 48 kHz and 128 kbit/s.
    /// </summary>
    private const string RTSP_ENCODE_COMMAND = "-c:v copy -c:a aac -ar 48000 -ab 128k";
    private readonly EllefenDevice[] _devices;
    /// <summary>
    /// Device that searches and connections run against; it starts as the first entry and follows
    /// TargetDeviceComboBox.
    /// </summary>
    private EllefenDevice _targetDevice;

    public static class FfmpegLocalCommand
    {
        /// <summary>
        /// Template for local capture: H.264 baseline at the ultrafast preset plus AAC audio. The
        /// -b:v, -g and -keyint_min values are placeholders that the BuildResultFor methods rewrite
        /// by regex, so those tokens must keep exactly this form or the chosen bitrate and GOP are
        /// not applied.
        /// </summary>
        public const string EncodeCommandLocal =
            "-c:v libx264 -b:v 2048k -profile:v baseline -level 4.0 -pix_fmt yuv420p -preset ultrafast -g 30 -keyint_min 30 -forced-idr 1 -c:a aac -ar 48000 -ab 128k";
        /// <summary>
        /// Silent mono 48 kHz source, added as a separate input when no microphone is chosen so the
        /// output still carries an audio track.
        /// </summary>
        public const string AudioNullInput = "-f lavfi -i anullsrc=r=48000:cl=mono";
    }

    /// <summary>
    /// Input formats that the Windows command passes with -vcodec; every other format name goes to
    /// -pixel_format. Lookup ignores case.
    /// </summary>
    private static readonly HashSet<string> CompressedInputFormats = new(StringComparer.OrdinalIgnoreCase)
    {
        "mjpeg",
        "h264"
    };

    /// <summary>
    /// Maps V4L2 four-character codes to ffmpeg -input_format names. A code that is not listed
    /// yields null, and the Linux command then leaves out -input_format.
    /// </summary>
    private static readonly Dictionary<string, string> V4l2FourCcToInputFormat = new()
    {
        { "YUYV", "yuyv422" },
        { "MJPG", "mjpeg" },
        { "H264", "h264" },
        { "NV12", "nv12" },
        { "YU12", "yuv420p" }
    };

    /// <summary>
    /// Unpacks a V4L2 code into its four characters. BitConverter writes in machine byte order, so
    /// on a little-endian machine the low byte, which is the first character in V4L2 packing, comes
    /// first. Trailing NUL bytes are trimmed.
    /// </summary>
    private static string FourCcToString(uint fourcc)
    {
        Span<byte> bytes = stackalloc byte[4];
        BitConverter.TryWriteBytes(bytes, fourcc);
        return System.Text.Encoding.ASCII.GetString(bytes).TrimEnd('\0');
    }

    /// <summary>
    /// Used only by the Linux builder; returns null for codes missing from the map.
    /// </summary>
    private static string? ResolveInputFormat(CaptureFormat format)
    {
        var fourcc = FourCcToString(format.v4l2_format_id);
        return V4l2FourCcToInputFormat.GetValueOrDefault(fourcc);
    }

    /// <summary>
    /// The local flow replaces this object wholesale, while the ONVIF and RTSP flows fill its
    /// fields one by one.
    /// </summary>
    public ConnectCameraResult Result { get; private set; } = new();

    /// <summary>
    /// devices must hold at least one entry, because the first is taken as the default target. The
    /// target picker is hidden when there is only one device, and the name field appears only when
    /// add is true.
    /// </summary>
    public ConnectCameraPanel(EllefenDevice[] devices, bool add = false)
    {
        InitializeComponent();
        _devices = devices;
        _targetDevice = devices[0];
        TargetDeviceComboBox.Items.Clear();
        foreach (var device in _devices)
        {
            TargetDeviceComboBox.Items.Add(new ComboBoxItem { Content = device.Label, IsEnabled = true });
        }

        TargetDeviceComboBox.SelectedIndex = 0;

        SelectTargetDevicePanel.Visibility = _devices.Length == 1 ? Visibility.Collapsed : Visibility.Visible;
        CameraNameBlock.Visibility = add ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Switching type hides every detail panel, shows the overlay while searching, and then reveals
    /// the matching panel. The search methods catch their own errors, so the panel is shown even
    /// after a failed search, with the error in the info bar. The finally block re-enables the type
    /// picker that ShowLoading disabled.
    /// </summary>
    private async void ConnectionTypeComboBox_SelectionChanged(
        object sender, SelectionChangedEventArgs e)
    {
        // Index -1 occurs when TargetDeviceComboBox_SelectionChanged clears the choice; only
        // hiding the panels is needed then.
        if (ConnectionTypeComboBox.SelectedIndex < 0)
        {
            HideAllDetailPanels();
            return;
        }

        var type = (ConnectionType)ConnectionTypeComboBox.SelectedIndex;

        HideAllDetailPanels();
        ShowLoading(GetLoadingMessage(type));

        try
        {
            switch (type)
            {
                case ConnectionType.Local:
                    await SearchLocalDevicesAsync();
                    LocalPanel.Visibility = Visibility.Visible;
                    break;
                case ConnectionType.Onvif:
                    await SearchOnvifDevicesAsync();
                    OnvifPanel.Visibility = Visibility.Visible;
                    break;
                case ConnectionType.Rtsp:
                    // RTSP needs no search, because the user types the URL.
                    await Task.CompletedTask;
                    RtspPanel.Visibility = Visibility.Visible;
                    break;
            }
        }
        finally
        {
            HideLoading();
        }
    }

    private void HideAllDetailPanels()
    {
        LocalPanel.Visibility = Visibility.Collapsed;
        OnvifPanel.Visibility = Visibility.Collapsed;
        RtspPanel.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Disables the type picker so the type cannot change while a search is running; HideLoading
    /// enables it again.
    /// </summary>
    private void ShowLoading(string message)
    {
        LoadingText.Text = message;
        LoadingOverlay.Visibility = Visibility.Visible;
        LoadingProgressRing.IsActive = true;
        ConnectionTypeComboBox.IsEnabled = false;
    }

    private void HideLoading()
    {
        LoadingProgressRing.IsActive = false;
        LoadingOverlay.Visibility = Visibility.Collapsed;
        ConnectionTypeComboBox.IsEnabled = true;
    }

    private static string GetLoadingMessage(ConnectionType type) => type switch
    {
        ConnectionType.Local => lc4.Services.Resources.GetString("SearchingForAvailableCameras"),
        ConnectionType.Onvif => lc4.Services.Resources.GetString("SearchingForONVIFDevices"),
        ConnectionType.Rtsp => lc4.Services.Resources.GetString("Checking"),
        _ => lc4.Services.Resources.GetString("Searching")
    };

    /// <summary>
    /// Opens the shared info bar. Nothing here closes it, so a message stays until the user
    /// dismisses it.
    /// </summary>
    private void ShowError(string message)
    {
        ValidationInfoBar.Message = message;
        ValidationInfoBar.IsOpen = true;
    }

    // IDialogContent

    public bool Validate()
    {
        // Runs the check for the active type, and each check reports only its first failing rule.
        switch ((ConnectionType)ConnectionTypeComboBox.SelectedIndex)
        {
            case ConnectionType.Local:
                return ValidateLocal();
            case ConnectionType.Onvif:
                return ValidateOnvif();
            case ConnectionType.Rtsp:
                return ValidateRtsp();
            default:
                ShowError(lc4.Services.Resources.GetString("PleaseSelectConnectType"));
                return false;
        }
    }

    /// <summary>
    /// Any exception is logged and swallowed, so Result keeps whatever was set before the failure.
    /// This includes the InvalidOperationException thrown by a flow whose selections are incomplete
    /// and the error from a malformed ONVIF streaming URL.
    /// </summary>
    public void OnConfirm()
    {
        try
        {
            switch ((ConnectionType)ConnectionTypeComboBox.SelectedIndex)
            {
                case ConnectionType.Local:
                    OnConfirmLocal();
                    break;
                case ConnectionType.Onvif:
                    OnConfirmOnvif();
                    break;
                case ConnectionType.Rtsp:
                    OnConfirmRtsp();
                    break;
                default:
                    throw new InvalidOperationException("Validation is incomplete.");
            }
            // Set after the switch because OnConfirmLocal replaces Result with a new object;
            // values assigned before it would be lost.
            Result.Name = CameraNameText.Text;
            Result.TargetDevice = _targetDevice;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "ConnectCameraPanel OnConfirm failed.");
        }
    }

    public void OnCancel()
    {
    }

    // Local Cameras

    private async void RefreshDevicesButton_Click(
        object sender, RoutedEventArgs e)
    {
        // Repeats the local search for the current target; the selection cascade then restarts
        // from the first camera.
        ShowLoading(GetLoadingMessage(ConnectionType.Local));
        try
        {
            await SearchLocalDevicesAsync();
        }
        finally
        {
            HideLoading();
        }
    }

    private void LocalDeviceComboBox_SelectionChanged(
        object sender, SelectionChangedEventArgs e)
    {
        // The guard skips index -1 and the disabled "no devices" placeholder, which has no
        // matching entry in _videoDevices.
        var selected = LocalDeviceComboBox.SelectedIndex;
        if (selected < 0 || selected >= _videoDevices.Count)
            return;
        PopulateFormatOptions(_videoDevices[selected]);
    }

    private void FormatComboBox_SelectionChanged(
        object sender, SelectionChangedEventArgs e)
    {
        // Format indexes map directly onto _selectedDevice.format_list, because
        // PopulateFormatOptions adds the names in that order.
        if (_selectedDevice == null)
            return;
        var selected = FormatComboBox.SelectedIndex;
        if (selected < 0 || selected >= _selectedDevice.format_list.Count)
            return;
        PopulateSizeOptions(_selectedDevice.format_list[selected]);
    }

    private void FrameSizeComboBox_SelectionChanged(
        object sender, SelectionChangedEventArgs e)
    {
        var selected = FrameSizeComboBox.SelectedIndex;
        if (selected < 0 || selected >= _sortedSizeList.Count)
            return;
        ApplyFpsOptions(_sortedSizeList[selected]);
    }

    /// <summary>
    /// If the call fails, the previous lists and selections stay untouched and the error appears in
    /// the info bar.
    /// </summary>
    private async Task SearchLocalDevicesAsync()
    {
        CaptureDevice result;
        try
        {
            result = await EllefenApiClient.SearchLocalDevicesAsync(_targetDevice.Session!);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "ConnectCameraPopup.SearchLocalDevicesAsync failed.");
            ShowError(lc4.Services.Resources.GetString("OperationCouldNotBeCompleted"));
            return;
        }

        _videoDevices = result.video;
        _audioDevices = result.audio;

        LocalDeviceComboBox.Items.Clear();
        AudioDeviceComboBox.Items.Clear();
        FormatComboBox.Items.Clear();
        FrameSizeComboBox.Items.Clear();
        // Cleared so that ValidateLocal rejects the dialog until the cascade below picks a device
        // and format again.
        _selectedDevice = null;
        _selectedFormat = null;

        // With no cameras, a disabled placeholder is selected and the detail controls are
        // disabled. The selection handler finds no matching device and does nothing.
        if (_videoDevices.Count == 0)
        {
            LocalDeviceComboBox.Items.Add(new ComboBoxItem
                { Content = lc4.Services.Resources.GetString("NoDevicesFound"), IsEnabled = false });
            LocalDeviceComboBox.SelectedIndex = 0;

            FormatComboBox.IsEnabled = false;
            FrameSizeComboBox.IsEnabled = false;
            FrameRateNumberBox.IsEnabled = false;
            AudioDeviceComboBox.IsEnabled = false;
            return;
        }

        FormatComboBox.IsEnabled = true;
        FrameSizeComboBox.IsEnabled = true;
        FrameRateNumberBox.IsEnabled = true;
        AudioDeviceComboBox.IsEnabled = true;

        foreach (var device in _videoDevices)
            LocalDeviceComboBox.Items.Add(device.name);

        foreach (var device in _audioDevices)
        {
            var str = string.Empty;
            // Windows lists the device name only; other platforms prefix it with the sound card
            // name.
            if (_targetDevice.Platform == OSPlatform.Windows)
            {
                str = device.device_name;
            }
            else
            {
                str = device.card_name + " / " + device.device_name;
            }
            AudioDeviceComboBox.Items.Add(str);
        }

        // "Do not use" is appended after the real devices at index _audioDevices.Count, which lies
        // outside the list, so BuildLocalConnectionCommand reads it as no microphone. With two
        // microphones it sits at index 2.
        AudioDeviceComboBox.Items.Add(lc4.Services.Resources.GetString("DoNotUse"));
        // Index 0 defaults to the first microphone, or to "Do not use" when no microphone was
        // found.
        AudioDeviceComboBox.SelectedIndex = 0;
        
        // Set last because selecting the first camera starts a chain.
        // LocalDeviceComboBox_SelectionChanged fills the formats and selects the first, that fills
        // the sizes, and that applies the frame rates, so one assignment fills every control.
        LocalDeviceComboBox.SelectedIndex = 0;
    }

    private void PopulateFormatOptions(VideoCaptureDevice device)
    {
        // The format choice is reset so ValidateLocal fails until a format is selected for this
        // device.
        _selectedDevice = device;
        _selectedFormat = null;
        FormatComboBox.Items.Clear();
        FrameSizeComboBox.Items.Clear();

        foreach (var format in device.format_list)
            FormatComboBox.Items.Add(format.name);

        if (FormatComboBox.Items.Count > 0)
            FormatComboBox.SelectedIndex = 0;
    }

    private void PopulateSizeOptions(CaptureFormat format)
    {
        _selectedFormat = format;
        FrameSizeComboBox.Items.Clear();

        // Widest size first, so index 0 selects it. Widths 640, 1920 and 1280 become 1920, 1280,
        // 640, and equal widths keep their reported order.
        _sortedSizeList = format.size_list
            .OrderByDescending(size => size.width).ToList();
        foreach (var size in _sortedSizeList)
            FrameSizeComboBox.Items.Add($"{size.width} x {size.height}");

        if (FrameSizeComboBox.Items.Count > 0)
            FrameSizeComboBox.SelectedIndex = 0;
    }

    private void ApplyFpsOptions(CaptureSize size)
    {
        // With no reported rates, the hint is blanked and the NumberBox keeps its previous range
        // and value.
        if (size.fps_list.Count == 0)
        {
            MaxFrameRateHintTextBlock.Text = "";
            return;
        }

        // Limits the NumberBox to the reported range and defaults to the fastest rate. For rates
        // 5, 15 and 30, the range is 5 to 30 and the value is 30.
        var maxFps = size.fps_list.Max();
        var minFps = size.fps_list.Min();
        FrameRateNumberBox.Maximum = maxFps;
        FrameRateNumberBox.Minimum = minFps;
        FrameRateNumberBox.Value = maxFps;
        // The "0.#" format prints whole values without a decimal point and keeps one decimal
        // otherwise.
        MaxFrameRateHintTextBlock.Text = $"{lc4.Services.Resources.GetString("Max")} {maxFps:0.#} fps";
    }

    // Windows: DirectShow device name
    // ffmpeg input: -f dshow -vcodec mjpeg -video_size 2944x1656 -i video="Brio 500"
    //               -f dshow -vcodec mjpeg -video_size 2944x1656 -i video="Brio 500":audio="マイク (Samson Go Mic Connect)"
    //               -f lavfi -i anullsrc
    private ConnectCameraResult BuildResultForWindows(
        VideoCaptureDevice videoDevice, CaptureFormat format, CaptureSize size,
        int fps, int bitrate, int gop, AudioCaptureDevice? audioDevice)
    {
        // Video input
        string pixelFormatText = format.name switch
        {
            var f when f == null => "",
            var f when CompressedInputFormats.Contains(f) => "-vcodec " + f + " ",
            var f => "-pixel_format " + f + " "
        };
        // pixelFormatText is empty for a null name, "-vcodec mjpeg " for a compressed name such as
        // mjpeg, and "-pixel_format yuyv422 " for a raw name. Each non-empty form ends in a space
        // so the next option follows directly.
        var inputVideoCaptureFormatText = pixelFormatText;
        // No frame rate is passed to DirectShow here; the rate is forced on the output by the -r
        // option prefixed to the encode command below.
        var inputCommand = $"-f dshow " +
            $"{inputVideoCaptureFormatText}" +
            $"-video_size {size.width}x{size.height} " +
            $"-i video=\"{videoDevice.name}\"";
        // A chosen microphone is joined to the same -i argument as an :audio= suffix, so
        // DirectShow opens video and audio as one input. Otherwise the silent source is added as a
        // second input.
        inputCommand += audioDevice != null
            ? ":audio=\"" + audioDevice!.device_name + "\""
            : " " + ConnectCameraPanel.FfmpegLocalCommand.AudioNullInput;

        // Encode option
        var encodeCommand = Regex.Replace(
            ConnectCameraPanel.FfmpegLocalCommand.EncodeCommandLocal,
            @"-b:v \S+", $"-b:v {bitrate}k");
        // Together with the bitrate replacement above, these rewrite the template values. With
        // bitrate 3000 and gop 60, the command holds "-b:v 3000k", "-g 60" and "-keyint_min 60",
        // which gives a keyframe exactly every 60 frames.
        encodeCommand = Regex.Replace(encodeCommand, @"-g \d+", $"-g {gop}");
        encodeCommand = Regex.Replace(encodeCommand, @"-keyint_min \d+", $"-keyint_min {gop}");
        encodeCommand = $"-r {fps} " + encodeCommand;

        // Camera description
        var description = $"{size.width}x{size.height} {fps}fps H.264 {bitrate}Kbps " +
            $"[input {format.name}]";
        // For 1280x720 at 30 fps, 1024 kbit/s and input mjpeg, the text reads "1280x720 30fps
        // H.264 1024Kbps [input mjpeg]". On Windows the audio entry records the microphone's
        // device name.
        var cameraDescription = new InputDescription
        {
            video = videoDevice.name,
            video_encod_config = description,
        };
        if (audioDevice != null)
        {
            cameraDescription.audio = audioDevice.device_name;
        }

        return new ConnectCameraResult
        {
            Type = InputVideoType.Local,
            InputCommand = inputCommand,
            EncodeCommand = encodeCommand,
            Description = cameraDescription
        };
    }

    // Linux: V4L2 device path
    // ffmpeg input: -f v4l2 -input_format mjpeg -video_size 2944x1656 -framerate 30 -i /dev/video0 -f alsa -i plughw:2,0
    private ConnectCameraResult BuildResultForLinux(
        VideoCaptureDevice videoDevice, CaptureFormat format, CaptureSize size,
        int fps, int bitrate, int gop, AudioCaptureDevice? audioDevice)
    {
        // Video input
        var inputFormat = ResolveInputFormat(format);
        // When the code has no known input format, the option is left out entirely.
        var inputFormatArg = inputFormat != null ? "-input_format " + inputFormat + " " : "";
        // The frame rate is requested from the V4L2 device on the input side with -framerate, so
        // unlike the Windows command no -r is added to the encode options.
        var inputCommand = $"-f v4l2 {inputFormatArg}" +
            $"-video_size {size.width}x{size.height} " +
            $"-framerate {fps} -i {videoDevice.path}";
        // ALSA addresses the microphone by card and device number, so card 1, device 3 gives
        // plughw:1,3.
        inputCommand += audioDevice != null
            ? $" -f alsa -i plughw:{audioDevice.card},{audioDevice.device}"
            : " " + ConnectCameraPanel.FfmpegLocalCommand.AudioNullInput;

        // Encode option
        var encodeCommand = Regex.Replace(
            ConnectCameraPanel.FfmpegLocalCommand.EncodeCommandLocal,
            @"-b:v \S+", $"-b:v {bitrate}k");
        // The same placeholder rewrites as in the Windows builder.
        encodeCommand = Regex.Replace(encodeCommand, @"-g \d+", $"-g {gop}");
        encodeCommand = Regex.Replace(encodeCommand, @"-keyint_min \d+", $"-keyint_min {gop}");

        // Camera description
        var description = $"{size.width}x{size.height} {fps}fps H.264 {bitrate}Kbps " +
            $"[input {format.name}]";
        var cameraDescription = new InputDescription
        {
            video = videoDevice.name,
            video_encod_config = description
        };
        if (audioDevice != null)
        {
            // On Linux the description records the sound card name rather than the device name.
            cameraDescription.audio = audioDevice.card_name;
        }

        return new ConnectCameraResult
        {
            Type = InputVideoType.Local,
            InputCommand = inputCommand,
            EncodeCommand = encodeCommand,
            Description = cameraDescription
        };
    }

    /// <summary>
    /// Returns null when no device, format or size is selected. ValidateLocal rejects an empty
    /// frame rate or bitrate, so the defaults of 10 fps and 1024 kbit/s apply only if this runs
    /// without validation.
    /// </summary>
    private ConnectCameraResult? BuildLocalConnectionCommand()
    {
        if (_selectedDevice == null || _selectedFormat == null)
            return null;
        var sizeSelected = FrameSizeComboBox.SelectedIndex;
        if (sizeSelected < 0 || sizeSelected >= _sortedSizeList.Count)
            return null;
        var size = _sortedSizeList[sizeSelected];
        var fps = double.IsNaN(FrameRateNumberBox.Value) ? 10 : (int)Math.Round(FrameRateNumberBox.Value);
        var bitrate = double.IsNaN(EncodeBitrateNumberBox.Value) ? 1024 : (int)Math.Round(EncodeBitrateNumberBox.Value);
        // The GOP is two seconds of frames, so 30 fps gives a keyframe interval of 60.
        var gop = fps * 2;

        AudioCaptureDevice? audioDevice = null;
        var selectedAudio = AudioDeviceComboBox.SelectedIndex;
        // An index past the list, such as the trailing "Do not use" item, leaves audioDevice null
        // and selects the silent source.
        if (selectedAudio >= 0 && selectedAudio < _audioDevices.Count)
            audioDevice = _audioDevices[selectedAudio];

        // Any platform other than Windows gets the V4L2 and ALSA command.
        if (_targetDevice.Platform == OSPlatform.Windows)
        {
            return BuildResultForWindows(_selectedDevice, _selectedFormat, size,
                fps, bitrate, gop, audioDevice);
        }
        else
        {
            return BuildResultForLinux(_selectedDevice, _selectedFormat, size,
                fps, bitrate, gop, audioDevice);
        }
    }

    /// <summary>
    /// Checks the same selections that BuildLocalConnectionCommand needs, so once this passes that
    /// method returns a result.
    /// </summary>
    private bool ValidateLocal()
    {
        if (_selectedDevice == null || _selectedFormat == null)
        {
            ShowError(lc4.Services.Resources.GetString("PleaseSelectCamera"));
            return false;
        }
        var sizeSelected = FrameSizeComboBox.SelectedIndex;
        if (sizeSelected < 0 || sizeSelected >= _sortedSizeList.Count)
        {
            ShowError(lc4.Services.Resources.GetString("PleaseSelectResolution"));
            return false;
        }
        // An empty NumberBox reports NaN, which counts as missing here; zero and negative values
        // are rejected as well.
        var frameRate = FrameRateNumberBox.Value;
        if (double.IsNaN(frameRate) || frameRate <= 0)
        {
            ShowError(lc4.Services.Resources.GetString("PleaseEnterFramerate"));
            return false;
        }
        var bitrate = EncodeBitrateNumberBox.Value;
        if (double.IsNaN(bitrate) || bitrate <= 0)
        {
            ShowError(lc4.Services.Resources.GetString("PleaseEnterEncodeBitrate"));
            return false;
        }

        return true;
    }

    private void OnConfirmLocal()
    {
        // Throws when the selections are missing; OnConfirm logs and swallows the exception.
        var connectResult = BuildLocalConnectionCommand()
            ?? throw new InvalidOperationException("Validation is incomplete.");

        Result = connectResult;
    }

    // ONVIF

    private async void OnvifDeviceComboBox_SelectionChanged(
        object sender, SelectionChangedEventArgs e)
    {
        // Choosing a camera hides everything below the picker and drops the old choice, so nothing
        // from the previous camera stays visible.
        OnvifCredentialsPanel.Visibility = Visibility.Collapsed;
        OnvifProfilePanel.Visibility = Visibility.Collapsed;
        ProfileDetailPanel.Visibility = Visibility.Collapsed;
        _selectedOnvifCamera = null;

        var selected = OnvifDeviceComboBox.SelectedIndex;
        if (selected < 0 || selected >= _onvifCameras.Count)
            return;

        _selectedOnvifCamera = _onvifCameras[selected];

        // A camera that needs login waits for credentials and the fetch button. Any other camera
        // fetches its profiles at once with empty credentials.
        if (_selectedOnvifCamera.need_login)
        {
            OnvifUserNameTextBox.Text = string.Empty;
            OnvifPasswordBox.Password = string.Empty;
            OnvifPasswordTextBox.Text = string.Empty;
            OnvifCredentialsPanel.Visibility = Visibility.Visible;
        }
        else
        {
            ShowLoading(lc4.Services.Resources.GetString("RetrievingProfile"));
            try
            {
                await FetchOnvifProfilesAsync(_selectedOnvifCamera, string.Empty, string.Empty);
                // Shown even when fetching fails, because FetchOnvifProfilesAsync reports errors
                // itself rather than throwing.
                OnvifProfilePanel.Visibility = Visibility.Visible;
            }
            finally
            {
                HideLoading();
            }
        }
    }

    private async void RefreshOnvifDevicesButton_Click(
        object sender, RoutedEventArgs e)
    {
        ShowLoading(lc4.Services.Resources.GetString("SearchingForONVIFDevices"));
        try
        {
            await SearchOnvifDevicesAsync();
        }
        finally
        {
            HideLoading();
        }
    }

    private async void FetchProfilesButton_Click(
        object sender, RoutedEventArgs e)
    {
        if (_selectedOnvifCamera == null)
            return;

        var user = OnvifUserNameTextBox.Text;
        // Only the visible password control holds the current text, so the checkbox decides which
        // one to read.
        var pass = ShowOnvifPasswordCheckBox.IsChecked == true
            ? OnvifPasswordTextBox.Text
            : OnvifPasswordBox.Password;
        ShowLoading(lc4.Services.Resources.GetString("RetrievingProfile"));
        try
        {
            await FetchOnvifProfilesAsync(_selectedOnvifCamera, user, pass);
            OnvifProfilePanel.Visibility = Visibility.Visible;
        }
        finally
        {
            HideLoading();
        }
    }

    private void OnvifProfileComboBox_SelectionChanged(
        object sender, SelectionChangedEventArgs e)
    {
        var selected = OnvifProfileComboBox.SelectedIndex;
        // Index -1 occurs after the profile list is cleared, or when only the placeholder is
        // present.
        if (selected < 0 || selected >= _onvifProfiles.Count)
        {
            _selectedOnvifProfile = null;
            ProfileDetailPanel.Visibility = Visibility.Collapsed;
            return;
        }

        _selectedOnvifProfile = _onvifProfiles[selected];
        ApplyProfileDetails(_selectedOnvifProfile);
        ProfileDetailPanel.Visibility = Visibility.Visible;
    }

    private void ShowOnvifPasswordCheckBox_CheckedChanged(
        object sender, RoutedEventArgs e)
    {
        // Copies the text between the masked and plain controls on each switch, so the typed
        // password survives the toggle.
        if (ShowOnvifPasswordCheckBox.IsChecked == true)
        {
            OnvifPasswordTextBox.Text = OnvifPasswordBox.Password;
            OnvifPasswordBox.Visibility = Visibility.Collapsed;
            OnvifPasswordTextBox.Visibility = Visibility.Visible;
        }
        else
        {
            OnvifPasswordBox.Password = OnvifPasswordTextBox.Text;
            OnvifPasswordTextBox.Visibility = Visibility.Collapsed;
            OnvifPasswordBox.Visibility = Visibility.Visible;
        }
    }

    private void OnvifTranscodeEnableSwitch_Toggled(object sender, RoutedEventArgs e)
    {
        if (sender is ToggleSwitch toggle)
        {
            // The transcode options are shown only while the switch is on; ValidateOnvif and
            // OnConfirmOnvif read the same switch.
            OnvifTranscodePanel.Visibility = toggle.IsOn ? Visibility.Visible : Visibility.Collapsed;
        }
    }

    /// <summary>
    /// If the call fails, the camera list and picker keep their previous contents.
    /// </summary>
    private async Task SearchOnvifDevicesAsync()
    {
        OnvifCameras result;
        try
        {
            result = await EllefenApiClient.SearchOnvifCamerasAsync(_targetDevice.Session!);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "ConnectCameraPopup.SearchOnvifDevicesAsync failed.");
            ShowError(lc4.Services.Resources.GetString("OperationCouldNotBeCompleted"));
            return;
        }

        _onvifCameras = result.cameras;
        OnvifDeviceComboBox.Items.Clear();
        OnvifCredentialsPanel.Visibility = Visibility.Collapsed;
        OnvifProfilePanel.Visibility = Visibility.Collapsed;
        ProfileDetailPanel.Visibility = Visibility.Collapsed;

        // Unlike the local search, nothing is selected here, not even the placeholder. The user
        // must choose a camera, and that choice starts the login or profile step.
        if (_onvifCameras.Count == 0)
        {
            OnvifDeviceComboBox.Items.Add(new ComboBoxItem { Content = lc4.Services.Resources.GetString("NoDevicesFound"), IsEnabled = false });
            return;
        }

        // Entries are added in list order so the picker index maps onto _onvifCameras.
        foreach (var camera in _onvifCameras)
            OnvifDeviceComboBox.Items.Add(
                camera.name + " (" + camera.address + ")");
    }

    /// <summary>
    /// If the call fails, the previous profile list stays and the error appears in the info bar. On
    /// success, the profile choice is reset, the credentials panel is hidden, and the first profile
    /// is selected, which triggers OnvifProfileComboBox_SelectionChanged to show its details.
    /// </summary>
    private async Task FetchOnvifProfilesAsync(
        OnvifCamera camera, string user, string password)
    {
        OnvifProfiles result;
        try
        {
            result = await EllefenApiClient.LoadOnvifProfilesAsync(
                _targetDevice.Session!, camera, user, password);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "ConnectCameraPopup.SearchOnvifDevicesAsync failed.");
            ShowError(lc4.Services.Resources.GetString("OperationCouldNotBeCompleted"));
            return;
        }

        _onvifProfiles = result.profiles;
        OnvifProfileComboBox.Items.Clear();
        ProfileDetailPanel.Visibility = Visibility.Collapsed;
        _selectedOnvifProfile = null;

        // With no profiles, the placeholder stays unselected, so _selectedOnvifProfile remains
        // null and ValidateOnvif asks for a profile.
        if (_onvifProfiles.Count == 0)
        {
            OnvifProfileComboBox.Items.Add(new ComboBoxItem { Content = lc4.Services.Resources.GetString("NoProfilesFound"), IsEnabled = false });
            return;
        }

        foreach (var profile in _onvifProfiles)
            OnvifProfileComboBox.Items.Add(profile.name);

        OnvifCredentialsPanel.Visibility = Visibility.Collapsed;
        OnvifProfileComboBox.SelectedIndex = 0;
    }

    private void ApplyProfileDetails(OnvifProfile profile)
    {
        ProfileVideoResolutionTextBlock.Text =
            $"{profile.video_width} x {profile.video_height}";
        ProfileVideoFrameRateTextBlock.Text = $"{profile.video_framerate} fps";
        ProfileVideoCodecTextBlock.Text = profile.video_codec;
        ProfileAudioCodecTextBlock.Text = profile.audio_codec;
        // PTZ support is shown from whether the profile carries a PTZ configuration, the same test
        // OnConfirmOnvif uses to build PTZConfiguration.
        PtzSupportTextBlock.Text = lc4.Services.Resources.GetString(
            profile.ptz_config != null
                ? "Enable"
                : "Disable");
    }

    private bool ValidateOnvif()
    {
        if (_selectedOnvifCamera == null)
        {
            ShowError(lc4.Services.Resources.GetString("PleaseSelectCamera"));
            return false;
        }
        // Only the user name is required; an empty password is accepted.
        if (_selectedOnvifCamera.need_login
            && string.IsNullOrWhiteSpace(OnvifUserNameTextBox.Text))
        {
            ShowError(lc4.Services.Resources.GetString("PleaseEnterUser"));
            return false;
        }
        if (_selectedOnvifProfile == null)
        {
            ShowError(lc4.Services.Resources.GetString("PleaseSelectProfile"));
            return false;
        }
        // The transcode settings are checked only while the switch is on. A null message from the
        // panel falls back to "ERROR".
        if (OnvifTranscodeEnableSwitch.IsOn)
        {
            var (isValid, errorMessage) = OnvifTranscodePanel.Validate();
            if (!isValid)
            {
                ShowError(errorMessage ?? "ERROR");
                return false;
            }
        }
        return true;
    }

    private void OnConfirmOnvif()
    {
        if (_selectedOnvifCamera == null || _selectedOnvifProfile == null)
            throw new InvalidOperationException("Validation is incomplete.");

        var camera = _selectedOnvifCamera;
        var profile = _selectedOnvifProfile;
        var user = OnvifUserNameTextBox.Text;
        // As in FetchProfilesButton_Click, the password is read from whichever control is visible.
        var pass = ShowOnvifPasswordCheckBox.IsChecked == true
            ? OnvifPasswordTextBox.Text
            : OnvifPasswordBox.Password;
        // new Uri throws on a malformed streaming URL, and OnConfirm catches and logs that
        // exception.
        var uri = new Uri(profile.streaming_url);
        var transcode = OnvifTranscodeEnableSwitch.IsOn;

        var url = uri.Scheme + "://";
        if (camera.need_login)
            url += Uri.EscapeDataString(user) + ":" + Uri.EscapeDataString(pass) + "@";
        url += uri.Authority + uri.PathAndQuery;

        Result.Type = InputVideoType.Onvif;
        // The URL follows -i without quotes.
        Result.InputCommand = "-i " + url;
        Result.EncodeCommand = transcode
            ? OnvifTranscodePanel.BuildEncodeCommand() : RTSP_ENCODE_COMMAND;
        Result.Description = new InputDescription
        {
            path = url,
            video_encod_config = transcode ? "Enable H.264 transcode" : ""
        };
        // The PTZ settings carry the camera's service host, the credentials and the profile and
        // configuration tokens. Zoom counts as available only when both zoom limits are present,
        // and the whole PTZ configuration is stored as JSON in config.
        if (profile.ptz_config != null)
        {
            Result.PTZConfiguration = new PTZConfiguration
            {
                service_host = camera.service_host,
                user = user,
                pass = pass,
                profile_token = profile.profile_token,
                configuration_token = profile.ptz_config.configuration_token,
                enable_zoom = profile.ptz_config.zoom_max != null
                    && profile.ptz_config.zoom_min != null,
                config = JsonSerializer.Serialize(profile.ptz_config)
            };
        }
    }

    // RTSP

    private void RtspTranscodeEnableSwitch_Toggled(object sender, RoutedEventArgs e)
    {
        if (sender is ToggleSwitch toggle)
        {
            RtspTranscodePanel.Visibility = toggle.IsOn ? Visibility.Visible : Visibility.Collapsed;
        }
    }

    private bool IsRtspUrl(string? url)
    {
        if (string.IsNullOrWhiteSpace(url))
            return false;
        if (url.Trim().Any(c => char.IsWhiteSpace(c) || c == '"'))
            return false;
        return Uri.TryCreate(url, UriKind.Absolute, out var uri) &&
            (uri.Scheme.Equals("rtsp", StringComparison.OrdinalIgnoreCase) ||
             uri.Scheme.Equals("rtsps", StringComparison.OrdinalIgnoreCase));
    }

    private bool ValidateRtsp()
    {
        var input = RtspUrlTextBox.Text;

        if (!IsRtspUrl(input))
        {
            ShowError(lc4.Services.Resources.GetString("PleaseEnterValidRTSPUrl"));
            return false;
        }
        if (RtspTranscodeEnableSwitch.IsOn)
        {
            var (isValid, errorMessage) = RtspTranscodePanel.Validate();
            if (!isValid)
            {
                ShowError(errorMessage ?? "ERROR");
                return false;
            }
        }

        return true;
    }

    private void OnConfirmRtsp()
    {
        // Trimmed here to match the check, which allowed surrounding whitespace.
        var input = RtspUrlTextBox.Text.Trim();
        var transcode = RtspTranscodeEnableSwitch.IsOn;
        Result.Type = InputVideoType.Rtsp;
        Result.InputCommand = "-i " + input;
        // With transcoding on, the panel's own encode arguments are used; otherwise the video is
        // copied unchanged.
        Result.EncodeCommand = transcode
            ? RtspTranscodePanel.BuildEncodeCommand() : RTSP_ENCODE_COMMAND;
        Result.Description = new InputDescription
        {
            path = input,
            video_encod_config = transcode ? "Enable H.264 transcode" : ""
        };
    }

    /// <summary>
    /// Changing the target resets the connection type to none, which hides the panels holding lists
    /// loaded for the previous device. The user must pick a type again to search the new device.
    /// </summary>
    private void TargetDeviceComboBox_SelectionChanged(
        object sender, SelectionChangedEventArgs e)
    {
        var selected = TargetDeviceComboBox.SelectedIndex;
        if (selected < 0 || selected >= _devices.Length)
            return;

        _targetDevice = _devices[selected];
        ConnectionTypeComboBox.SelectedIndex = -1;
    }
}
