namespace lc4.Views.About;

/// <summary>
/// バージョン情報ウィンドウ(タスクトレイの「バージョン情報」)。
/// </summary>
public sealed partial class AboutWindow : PlacementStoreWindow
{
    private static AboutWindow? _window;

    /// <summary>Opens the window, or brings the open one to the front.</summary>
    public static AboutWindow Open()
    {
        _window ??= new AboutWindow();
        _window.Activate();
        return _window;
    }

    private AboutWindow() : base("AboutWindow", 480, 360)
    {
        InitializeComponent();

        Title = Services.Resources.GetString("About");
        TitleText.Text = Title;
        ExtendsContentIntoTitleBar = true;
        SetTitleBar(TitleBar);
        AppWindow.SetIcon(Path.Combine(AppContext.BaseDirectory, "Assets", "app.ico"));

        Closed += (_, _) => _window = null;
    }
}
