using System.Globalization;
using System.Text.RegularExpressions;

namespace MisaTro.Util;

/// <summary>
/// Windows の DirectShow デバイスを ffmpeg (-list_devices) で列挙し、映像デバイスの形式・解像度・fps を
/// -list_options で V4L2Ctl と同じ形にする (形式名は ffmpeg の vcodec / pixel_format)。
/// </summary>
public static class DShowUtil
{
    // [dshow @ 0000022] "HD Webcam" (video)
    private static readonly Regex DeviceLine = new("\"(.+)\" \\((video|audio)\\)");
    // [dshow @ 0000022]   vcodec=mjpeg  min s=1280x720 fps=5 max s=1280x720 fps=30 (tv, bt470bg/bt709/unknown, topleft)
    // [dshow @ 0000022]   pixel_format=yuyv422  min s=640x480 fps=5 max s=640x480 fps=30
    private static readonly Regex OptionLine = new(@"(?:vcodec|pixel_format)=(\S+)\s+min s=(\d+)x(\d+) fps=([\d.]+) max s=(\d+)x(\d+) fps=([\d.]+)");

    private static string Run(params string[] args) => SystemCommand.ReadOutput(FFMpegConfig.ModulePath, true, args);

    private static List<string> ListDevices(string kind)
        => DeviceLine.Matches(Run("-hide_banner", "-list_devices", "true", "-f", "dshow", "-i", "dummy"))
            .Where(m => m.Groups[2].Value == kind).Select(m => m.Groups[1].Value).ToList();

    // 1行は min s と max s の解像度 (同じことが多い) と min..max の fps。同じ形式・解像度の行はまとめる。
    private static List<V4L2Ctl.Format> ListFormats(string name)
    {
        var formats = new List<V4L2Ctl.Format>();
        foreach (Match m in OptionLine.Matches(Run("-hide_banner", "-list_options", "true", "-f", "dshow", "-i", $"video={name}")))
        {
            var format = formats.Find(f => f.name == m.Groups[1].Value);
            if (format == null) formats.Add(format = new V4L2Ctl.Format { name = m.Groups[1].Value });
            foreach (var (w, h) in new[] { (uint.Parse(m.Groups[2].Value), uint.Parse(m.Groups[3].Value)), (uint.Parse(m.Groups[5].Value), uint.Parse(m.Groups[6].Value)) })
            {
                var size = format.size_list.Find(s => s.width == w && s.height == h);
                if (size == null) format.size_list.Add(size = new V4L2Ctl.Size { width = w, height = h });
                foreach (var fps in new[] { m.Groups[4].Value, m.Groups[7].Value }.Select(f => float.Parse(f, CultureInfo.InvariantCulture)))
                {
                    if (!size.fps_list.Contains(fps)) size.fps_list.Add(fps);
                }
            }
        }
        return formats;
    }

    public static List<V4L2Ctl.Device> ListVideoDevices()
        => ListDevices("video").Select(n => new V4L2Ctl.Device { name = n, format_list = ListFormats(n) }).ToList();

    public static List<ARecord.Device> ListAudioDevices()
        => ListDevices("audio").Select(n => new ARecord.Device { card_name = n, device_name = n }).ToList();
}
