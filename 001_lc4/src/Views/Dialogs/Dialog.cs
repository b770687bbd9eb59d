/*
 * Shows a confirm/cancel dialog around a UserControl and reports whether the user confirmed it.
 * When a XamlRoot is given, a ContentDialog is used, and its button handlers call back into an
 * IDialogContent taken from the content or its DataContext. Validation can keep the dialog open.
 * Without a XamlRoot, the call is handed to PopupDialog.
 */
using Microsoft.UI.Xaml.Controls;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;

namespace lc4.Views.Dialogs;

static class DialogContentHelper
{
    /// <summary>
    /// The content itself wins over its DataContext, so a control implementing IDialogContent is
    /// used even if it also has a model bound. Returns null when neither implements it, and callers
    /// then skip the callbacks.
    /// </summary>
    public static IDialogContent GetDialogContent(object content)
    {
        if (content is IDialogContent iface)
            return iface;

        if (content is FrameworkElement fe)
        {
            if (fe.DataContext is IDialogContent model)
                return model;
        }
        return null;
    }
}

public static class Dialog
{
    public static Task<bool> ShowDialogAsync(string title, string primaryText, string closeText, UserControl content, XamlRoot xamlRoot = null)
    {
        // XamlRootがあればContentDialog、なければPopup
        if (xamlRoot != null)
        {
            return ShowContentDialogAsync(title, primaryText, closeText, content, xamlRoot);
        }
        else
        {
            return ShowPopupDialogAsync(title, primaryText, closeText, content);
        }
    }

    static async Task<bool> ShowContentDialogAsync(string title, string primaryText, string closeText, UserControl content, XamlRoot xamlRoot)
    {
        var dialog = new ContentDialog
        {
            Title = title,
            Content = content,
            PrimaryButtonText = primaryText,
            CloseButtonText = closeText
        };
        dialog.XamlRoot = xamlRoot;
        dialog.VerticalContentAlignment = VerticalAlignment.Stretch;

        // A failed Validate sets e.Cancel, which keeps the dialog open and skips OnConfirm. So
        // OnConfirm only runs on input that passed validation.
        dialog.PrimaryButtonClick += (s, e) =>
        {
            var model = DialogContentHelper.GetDialogContent(((ContentDialog)s).Content);
            if (model != null)
            {
                if (!model.Validate())
                {
                    e.Cancel = true;
                    return;
                }
                model.OnConfirm();
            }
        };

        dialog.CloseButtonClick += (s, e) =>
        {
            var model = DialogContentHelper.GetDialogContent(((ContentDialog)s).Content);
            model?.OnCancel();
        };

        ContentDialogResult result = await dialog.ShowAsync();
        // Only the primary button yields true; any other way of closing yields false.
        return result == ContentDialogResult.Primary;
    }

    static Task<bool> ShowPopupDialogAsync(string title, string primaryText, string closeText, UserControl content)
    {
        var popup = new PopupDialog(title, primaryText, closeText, content);
        return popup.ShowAsync();
    }
}
