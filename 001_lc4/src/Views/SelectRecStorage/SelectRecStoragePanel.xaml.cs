/*
 * Lets the user pick where a device records: either a drive attached to the device or an SMB
 * network share. Choosing a connection type shows the matching detail panel, and choosing external
 * storage first asks the device API for its drives and fills the drive list. Validate and
 * OnConfirm both branch on the connection combo box index cast to ConnectionType, and OnConfirm
 * fills the shared Result object. ShowLoading and HideLoading wrap each asynchronous device call
 * and lock the type selector while it runs.
 */
using System;
using System.Threading.Tasks;
using lc4.Models;
using lc4.Services;
using lc4.Services.Api;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using lc4.Views.Dialogs;
using Serilog;

namespace lc4.Views.SelectRecStorage;

/// <summary>
/// UserControl for selecting recording storage.
/// </summary>
public sealed partial class SelectRecStoragePanel : UserControl, IDialogContent
{
    // ===========================================================
    // Properties
    // ===========================================================
    /// <summary>
    /// The device for which to select recording storage.
    /// </summary>
    EllefenDevice _device;

    /// <summary>
    /// Recording storage selection result.
    /// </summary>
    public RecordingStorage Result { get; set; } = new ();

    /// <summary>
    /// Connection types for recording storage.
    /// </summary>
    enum ConnectionType
    {
        /// <summary>
        /// The order is significant because ConnectionTypeComboBox.SelectedIndex is cast straight
        /// to this enum, so index 0 means external storage and index 1 means SMB.
        /// </summary>
        ExtStorage,     // External storage
        Smb             // SMB
    }

    // ===========================================================
    // Initialize
    // ===========================================================
    /// <summary>
    /// SelectRecStoragePanel constructor.
    /// Initializes the UI and sets the device.
    /// </summary>
    /// <param name="device">The device for which to select recording storage.</param>
    public SelectRecStoragePanel(EllefenDevice device)
    {
        // Must run before the named controls such as TargetDeviceName are touched, because they
        // are created here.
        InitializeComponent();
        this._device = device;
        this.TargetDeviceName.Text = this._device.Label;
    }

    // ===========================================================
    // External storage processing
    // ===========================================================
    /// <summary>
    /// Asynchronously scans and populates the external storage ComboBox.
    /// </summary>
    async Task ScanExtStorageAsync()
    {
        // The list is cleared before the request, so a failed scan leaves it empty instead of
        // showing stale drives.
        ExtStorageComboBox.Items.Clear();
        try
        {
            var storages = await EllefenApiClient.GetExtStoragesAsync(this._device);
            foreach (var s in storages)
            {
                // A drive with partitions lists each partition; a drive without them lists itself.
                // For example, a disk sda with children sda1 and sda2 gives /dev/sda1 and
                // /dev/sda2, while a bare disk sdb gives /dev/sdb. A null Children compares false
                // and counts as no partitions.
                var targets = (s.Children?.Count > 0) ? s.Children : [s];
                
                foreach (var ss in targets)
                {
                    string device_path = "/dev/" + ss.Name;
                    // A partition without its own vendor takes the parent drive's vendor. For a
                    // bare drive, ss and s are the same object.
                    string vendorName = !string.IsNullOrWhiteSpace(ss.Vendor) ? ss.Vendor : s.Vendor;
                    // A labelled entry reads like "Backup (Vendor /dev/sdb1) 32G". An unlabelled
                    // one falls back to vendor, parent model, path and size.
                    string displayName = !string.IsNullOrWhiteSpace(ss.Label)
                    ? $"{ss.Label} ({vendorName} {device_path}) {ss.Size}"
                    : $"{vendorName} {s.Model} {device_path} {ss.Size}";

                    // Tag holds the device path and Content the display text. OnConfirmExtStorage
                    // reads both back, using the display text as the drive label.
                    this.ExtStorageComboBox.Items.Add(new ComboBoxItem
                    {
                        Content = displayName,
                        Tag = device_path
                    });
                }
            }
            // Preselecting the first drive lets validation pass without an explicit pick. An empty
            // list leaves SelectedIndex at -1, which ValidateExtStorage rejects.
            if (this.ExtStorageComboBox.Items.Count > 0)
            {
                this.ExtStorageComboBox.SelectedIndex = 0;
            }
        }
        catch (Exception ex)
        {
            // The failure is logged and shown, not rethrown, so callers still reach HideLoading.
            Log.Error(ex, "SelectRecStoragePanel ScanExtStorageAsync failed.");
            this.ShowError(Services.Resources.GetString("OperationCouldNotBeCompleted"));
        }
    }

    /// <summary>
    /// Validates the selected external storage.
    /// </summary>
    public bool ValidateExtStorage()
    {
        if (this.ExtStorageComboBox.SelectedIndex < 0)
        {
            this.ShowError(Services.Resources.GetString("PleaseSelectStorage"));
            return false;
        }

        return true;
    }

    /// <summary>
    /// Confirms the selected external storage and sets the result.
    /// </summary>
    public void OnConfirmExtStorage()
    {
        // These empty defaults make a missing or non-ComboBoxItem selection fall into the early
        // return below.
        string path = "";
        string sub = "";
        if (this.ExtStorageComboBox.SelectedItem is ComboBoxItem item)
        {
            sub = item.Content as string;
            path = item.Tag as string;
        }

        if (string.IsNullOrEmpty(path))
        {
            Log.Error("Could not get SelectedItem fron ExtStorageComboBox.");
            // Returns without touching Result, so it keeps whatever it held before.
            return;
        }

        string basePath = this.ExtStoragePath.Text;
        // Only leading forward slashes are removed, so "/rec/cam1" is stored as "rec/cam1" and
        // "//x" as "x". Backslashes are kept.
        basePath = basePath.TrimStart('/');

        this.Result.type = "ext_drive";
        this.Result.ext_drive = new ExtDrive
        {
            device_path = path,
            label = sub ?? ""
        };
        this.Result.path = basePath;
    }

    private void ExtStorageComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Do nothing
    }

    private async void RescanExtStorageButton_Click(object sender, RoutedEventArgs e)
    {
        // ScanExtStorageAsync catches its own exceptions, so the overlay is always hidden after
        // the await.
        this.ShowLoading(Services.Resources.GetString("Searching"));
        await this.ScanExtStorageAsync();
        this.HideLoading();
    }

    // ===========================================================
    // SMB processing
    // ===========================================================
    /// <summary>
    /// Validates that the path is in UNC format.
    /// </summary>
    /// <param name="path">Path to validate.</param>
    static bool IsUncPath(string path)
    {
        // Blank input fails at once. Otherwise the pattern needs two leading backslashes, then a
        // server and a share name that contain no slash or backslash, then optional deeper
        // segments. So "\\nas\rec" and "\\nas\rec\cam" pass, while "\\nas" and "//nas/rec" fail.
        if (string.IsNullOrWhiteSpace(path))
        {
            return false;
        }

        // UNC path format: \\server\share
        return System.Text.RegularExpressions.Regex.IsMatch(path, @"^\\\\[^\\\/]+\\[^\\\/]+(?:\\.*)?$");
    }

    /// <summary>
    /// Validates the SMB settings.
    /// </summary>
    public bool ValidateSmb()
    {
        if (!IsUncPath(this.UncPath.Text))
        {
            this.ShowError(Services.Resources.GetString("PleaseEnterValidNetworkPath"));
            return false;
        }

        return true;
    }
    /// <summary>
    /// Checks the SMB connection.
    /// </summary>
    private async void CheckSmbConnectButton_Click(object sender, RoutedEventArgs e)
    {
        // A malformed path shows the validation error and never reaches the device.
        if (!this.ValidateSmb())
        {
            return;
        }

        var uncPath = this.UncPath.Text;
        var username = this.UserNameTextBox.Text;
        var password = this.PasswordBox.Password;

        try 
        {
            this.ShowLoading(Services.Resources.GetString("Checking"));
            
            // The device itself tests the share with the typed credentials. The outcome goes to
            // its own InfoBar, kept apart from validation errors.
            var success = await EllefenApiClient.CheckSmbConnectionAsync(this._device, uncPath, username, password);
            this.SmbConnectionCheckInfoBar.Message = Services.Resources.GetString(success ? "Successful" : "Failed");
            this.SmbConnectionCheckInfoBar.Severity = success ? InfoBarSeverity.Success : InfoBarSeverity.Error;
            this.SmbConnectionCheckInfoBar.IsOpen = true;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "SelectRecStoragePanel CheckSmbConnectionAsync failed.");
            this.ShowError(Services.Resources.GetString("OperationCouldNotBeCompleted"));
        }
        finally
        {
            // Runs on success and on failure, so the overlay and the locked type selector are
            // always released.
            this.HideLoading();
        }
    }

    /// <summary>
    /// Copies the fields without checking them again, so it relies on ValidateSmb having passed.
    /// </summary>
    public void OnConfirmSmb()
    {
        string uncPath = this.UncPath.Text;
        string user = this.UserNameTextBox.Text;
        string pass = this.PasswordBox.Password;
        string basePath = this.SmbStoragePath.Text;
        // Leading slashes are stripped the same way as for the external storage path.
        basePath = basePath.TrimStart('/');

        this.Result.type = "smb";
        this.Result.smb = new Smb
        {
            unc_path = uncPath,
            user = user,
            pass = pass
        };
        this.Result.path = basePath;
    }

    // ===========================================================
    // UI control
    // ===========================================================
    /// <summary>
    /// Hides all detail panels.
    /// </summary>
    void HideAllDetailPanels()
    {
        this.ExtStoragePanel.Visibility = Visibility.Collapsed;
        this.SmbStoragePanel.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Shows the loading state with a specified message and disables connection type selection.
    /// </summary>
    void ShowLoading(string message)
    {
        LoadingText.Text = message;
        LoadingOverlay.Visibility = Visibility.Visible;
        LoadingProgressRing.IsActive = true;
        // Locking the type selector stops a second selection change from starting another scan or
        // switching panels in mid-operation.
        ConnectionTypeComboBox.IsEnabled = false;
    }

    /// <summary>
    /// Hides the loading overlay and re-enables connection type selection.
    /// </summary>
    void HideLoading()
    {
        LoadingProgressRing.IsActive = false;
        LoadingOverlay.Visibility = Visibility.Collapsed;
        ConnectionTypeComboBox.IsEnabled = true;
    }

    /// <summary>
    /// Displays an error message using the info bar.
    /// </summary>
    /// <param name="message">The error message to display.</param>
    void ShowError(string message)
    {
        ValidationInfoBar.Message = message;
        ValidationInfoBar.IsOpen = true;
    }

    /// <summary>
    /// Because this is an async void handler, the external storage panel only appears once the scan
    /// has finished and the list is filled.
    /// </summary>
    private async void ConnectionTypeComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // A cleared selection shows neither panel.
        if (this.ConnectionTypeComboBox.SelectedIndex < 0)
        {
            this.HideAllDetailPanels();
            return;
        }
        
        var mode = (ConnectionType)this.ConnectionTypeComboBox.SelectedIndex;

        // Both panels are hidden first, so switching types never leaves the previous panel
        // visible.
        this.HideAllDetailPanels();
        switch (mode)
        {
            case ConnectionType.ExtStorage:
                this.ShowLoading(Services.Resources.GetString("Searching"));
                await this.ScanExtStorageAsync();
                this.ExtStoragePanel.Visibility = Visibility.Visible;
                this.HideLoading();
                break;
            
            case ConnectionType.Smb:
                this.SmbStoragePanel.Visibility = Visibility.Visible;
                break;
        }
    }

    // ===========================================================
    // IDialogContent
    // ===========================================================

    /// <summary>
    /// Validates the selected connection type.
    /// </summary>
    public bool Validate()
    {
        // With no type selected the index is -1, which matches no enum member, so it falls to
        // default and shows the select-type error.
        var mode = (ConnectionType)this.ConnectionTypeComboBox.SelectedIndex;
        switch (mode)
        {
            case ConnectionType.ExtStorage:
                return this.ValidateExtStorage();
            case ConnectionType.Smb:
                return this.ValidateSmb();
            default:
                this.ShowError(Services.Resources.GetString("PleaseSelectConnectType"));
                return false;
        }
    }

    /// <summary>
    /// Confirms the selected connection type.
    /// </summary>
    public void OnConfirm()
    {
        // Uses the same index-to-enum cast as Validate, so this reaches a confirm method only for
        // a type that Validate could accept.
        var mode = (ConnectionType)this.ConnectionTypeComboBox.SelectedIndex;
        
        switch (mode)
        {
            case ConnectionType.ExtStorage:
                this.OnConfirmExtStorage();
                break;
            case ConnectionType.Smb:
                this.OnConfirmSmb();
                break;
            default:
                // Reached when no connection type is selected, the same case in which Validate
                // returns false.
                throw new InvalidOperationException("Validation is incomplete.");
        }
    }

    /// <summary>
    /// Handles the cancel action.
    /// </summary>
    public void OnCancel()
    {
        // Do nothing
    }
}
