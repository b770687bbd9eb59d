using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace lc4.Views.CameraPopup.Settings.Processors;

/// <summary>
/// Picks the settings panel template for the selected processor's view model.
/// </summary>
public class ProcessorTemplateSelector : DataTemplateSelector
{
    public DataTemplate? ObjectDetectionTemplate { get; set; }

    public DataTemplate? FrameDiffTemplate { get; set; }

    /// <summary>
    /// A view model of any other type gets no template, so no settings panel is shown for it.
    /// </summary>
    protected override DataTemplate? SelectTemplateCore(object item) => item switch
    {
        ObjectDetectionProcessorSettingsViewModel => ObjectDetectionTemplate,
        FrameDiffProcessorSettingsViewModel => FrameDiffTemplate,
        _ => null,
    };

    /// <summary>
    /// Both overloads go through the same type match, so the container never changes the choice.
    /// </summary>
    protected override DataTemplate? SelectTemplateCore(object item, DependencyObject container) => SelectTemplateCore(item);
}
