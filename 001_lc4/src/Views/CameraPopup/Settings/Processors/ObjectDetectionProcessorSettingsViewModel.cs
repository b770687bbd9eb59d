using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using lc4.Models;
using System.Collections.ObjectModel;
using System.Text.Json.Serialization;

namespace lc4.Views.CameraPopup.Settings.Processors;

public partial class DetectionObjectItemViewModel : ObservableObject
{
    public int Id { get; set; }

    /// <summary>
    /// Only IsSelected raises change notification, so bound views won't see later edits to Id or
    /// Name.
    /// </summary>
    [ObservableProperty]
    public partial bool IsSelected { get; set; }

    public string Name { get; set; } = string.Empty;
}

public partial class ObjectCategoryViewModel : ObservableObject
{
    public string Label { get; set; } = string.Empty;

    /// <summary>
    /// Getter-only, so items are added in place and bindings keep one collection.
    /// </summary>
    public ObservableCollection<DetectionObjectItemViewModel> Items { get; } = [];
}
