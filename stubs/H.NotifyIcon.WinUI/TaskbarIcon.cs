// Stand-in for H.NotifyIcon.WinUI's TaskbarIcon (package not served): a tray icon in XAML with
// IconSource, LeftClickCommand, DoubleClickCommand and ContextFlyout (a MenuFlyout shown as the
// tray's context menu), on the served H.NotifyIcon core (TrayIconWithContextMenu).
using System.Runtime.InteropServices;
using System.Windows.Input;
using H.NotifyIcon.Core;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;

namespace H.NotifyIcon;

public partial class TaskbarIcon : Control, IDisposable
{
    public static readonly DependencyProperty IconSourceProperty = DependencyProperty.Register(
        nameof(IconSource), typeof(ImageSource), typeof(TaskbarIcon), new PropertyMetadata(null, (d, _) => ((TaskbarIcon)d).UpdateIcon()));
    public static readonly DependencyProperty LeftClickCommandProperty = DependencyProperty.Register(
        nameof(LeftClickCommand), typeof(ICommand), typeof(TaskbarIcon), new PropertyMetadata(null));
    public static readonly DependencyProperty DoubleClickCommandProperty = DependencyProperty.Register(
        nameof(DoubleClickCommand), typeof(ICommand), typeof(TaskbarIcon), new PropertyMetadata(null));

    public ImageSource? IconSource { get => (ImageSource?)GetValue(IconSourceProperty); set => SetValue(IconSourceProperty, value); }
    public ICommand? LeftClickCommand { get => (ICommand?)GetValue(LeftClickCommandProperty); set => SetValue(LeftClickCommandProperty, value); }
    public ICommand? DoubleClickCommand { get => (ICommand?)GetValue(DoubleClickCommandProperty); set => SetValue(DoubleClickCommandProperty, value); }

    private readonly DispatcherQueue _dispatcherQueue = DispatcherQueue.GetForCurrentThread();
    private TrayIconWithContextMenu? _trayIcon;
    private IntPtr _hIcon;

    public TaskbarIcon()
    {
        Visibility = Visibility.Collapsed;   // nothing to draw in the window itself
    }

    /// <summary>
    /// Creates the icon in the notification area now, without waiting for the control to load.
    /// </summary>
    public void ForceCreate()
    {
        if (_trayIcon != null) return;
        _trayIcon = new TrayIconWithContextMenu
        {
            ContextMenu = BuildContextMenu(),
        };
        UpdateIcon();
        _trayIcon.Create();
        _trayIcon.MessageWindow.MouseEventReceived += (_, e) =>
        {
            var command = e.MouseEvent switch
            {
                MouseEvent.IconLeftMouseUp => LeftClickCommand,
                MouseEvent.IconDoubleClick or MouseEvent.IconLeftDoubleClick => DoubleClickCommand,
                _ => null,
            };
            if (command != null) _dispatcherQueue.TryEnqueue(() => { if (command.CanExecute(null)) command.Execute(null); });
        };
    }

    /// <summary>The items of the MenuFlyout set as ContextFlyout, run on the UI thread when chosen.</summary>
    private PopupMenu? BuildContextMenu()
    {
        if (ContextFlyout is not MenuFlyout flyout) return null;
        var menu = new PopupMenu();
        foreach (var item in flyout.Items)
        {
            if (item is MenuFlyoutSeparator)
            {
                menu.Items.Add(new PopupMenuSeparator());
            }
            else if (item is MenuFlyoutItem mi)
            {
                menu.Items.Add(new PopupMenuItem(mi.Text, (_, _) => _dispatcherQueue.TryEnqueue(() =>
                {
                    if (mi.Command?.CanExecute(mi.CommandParameter) == true) mi.Command.Execute(mi.CommandParameter);
                })));
            }
        }
        return menu;
    }

    /// <summary>
    /// Loads the .ico that IconSource names (a path under the app folder or an ms-appx URI).
    /// </summary>
    private void UpdateIcon()
    {
        if (_trayIcon == null || IconSource is not BitmapImage { UriSource: Uri uri }) return;
        var relative = uri.IsAbsoluteUri ? uri.AbsolutePath : uri.OriginalString;
        var path = Path.Combine(AppContext.BaseDirectory, relative.TrimStart('/').Replace('/', Path.DirectorySeparatorChar));
        var hIcon = LoadImage(IntPtr.Zero, path, 1 /* IMAGE_ICON */, 0, 0, 0x10 | 0x40 /* LR_LOADFROMFILE | LR_DEFAULTSIZE */);
        if (hIcon == IntPtr.Zero) return;
        _trayIcon.UpdateIcon(hIcon);
        if (_hIcon != IntPtr.Zero) DestroyIcon(_hIcon);
        _hIcon = hIcon;
    }

    public void Dispose()
    {
        _trayIcon?.Dispose();
        _trayIcon = null;
        if (_hIcon != IntPtr.Zero) DestroyIcon(_hIcon);
        _hIcon = IntPtr.Zero;
        GC.SuppressFinalize(this);
    }

    [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern IntPtr LoadImage(IntPtr hInst, string name, uint type, int cx, int cy, uint fuLoad);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool DestroyIcon(IntPtr hIcon);
}
