using System.Diagnostics;

namespace dorvovik.Util
{
    /// <summary>
    /// v4l2-ctl によるビデオデバイス検索
    /// </summary>
    public static class V4L2Ctl
    {
        /// <summary>
        /// Finds the first /dev/videoN listed under the device whose name (the header line of
        /// `v4l2-ctl --list-devices` up to " (" or ":") is the given name. No match throws, as
        /// ARecord.SearchCardId does.
        /// </summary>
        public static string SearchDevPath(string name)
        {
            var psi = new ProcessStartInfo("v4l2-ctl", "--list-devices")
            {
                RedirectStandardOutput = true,
                UseShellExecute = false,
                CreateNoWindow = true,
            };
            string output;
            using (var process = Process.Start(psi)!)
            {
                output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
            }

            bool inDevice = false;
            foreach (var line in output.Split('\n'))
            {
                if (line.Length == 0) continue;
                if (!char.IsWhiteSpace(line[0]))
                {
                    // e.g. "USB Camera: USB Camera (usb-0000:00:14.0-1):"
                    var header = line.TrimEnd(':');
                    int p = header.IndexOf(" (");
                    if (p >= 0) header = header.Substring(0, p);
                    inDevice = header == name || header.Split(':')[0].Trim() == name;
                }
                else if (inDevice && line.Trim().StartsWith("/dev/video"))
                {
                    return line.Trim();
                }
            }
            throw new Exception("Cloud not find video device! [" + name + "]");
        }
    }
}
