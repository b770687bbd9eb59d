/*
 * Lets the user activate a license in three ways: online by license ID, by exporting an activation
 * request file to send to support, or by importing a license JSON file. A device key repair can
 * also be run through an elevated external tool. Every device call goes through the owner window
 * received as the navigation parameter, so OnNavigatedTo must run before any handler. A shared
 * busy flag and overlay stop the activate, export and import handlers from running twice at once,
 * and each of them clears the flag in a finally block. Activated is raised after a successful
 * online activation or a valid import.
 */
using System.Diagnostics;
using System.Text;
using lc4.Models;
using MisaTro.License;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Navigation;
using Serilog;
using Windows.Storage.Pickers;
using WinRT.Interop;
namespace lc4.Views.LicenseActivation;

public sealed partial class LicenseActivationPage : Page {
    /// <summary>
    /// Static, so one value covers every page. It is put into ExportHint once in the constructor
    /// and again in the message shown after a request file is saved; changing it later does not
    /// update a hint that is already built.
    /// </summary>
    public static string SupportEmail { set; get; } = "lc4.support@vendor.example";

    /// <summary>
    /// Throws until OnNavigatedTo has stored a LicenseActivationWindow, so no device call can run
    /// before navigation.
    /// </summary>
    public EllefenDevice Device => _ownerWindow?.Device ?? throw new InvalidOperationException("_ownerWindow is null!!");
    /// <summary>
    /// Written only by SetBusy and checked by the activate, export and import handlers; the repair
    /// handlers ignore it.
    /// </summary>
    bool _busy;

    public event EventHandler? Activated;

    public LicenseActivationPage() {
        InitializeComponent();
        // SupportEmail is filled into the localized format string.
        ExportHint.Text = string.Format(lc4.Services.Resources.GetString("CreateAuthenticationRequestFileDesc"), SupportEmail);
    }

    LicenseActivationWindow? _ownerWindow;

    protected override void OnNavigatedTo(NavigationEventArgs e) {
        base.OnNavigatedTo(e);

        // The cast gives null for any other parameter type; after that, Device throws and the file
        // pickers have no owner window.
        _ownerWindow = e.Parameter as LicenseActivationWindow;
    }

    /// <summary>
    /// Exactly one of the three panels stays visible. Both info bars are closed so a message from
    /// one path does not appear on another.
    /// </summary>
    void ShowPanel(FrameworkElement panel)
    {
        StartPanel.Visibility   = panel == StartPanel   ? Visibility.Visible : Visibility.Collapsed;
        OnlinePanel.Visibility  = panel == OnlinePanel  ? Visibility.Visible : Visibility.Collapsed;
        OfflinePanel.Visibility = panel == OfflinePanel ? Visibility.Visible : Visibility.Collapsed;
        OnlineInfo.IsOpen = false;
        OfflineInfo.IsOpen = false;
    }

    /// <summary>
    /// Focus goes to the input box so the user can type at once; Enter in the online box goes
    /// through OnOnlineKeyDown.
    /// </summary>
    void OnOnlineChoose(object sender, RoutedEventArgs e) { ShowPanel(OnlinePanel);  OnlineLicenseBox.Focus(FocusState.Programmatic); }
    void OnOfflineChoose(object sender, RoutedEventArgs e) { ShowPanel(OfflinePanel); ExportLicenseBox.Focus(FocusState.Programmatic); }
    void OnBack(object sender, RoutedEventArgs e) => ShowPanel(StartPanel);

    /// <summary>
    /// When text is null it falls back to the "Processing" resource, even when hiding the overlay.
    /// </summary>
    void SetBusy(bool busy, string? text = null) {
        text ??= lc4.Services.Resources.GetString("Processing");
        _busy = busy;
        BusyText.Text = text;
        BusyRing.IsActive = busy;
        BusyOverlay.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// message defaults to empty so an earlier message on the same bar is overwritten.
    /// </summary>
    static void Show(InfoBar bar, InfoBarSeverity severity, string title, string message = "") {
        bar.Severity = severity;
        bar.Title = title;
        bar.Message = message;
        bar.IsOpen = true;
    }

    void OnOnlineKeyDown(object sender, KeyRoutedEventArgs e) {
        if (e.Key == Windows.System.VirtualKey.Enter) {
            // Marked handled before calling the click handler, which does its own busy check, so a
            // repeated Enter during activation does nothing.
            e.Handled = true;
            OnActivateClick(sender, e);
        }
    }

    async void OnActivateClick(object sender, RoutedEventArgs e)
    {
        if (_busy) return;
        OnlineInfo.IsOpen = false;
        SetBusy(true, lc4.Services.Resources.GetString("Activating"));
        try {
            // The four 4-character slices below need hexId to be at least 16 characters. For
            // example, "0123456789ABCDEF" becomes "LC4-0123-4567-89AB-CDEF". The early return
            // still passes through finally, which clears the busy state.
            if (!LicenseId.IsWellFormed(OnlineLicenseBox.Text, out var hexId)) {
                Show(OnlineInfo, InfoBarSeverity.Warning, lc4.Services.Resources.GetString("ActivationError_InvalidLicenseFormat"), "");
                return;
            }
            string licenseId = $"LC4-{hexId.Substring(0, 4)}-{hexId.Substring(4, 4)}-{hexId.Substring(8, 4)}-{hexId.Substring(12, 4)}";

            ActivationResult result = await Device.ActivateLicenseAsync(licenseId);
            if (result.Ok) {
                Show(OnlineInfo, InfoBarSeverity.Success, lc4.Services.Resources.GetString("LicenseActivatedSuccessfully"));
                Activated?.Invoke(this, EventArgs.Empty);
            } else {
                // The resource key is built from the enum name, e.g. DeviceKeyError gives
                // "ActivationError_DeviceKeyError".
                string message = lc4.Services.Resources.GetString("ActivationError_" + result.Error.ToString());
                // The repair button is offered only for the local device and stays visible until a
                // repair succeeds.
                if (result.Error == ActivationError.DeviceKeyError && Device.IsLocalDevice) {
                    OnlineRepairButton.Visibility = Visibility.Visible;
                    message += lc4.Services.Resources.GetString("PressRepairButton");
                }
                Show(OnlineInfo, InfoBarSeverity.Error, lc4.Services.Resources.GetString("ActivationFailed"), message);
            }
        } catch (Exception ex) {
            Show(OnlineInfo, InfoBarSeverity.Error, lc4.Services.Resources.GetString("ActivationError_Unexpected"), ex.Message);
        } finally {
            SetBusy(false);
        }
    }

    async void OnExportClick(object sender, RoutedEventArgs e) {
        if (_busy) return;
        OfflineInfo.IsOpen = false;
        SetBusy(true, lc4.Services.Resources.GetString("Activating"));
        try {
            if (!LicenseId.IsWellFormed(ExportLicenseBox.Text, out var hexId)) {
                Show(OfflineInfo, InfoBarSeverity.Warning, lc4.Services.Resources.GetString("ActivationError_InvalidLicenseFormat"));
                return;
            }
            string licenseId = $"LC4-{hexId.Substring(0, 4)}-{hexId.Substring(4, 4)}-{hexId.Substring(8, 4)}-{hexId.Substring(12, 4)}";

            // A null or empty request counts as failure; the device key status then decides which
            // message to show.
            string? requestJson = await Device.ExportLicenseRequestAsync(licenseId);
            if (string.IsNullOrEmpty(requestJson)) {
                string status = await Device.GetDeviceKeyStatusAsync();
                // The compare ignores case. Both branches throw into the catch below, which shows
                // the text under the FailedToCreateActivationRequestFile title.
                if (status.ToLower() != "valid") {
                    string message = lc4.Services.Resources.GetString("ActivationError_DeviceKeyError");
                    if (Device.IsLocalDevice) {
                        OfflineRepairButton.Visibility = Visibility.Visible;
                        message += lc4.Services.Resources.GetString("PressRepairButton");
                    }
                    throw new Exception(message);
                } else {
                    throw new Exception("ExportLicenseRequestAsync failed.");
                }
            }

            var picker = new FileSavePicker {
                SuggestedStartLocation = PickerLocationId.Desktop,
                SuggestedFileName      = "LC4-activation-request-" + Environment.MachineName,
            };
            picker.FileTypeChoices.Add(lc4.Services.Resources.GetString("ActivationRequestFile"), new List<string>{ ".json" });
            
            // An unpackaged WinUI picker needs the owner window handle, or showing it fails.
            InitializeWithWindow.Initialize(picker, WindowNative.GetWindowHandle(_ownerWindow));

            var saveFile = await picker.PickSaveFileAsync();
            // A cancelled dialog returns null: nothing is written or shown, and finally clears the
            // busy state.
            if (saveFile != null) {

                // UTF8Encoding(false) writes the JSON without a byte order mark.
                await File.WriteAllTextAsync(saveFile.Path, requestJson, new UTF8Encoding(false));

                Show(OfflineInfo, InfoBarSeverity.Success,
                    lc4.Services.Resources.GetString("ActivationRequestFileSaved"), 
                    string.Format(lc4.Services.Resources.GetString("NextStepDescAfterActivationRequestFileSaved"), saveFile.Name, SupportEmail));
            }
        } catch (Exception ex) {
            Show(OfflineInfo, InfoBarSeverity.Error, 
                lc4.Services.Resources.GetString("FailedToCreateActivationRequestFile"), ex.Message);
        } finally {
            SetBusy(false);
        }
    }

    /// <summary>
    /// Busy is set only after a file is picked, so cancelling the dialog never shows the overlay.
    /// </summary>
    async void OnImportClick(object sender, RoutedEventArgs e) {
        if (_busy) return;
        OfflineInfo.IsOpen = false;

        var picker = new FileOpenPicker {
            SuggestedStartLocation = PickerLocationId.Downloads,
        };
        picker.FileTypeFilter.Add(".json");
        
        InitializeWithWindow.Initialize(picker, WindowNative.GetWindowHandle(_ownerWindow));

        try {
            var file = await picker.PickSingleFileAsync();
            if (file == null) return;

            SetBusy(true, lc4.Services.Resources.GetString("CheckingLicenseFile"));

            // Files larger than 65,536 bytes are rejected before reading and get the same title as
            // a malformed license.
            if (new FileInfo(file.Path).Length > (1024 * 64)) {
                Show(OfflineInfo, InfoBarSeverity.Error, lc4.Services.Resources.GetString("LicenseFileFormatInvalid"));
                return;
            }

            string json = await File.ReadAllTextAsync(file.Path);
            LicenseInfo check = await Device.ImportLicenseAsync(json);
            // Any result other than Valid is turned into text by DescribeCheck, and Activated is
            // not raised.
            if (check.Check != LicenseCheck.Valid) {
                var (title, message) = DescribeCheck(check.Check);
                Show(OfflineInfo, InfoBarSeverity.Error, title, message);
                return;
            }
            
            Show(OfflineInfo, InfoBarSeverity.Success, lc4.Services.Resources.GetString("LicensAactivationCompleted"));
            Activated?.Invoke(this, EventArgs.Empty);
        } catch (Exception ex) {
            Show(OfflineInfo, InfoBarSeverity.Error, lc4.Services.Resources.GetString("FailedToLoadLicenseFile"), ex.Message);
        } finally {
            SetBusy(false);
        }
    }

    /// <summary>
    /// Every case shares the LicenseFileFormatInvalid title and only the message differs; any
    /// unlisted value falls back to LicenseCheck_Failed.
    /// </summary>
    static (string Title, string Message) DescribeCheck(LicenseCheck check) => check switch {
        LicenseCheck.WrongDevice => (lc4.Services.Resources.GetString("LicenseFileFormatInvalid"), lc4.Services.Resources.GetString("LicenseCheck_WrongDevice")),
        LicenseCheck.WrongFingerprint => (lc4.Services.Resources.GetString("LicenseFileFormatInvalid"), lc4.Services.Resources.GetString("LicenseCheck_WrongFingerprint")),
        LicenseCheck.BadSignature => (lc4.Services.Resources.GetString("LicenseFileFormatInvalid"), lc4.Services.Resources.GetString("LicenseCheck_BadSignature")),
        _ => (lc4.Services.Resources.GetString("LicenseFileFormatInvalid"), lc4.Services.Resources.GetString("LicenseCheck_Failed")),
    };

    async void OnOnlineRepairClick(object sender, RoutedEventArgs e)
    {
        await RepaierDeviceKeyAsync(OnlineInfo, OnlineRepairButton);
    }

    async void OnOfflineRepairClick(object sender, RoutedEventArgs e)
    {
        await RepaierDeviceKeyAsync(OfflineInfo, OfflineRepairButton);
    }

    /// <summary>
    /// The busy overlay is not used here. A launch that throws, including a declined elevation
    /// prompt, is only logged, with no message shown to the user. A nonzero exit code also shows
    /// nothing.
    /// </summary>
    async Task RepaierDeviceKeyAsync(InfoBar infoBar , Button repairButton)
    {
        string ellefenKeyTool = Path.Combine(AppContext.BaseDirectory, "snvrkeytool", "snvrkeytool.exe");
        try {
            // The "runas" verb works only with UseShellExecute true, which is why both are set.
            var process = Process.Start(new ProcessStartInfo {
                FileName    = ellefenKeyTool,
                Arguments   = "repair",
                UseShellExecute     = true,     // ShellExecute 経由で昇格要求
                Verb        = "runas",          // 管理者として実行
                WindowStyle = ProcessWindowStyle.Hidden,
            });
            // With shell execute, Process.Start can return null, and then nothing further happens.
            if (process != null ) {
                await process.WaitForExitAsync();
                if (process.ExitCode == 0 ) {
                    string status = await Device.GetDeviceKeyStatusAsync();
                    // Success needs both a zero exit code and the device reporting a "Valid" key
                    // status; only then is the repair button hidden.
                    if (status.ToLower() == "valid") {
                        Show(infoBar, InfoBarSeverity.Success, lc4.Services.Resources.GetString("SuccessToRepaier"));
                        repairButton.Visibility = Visibility.Collapsed;
                    } else {
                        // The raw status text is shown so the user can see why the key is still
                        // not valid.
                        Show(infoBar, InfoBarSeverity.Error, lc4.Services.Resources.GetString("FailToRepaier"), "status = " + status.ToString());
                    }
                }
            }
        } catch( Exception ex ) {
            Log.Error(ex, "EllefenKeyTool Repaier failed!");
        }
    }

}
