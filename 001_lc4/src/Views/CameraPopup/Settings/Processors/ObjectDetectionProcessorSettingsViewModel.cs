/*
 * Turns a processor config into a tree of tickable detection objects and writes the ticked ids
 * back. Load rebuilds Categories, ticks each item whose id is in the target list, and hooks every
 * item so a later toggle marks the view model dirty. ApplyAsync flattens all categories, keeps the
 * ticked items and stores their ids, writing only the type and TargetIds.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using lc4.Models;
using lc4.Services;
using System.Collections.ObjectModel;
using System.Text.Json.Serialization;

namespace lc4.Views.CameraPopup.Settings.Processors;

public partial class DetectionObjectItemViewModel : ObservableObject
{
    public int Id { get; set; }

    [ObservableProperty]
    public partial bool IsSelected { get; set; }

    public string Name { get; set; } = string.Empty;
}

public partial class ObjectCategoryViewModel : ObservableObject
{
    public string Label { get; set; } = string.Empty;

    public ObservableCollection<DetectionObjectItemViewModel> Items { get; } = [];
}

/// <summary>
/// Object detection: the processor config lists the objects the model can detect under
/// "Categories" ([{Label, Items:[{Id, Name}]}]) and the ones to report under "TargetIds".
/// </summary>
public partial class ObjectDetectionProcessorSettingsViewModel : ProcessorSettingsViewModel
{
    public const string TypeName = "ObjectDetectionProcessor";
    public override string Type => TypeName;

    public override string DisplayName => Resources.GetString("ObjectDetection");

    public ObservableCollection<ObjectCategoryViewModel> Categories { get; } = [];

    private sealed record ObjectConfig(int Id, string Name);
    private sealed record CategoryConfig(string Label, ObjectConfig[] Items);

    public override void Load(AIProcessorConfig config)
    {
        using (BeginInitialization())
        {
            // A missing TargetIds becomes an empty array, which leaves every object unticked.
            var targets = config.Get<int[]>("TargetIds", null) ?? [];
            // Cleared first so that a repeated Load replaces the tree instead of appending to it.
            Categories.Clear();
            foreach (var category in config.Get<CategoryConfig[]>("Categories", null) ?? [])
            {
                var vm = new ObjectCategoryViewModel { Label = category.Label };
                foreach (var obj in category.Items ?? [])
                {
                    // IsSelected is set before the handler is attached, so loading does not mark
                    // the view model dirty.
                    var item = new DetectionObjectItemViewModel { Id = obj.Id, Name = obj.Name, IsSelected = targets.Contains(obj.Id) };
                    // A ticked or cleared object is an unsaved change of this processor.
                    item.PropertyChanged += (_, _) => IsDirty = true;
                    vm.Items.Add(item);
                }
                Categories.Add(vm);
            }
        }
    }

    public override Task ApplyAsync(AIProcessorConfig config)
    {
        config.Type = Type;
        // Ids follow display order. For example, ticked 2 and 5 in the first category and 1 in the
        // second give [2, 5, 1].
        config.Set("TargetIds", Categories.SelectMany(c => c.Items).Where(i => i.IsSelected).Select(i => i.Id).ToArray());
        return Task.CompletedTask;
    }
}
