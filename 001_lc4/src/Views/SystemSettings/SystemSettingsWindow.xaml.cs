/*
 * Hosts a single settings window that shows general or recording settings pages in a navigation
 * frame and protects unsaved edits. Both menu changes and every close path ask the current page,
 * through IPageLeaveGuard, whether it has unsaved changes, and show a discard confirmation if so.
 * Three flags are shared between selection handling and closing. _isRevertingSelection ignores
 * selection events raised by code, _isConfirming allows only one prompt at a time, and _forceClose
 * lets the final Close get past the Closing handler.
 */
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media.Imaging;
using System;
using System.Threading.Tasks;

namespace lc4.Views.SystemSettings;

public sealed partial class SystemSettingsWindow : PlacementStoreWindow
{
    /// <summary>
    /// Holds the one open instance, and Open reuses it. The Closed handler clears it, so the next
    /// Open builds a new window.
    /// </summary>
    private static SystemSettingsWindow _window;
    /// <summary>
    /// Set while SetSelection changes the selection in code, so the SelectionChanged event this
    /// raises is ignored.
    /// </summary>
    private bool _isRevertingSelection;
    /// <summary>
    /// True while a discard prompt is waiting for an answer. Selection changes and close attempts
    /// both check it, so a second prompt is never stacked.
    /// </summary>
    private bool _isConfirming;
    /// <summary>
    /// Once set, the Closing handler lets the close go ahead instead of cancelling it and prompting
    /// again.
    /// </summary>
    private bool _forceClose;
    /// <summary>
    /// Item whose page is shown now. It stays null until the first SelectionChanged finishes, so
    /// that first selection navigates without a guard check.
    /// </summary>
    private NavigationViewItem _currentItem;

    public static SystemSettingsWindow Open()
    {
        if (_window == null)
        {
            _window = new SystemSettingsWindow();
        }

        _window.Activate();

        return _window;
    }

    private OverlappedPresenter Presenter => this.AppWindow.Presenter as OverlappedPresenter;

    private SystemSettingsWindow() : base("SystemSettingsWindow", 1024, 800, false)
    {
        this.InitializeComponent();

        this.ExtendsContentIntoTitleBar = true;
        this.SetTitleBar(this.TitleBar);

        this.Presenter?.SetBorderAndTitleBar(true, false);

        this.AppWindow.SetIcon(Path.Combine(AppContext.BaseDirectory, "Assets", "app.ico"));

        this.AppWindow.Changed += this.AppWindow_Changed;
        // Alt+F4 and the system close go through the same unsaved-changes check as the close button.
        this.AppWindow.Closing += (sender, e) =>
        {
            if (_forceClose) return;
            // The close is cancelled here so TryCloseAsync can prompt; if allowed, it sets
            // _forceClose and closes again.
            e.Cancel = true;
            _ = TryCloseAsync();
        };
        this.Closed += this.SystemSettingsWindow_Closed;

        // Select the first NavigationViewItem by default
        ContentFrame.Navigate(typeof(GeneralSettingsPage));
        // Setting the selection raises SelectionChanged, which navigates again and records
        // _currentItem, since that is still null.
        NavView.SelectedItem = NavView.MenuItems[0];
    }

    private async void CloseButton_Click(object sender, Microsoft.UI.Xaml.RoutedEventArgs e) => await TryCloseAsync();

    private void MaximizeButton_Click(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
    {
        if (this.Presenter == null) return;

        if (this.Presenter.State == OverlappedPresenterState.Maximized)
            this.Presenter.Restore();
        else
            this.Presenter.Maximize();
    }

    private void AppWindow_Changed(AppWindow sender, AppWindowChangedEventArgs args)
    {
        var presenter = sender.Presenter as OverlappedPresenter;
        if (presenter == null) return;

        // A minimized window is neither maximized nor restored, so the icon keeps its last value.
        if (presenter.State == OverlappedPresenterState.Minimized) return;

        this.MaximizeIcon.Source = new SvgImageSource(
            new Uri(
                presenter.State == OverlappedPresenterState.Maximized
                    ? "ms-appx:///Assets/ic_fluent_full_screen_minimize_24_regular.svg"
                    : "ms-appx:///Assets/ic_fluent_full_screen_maximize_24_regular.svg"));
    }

    private void ImageFailed(object sender, Microsoft.UI.Xaml.ExceptionRoutedEventArgs e)
    {

    }

    private void SystemSettingsWindow_Closed(object sender, Microsoft.UI.Xaml.WindowEventArgs args)
    {
        _window = null;
    }

    private async void NavView_SelectionChanged(NavigationView sender, NavigationViewSelectionChangedEventArgs args)
    {
        if (_isRevertingSelection)
            return;

        if (args.SelectedItemContainer is not NavigationViewItem newItem)
            return;

        if (_currentItem != null)
        {
            if (ContentFrame.Content is IPageLeaveGuard guard && guard.HasUnsavedChanges)
            {
                if (_isConfirming)
                {
                    // A further click during an open prompt is just undone, and the old page stays
                    // selected.
                    SetSelection(_currentItem);
                    return;
                }

                _isConfirming = true;
                // The old item is reselected at once so the menu matches the shown page while the
                // prompt is open. If the user discards, the new item is reselected before
                // navigating.
                SetSelection(_currentItem);

                bool ok = await ConfirmDiscardAsync();
                _isConfirming = false;

                if (!ok) return;

                SetSelection(newItem);
            }
        }

        NavigateTo(newItem);
        _currentItem = newItem;
    }

    private void SetSelection(NavigationViewItem item)
    {
        _isRevertingSelection = true;
        NavView.SelectedItem = item;
        _isRevertingSelection = false;
    }

    private void NavigateTo(NavigationViewItem item)
    {
        // A missing or unknown Tag falls back to the general page. The window itself is passed as
        // the navigation parameter.
        var tag = (item.Tag as string) switch
        {
            "General" => typeof(GeneralSettingsPage),
            "Recording" => typeof(RecordingSettingsPage),
            _ => typeof(GeneralSettingsPage)
        };

        if (tag != null)
            ContentFrame.Navigate(tag, this);
    }

    private async Task<bool> ConfirmDiscardAsync()
    {
        return await Dialogs.Popup.ShowConfirmAsync(
                Services.Resources.GetString("ConfirmDiscard"),
                Services.Resources.GetString("YourChangesHaveNotBeenSaved"),
                this.Content.XamlRoot,
                Services.Resources.GetString("DiscardChanges"),
                Services.Resources.GetString("ContinueEditing"));
    }

    private async Task TryCloseAsync()
    {
        if (_forceClose)
        {
            Close();
            return;
        }

        if (_isConfirming)
            return;

        // Content that does not implement IPageLeaveGuard closes without a prompt.
        if (ContentFrame.Content is IPageLeaveGuard guard && guard.HasUnsavedChanges)
        {
            _isConfirming = true;
            bool ok = await ConfirmDiscardAsync();
            _isConfirming = false;

            if (!ok)
                return;
        }

        // Set before Close so the Closing handler does not cancel this close.
        _forceClose = true;
        Close();
    }
}
