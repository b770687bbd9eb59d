using System;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace lc4.Views.Controls;

/// <summary>
/// Download button of the video player. While a download runs the button is disabled, and after
/// the given delay a progress ring replaces the icon, so a quick download does not flash it.
/// </summary>
public sealed partial class DownloadButton : UserControl
{
    private readonly DispatcherTimer _delayTimer = new();

    public event RoutedEventHandler? Clicked;

    public DownloadButton()
    {
        InitializeComponent();
        _delayTimer.Tick += (_, _) =>
        {
            _delayTimer.Stop();
            DownloadIcon.Visibility = Visibility.Collapsed;
            DownloadRing.Visibility = Visibility.Visible;
            DownloadRing.IsActive = true;
        };
    }

    private void InnerButton_Click(object sender, RoutedEventArgs e)
    {
        Clicked?.Invoke(this, e);
    }

    public void StartDownloadProcess(double delaySec)
    {
        InnerButton.IsEnabled = false;
        _delayTimer.Interval = TimeSpan.FromSeconds(Math.Max(0, delaySec));
        _delayTimer.Start();
    }

    public void StopDownloadProcess()
    {
        _delayTimer.Stop();
        DownloadRing.IsActive = false;
        DownloadRing.Visibility = Visibility.Collapsed;
        DownloadIcon.Visibility = Visibility.Visible;
        InnerButton.IsEnabled = true;
    }
}
