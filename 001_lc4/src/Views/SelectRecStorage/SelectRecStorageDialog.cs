using lc4.Models;
using lc4.Services;
using lc4.Views.Dialogs;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using System.Threading.Tasks;

namespace lc4.Views.SelectRecStorage
{
    /// <summary>
    /// Provides functionality for displaying a modal dialog that allows the user
    /// to select a recording storage configuration for an ELLEFEN device.
    /// </summary>
    /// <remarks>
    /// This type encapsulates the selection panel and hosts it inside a dialog UI.
    /// It returns both the selection outcome and the selected storage configuration.
    /// </remarks>
    public static class SelectRecStorageDialog
    {
        /// <summary>
        /// Displays a dialog allowing the user to choose a recording storage
        /// configuration for the specified device.
        /// </summary>
        /// <param name="device">The device for which to configure recording storage.</param>
        /// <param name="xamlRoot">
        /// The XAML root used to host the dialog. If <c>null</c>, the application's main window is used.
        /// </param>
        /// <returns>
        /// A tuple containing:
        /// <list type="bullet">
        /// <item><description><c>IsSelected</c>: Indicates whether the user confirmed the selection.</description></item>
        /// <item><description><c>Result</c>: The selected storage configuration, or <c>null</c> if the dialog was cancelled.</description></item>
        /// </list>
        /// </returns>
        public static async Task<(bool IsSelected, RecordingStorage Result)> ShowAsync(EllefenDevice device, XamlRoot xamlRoot = null)
        {
            // The panel is kept in a local so its Result can be read after the dialog closes.
            var panel = new SelectRecStoragePanel(device);
            var result = await Dialog.ShowDialogAsync(
               Resources.GetString("RecordingLocationSettings"),
               "OK",
               Resources.GetString("Cancel"),
               panel,
               xamlRoot);

            // Result is only read when the user confirmed; on cancel the tuple is (false, null)
            // whatever the panel holds.
            return (result, result ? panel.Result : null);
        }
    }
}
