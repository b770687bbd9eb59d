/*
 * Shows error, message, confirmation and loading feedback from any thread, and builds every piece
 * of UI through the main dispatcher queue taken from App. When a XamlRoot is given, a
 * ContentDialog is shown on that root; when it is null, a standalone PopupMessageWindow is
 * activated. The async variants carry the user's answer back to the caller through a
 * TaskCompletionSource. The loading variants block the caller until the dialog or window exists,
 * then return an IDisposable scope whose Dispose closes it. The cancelable variant turns a close
 * by the user into a cancelled CancellationToken.
 */
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

using lc4.Services;

namespace lc4.Views.Dialogs;

/// <summary>
/// 错误 / 消息 / 确认 三种 UI 反馈统一入口。后台线程可直接调用。
/// 传 <c>xamlRoot</c> 时使用 <see cref="ContentDialog"/>；
/// <c>xamlRoot</c> 为 null 时使用 <see cref="PopupMessageWindow"/>。
/// <see cref="ShowLoading"/> 同理（内部复用各自的加载视图）。
/// </summary>
public static class Popup
{
    /// <summary>
    /// When this is null, the RunOnUIThread helpers run their actions inline on the caller's thread
    /// instead of queueing them.
    /// </summary>
    public static DispatcherQueue? UIDispatcherQueue => App.MainDispatcherQueue;

    /// <summary>
    /// Fire-and-forget: returns before the user dismisses anything, and a null title falls back to
    /// the localized "Error" string.
    /// </summary>
    public static void ShowError(string message, string? title = null, XamlRoot? xamlRoot = null) =>
        ShowSingleButtonPopup(PopupKind.Error, message, title ?? Resources.GetString("Error"), xamlRoot);

    public static void ShowMessage(string message, string? title = null, XamlRoot? xamlRoot = null) =>
        ShowSingleButtonPopup(PopupKind.Message, message, title ?? Resources.GetString("Message"), xamlRoot);

    public static Task ShowErrorAsync(string message, string? title = null, XamlRoot? xamlRoot = null) =>
        ShowSingleButtonPopupAsync(PopupKind.Error, message, title ?? Resources.GetString("Error"), xamlRoot);

    public static Task ShowMessageAsync(string message, string? title = null, XamlRoot? xamlRoot = null) =>
        ShowSingleButtonPopupAsync(PopupKind.Message, message, title ?? Resources.GetString("Message"), xamlRoot);

    /// <summary>
    /// Resolves true only when the user picks the yes button: the Primary result on the dialog
    /// path, or a window result equal to true on the window path.
    /// </summary>
    public static Task<bool> ShowConfirmAsync(
        string message,
        string? title = null,
        XamlRoot? xamlRoot = null,
        string? yesButtonText = null,
        string? noButtonText = null)
    {
        title ??= Resources.GetString("Confirm");

        // The dialog, like the window below, is built on the UI thread.
        if (xamlRoot is not null)
            return RunOnUIThreadAsync(() => ShowConfirmAsDialogAsync(message, title, xamlRoot, yesButtonText, noButtonText));

        // The task is completed from a continuation. When the caller is off the UI thread, the
        // window is created in a queued action that can run after this method has returned.
        var tcs = new TaskCompletionSource<bool>();
        RunOnUIThread(() =>
        {
            var window = new PopupMessageWindow(PopupKind.Confirm, message, title);
            if (yesButtonText is not null) window.YesButtonText = yesButtonText;
            if (noButtonText is not null) window.NoButtonText = noButtonText;
            window.Activate();
            // Comparing with true maps every result that is not true to false, so the returned
            // task never carries a null.
            _ = window.WaitForResultAsync().ContinueWith(
                t => tcs.TrySetResult(t.Result == true),
                TaskScheduler.Default);
        });
        return tcs.Task;
    }

    /// <summary>
    /// 打开加载中提示。Dispose 关闭。
    /// </summary>
    /// <param name="message">告知用户正在进行什么操作。</param>
    public static IDisposable ShowLoading(
		string message = "",
		string? title = null,
		XamlRoot? xamlRoot = null)
    {
        // A null title falls back to the localized "Processing" string.
        title ??= Resources.GetString("Processing");

        if (xamlRoot is not null)
        {
            // The dialog is built on the UI thread, as the window below is.
            DialogLoadingScope? scope = null;
            // Blocking here guarantees that scope has been assigned before it is returned; the
            // null-forgiving operator relies on that.
            RunOnUIThreadSync(() =>
            {
                var body = new PopupMessageBody { Title = title, Message = message };
                body.ApplyKind(PopupKind.Loading);

                var dialog = new ContentDialog
                {
                    XamlRoot = xamlRoot,
                    Content = body
                };
                // 不等待 ShowAsync，Dispose 时由 Hide 关闭。
                _ = dialog.ShowAsync();
                // The scope keeps the body so that UpdateMessage can change the text while the
                // dialog is still open.
                scope = new DialogLoadingScope(dialog, body);
            });
            return scope!;
        }

        PopupMessageWindow? window = null;
        RunOnUIThreadSync(() =>
        {
            window = new PopupMessageWindow(PopupKind.Loading, message, title);
            window.Activate();
        });
        // As in the dialog branch, window is set by the synchronous call above before it is used.
        return new WindowLoadingScope(window!);
    }

    /// <summary>
    /// 打开可取消的加载中提示。用户按取消(或关闭)时 CancellationToken 被取消；Dispose 关闭且不取消。
    /// </summary>
    public static CancelableLoadingScope ShowCancelableLoading(string message = "", string? title = null)
    {
        // Unlike ShowLoading, there is no XamlRoot path: a cancelable loading prompt is always a
        // standalone window.
        title ??= Resources.GetString("Processing");

        PopupMessageWindow? window = null;
        RunOnUIThreadSync(() =>
        {
            window = new PopupMessageWindow(PopupKind.CancelableLoading, message, title);
            window.Activate();
        });
        return new CancelableLoadingScope(window!);
    }

    /// <summary>
    /// Tells a user cancel apart from a programmatic close, because both complete
    /// WaitForResultAsync. Example: the user presses cancel while _disposed is false, so the token
    /// is cancelled; a later Dispose closes nothing new and cancels nothing.
    /// </summary>
    public sealed class CancelableLoadingScope : IDisposable
    {
        private readonly PopupMessageWindow _window;
        private readonly CancellationTokenSource _cts = new();
        private bool _disposed;

        public CancellationToken CancellationToken => _cts.Token;

        internal CancelableLoadingScope(PopupMessageWindow window)
        {
            _window = window;
            // The window closes by the user only through its cancel or close button.
            _ = window.WaitForResultAsync().ContinueWith(_ =>
            {
                // When Dispose has already run, the close came from code, so the token stays
                // uncancelled.
                if (!_disposed) _cts.Cancel();
            }, TaskScheduler.Default);
        }

        public void Dispose()
        {
            if (_disposed) return;
            // The flag is set before Close is queued, so the continuation fired by that close sees
            // it and skips Cancel; a second Dispose returns early.
            _disposed = true;
            RunOnUIThread(() => _window.Close());
        }
    }

    private static void ShowSingleButtonPopup(PopupKind kind, string message, string title, XamlRoot? xamlRoot)
    {
        // 不阻塞调用方：弹窗需等用户点 OK。
        _ = ShowSingleButtonPopupAsync(kind, message, title, xamlRoot);
    }

    /// <summary>
    /// On the window path, a faulted WaitForResultAsync passes its inner exceptions to the returned
    /// task. An exception from the constructor or from Activate is caught and faults the task too.
    /// </summary>
    private static Task ShowSingleButtonPopupAsync(PopupKind kind, string message, string title, XamlRoot? xamlRoot)
    {
        // The dialog, like the window below, is built on the UI thread.
        if (xamlRoot is not null)
            return RunOnUIThreadAsync(async () => { await ShowSingleButtonAsDialogAsync(kind, message, title, xamlRoot); return true; });

        // Only used to signal completion; the bool value itself is ignored by callers of the
        // non-generic Task.
        var tcs = new TaskCompletionSource<bool>();
        RunOnUIThread(() =>
        {
            try
            {
                var window = new PopupMessageWindow(kind, message, title);
                window.Activate();
                _ = window.WaitForResultAsync().ContinueWith(
                    t =>
                    {
                        if (t.IsFaulted)
                            tcs.TrySetException(t.Exception!.InnerExceptions);
                        else
                            tcs.TrySetResult(true);
                    },
                    TaskScheduler.Default);
            }
            catch (Exception ex)
            {
                tcs.TrySetException(ex);
            }
        });
        return tcs.Task;
    }

    private static async Task ShowSingleButtonAsDialogAsync(
        PopupKind kind, string message, string title, XamlRoot xamlRoot)
    {
        var body = new PopupMessageBody { Title = title, Message = message };
        // Lets the body style itself for the kind, so error and message dialogs differ only in
        // what ApplyKind sets.
        body.ApplyKind(kind);

        var dialog = new ContentDialog
        {
            XamlRoot = xamlRoot,
            Content = body,
            PrimaryButtonText = "OK",
            DefaultButton = ContentDialogButton.Primary
        };
        // Completes when the user presses OK or otherwise dismisses the dialog; the result is not
        // examined.
        await dialog.ShowAsync();
    }

    private static async Task<bool> ShowConfirmAsDialogAsync(
        string message,
        string title,
        XamlRoot xamlRoot,
        string? yesButtonText = null,
        string? noButtonText = null)
    {
        var body = new PopupMessageBody { Title = title, Message = message };
        body.ApplyKind(PopupKind.Confirm);

        var dialog = new ContentDialog
        {
            XamlRoot = xamlRoot,
            Content = body,
            PrimaryButtonText = yesButtonText ?? Resources.GetString("Yes"),
            SecondaryButtonText = noButtonText ?? Resources.GetString("No"),
            DefaultButton = ContentDialogButton.Primary
        };
        var result = await dialog.ShowAsync();
        // Any other result, such as Secondary or None, counts as a no.
        return result == ContentDialogResult.Primary;
    }

    /// <summary>
    /// Runs the action inline when there is no queue or when the caller is already on the UI
    /// thread. Otherwise it enqueues the action and returns at once, so the action may run later.
    /// </summary>
    private static void RunOnUIThread(Action action)
    {
        var dq = UIDispatcherQueue;
        if (dq is null)
        {
            action();
            return;
        }

        if (dq.HasThreadAccess)
        {
            action();
            return;
        }

        dq.TryEnqueue(() => action());
    }

    /// <summary>
    /// Runs an async action on the UI thread as <see cref="RunOnUIThread"/> does; the returned task
    /// ends with the action's result or failure.
    /// </summary>
    private static Task<T> RunOnUIThreadAsync<T>(Func<Task<T>> func)
    {
        var tcs = new TaskCompletionSource<T>();
        // The async lambda becomes an async void Action, so catching here is what moves a failure
        // into the task instead of letting it escape on the UI thread.
        RunOnUIThread(async () =>
        {
            try
            {
                tcs.TrySetResult(await func());
            }
            catch (Exception ex)
            {
                tcs.TrySetException(ex);
            }
        });
        return tcs.Task;
    }

    /// <summary>
    /// 同步到 UI 线程执行（阻塞调用方直到完成）。Loading 开始路径使用，保证窗口创建完再返回。
    /// </summary>
    private static void RunOnUIThreadSync(Action action)
    {
        var dq = UIDispatcherQueue;
        // Running inline on the UI thread is required: waiting there for a queued action would
        // block the very thread that must run it.
        if (dq is null || dq.HasThreadAccess)
        {
            action();
            return;
        }

        // The caller sleeps on this event until the queued action finishes and sets it.
        using var done = new System.Threading.ManualResetEventSlim(false);
        dq.TryEnqueue(() =>
        {
            action();
            done.Set();
        });
        done.Wait();
    }

    private sealed class WindowLoadingScope : IDisposable
    {
        private readonly PopupMessageWindow _window;
        private bool _disposed;

        public WindowLoadingScope(PopupMessageWindow window) => _window = window;

        /// <summary>
        /// Forwards straight to the window, on whatever thread the caller is on.
        /// </summary>
        public void UpdateMessage(string? message) => _window.UpdateMessage(message);

        public void Dispose()
        {
            // Repeated Dispose calls do nothing after the first.
            if (_disposed) return;
            _disposed = true;
            RunOnUIThread(() => _window.Close());
        }
    }

    private sealed class DialogLoadingScope : IDisposable
    {
        private readonly ContentDialog _dialog;
        private readonly PopupMessageBody _body;
        private bool _disposed;

        public DialogLoadingScope(ContentDialog dialog, PopupMessageBody body)
        {
            _dialog = dialog;
            _body = body;
        }

        public void UpdateMessage(string? message)
        {
            // The assignment is queued on the body's own dispatcher, so callers on any thread can
            // update the text.
            _body.DispatcherQueue.TryEnqueue(() => _body.Message = message);
        }

        public void Dispose()
        {
            // Guards against hiding twice when Dispose is called more than once.
            if (_disposed) return;
            _disposed = true;
            // Hide completes the ShowAsync task that was left unawaited when the dialog was
            // opened. On the dialog's thread it runs at once, so a dialog shown right after this
            // on the same root finds none open.
            if (_dialog.DispatcherQueue.HasThreadAccess)
                _dialog.Hide();
            else
                _dialog.DispatcherQueue.TryEnqueue(() => _dialog.Hide());
        }
    }
}
