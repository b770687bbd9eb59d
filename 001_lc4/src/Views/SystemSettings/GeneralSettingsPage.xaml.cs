/*
 * Settings page with a toggle that shows and changes the app's start-with-system state through
 * StartupService.
 */
using lc4.Services;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;

namespace lc4.Views.SystemSettings;

public sealed partial class GeneralSettingsPage : Page
{
    public GeneralSettingsPage()
    {
        this.InitializeComponent();
        // IsOn is set before Toggled is subscribed, so loading the current state is not written
        // back to StartupService.
        EnableStartUpToggle.IsOn = StartupService.IsStartupEnabled();
        EnableStartUpToggle.Toggled += EnableStartUpToggle_Toggled;
        this.Loaded += GeneralSettingsPage_Loaded;
    }

    private void EnableStartUpToggle_Toggled(object sender, RoutedEventArgs e)
    {
        // Set the startup state
        StartupService.SetStartup(EnableStartUpToggle.IsOn);
    }

    private void GeneralSettingsPage_Loaded(object sender, RoutedEventArgs e)
    {
    }
}
