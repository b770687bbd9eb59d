using System.Reflection;
using lc4.Models;
using lc4.Views.Dialogs;
using lc4.Views.LicenseActivation;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Serilog;

namespace lc4.Views.About;

/// <summary>
/// Version, the local box's licence and the way into licence activation.
/// </summary>
public sealed partial class AboutPage : Page
{
    public AboutPage()
    {
        InitializeComponent();
        VersionText.Text = "ver " + (Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "");
        LicenseActivationButton.Content = Services.Resources.GetString("LicenseActivation");
    }

    private void Page_Loaded(object sender, RoutedEventArgs e)
    {
        ShowLicense(App.LicenseInfo);
        App.LicenseInfoChanged += App_LicenseInfoChanged;
    }

    private void Page_Unloaded(object sender, RoutedEventArgs e)
    {
        App.LicenseInfoChanged -= App_LicenseInfoChanged;
    }

    private void App_LicenseInfoChanged(object? sender, LicenseInfo info)
    {
        DispatcherQueue.TryEnqueue(() => ShowLicense(info));
    }

    private void ShowLicense(LicenseInfo? info)
    {
        LicenseText.Text = info == null ? "" : MainWindow.DescribeLicense(info);
    }

    private void LicenseActivationButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            LicenseActivationWindow.Open(App.LocalDevice);
        }
        catch (InvalidOperationException ex)
        {
            // The local box has not been connected.
            Log.Error(ex, "AboutPage: no local device for licence activation.");
            Popup.ShowError(Services.Resources.GetString("OperationCouldNotBeCompleted"), xamlRoot: XamlRoot);
        }
    }
}
