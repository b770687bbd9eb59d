/*
 * Runs the application's borderless 600x600 startup window, which shows an opening image and then
 * hides, and exposes relay commands that XAML bindings call into. The constructor wires those
 * commands, creates the tray icon, strips the window chrome and centres the window.
 * ShowOpeningAsync later centres it again, brings it forward, fades the image in and hides the
 * window after the delay. Closing the window normally only hides it, because the Closed handler
 * cancels the close until ExitApp sets isExiting. ExitApp then saves the open camera ids, closes
 * the camera windows, disposes the tray icon and shuts the app down.
 */
using CommunityToolkit.Mvvm.Input;
using H.NotifyIcon;
using lc4.Models;
using lc4.Native;
using lc4.Services;
using lc4.Views;
using lc4.Views.About;
using lc4.Views.CameraPopup;
using lc4.Views.LicenseActivation;
using lc4.Views.SystemSettings;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media.Animation;
using System;
using System.Reflection;
using System.Threading.Tasks;
using Windows.Graphics;
using WinRT.Interop;

namespace lc4
{
    using System;

    public sealed partial class MainWindow : Window
    {
        /// <summary>
        /// Only ExitApp sets this; while it is false, MainWindow_Closed cancels every close and
        /// hides the window instead.
        /// </summary>
        bool isExiting = false;

        public IRelayCommand IconClickCommand { get; }
        public IRelayCommand IconDblClickCommand { get; }

        public IRelayCommand OpenConnectedCamerasWindowCommand { get; }
        public IRelayCommand VersionCommand { get; }
        public IRelayCommand ExitCommand { get; }

        public IRelayCommand AddCameraCommand { get; }
        public IRelayCommand OpenSystemSettingsCommand { get; }

        // ライセンス情報
        private LicenseInfo? _licenseInfo;
        /// <summary>
        /// Setting a non-null value writes its description into LicenseInfoText and shows the
        /// label; setting null stores null but leaves the label's text and visibility as they were.
        /// </summary>
        public LicenseInfo? LicenseInfo
        {
            get
            {
                return _licenseInfo;
            }
            set
            {
                _licenseInfo = value;
                if (value == null) { return; }

                LicenseInfoText.Text = DescribeLicense(value);
                LicenseInfoText.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Label text of a licence (also shown by the About window).
        /// </summary>
        public static string DescribeLicense(LicenseInfo info)
        {
            // Any check result other than Valid or NotFound shows the invalid-licence
            // message.
            switch (info.Check)
            {
                // The resource label, a space and the id are joined, so the text reads as the
                // localized label followed by the licence id.
                case LicenseCheck.Valid:
                    return Resources.GetString("LicenseId") + " " + info.LicenseId;
                case LicenseCheck.NotFound:
                    return Resources.GetString("FreeLicense");
                default:
                    return Resources.GetString("InvalidLicenseFile");
            }
        }

        public MainWindow()
        {
            InitializeComponent();

            // タスクマネージャーから表示を消す
            NativeMethods.HideFromTaskSwitcher(WindowNative.GetWindowHandle(this));

            // A missing version gives an empty string, so the label then reads "ver " with nothing
            // after it.
            var version = Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "";
            VersionText.Text = "ver " + version;

            // ウィンドウを閉じようとしたときは、Closedを走らせないようにして、ウィンドウを非表示にする
            Closed += MainWindow_Closed;

            // Each command is a get-only property, assigned once here, that calls one of the
            // methods below.
            IconClickCommand = new RelayCommand(MoveToTopCameraWindows);
            IconDblClickCommand = new RelayCommand(OpenAllCameraWindows);
            OpenConnectedCamerasWindowCommand = new RelayCommand(ShowConnectedCamerasWindow);
            VersionCommand = new RelayCommand(OpenAboutWindow);
            ExitCommand = new RelayCommand(ExitApp);

            AddCameraCommand = new RelayCommand(AddCamera);
            OpenSystemSettingsCommand = new RelayCommand(OpenSystemSettingWindow);

            TrayIcon.ForceCreate(); //トレイアイコンの生成

            // 最大化等非表示
            var presenter = AppWindow.Presenter as OverlappedPresenter;
            // If the presenter is not an OverlappedPresenter the cast yields null and these
            // settings are skipped, but the native frame removal below still runs.
            if (presenter != null)
            {
                presenter.IsResizable = false;          // 最大化ボタン・リサイズ禁止
                presenter.IsMaximizable = false;
                presenter.IsMinimizable = false;
                presenter.SetBorderAndTitleBar(false, false); // 枠線消去
            }

            // サイズ変更禁止にしても、ウィンドウの枠の影はあるので、完全に消す
            NativeMethods.RemoveWindowFrameCompletely(WindowNative.GetWindowHandle(this));

            // The size is set before CenterWindow because centring reads appWindow.Size.
            this.AppWindow.Resize(new SizeInt32(600, 600));

            CenterWindow();
        }

        // ウィンドウ画像表示の表示
        public async Task ShowOpeningAsync(int delaySec)
        {
            ShowOpening();
            // delaySec is in seconds, so 3 gives a 3000 ms wait before the window is hidden.
            await Task.Delay(delaySec * 1000);
            HideOpening();
        }

        public void ShowOpening()
        {
            // Centres again on each show, using the work area of the display the window is on at
            // that moment.
            CenterWindow();
            NativeMethods.BringToFront(WindowNative.GetWindowHandle(this));
            // The fade sets no starting value, so the image only fades in if its opacity is below
            // 1 when this runs.
            FadeIn(OpeningImage);
        }

        public void HideOpening()
        {
            this.Hide(true); // ウィンドウを非表示
        }

        /// <summary>
        /// ウィンドウを画面中央に配置
        /// </summary>
        private void CenterWindow()
        {
            var appWindow = this.AppWindow;
            // Takes the display holding the window, falling back to the primary display.
            var display = DisplayArea.GetFromWindowId(appWindow.Id, DisplayAreaFallback.Primary);
            var workArea = display.WorkArea;

            // For example, a work area at X=0 and 1920 wide with a 600-wide window gives x = 0 +
            // (1920 - 600) / 2 = 660; integer division drops any half pixel.
            int x = workArea.X + (workArea.Width - appWindow.Size.Width) / 2;
            int y = workArea.Y + (workArea.Height - appWindow.Size.Height) / 2;

            appWindow.Move(new PointInt32(x, y));
        }

        /// <summary>
        /// フェードインアニメーション
        /// </summary>
        /// <param name="target"></param>
        private void FadeIn(DependencyObject target)
        {
            var storyboard = new Storyboard();
            var fade = new DoubleAnimation
            {
                To = 1.0,
                Duration = new Duration(TimeSpan.FromMilliseconds(2000)),
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseInOut }
            };

            Storyboard.SetTarget(fade, target);
            // The animation runs Opacity up to 1.0 over 2000 ms with cubic ease in and out.
            Storyboard.SetTargetProperty(fade, "Opacity");
            storyboard.Children.Add(fade);

            storyboard.Begin();
        }

        private void MainWindow_Closed(object sender, WindowEventArgs args)
        {
            // During exit the close is left unhandled, so the Close() call in ExitApp really
            // closes the window.
            if (isExiting) { return; }

            // Marking the event handled cancels the close; the window is only hidden and
            // ShowOpening can bring it back.
            args.Handled = true;
            this.AppWindow.Hide();
        }

        /// <summary>
        /// アプリ終了
        /// </summary>
        private void ExitApp()
        {
            // Set first so that the Close() call below is not cancelled by MainWindow_Closed.
            isExiting = true;
            
            // 開いているカメラウィンドウの情報を保存
            OpenCameraStore.Save(CameraWindow.GetOpenCameraIds());

            // The open camera ids are saved before this call, so they are read while those windows
            // are still open.
            CameraWindow.CloseAll(); //カメラウィンドウを閉じる
            TrayIcon.Dispose(); //トレイアイコンを開放
            Close();
            App.ExitApp();
        }

        /// <summary>
        /// カメラ追加
        /// </summary>
        public async void AddCamera()
        {
            await App.AddCameraAsync();
        }

        /// <summary>
        /// すべてのカメラウィンドウを最前面に移動
        /// </summary>
        private void MoveToTopCameraWindows()
        {
            CameraWindow.MoveAllToTop();
        }

        /// <summary>
        /// すべてのカメラウィンドウを開くコマンド
        /// </summary>
        private void OpenAllCameraWindows()
        {
            // Opens a window for each camera in App.Cameras; with no cameras nothing happens.
            foreach (var camera in App.Cameras)
            {
                CameraWindow.Open(camera);
            }
        }

        /// <summary>
        /// 接続済みカメラ一覧ウィンドウを開くコマンド
        /// </summary>
        private async void ShowConnectedCamerasWindow()
        {
            ConnectedCameraList.Open();
        }

        /// <summary>
        /// システム設定ウィンドウのオープンコマンド
        /// </summary>
        private void OpenSystemSettingWindow()
        {
            SystemSettingsWindow.Open();
        }

        /// <summary>
        /// バージョン情報ウィンドウのオープンコマンド
        /// </summary>
        private void OpenAboutWindow()
        {
            AboutWindow.Open();
        }
    }
}
