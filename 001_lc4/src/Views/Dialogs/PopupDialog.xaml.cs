/*
 * Hosts a UserControl in its own fixed-size, always-on-top window with a primary and a close
 * button, and lets the caller await the outcome. ShowAsync activates the window and returns a task
 * that resolves once. The primary button resolves it with true after the hosted content validates
 * and confirms. The close button resolves it with false after the content is told to cancel.
 * Closing the window any other way also resolves it with false.
 */
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using WinRT.Interop;

using lc4.Native;

namespace lc4.Views.Dialogs;

public sealed partial class PopupDialog: PlacementStoreWindow
{
    private bool                           _completed;
    private WindowId                       _windowId;
    private readonly TaskCompletionSource<bool> _completionSource = new();

    public PopupDialog(
        string  title,
        string  primaryButtonText,
        string  closeButtonText,
        UserControl content)
        : base(content.Name, 700, 600, false)
    {
        InitializeComponent();

        Title                 = title;
        TitleText.Text        = title;

        PrimaryButton.Content = primaryButtonText;
        CloseButton.Content   = closeButtonText;
        
        DialogContentPresenter.Content = content;

        // Keeps the popup out of the task switcher so it does not appear as a separate app window.
        NativeMethods.HideFromTaskSwitcher(WindowNative.GetWindowHandle(this));
        ExtendsContentIntoTitleBar = true;

        var hwnd = WindowNative.GetWindowHandle(this);
        _windowId = Win32Interop.GetWindowIdFromWindow(hwnd);

        var appWindow = AppWindow.GetFromWindowId(_windowId);
        appWindow.Resize(new Windows.Graphics.SizeInt32(600, 600));

        if (appWindow.Presenter is OverlappedPresenter presenter)
        {
            presenter.IsResizable       = false;
            presenter.IsMaximizable     = false;
            presenter.IsMinimizable     = false;
            presenter.IsAlwaysOnTop     = true;
            presenter.SetBorderAndTitleBar(true, false);
        }

        // The TitleBar element becomes the drag area, because the content extends into the system
        // title bar.
        SetTitleBar(TitleBar);

        Closed += PopupDialog_Closed;
    }

    private void PrimaryButton_Click(object sender, RoutedEventArgs e)
    {
        var content = DialogContentHelper.GetDialogContent(DialogContentPresenter.Content);
        if (content != null)
        {
            // A failed validation returns early, so the window stays open and the awaited task
            // stays pending.
            if (!content.Validate())
            {
                return;
            }

            content.OnConfirm();
        }

        // Complete runs before Close, so the Closed handler's later Complete(false) finds the flag
        // set and cannot replace the true result.
        Complete(true);
        Close();
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        DialogContentHelper.GetDialogContent(DialogContentPresenter.Content)?.OnCancel();
        Complete(false);
        Close();
    }

    /// <summary>
    /// Covers closing by the system or the user outside the buttons, so the awaited task never
    /// hangs.
    /// </summary>
    private void PopupDialog_Closed(object sender, WindowEventArgs args)
    {
        Complete(false);
    }

    private void Complete(bool result)
    {
        // Only the first result counts, whichever of the buttons or the Closed event gets here
        // first.
        if (_completed)
        {
            return;
        }

        _completed = true;
        _completionSource.TrySetResult(result);
    }

    /// <summary>
    /// Every call returns the same task, so the outcome can be awaited again after the window is
    /// gone.
    /// </summary>
    public Task<bool> ShowAsync()
    {
        Activate();
        return _completionSource.Task;
    }
}
