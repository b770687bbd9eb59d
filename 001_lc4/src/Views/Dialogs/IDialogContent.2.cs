namespace lc4.Views.Dialogs;

/// <summary>
/// Dialog content hooks; Validate gates confirmation.
/// </summary>
public interface IDialogContent {
    bool Validate();
    void OnConfirm();
    void OnCancel();
}
