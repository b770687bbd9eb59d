/*
 * Implementers report pending edits through one read-only property, HasUnsavedChanges.
 */
namespace lc4.Views.SystemSettings
{
    /// SystemSettings配下のページが、Saveしていない入力を抱えている場合に、
    /// ナビゲーション離脱の確認ダイアログ表示を求めるための契約。
    public interface IPageLeaveGuard
    {
        bool HasUnsavedChanges { get; }
    }
}
