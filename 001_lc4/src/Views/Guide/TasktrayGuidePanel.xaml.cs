/*
 * Runs the GuideStoryboard resource while the panel is loaded and stops it once the panel is
 * unloaded. If the resource is missing or is not a Storyboard, the lookup yields null and both
 * handlers do nothing.
 */
using Microsoft.UI.Composition.Interactions;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using lc4.Models;
using lc4.Services;
using lc4.Views.Dialogs;
using Serilog;
using Windows.Foundation;
using Windows.Foundation.Collections;

namespace lc4.Views.Guide;

public sealed partial class TasktrayGuidePanel : UserControl
{
    public TasktrayGuidePanel()
    {
        InitializeComponent();
    }

    Microsoft.UI.Xaml.Media.Animation.Storyboard Guide => Resources["GuideStoryboard"] as Microsoft.UI.Xaml.Media.Animation.Storyboard;
    void OnLoaded(object sender, RoutedEventArgs e)
    {
        Guide?.Begin();
    }

    void OnUnloaded(object sender, RoutedEventArgs e)
    {
        Guide?.Stop();
    }
}
