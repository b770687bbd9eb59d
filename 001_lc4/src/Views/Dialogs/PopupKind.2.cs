namespace lc4.Views.Dialogs;

/// <summary>
/// Kind of popup to show; Loading indicates progress.
/// </summary>
public enum PopupKind {
    Error = 0,
    Message = 1,
    Confirm = 2,
    Loading = 3,
}
