using System.Globalization;
using System.Text.RegularExpressions;

namespace MisaTro.Util;

/// <summary>
/// v4l2-ctl (v4l-utils) で映像キャプチャデバイスとその形式・解像度・fps を列挙する。
/// </summary>
public class V4L2Ctl
{
    public class Size
    {
        public uint width { get; set; }
        public uint height { get; set; }
        public List<float> fps_list { get; set; } = new();
    }

    public class Format
    {
        public uint v4l2_format_id { get; set; }
        public string name { get; set; } = "";
        public List<Size> size_list { get; set; } = new();
    }

    public class Device
    {
        public string name { get; set; } = "";
        public string path { get; set; } = "";
        public List<Format> format_list { get; set; } = new();
    }

    private static string Run(params string[] args) => SystemCommand.ReadOutput("v4l2-ctl", false, args);

    // "[0]: 'MJPG' (Motion-JPEG, compressed)" / "Size: Discrete 1280x720" / "Interval: Discrete 0.033s (30.000 fps)"
    private static readonly Regex FormatLine = new(@"^\[\d+\]: '(.{4})'");
    private static readonly Regex SizeLine = new(@"^Size: \w+ (\d+)x(\d+)");
    private static readonly Regex FpsLine = new(@"^Interval: .*\(([\d.]+) fps\)");

    private static List<Format> ListFormats(string path)
    {
        var formats = new List<Format>();
        foreach (var raw in Run("-d", path, "--list-formats-ext").Split('\n'))
        {
            // v4l2-ctl indents these lines with tabs. Trimming lets the ^ anchors match.
            var line = raw.Trim();
            Match m;
            if ((m = FormatLine.Match(line)).Success)
            {
                var fourcc = m.Groups[1].Value;
                // FourCC is packed little-endian, first character in the low byte. For example,
                // "YUYV" gives 0x56595559, the same value as V4L2's v4l2_fourcc.
                formats.Add(new Format
                {
                    name = fourcc,
                    v4l2_format_id = (uint)(fourcc[0] | fourcc[1] << 8 | fourcc[2] << 16 | fourcc[3] << 24),
                });
            }
            else if ((m = SizeLine.Match(line)).Success && formats.Count > 0)
            {
                formats[^1].size_list.Add(new Size { width = uint.Parse(m.Groups[1].Value), height = uint.Parse(m.Groups[2].Value) });
            }
            else if ((m = FpsLine.Match(line)).Success && formats.Count > 0 && formats[^1].size_list.Count > 0)
            {
                formats[^1].size_list[^1].fps_list.Add(float.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture));
            }
        }
        return formats;
    }

    /// <summary>
    /// キャプチャ形式を持つ /dev/video* ごとに1件 (メタデータ用ノードは除く)。
    /// </summary>
    public static List<Device> ListDevices()
    {
        var devices = new List<Device>();
        var name = "";
        foreach (var line in Run("--list-devices").Split('\n'))
        {
            // Device headers start at column 0, and their node paths are indented below them.
            if (line.Length == 0) continue;
            if (!char.IsWhiteSpace(line[0]))
            {
                // "HD Webcam: HD Webcam (usb-0000:00:14.0-5):"
                var title = line.TrimEnd(':');
                var idx = title.LastIndexOf(" (");
                // The bus part after the last " (" is cut off. For example, "HD Webcam: HD Webcam
                // (usb-0000:00:14.0-5)" gives "HD Webcam: HD Webcam". A title that starts with "
                // (" is kept whole.
                name = idx > 0 ? title[..idx] : title;
                continue;
            }
            var path = line.Trim();
            // /dev/media nodes are skipped here. Video nodes that list no formats are dropped by
            // the count check below.
            if (!path.StartsWith("/dev/video")) continue;
            var formats = ListFormats(path);
            if (formats.Count > 0)
            {
                devices.Add(new Device { name = name, path = path, format_list = formats });
            }
        }
        return devices;
    }
}
