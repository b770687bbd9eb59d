using CommunityToolkit.Mvvm.ComponentModel;


namespace lc4.Views.Dialogs;

/// <summary>
/// Explicit values keep integer casts stable if the members are ever reordered.
/// </summary>
public enum PopupKind
{
    Error = 0,
    Message = 1,
    Confirm = 2,
    Loading = 3,
    CancelableLoading = 4,
}
