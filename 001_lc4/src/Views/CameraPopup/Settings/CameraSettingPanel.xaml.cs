using System.Threading.Tasks;
using lc4.Models;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.Windows.Storage.Pickers;

namespace lc4.Views.CameraPopup.Settings;

/// <summary>
/// Settings of one camera, shown beside its live or playback view in the camera window.
/// </summary>
public sealed partial class CameraSettingPanel : UserControl
{
    public CameraSettingViewModel ViewModel { get; } = new();

    public CameraSettingPanel()
    {
        InitializeComponent();
    }

    public Task LoadAsync(Camera camera)
    {
        // Set before loading, as the processors copy it: their dialogs then open over this window.
        ViewModel.XamlRoot = XamlRoot;
        return ViewModel.LoadCameraAsync(camera);
    }

    private async void BrowseSoundButton_Click(object sender, RoutedEventArgs e)
    {
        var picker = new FileOpenPicker(XamlRoot.ContentIslandEnvironment.AppWindowId)
        {
            SuggestedStartLocation = PickerLocationId.MusicLibrary,
            FileTypeFilter = { ".wav", ".mp3" }
        };
        var result = await picker.PickSingleFileAsync();
        if (result != null)
        {
            ViewModel.PopupSoundFilePath = result.Path;
        }
    }
}
