using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media.Animation;

namespace lc4.Views.Guide;

/// <summary>托盘图标操作的引导动画。</summary>
public sealed partial class TasktrayGuidePanel : UserControl
{
	public TasktrayGuidePanel()
	{
		InitializeComponent();
	}

	/// <summary>
	/// Looked up on every access; returns null when the resource is missing or not a Storyboard, so
	/// both handlers become no-ops.
	/// </summary>
	private Storyboard? Guide => Resources["GuideStoryboard"] as Storyboard;

	// 加载时开始播放。
	private void OnLoaded(object sender, RoutedEventArgs e) => Guide?.Begin();

	// 卸载时停掉动画。
	private void OnUnloaded(object sender, RoutedEventArgs e) => Guide?.Stop();
}
