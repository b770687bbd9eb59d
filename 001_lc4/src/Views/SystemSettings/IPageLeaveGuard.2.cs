namespace lc4.Views.SystemSettings;

/// <summary>
/// Lets a settings page report unsaved edits before navigation.
/// </summary>
public interface IPageLeaveGuard {
    bool HasUnsavedChanges { get; }
}
