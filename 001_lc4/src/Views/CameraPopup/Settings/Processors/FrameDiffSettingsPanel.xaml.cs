/*
 * A WinUI panel that exposes its frame-difference view model as a dependency property, so a host
 * can bind it and the panel's bindings can read it.
 */
using lc4.Views.Controls;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;

namespace lc4.Views.CameraPopup.Settings.Processors;

public sealed partial class FrameDiffSettingsPanel : UserControl
{
    public static readonly DependencyProperty ViewModelProperty =
        DependencyProperty.Register(
            nameof(ViewModel),
            typeof(FrameDiffProcessorSettingsViewModel),
            typeof(FrameDiffSettingsPanel),
            new PropertyMetadata(null));

    public FrameDiffProcessorSettingsViewModel ViewModel
    {
        get => (FrameDiffProcessorSettingsViewModel)GetValue(ViewModelProperty);
        set => SetValue(ViewModelProperty, value);
    }

    /// <summary>
    /// InitializeComponent loads the markup; ViewModel stays null until something assigns it.
    /// </summary>
    public FrameDiffSettingsPanel() => InitializeComponent();
}
