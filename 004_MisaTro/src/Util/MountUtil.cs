using System.Diagnostics;
using System.Net;
using System.Text.Json;
using SMBLibrary;
using SMBLibrary.Client;
using BlockDevice = MisaTro.DORVOVIKComunicator.BlockDevice;

namespace MisaTro.Util;

/// <summary>
/// 録画先の確認: USB ドライブの一覧 (lsblk) と SMB 共有への接続確認 (SMBLibrary)。
/// </summary>
public static class MountUtil
{
    private static BlockDevice ToBlockDevice(JsonElement e)
    {
        // A missing key or a non-string value (lsblk gives null for an empty column) reads as "".
        // An empty mount point is then stored as null, meaning not mounted.
        string S(string key) => e.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString()!.Trim() : "";
        var dev = new BlockDevice
        {
            Name = S("name"),
            Size = S("size"),
            Type = S("type"),
            MountPoint = S("mountpoint") is { Length: > 0 } mp ? mp : null,
            Transport = S("tran"),
            Vendor = S("vendor"),
            Model = S("model"),
            FileSystem = S("fstype"),
            Label = S("label"),
        };
        if (e.TryGetProperty("children", out var children))
        {
            // Partitions are mapped the same way, at any depth.
            dev.Children = children.EnumerateArray().Select(ToBlockDevice).ToList();
        }
        return dev;
    }

    /// <summary>USB 接続のディスク (パーティションは Children)。</summary>
    public static async Task<List<BlockDevice>> ListUsbDrivesAsync()
    {
        var psi = new ProcessStartInfo("lsblk") { RedirectStandardOutput = true, UseShellExecute = false };
        // The -J option asks for JSON output. The column names must match the keys read in
        // ToBlockDevice.
        foreach (var arg in new[] { "-J", "-o", "NAME,SIZE,TYPE,MOUNTPOINT,TRAN,VENDOR,MODEL,FSTYPE,LABEL" }) psi.ArgumentList.Add(arg);
        using var p = Process.Start(psi)!;
        var output = await p.StandardOutput.ReadToEndAsync();
        // Standard output is read to the end before waiting, so a large listing cannot fill the
        // pipe and stall lsblk.
        await p.WaitForExitAsync();
        if (p.ExitCode != 0) throw new Exception($"lsblk failed! ({p.ExitCode})");

        using var doc = JsonDocument.Parse(output);
        // Only top-level disks are tested for a usb transport. Their partitions stay under them as
        // Children.
        return doc.RootElement.GetProperty("blockdevices").EnumerateArray()
            .Select(ToBlockDevice)
            .Where(d => d.Transport == "usb")
            .ToList();
    }

    /// <summary>
    /// \\host\share (または //host/share) にログインして共有に接続できれば true。
    /// </summary>
    public static Task<bool> CheckSmbConnectionAsync(string unc_path, string user, string pass) => Task.Run(() =>
    {
        // Both slash styles are accepted. For example, "//nas/rec/sub" gives nas, rec and sub, and
        // only the host and the share are used.
        var parts = unc_path.Replace('/', '\\').Split('\\', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length < 2) return false;

        var domain = "";
        if (user.Split('\\') is [var d, var u]) { domain = d; user = u; }

        var client = new SMB2Client();
        try
        {
            // A literal IP address is used directly, and any other host is passed as a name to
            // resolve. DirectTCPTransport means SMB over port 445 without NetBIOS.
            var connected = IPAddress.TryParse(parts[0], out var ip)
                ? client.Connect(ip, SMBTransportType.DirectTCPTransport)
                : client.Connect(parts[0], SMBTransportType.DirectTCPTransport);
            if (!connected) return false;
            if (client.Login(domain, user, pass) != NTStatus.STATUS_SUCCESS) return false;
            var store = client.TreeConnect(parts[1], out var status);
            store?.Disconnect();
            client.Logoff();
            // The share connection's status decides the result. The tree and the session are
            // closed before returning.
            return status == NTStatus.STATUS_SUCCESS;
        }
        catch (Exception e)
        {
            Log.Error(e);
            return false;
        }
        finally
        {
            // This runs on every path, including the early false returns.
            client.Disconnect();
        }
    });
}
