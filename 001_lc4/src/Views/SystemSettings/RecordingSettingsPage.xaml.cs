using lc4.Models;
using lc4.Services.Api;
using lc4.Views.Dialogs;
using lc4.Views.SelectRecStorage;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Serilog;

namespace lc4.Views.SystemSettings;

/// <summary>
/// Recording settings of the local box: where recordings are stored (with its capacity) and the
/// AI model. Changes are kept until Save sends them to the box.
/// </summary>
public sealed partial class RecordingSettingsPage : Page, IPageLeaveGuard
{
    /// <summary>YOLOX sizes; the box loads "{name}.onnx".</summary>
    private static readonly string[] AIModels = ["yolox_nano", "yolox_tiny", "yolox_s", "yolox_m", "yolox_l", "yolox_x"];

    private EllefenDevice? _device;
    private RecordingStorage? _pendingStorage;

    /// <summary>
    /// Save stays enabled while either change is pending.
    /// </summary>
    public bool HasUnsavedChanges => _pendingStorage != null || IsAIModelChanged;

    /// <summary>
    /// False until the box's config has loaded; compares the selection with the model in that
    /// config.
    /// </summary>
    private bool IsAIModelChanged =>
        _device != null && AIModelComboBox.SelectedItem is string model && model != _device.Config.ai_model_type;

    public RecordingSettingsPage()
    {
        InitializeComponent();
        StorageHeader.Text = Services.Resources.GetString("RecordingLocationSettings");
        ChangeStorageButton.Content = Services.Resources.GetString("Change");
        AIModelComboBox.Header = Services.Resources.GetString("AIModel");
        SaveButton.Content = Services.Resources.GetString("Save");
        AIModelComboBox.SelectionChanged += (_, _) => SaveButton.IsEnabled = HasUnsavedChanges;
    }

    private async void Page_Loaded(object sender, RoutedEventArgs e)
    {
        try
        {
            _device = App.LocalDevice;
            await _device.ReloadConfigAsync();
        }
        catch (Exception ex)
        {
            Log.Error(ex, "RecordingSettingsPage: could not read the local box's config.");
            Popup.ShowError(Services.Resources.GetString("OperationCouldNotBeCompleted"), xamlRoot: XamlRoot);
            // Without the config nothing on the page can be shown or saved, so the whole page is
            // disabled.
            IsEnabled = false;
            return;
        }

        var current = _device.Config.ai_model_type;
        // A current model outside the list is put first, so it can still be shown as the
        // selection.
        AIModelComboBox.ItemsSource = AIModels.Contains(current) ? AIModels : [current, .. AIModels];
        AIModelComboBox.SelectedItem = current;
        ShowStorage(_device.Config.recording_storage);
        await LoadStorageInfoAsync();
    }

    private void ShowStorage(RecordingStorage? storage)
    {
        // For SMB the UNC path and folder are joined; an empty part leaves just the other one.
        StorageText.Text = storage?.type switch
        {
            "ext_drive" => $"{storage.ext_drive?.label} /{storage.path}",
            "smb" => Path.Combine(storage.smb?.unc_path ?? "", storage.path ?? ""),
            _ => Services.Resources.GetString("NotConfigured"),
        };
    }

    private async Task LoadStorageInfoAsync()
    {
        // Capacity exists only for a configured storage; otherwise the chart is cleared.
        if (_device == null || !_device.IsRecordingStorageConfigured)
        {
            StorageChart.StorageInfo = null;
            return;
        }
        try
        {
            StorageChart.StorageInfo = await EllefenApiClient.GetStorageInfoAsync(_device);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "RecordingSettingsPage GetStorageInfoAsync failed.");
            StorageChart.StorageInfo = null;
        }
    }

    private async void ChangeStorageButton_Click(object sender, RoutedEventArgs e)
    {
        if (_device == null) return;
        var (isSelected, storage) = await SelectRecStorageDialog.ShowAsync(_device, XamlRoot);
        // A cancelled dialog or a missing storage leaves any pending storage unchanged.
        if (!isSelected || storage == null) return;

        _pendingStorage = storage;
        ShowStorage(storage);
        SaveButton.IsEnabled = true;
    }

    private async void SaveButton_Click(object sender, RoutedEventArgs e)
    {
        if (_device == null) return;
        try
        {
            using (Popup.ShowLoading(Services.Resources.GetString("Processing"), xamlRoot: XamlRoot))
            {
                // Storage goes before the model. The pending storage is cleared only after its
                // update succeeds, so a failure keeps it for the next Save, and a failed model
                // update does not resend it.
                if (_pendingStorage != null)
                {
                    await _device.UpdateRecordingStorageAsync(_pendingStorage);
                    _pendingStorage = null;
                }
                if (IsAIModelChanged)
                    await _device.SetAIModelAsync((string)AIModelComboBox.SelectedItem);
            }
            // Recomputed rather than set to false, so a change still pending keeps Save enabled.
            SaveButton.IsEnabled = HasUnsavedChanges;
            // Reloaded because the storage and its capacity may have changed.
            await LoadStorageInfoAsync();
        }
        catch (Exception ex)
        {
            Log.Error(ex, "RecordingSettingsPage save failed.");
            Popup.ShowError(Services.Resources.GetString("OperationCouldNotBeCompleted"), xamlRoot: XamlRoot);
        }
    }
}
