/*
 * Shows the connect-to-camera panel in a modal dialog with Connect and Cancel buttons, either for
 * one given device or, when adding a camera, for every device in App.Devices. ShowAsync returns
 * the panel's result only when the dialog returns true. ShowAddCameraAsync instead builds a new
 * Camera from that result and sets its connection.
 */
using lc4.Models;
using lc4.Services;
using lc4.Views.Dialogs;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;


namespace lc4.Views.ConnectCamera;

public static class ConnectCameraDialog
{
    public static async Task<(bool Result, ConnectCameraPanel.ConnectCameraResult? ConnectCameraResult)> ShowAsync(EllefenDevice device, XamlRoot? xamlRoot = null)
    {
        var popup = new ConnectCameraPanel(new[] { device }, false);
        var result = await Dialog.ShowDialogAsync(Resources.GetString("ConnectToCamera"), Resources.GetString("Connect"), Resources.GetString("Cancel"), popup, xamlRoot);
        // On cancel the tuple carries null, so callers must check Result before using the panel's
        // result.
        return (result, result ? popup.Result : null);
    }

    public static async Task<(bool Result, Camera? Camera)> ShowAddCameraAsync(XamlRoot? xamlRoot = null)
    {
        // The panel needs a device to add to; none is there when signing in to the box failed.
        if (App.Devices.Count == 0)
        {
            Popup.ShowError(Resources.GetString("OperationCouldNotBeCompleted"), null, xamlRoot);
            return (false, null);
        }

        var popup = new ConnectCameraPanel(App.Devices.ToArray(), true);
        var result = await Dialog.ShowDialogAsync(Resources.GetString("ConnectToCamera"), Resources.GetString("Connect"), Resources.GetString("Cancel"), popup, xamlRoot);
        if (!result)
            return (false, null);

        var camera = new Camera
        {
            name = popup.Result.Name,
            Device = popup.Result.TargetDevice,
            ptz_configuration = popup.Result.PTZConfiguration
        };
        // Name, device and PTZ settings come from the same confirmed panel result that supplies
        // these connection values.
        camera.ChangeConnection(popup.Result.Type, popup.Result.InputCommand, popup.Result.EncodeCommand, popup.Result.Description);
        return (result, camera);
    }
}
