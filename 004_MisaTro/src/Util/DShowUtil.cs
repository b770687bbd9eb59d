using System.Diagnostics;
using System.Text.RegularExpressions;

namespace MisaTro.Util;

/// <summary>
/// Windows の DirectShow デバイスを ffmpeg (-list_devices) で列挙する。
/// </summary>
public static class DShowUtil
{
    // [dshow @ 0000022] "HD Webcam" (video)
    private static readonly Regex DeviceLine = new("\"(.+)\" \\((video|audio)\\)");

    private static List<string> ListDevices(string kind)
    {
        var psi = new ProcessStartInfo(FFMpegConfig.ModulePath) { RedirectStandardError = true, UseShellExecute = false, CreateNoWindow = true };
        foreach (var arg in new[] { "-hide_banner", "-list_devices", "true", "-f", "dshow", "-i", "dummy" }) psi.ArgumentList.Add(arg);
        try
        {
            using var p = Process.Start(psi)!;
            var output = p.StandardError.ReadToEnd();
            p.WaitForExit();
            return DeviceLine.Matches(output).Where(m => m.Groups[2].Value == kind).Select(m => m.Groups[1].Value).ToList();
        }
        catch (Exception e)
        {
            Log.Error(e);
            return new();
        }
    }

    public static List<V4L2Ctl.Device> ListVideoDevices()
        => ListDevices("video").Select(n => new V4L2Ctl.Device { name = n }).ToList();

    public static List<ARecord.Device> ListAudioDevices()
        => ListDevices("audio").Select(n => new ARecord.Device { card_name = n, device_name = n }).ToList();
}
