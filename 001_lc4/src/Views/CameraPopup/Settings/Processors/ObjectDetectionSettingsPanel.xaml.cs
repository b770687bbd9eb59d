using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace lc4.Views.CameraPopup.Settings.Processors;

public sealed partial class ObjectDetectionSettingsPanel : UserControl
{
    /// <summary>
    /// A dependency property, so the template can bind the selected processor's view model into the
    /// panel. It stays null until that binding sets it.
    /// </summary>
    public static readonly DependencyProperty ViewModelProperty =
        DependencyProperty.Register(
            nameof(ViewModel),
            typeof(ObjectDetectionProcessorSettingsViewModel),
            typeof(ObjectDetectionSettingsPanel),
            new PropertyMetadata(null));

    public ObjectDetectionProcessorSettingsViewModel ViewModel
    {
        get => (ObjectDetectionProcessorSettingsViewModel)GetValue(ViewModelProperty);
        set => SetValue(ViewModelProperty, value);
    }

    public ObjectDetectionSettingsPanel() => InitializeComponent();
}
