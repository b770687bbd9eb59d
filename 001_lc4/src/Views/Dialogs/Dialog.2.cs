using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace lc4.Views.Dialogs;

/// <summary>
/// Content may implement IDialogContent itself or expose it through its DataContext; the direct
/// cast wins when both do.
/// </summary>
internal static class DialogContentHelper
{
	/// <summary>
	/// 解析回调使用的 <see cref="IDialogContent"/>。
	/// </summary>
	public static IDialogContent? GetDialogContent(object? content) =>
		content as IDialogContent
		?? ((content as FrameworkElement)?.DataContext as IDialogContent);
}

public static class Dialog
{
	/// <summary>
	/// 显示内容对话框。传入 <paramref name="xamlRoot"/> 时使用 <see cref="ContentDialog"/>，
	/// 否则使用 <see cref="PopupDialog"/>。
	/// </summary>
	public static Task<bool> ShowDialogAsync(
		string? title,
		string primaryText,
		string closeText,
		UserControl content,
		XamlRoot? xamlRoot = null)
	{
		// A non-null xamlRoot attaches the dialog to an open window; otherwise a separate popup
		// window is used.
		if (xamlRoot is not null)
			return ShowContentDialogAsync(title, primaryText, closeText, content, xamlRoot);

		return ShowPopupDialogAsync(title, primaryText, closeText, content);
	}

	private async static Task<bool> ShowContentDialogAsync(
		string? title,
		string? primaryText,
		string? closeText,
		UserControl? content,
		XamlRoot xamlRoot)
	{
		var dialog = new ContentDialog()
		{
			Title = title,
			Content = content,
			PrimaryButtonText = primaryText,
			CloseButtonText = closeText,
			XamlRoot = xamlRoot,
			VerticalContentAlignment = VerticalAlignment.Stretch,
		};

		// Validation runs before the dialog closes: setting Cancel keeps it open, and OnConfirm is
		// called only once Validate passes.
		dialog.PrimaryButtonClick += (s, e) =>
		{
			var dialogContent = DialogContentHelper.GetDialogContent((s as ContentDialog)?.Content);
			if (dialogContent is not null)
			{
				if (dialogContent.Validate() is false)
				{
					e.Cancel = true;
				}
				else
				{
					dialogContent.OnConfirm();
				}
			}
		};

		dialog.CloseButtonClick += (s, e) =>
		{
			// Content without IDialogContent is allowed; the cancel callback is then skipped.
			DialogContentHelper.GetDialogContent((s as ContentDialog)?.Content)?.OnCancel();
		};

		var result = await dialog.ShowAsync();
		// Any other result, including a dismissal without a button, counts as false.
		return result == ContentDialogResult.Primary;
	}

	private static Task<bool> ShowPopupDialogAsync(
		string? title,
		string? primaryText,
		string? closeText,
		UserControl? content)
	{
		// The popup receives content with the null-forgiving operator, so a null here is not
		// rejected at this point.
		var popup = new PopupDialog(title, primaryText, closeText, content!);
		return popup.ShowAsync();
	}
}
