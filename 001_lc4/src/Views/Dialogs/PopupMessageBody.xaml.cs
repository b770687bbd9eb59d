/*
 * Shows a notification's title and message and switches between a kind-specific icon glyph and a
 * spinning loading ring. Title and Message read and write the text blocks directly. ApplyKind sets
 * visibility, glyph and theme brush per PopupKind and can be called again to change an already
 * shown body.
 */
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace lc4.Views.Dialogs;

/// <summary>
/// Reusable notification body: icon / loading ring, title and message.
/// </summary>
public sealed partial class PopupMessageBody : UserControl
{
    public PopupMessageBody()
    {
        InitializeComponent();
    }

    public string Title
    {
        get => TitleTextBlock.Text;
        set => TitleTextBlock.Text = value;
    }

    public string Message
    {
        get => MessageTextBlock.Text;
        set => MessageTextBlock.Text = value;
    }

    /// <summary>
    /// Switches between the icon and the loading ring and sets the icon glyph and colour for the kind.
    /// </summary>
    public void ApplyKind(PopupKind kind)
    {
        // A kind outside the listed cases leaves the current icon, ring and colours unchanged.
        switch (kind)
        {
            case PopupKind.Error:
                IconGlyph.Visibility  = Visibility.Visible;
                LoadingRing.Visibility = Visibility.Collapsed;
                // The ring is deactivated as well as collapsed, so it does not keep animating
                // while hidden.
                LoadingRing.IsActive   = false;
                IconGlyph.Glyph        = "\uE783";
                // The brush is looked up in the application resources on each call, so the theme
                // key must be present there.
                IconGlyph.Foreground   = (Microsoft.UI.Xaml.Media.Brush)Application.Current.Resources["SystemFillColorCriticalBrush"];
                break;

            case PopupKind.Message:
                IconGlyph.Visibility  = Visibility.Visible;
                LoadingRing.Visibility = Visibility.Collapsed;
                LoadingRing.IsActive   = false;
                IconGlyph.Glyph        = "\uE946";
                IconGlyph.Foreground   = (Microsoft.UI.Xaml.Media.Brush)Application.Current.Resources["AccentFillColorDefaultBrush"];
                break;

            case PopupKind.Confirm:
                IconGlyph.Visibility  = Visibility.Visible;
                LoadingRing.Visibility = Visibility.Collapsed;
                LoadingRing.IsActive   = false;
                IconGlyph.Glyph        = "\uE9CE";
                IconGlyph.Foreground   = (Microsoft.UI.Xaml.Media.Brush)Application.Current.Resources["AccentFillColorDefaultBrush"];
                break;

            case PopupKind.Loading:
            // Both loading kinds look the same here, and they differ only in the buttons the
            // hosting message window shows.
            case PopupKind.CancelableLoading:
                IconGlyph.Visibility  = Visibility.Collapsed;
                LoadingRing.Visibility = Visibility.Visible;
                // The glyph and its colour are left as they were, so switching back to an icon
                // kind sets them again.
                LoadingRing.IsActive   = true;
                break;
        }
    }
}
