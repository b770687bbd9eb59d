using System.Diagnostics;

namespace MisaTro.Util;

/// <summary>
/// 電源操作とアップデーターの起動 (Linux)、コマンドの出力の読み取り。shutdown/reboot は PATH 上のコマンド、
/// アップデーターは UPDATER_PATH のプログラム (未設定なら起動しない)。
/// </summary>
public static class SystemCommand
{
    /// <summary>
    /// This does not wait for the command. Disposing p does not stop the started process. The ID is
    /// logged empty if Start returns null.
    /// </summary>
    private static void Run(string fileName, params string[] args)
    {
        var psi = new ProcessStartInfo(fileName) { UseShellExecute = false };
        foreach (var arg in args) psi.ArgumentList.Add(arg);
        using var p = Process.Start(psi);
        Log.Info($"Run {fileName} {string.Join(' ', args)} (ID={p?.Id})");
    }

    /// <summary>
    /// コマンドを実行し、その出力 (fromStderr なら標準エラー) を返す。起動できなければ空文字列。
    /// </summary>
    public static string ReadOutput(string fileName, bool fromStderr, params string[] args)
    {
        // Only one stream is redirected, and the other stays on this process's console.
        var psi = new ProcessStartInfo(fileName) { RedirectStandardOutput = !fromStderr, RedirectStandardError = fromStderr, UseShellExecute = false, CreateNoWindow = true };
        foreach (var arg in args) psi.ArgumentList.Add(arg);
        try
        {
            using var p = Process.Start(psi)!;
            // Reading to the end before WaitForExit keeps a full pipe from blocking the child.
            var output = (fromStderr ? p.StandardError : p.StandardOutput).ReadToEnd();
            p.WaitForExit();
            return output;
        }
        catch (Exception e)
        {
            // Any failure, including a missing executable, is logged and gives "", so callers see
            // an empty listing instead of an exception.
            Log.Error(e);
            return "";
        }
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
        // The updater is started with no arguments, and this does not wait for it.
        Run(path);
    }
}
