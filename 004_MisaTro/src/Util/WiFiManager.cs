/*
 * Manages Wi-Fi on Linux by running nmcli and copying NetworkManager keyfiles between
 * NMConnnectionsDir and BackupDir. Connecting saves the new profile's keyfile into BackupDir. At
 * boot the saved keyfiles are copied back and NetworkManager is reloaded, so saved networks come
 * back. Disconnecting deletes both the connection and its backup. Scanning and status checks parse
 * nmcli's terse colon-separated output. The two directory fields are shared static state that the
 * callers set.
 */
using System.Diagnostics;

namespace MisaTro.Util;

[System.Runtime.Versioning.SupportedOSPlatform("linux")]
internal class WiFiManager
{
    public static string NMConnnectionsDir = "/etc/NetworkManager/system-connections";
    public static string BackupDir = "";

    /// <summary>
    /// Each argument goes through ArgumentList, so it reaches nmcli as a separate argument without
    /// shell quoting, even when an SSID or password contains spaces. Stdout is read to its end
    /// before stderr, and the exit code comes back with both outputs trimmed.
    /// </summary>
    private static async Task<(int ExitCode, string Stdout, string Stderr)> RunAsync(string cmd, params string[] args)
    {
        var psi = new ProcessStartInfo(cmd)
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
        };
        foreach (string arg in args)
            psi.ArgumentList.Add(arg);
        using var proc = Process.Start(psi)!;
        string stdout = await proc.StandardOutput.ReadToEndAsync();
        string stderr = await proc.StandardError.ReadToEndAsync();
        await proc.WaitForExitAsync();
        return (proc.ExitCode, stdout.Trim(), stderr.Trim());
    }

    /// <summary>
    /// Does nothing unless BackupDir exists and holds at least one .nmconnection file. Otherwise
    /// every backup overwrites the keyfile of the same name, and a single reload makes
    /// NetworkManager read them.
    /// </summary>
    public static async Task InitializeOnBootAsync()
    {
        Log.Info("Checking backup...");

        if (!Directory.Exists(BackupDir))
        {
            Log.Info("There is no backup. Skip.");
            return;
        }

        string[] backupFiles = Directory.GetFiles(BackupDir, "*.nmconnection");
        if (backupFiles.Length == 0)
        {
            Log.Info("There is no backup. Skip.");
            return;
        }

        Directory.CreateDirectory(NMConnnectionsDir);
        foreach (string backupPath in backupFiles)
        {
            string destPath = Path.Combine(NMConnnectionsDir, Path.GetFileName(backupPath));
            File.Copy(backupPath, destPath, overwrite: true);
            // Limits the restored keyfile to owner read and write, the mode NetworkManager expects
            // for keyfiles that hold secrets.
            File.SetUnixFileMode(destPath, UnixFileMode.UserWrite | UnixFileMode.UserRead);
            Log.Info($"Restore: {Path.GetFileName(backupPath)}");
        }

        var (code, _, stderr) = await RunAsync("nmcli", "connection", "reload");
        if (code == 0)
        {
            Log.Info("Complete to reload nmcil.");
        }
        else
        {
            // A failed reload throws even though the files have already been copied.
            throw new Exception($"Fail to reload nmcil!: {stderr}");
        }
    }

    /// <summary>
    /// Deletes any existing profile named after the SSID first, then connects and throws on a
    /// non-zero exit. It then turns on autoconnect and copies the new keyfile into BackupDir.
    /// </summary>
    public static async Task ConnectAndBackupAsync(string ssid, string password)
    {
        // The exit code is ignored, so having no earlier profile does not stop the connect.
        await RunAsync("nmcli", "connection", "delete", ssid);

        var connectResult = await RunAsync("nmcli", "dev", "wifi", "connect", ssid, "password", password);
        if (connectResult.ExitCode != 0) throw new Exception($"Fail to connect! {ssid} : {connectResult.Stderr}");

        // The result of this call is not checked.
        await RunAsync("nmcli", "connection", "modify", ssid, "connection.autoconnect", "yes");
        BackupProfile(ssid);
    }

    private static void BackupProfile(string ssid)
    {
        // The keyfile is expected to be named after the SSID. Otherwise the first file whose name
        // contains the SSID is used, and when several match, the order from GetFiles decides.
        string profilePath = Path.Combine(NMConnnectionsDir, $"{ssid}.nmconnection");
        if (!File.Exists(profilePath))
        {
            string? fallback = Directory.GetFiles(NMConnnectionsDir, "*.nmconnection")
                .FirstOrDefault(f => Path.GetFileName(f).Contains(ssid));

            if (fallback is null)
                throw new Exception($"Fail to backup! {ssid} : Cloud not find {profilePath}!");

            profilePath = fallback;
        }

        // Creates BackupDir on the first backup; nothing changes if it already exists.
        Directory.CreateDirectory(BackupDir);
        string backupPath = Path.Combine(BackupDir, Path.GetFileName(profilePath));
        File.Copy(profilePath, backupPath, overwrite: true);
        File.SetUnixFileMode(backupPath, UnixFileMode.UserWrite | UnixFileMode.UserRead);
        Log.Info($"Complete to backup : {backupPath}");
    }

    /// <summary>
    /// With a null ssid, the current Wi-Fi connection is used, and the method returns silently when
    /// nothing is connected. If the nmcli delete fails, it throws before the backup is removed, so
    /// the backup stays.
    /// </summary>
    public static async Task DisconnectAsync(string? ssid = null)
    {
        if (ssid is null)
        {
            var (isConnected, current, _) = await GetConnectionStatusAsync();
            if (!isConnected || current is null)
                return;
            ssid = current;
        }

        var (code, _, stderr) = await RunAsync("nmcli", "connection", "delete", ssid);
        if (code != 0)
            throw new Exception($"Fail to disconnect! {ssid} : {stderr}");

        DeleteBackup(ssid);
        Log.Info($"Complete to disconnect : {ssid}");
    }

    /// <summary>
    /// Removes at most one backup. An exact name match comes first, then a substring match: for
    /// ssid "Home", "Home.nmconnection" is chosen over "Home2.nmconnection". With no match, nothing
    /// is deleted.
    /// </summary>
    private static void DeleteBackup(string ssid)
    {
        var backupPath = Directory.GetFiles(BackupDir, "*.nmconnection")
            .FirstOrDefault(f => Path.GetFileNameWithoutExtension(f) == ssid)    // 파일명과 SSID 완전 일치
            ?? Directory.GetFiles(BackupDir, "*.nmconnection")
                .FirstOrDefault(f => Path.GetFileName(f).Contains(ssid));        // 부분 일치 fallback

        if (backupPath == null)
            return;

        File.Delete(backupPath);
    }

    public static async Task<WiFiNetwork[]> ScanAsync()
    {
        await RunAsync("nmcli", "dev", "wifi", "rescan"); // 스캔 트리거
        // Waits two seconds so that results from the rescan can arrive before the list is read.
        await Task.Delay(2000);

        var (_, stdout, _) = await RunAsync("nmcli", "-t", "-f", "SSID,SECURITY,SIGNAL", "dev", "wifi", "list");

        return stdout.Split('\n', StringSplitOptions.RemoveEmptyEntries)
            .Select(line =>
            {
                // NOTE: Reverse puting is safer.
                // When SSID contains ':' (Ex: "Hotel:Free WiFi"), forward split would break.
                var parts = line.Split(':');
                if (parts.Length < 3) return null;
                // Fields are taken from the end because the SSID may hold ':', which nmcli -t
                // escapes as "\:". For "a\:b:WPA2:72", the signal is 72, security is "WPA2" and
                // the SSID is "a:b".
                string signalStr = parts[^1];
                string security = parts[^2];
                string ssid = string.Join(":", parts[..^2]).Replace("\\:", ":");

                // nmcli shows "--" for open networks, so an empty or "--" security field means no
                // password is needed.
                bool requiresPassword = !string.IsNullOrWhiteSpace(security) && security != "--";
                bool parsed = int.TryParse(signalStr, out int parsedSignal);
                // A signal that cannot be parsed counts as 0.
                int signal = parsed ? parsedSignal : 0;
                // Entries with an empty SSID are dropped. After that, DistinctBy keeps the first
                // entry for each SSID, and the list is sorted strongest first.
                return string.IsNullOrEmpty(ssid) ? null : new WiFiNetwork(ssid, requiresPassword, signal);
            })
            .Where(n => n != null)
            .Select(n => n!)
            .DistinctBy(n => n.SSID)
            .OrderByDescending(n => n.SignalStrength)
            .ToArray();
    }

    /// <summary>
    /// Uses the first device whose TYPE is wifi. The state must be exactly "connected", and the
    /// returned ssid is the CONNECTION field, with the nmcli "\:" escape turned back into ":".
    /// </summary>
    public static async Task<(bool isConnected, string? ssid, string? ip)> GetConnectionStatusAsync()
    {
        var (code, stdout, _) = await RunAsync("nmcli", "-t", "-f", "DEVICE,TYPE,STATE,CONNECTION", "dev", "status");
        if (code != 0) return (false, null, null);

        string? line = stdout.Split('\n', StringSplitOptions.RemoveEmptyEntries)
                              .FirstOrDefault(l => l.Split(':')[1] == "wifi");
        if (line is null) return (false, null, null);

        var parts = line.Split(':');
        string device = parts[0];
        string state = parts[2];
        // Joins everything after the third field, so a connection name that contains colons is
        // kept whole.
        string ssid = string.Join(":", parts[3..]).Replace("\\:", ":");

        if (state != "connected")
            return (false, null, null);

        var (_, ipOut, _) = await RunAsync("nmcli", "-t", "-f", "IP4.ADDRESS", "dev", "show", device);
        string? ip = ipOut.Split('\n', StringSplitOptions.RemoveEmptyEntries)
                            .Select(l => l.Split(':').ElementAtOrDefault(1))
                            .FirstOrDefault(x => !string.IsNullOrEmpty(x))
                            ?.Split('/')[0];

        return (true, ssid, ip);
    }

    /// <summary>
    /// One scan result. SignalStrength is nmcli's SIGNAL value, or 0 when it could not be parsed.
    /// </summary>
    public record WiFiNetwork(string SSID, bool RequiresPassword, int SignalStrength);
}
