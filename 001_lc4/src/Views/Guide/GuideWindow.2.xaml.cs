using System;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using WinRT.Interop;
using Serilog;

namespace lc4.Views.Guide;

/// <summary>
/// Guidance Provider for Windows
/// </summary>
public sealed partial class GuideWindow : Window
{
    // ===========================================================
    // Properties
    // ===========================================================
    private static GuideWindow _window;
    /// <summary>
    /// Completed when the window closes, with the state of the hide-next toggle. OpenAsync waits on
    /// this task.
    /// </summary>
    private readonly TaskCompletionSource<bool> _closedTcs;
    
    private OverlappedPresenter Presenter => this.AppWindow.Presenter as OverlappedPresenter;

    // ===========================================================
    // Initialize
    // ===========================================================
    /// <summary>
    /// Opens the window and waits asynchronously until the window is closed.
    /// </summary>
    public static async Task<bool> OpenAsync(string title, Type type)
    {
        // The result is true when the user asked not to show the guide again.
        return await GuideWindow.Open(title, type)._closedTcs.Task;
    }

    /// <summary>
    /// Opens the window before handling completion asynchronously.
    /// </summary>
    public static GuideWindow Open(string title, Type type)
    {
        // Only one guide window exists at a time. Closing the old one completes its task, so
        // anyone still waiting on it is released.
        if (_window != null)
        {
            _window.Close();
        }

        _window = new GuideWindow(title, type);
        _window.Activate();

        return _window;
    }

    /// <summary>
    /// Constructor. Initializes the UI, sets window properties, applies custom title bar, 
    /// centers the window on the primary display, and sets it to always be on top.
    /// </summary>
    private GuideWindow(string title, Type type)
    {
        this._closedTcs = new TaskCompletionSource<bool>();

        this.InitializeComponent();

        this.Title = title;
        this.TitleText.Text = title;
        this.ExtendsContentIntoTitleBar = true;
        this.SetTitleBar(this.TitleBar);

        // Window management
        var presenter = this.Presenter;
        // Keeps the border and drops the system title bar, because the custom TitleBar element
        // takes its place.
        presenter?.SetBorderAndTitleBar(true, false);
        this.AppWindow.SetIcon("Assets/app.ico");
        // For example, a 1920x1040 work area places the 500x400 window at (710, 320) relative to
        // the work area's origin. A smaller screen shrinks the window to fit.
        CenterOnPrimaryDisplay(500, 400);

        if (presenter is not null)
        {
            presenter.IsAlwaysOnTop = true;
        }

        this.Closed += (_, _) =>
        {
            // A window that was replaced has already been superseded, so only the current window
            // clears the static field.
            if (_window == this) GuideWindow._window = null;
            this._closedTcs.TrySetResult(this.HideNextToggle.IsOn);
        };

        // The guide content is built from the given type when RootArea loads, so the type needs a
        // public parameterless constructor. Content that is not a UIElement is ignored.
        this.RootArea.Loaded += (s, e) =>
        {
            try
            {
                if (System.Activator.CreateInstance(type) is UIElement element)
                {
                    this.RootArea.Children.Clear();
                    this.RootArea.Children.Add(element);
                }
            }
            catch (System.Exception ex)
            {
                Log.Error(ex, "UserControl Creation Error");
                // The error is logged and then thrown again, so a failure to create the content is
                // not hidden.
                throw;
            }
        };
    }

    /// <summary>
    /// Centers the window on the primary display.
    /// </summary>
    void CenterOnPrimaryDisplay(int width, int height)
    {
        var appWindow = AppWindow.GetFromWindowId(
            Win32Interop.GetWindowIdFromWindow(WindowNative.GetWindowHandle(this))
        );

        var workArea = DisplayArea.Primary.WorkArea;

        width = Math.Min(width, workArea.Width);
        height = Math.Min(height, workArea.Height);

        appWindow.MoveAndResize(new Windows.Graphics.RectInt32(
            workArea.X + (workArea.Width - width) / 2,
            workArea.Y + (workArea.Height - height) / 2,
            width,
            height
        ));
    }

    void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        this.Close();
    }
}
