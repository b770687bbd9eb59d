/*
 * Provides a single shared window that lists the application's cameras, each with a live
 * PreviewPanel, and lets the user open or delete a camera. Open creates the window on first use
 * and only activates it after that, and the Closed handler clears the static reference so that a
 * later Open builds a fresh window. FindChildren walks the visual tree to reach the PreviewPanels.
 * Both closing and deleting use it to stop and dispose panels, because those panels are not
 * otherwise tracked. AppWindow_Changed keeps the maximize icon in step with the presenter state.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using lc4.Models;
using lc4.Services;
using lc4.Views;
using lc4.Views.Controls;
using lc4.Views.CameraPopup;
using lc4.Views.Dialogs;
using System;
using System.Collections.Generic;
using System.Linq;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage;
using Windows.System;

namespace lc4.Views
{
    public sealed partial class ConnectedCameraList : PlacementStoreWindow
    {
        /// <summary>
        /// Holds the one open instance, or null when no window is open. It is reset in
        /// ConnectedCameraList_Closed.
        /// </summary>
        private static ConnectedCameraList _window;
        /// <summary>
        /// Null when the AppWindow uses a presenter other than OverlappedPresenter, so every user
        /// checks it first.
        /// </summary>
        private Microsoft.UI.Windowing.OverlappedPresenter Presenter =>
            AppWindow.Presenter as Microsoft.UI.Windowing.OverlappedPresenter;

        public static ConnectedCameraList Open()
        {
            if (_window == null)
            {
                _window = new ConnectedCameraList();
            }

            _window.Activate();
            return _window;
        }

        /// <summary>
        /// The private constructor forces callers through Open, which keeps the single-instance
        /// rule.
        /// </summary>
        private ConnectedCameraList() : base(nameof(ConnectedCameraList), 800, 600, false)
        {
            this.InitializeComponent();
            ExtendsContentIntoTitleBar = true;
            SetTitleBar(TitleBar);
            // Keeps the border and hides the system title bar, because TitleBar above draws its
            // own.
            Presenter?.SetBorderAndTitleBar(true, false);

            AppWindow.SetIcon(Path.Combine(AppContext.BaseDirectory, "Assets", "app.ico"));

            AppWindow.Changed += AppWindow_Changed;
            Closed += ConnectedCameraList_Closed;
            // Binds directly to the shared App.Cameras collection, so adding or removing cameras
            // there updates this list.
            CameraList.ItemsSource = App.Cameras;
        }

        /// <summary>
        /// Searches the tree recursively, depth first, and also descends into each match. Nested
        /// matches are returned after their parent, in child order.
        /// </summary>
        private static IEnumerable<T> FindChildren<T>(DependencyObject parent) where T : DependencyObject
        {
            var count = Microsoft.UI.Xaml.Media.VisualTreeHelper.GetChildrenCount(parent);
            for (var i = 0; i < count; i++)
            {
                var child = Microsoft.UI.Xaml.Media.VisualTreeHelper.GetChild(parent, i);
                if (child is T t)
                {
                    yield return t;
                }

                foreach (var found in FindChildren<T>(child))
                {
                    yield return found;
                }
            }
        }

        private void ConnectedCameraList_Closed(object sender, WindowEventArgs args)
        {
            if (Content is { } root)
            {
                // ToList collects every panel before the first one is stopped, so the lazy tree
                // walk does not run while panels are being torn down.
                foreach (var panel in FindChildren<PreviewPanel>(root).ToList())
                {
                    panel.Stop();
                    panel.Dispose();
                }
            }

            // Clearing the reference makes the next Open build a new window instead of activating
            // a closed one.
            _window = null;
        }

        private void MaximizeButton_Click(object sender, RoutedEventArgs e)
        {
            if (Presenter == null)
            {
                return;
            }

            if (Presenter.State == Microsoft.UI.Windowing.OverlappedPresenterState.Maximized)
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

        private void AppWindow_Changed(Microsoft.UI.Windowing.AppWindow sender, Microsoft.UI.Windowing.AppWindowChangedEventArgs args)
        {
            var presenter = sender.Presenter as Microsoft.UI.Windowing.OverlappedPresenter;
            if (presenter == null)
            {
                return;
            }

            // When minimized, returns early so the icon keeps showing the state the window will
            // restore to.
            if (presenter.State == Microsoft.UI.Windowing.OverlappedPresenterState.Minimized)
            {
                return;
            }

            MaximizeIcon.Source = new SvgImageSource(new Uri(presenter.State ==
                Microsoft.UI.Windowing.OverlappedPresenterState.Maximized ?
                "ms-appx:///Assets/ic_fluent_full_screen_minimize_24_regular.svg" :
                "ms-appx:///Assets/ic_fluent_full_screen_maximize_24_regular.svg"));
        }

        private void ImageFailed(object sender, ExceptionRoutedEventArgs e)
        {
        }

        /// <summary>
        /// Compares by reference and returns the first match. Returns null when no realized item
        /// shows this camera.
        /// </summary>
        private PreviewPanel SearchPreviewPanel(Camera camera)
        {
            foreach (var previewPanel in 
                FindChildren<PreviewPanel>(CameraList).ToList())
            {
                if (previewPanel.Camera == camera)
                {
                    return previewPanel;
                }
            }

            return null;
        }

        private void CameraList_ItemClick(object sender, ItemClickEventArgs e)
        {
            if (e.ClickedItem is Camera camera)
            {
                CameraWindow.Open(camera, null);
            }
        }

        private async void DeleteCameraButton_Click(object sender, RoutedEventArgs e)
        {
            // The button's DataContext is the Camera of its list item.
            if ((sender as FrameworkElement)?.DataContext is Camera camera)
            {
                var prompt = string.Format(Resources.GetString("AreYouSureDeleteCamera"), camera.name);
                var result = await Popup.ShowConfirmAsync(prompt, null, Content.XamlRoot);
                if (result)
                {
                    try
                    {
                        // The loading popup is disposed when the try block exits, whether it
                        // succeeds or throws, so it is gone before any error popup appears.
                        using var loadingPopup = Popup.ShowLoading(
                            Resources.GetString("RemovingCamera"),
                            null,
                            Content.XamlRoot);

                        // Stops the camera's preview before the camera is deleted.
                        var panel = SearchPreviewPanel(camera);
                        panel?.Stop();
                        panel?.Dispose();

                        await App.DeleteCameraAsync(camera);
                    }
                    catch (Exception ex)
                    {
                        // Any failure, during panel cleanup or during the delete, is logged and
                        // reported, and the list is left as App.DeleteCameraAsync leaves it.
                        Serilog.Log.Error(ex, "DeleteCameraAsync failed.");
                        Popup.ShowError(Resources.GetString("OperationCouldNotBeCompleted"), null, Content.XamlRoot);
                    }
                }
            }
        }
    }
}
