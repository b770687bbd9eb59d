using CommunityToolkit.Mvvm.Messaging;

using lc4.Models;
using lc4.Services;
using lc4.Services.Api;
using lc4.Views.CameraPopup;
using lc4.Views.Dialogs;

using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;

using Serilog;

using System;
using System.Collections.Generic;
using System.Linq;

using WinRT.Interop;

namespace lc4.Views;

public sealed partial class ConnectedCameraList : PlacementStoreWindow
{
    private static ConnectedCameraList _window;
    private OverlappedPresenter Presenter => AppWindow.Presenter as OverlappedPresenter;

    public static ConnectedCameraList Open()
    {
        if (_window == null)
        {
            _window = new();
        }
        _window.Activate();
        return _window;
    }

    private ConnectedCameraList() : base(nameof(ConnectedCameraList), 800, 600, false)
    {
        InitializeComponent();
        ExtendsContentIntoTitleBar = true;
        SetTitleBar(TitleBar);
        // Keep the border but hide the system title bar; the XAML buttons replace its maximize and
        // close.
        Presenter?.SetBorderAndTitleBar(true, false);
        AppWindow.SetIcon("Assets/app.ico");
        AppWindow.Changed += AppWindow_Changed;
        Closed += ConnectedCameraList_Closed;
        CameraList.ItemsSource = App.Cameras;
    }

    /// <summary>
    /// Depth-first and lazy: each match is yielded before its own descendants.
    /// </summary>
    private static IEnumerable<T> FindChildren<T>(DependencyObject parent) where T : DependencyObject
    {
        var count = VisualTreeHelper.GetChildrenCount(parent);
        for (var i = 0; i < count; i++)
        {
            var child = VisualTreeHelper.GetChild(parent, i);
            if (child is T typed)
            {
                yield return typed;
            }

            foreach (var sub in FindChildren<T>(child))
            {
                yield return sub;
            }
        }
    }

    private void ConnectedCameraList_Closed(object sender, WindowEventArgs args)
    {
        if (Content != null)
        {
            // Snapshot the previews first, so the lazy tree walk is not still running while each
            // one is stopped and disposed.
            foreach (var preview in FindChildren<Controls.PreviewPanel>(Content).ToList())
            {
                preview.Stop();
                preview.Dispose();
            }
        }
        // A closed window cannot be shown again, so clearing this makes the next Open build a
        // fresh one.
        _window = null;
    }

    private void MaximizeButton_Click(object sender, RoutedEventArgs e)
    {
        if (Presenter == null)
        {
            return;
        }
        if (Presenter.State == OverlappedPresenterState.Maximized)
        {
            Presenter.Restore();
        }
        else
        {
            Presenter.Maximize();
        }
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    private void AppWindow_Changed(AppWindow sender, AppWindowChangedEventArgs args)
    {
        if (sender.Presenter is not OverlappedPresenter presenter)
        {
            return;
        }
        // Ignore minimizing so the icon keeps its last maximized or restored state.
        if (presenter.State == OverlappedPresenterState.Minimized)
        {
            return;
        }
        // The icon shows the action a click will take: restore when maximized, maximize otherwise.
        var resource = presenter.State == OverlappedPresenterState.Maximized
            ? "ms-appx:///Assets/ic_fluent_full_screen_minimize_24_regular.svg"
            : "ms-appx:///Assets/ic_fluent_full_screen_maximize_24_regular.svg";
        MaximizeIcon.Source = new SvgImageSource(new Uri(resource));
    }

    private void ImageFailed(object sender, ExceptionRoutedEventArgs e)
    {
    }

    private void CameraList_ItemClick(object sender, ItemClickEventArgs e)
    {
        if (e.ClickedItem is Camera camera)
        {
            Views.CameraPopup.CameraWindow.Open(camera);
        }
    }

    private async void DeleteCameraButton_Click(object sender, RoutedEventArgs e)
    {
        // The button sits in the item template, so its DataContext is that row's Camera.
        if (sender is not FrameworkElement elem || elem.DataContext is not Camera camera)
        {
            return;
        }
        // Nothing is changed if the user declines.
        if (!await Popup.ShowConfirmAsync(string.Format(Resources.GetString(nameof(Resources.AreYouSureDeleteCamera)), camera.name), xamlRoot: Content.XamlRoot))
        {
            return;
        }
        try
        {
            using (Popup.ShowLoading(Resources.GetString(nameof(Resources.RemovingCamera)), xamlRoot: Content.XamlRoot))
            {
                // Delete on the account first; the camera's window is closed and the entry removed
                // only after that succeeds, so a failed call leaves it listed.
                await EllefenApiClient.DeleteCameraAsync(camera);
                CameraWindow.Close(camera);
                App.Cameras.Remove(camera);
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex, "EllefenApiClient DeleteCameraAsync failed.");
            Popup.ShowError(Resources.GetString(nameof(Resources.OperationCouldNotBeCompleted)), xamlRoot: Content.XamlRoot);
        }
    }
}
