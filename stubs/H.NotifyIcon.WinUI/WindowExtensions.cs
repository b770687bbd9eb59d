// Stand-in for H.NotifyIcon.WinUI's WindowExtensions (package not served): Window.Hide.
using H.NotifyIcon.EfficiencyMode;
using Microsoft.UI.Xaml;

namespace H.NotifyIcon;

public static class WindowExtensions
{
    /// <summary>
    /// Hides the window (it stays alive behind the tray icon); with enableEfficiencyMode the
    /// process is put into Windows' efficiency mode while hidden.
    /// </summary>
    public static void Hide(this Window window, bool enableEfficiencyMode = true)
    {
        window.AppWindow.Hide();
        if (enableEfficiencyMode)
            EfficiencyModeUtilities.SetEfficiencyMode(true);
    }
}
