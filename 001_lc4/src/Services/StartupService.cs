using Microsoft.Win32;
using Serilog;

namespace lc4.Services;

/// <summary>
/// Start with Windows: the app's entry in HKCU\...\Run.
/// </summary>
public static class StartupService
{
    private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string ValueName = "LiveCapture4";

    private static string Command => $"\"{Environment.ProcessPath}\"";

    public static bool IsStartupEnabled()
    {
        using var key = Registry.CurrentUser.OpenSubKey(RunKeyPath);
        return key?.GetValue(ValueName) is string value
            && string.Equals(value, Command, StringComparison.OrdinalIgnoreCase);
    }

    public static void SetStartup(bool enable)
    {
        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(RunKeyPath, true);
            if (enable)
                key.SetValue(ValueName, Command);
            else
                key.DeleteValue(ValueName, false);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "StartupService.SetStartup failed.");
        }
    }
}
