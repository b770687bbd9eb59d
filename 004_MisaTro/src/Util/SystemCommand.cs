using System.Diagnostics;

namespace MisaTro.Util;

/// <summary>
/// 電源操作とアップデーターの起動 (Linux)。shutdown/reboot は PATH 上のコマンド、
/// アップデーターは UPDATER_PATH のプログラム (未設定なら起動しない)。
/// </summary>
public static class SystemCommand
{
    private static void Run(string fileName, params string[] args)
    {
        var psi = new ProcessStartInfo(fileName) { UseShellExecute = false };
        foreach (var arg in args) psi.ArgumentList.Add(arg);
        using var p = Process.Start(psi);
        Log.Info($"Run {fileName} {string.Join(' ', args)} (ID={p?.Id})");
    }

    public static void Shutdown() => Run("shutdown", "-h", "now");

    public static void Reboot() => Run("reboot");

    public static void LaunchUpdater()
    {
        var path = Environment.GetEnvironmentVariable("UPDATER_PATH");
        if (string.IsNullOrEmpty(path))
        {
            Log.Warn("UPDATER_PATH is not set. Skip launching the updater.");
            return;
        }
        Run(path);
    }
}
