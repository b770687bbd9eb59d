namespace lc4.lc4_XamlTypeInfo
{
    internal partial class XamlTypeInfoProvider
    {
        private object Activate_48_CameraSettingViewModel()
        {
            return new global::lc4.Views.CameraPopup.Settings.CameraSettingViewModel();
        }
        private object Activate_50_ProcessorTemplateSelector()
        {
            return new global::lc4.Views.CameraPopup.Settings.Processors.ProcessorTemplateSelector();
        }
        private object Activate_53_FrameDiffSettingsPanel()
        {
            return new global::lc4.Views.CameraPopup.Settings.Processors.FrameDiffSettingsPanel();
        }
        private object Activate_54_FrameDiffProcessorSettingsViewModel()
        {
            return new global::lc4.Views.CameraPopup.Settings.Processors.FrameDiffProcessorSettingsViewModel();
        }
        private object Activate_56_ObjectDetectionSettingsPanel()
        {
            return new global::lc4.Views.CameraPopup.Settings.Processors.ObjectDetectionSettingsPanel();
        }
        private object Activate_57_ObjectDetectionProcessorSettingsViewModel()
        {
            return new global::lc4.Views.CameraPopup.Settings.Processors.ObjectDetectionProcessorSettingsViewModel();
        }
        private object Activate_58_InfoBar()
        {
            return new global::Microsoft.UI.Xaml.Controls.InfoBar();
        }
        private object Activate_64_InfoBarTemplateSettings()
        {
            return new global::Microsoft.UI.Xaml.Controls.InfoBarTemplateSettings();
        }
        private object Activate_65_Expander()
        {
            return new global::Microsoft.UI.Xaml.Controls.Expander();
        }
        private object Activate_69_NumberBox()
        {
            return new global::Microsoft.UI.Xaml.Controls.NumberBox();
        }
        private object Activate_76_DetectionAreaPreview()
        {
            return new global::lc4.Views.Controls.DetectionAreaPreview();
        }
        private object Activate_77_ItemsRepeater()
        {
            return new global::Microsoft.UI.Xaml.Controls.ItemsRepeater();
        }
        private object Activate_80_ItemCollectionTransitionProvider()
        {
            return new global::Microsoft.UI.Xaml.Controls.ItemCollectionTransitionProvider();
        }
        private object Activate_82_UniformGridLayout()
        {
            return new global::Microsoft.UI.Xaml.Controls.UniformGridLayout();
        }
        private object Activate_83_VirtualizingLayout()
        {
            return new global::Microsoft.UI.Xaml.Controls.VirtualizingLayout();
        }
        private object Activate_89_BoolToVisibilityConverter()
        {
            return new global::CommunityToolkit.WinUI.Converters.BoolToVisibilityConverter();
        }
        private object Activate_90_BoolToObjectConverter()
        {
            return new global::CommunityToolkit.WinUI.Converters.BoolToObjectConverter();
        }
        private object Activate_91_StringToVisibilityConverter()
        {
            return new global::lc4.Views.Converters.StringToVisibilityConverter();
        }
        private object Activate_92_DoubleFormatConverter()
        {
            return new global::lc4.Views.Converters.DoubleFormatConverter();
        }
        private object Activate_93_ResourceKeyToLocalizationConverter()
        {
            return new global::lc4.Views.Converters.ResourceKeyToLocalizationConverter();
        }
        private object Activate_94_ProgressRing()
        {
            return new global::Microsoft.UI.Xaml.Controls.ProgressRing();
        }
        private object Activate_96_H264TranscodePanel()
        {
            return new global::lc4.Views.ConnectCamera.H264TranscodePanel();
        }
        private object Activate_99_RecordingIndicator()
        {
            return new global::lc4.Views.Controls.RecordingIndicator();
        }
        private object Activate_100_PreviewPanel()
        {
            return new global::lc4.Views.Controls.PreviewPanel();
        }
        private object Activate_106_DownloadButton()
        {
            return new global::lc4.Views.Controls.DownloadButton();
        }
        private object Activate_107_EventList()
        {
            return new global::lc4.Views.Controls.EventList();
        }
        private object Activate_110_ZoomableContentControl()
        {
            return new global::lc4.Views.Controls.ZoomableContentControl();
        }
        private object Activate_111_StreamingPanel()
        {
            return new global::lc4.Views.Controls.StreamingPanel();
        }
        private object Activate_116_ModeToBrushConverter()
        {
            return new global::lc4.Views.Converters.ModeToBrushConverter();
        }
        private object Activate_118_RecordingTimelineControl()
        {
            return new global::lc4.Views.Controls.RecordingTimelineControl();
        }
        private object Activate_121_RecordingGroup()
        {
            return new global::lc4.Models.RecordingGroup();
        }
        private object Activate_122_VideoPlayer()
        {
            return new global::lc4.Views.Controls.VideoPlayer();
        }
        private object Activate_126_CanvasControl()
        {
            return new global::Microsoft.Graphics.Canvas.UI.Xaml.CanvasControl();
        }
        private object Activate_127_CanvasDevice()
        {
            return new global::Microsoft.Graphics.Canvas.CanvasDevice();
        }
        private object Activate_130_RecordedCalendarControl()
        {
            return new global::lc4.Views.Controls.RecordedCalendarControl();
        }
        private object Activate_131_DropDownButton()
        {
            return new global::Microsoft.UI.Xaml.Controls.DropDownButton();
        }
        private object Activate_133_PopupMessageBody()
        {
            return new global::lc4.Views.Dialogs.PopupMessageBody();
        }
        private object Activate_137_TasktrayGuidePanel()
        {
            return new global::lc4.Views.Guide.TasktrayGuidePanel();
        }
        private object Activate_138_LicenseActivationPage()
        {
            return new global::lc4.Views.LicenseActivation.LicenseActivationPage();
        }
        private object Activate_142_RecordingStorage()
        {
            return new global::lc4.Models.RecordingStorage();
        }
        private object Activate_143_GeneralSettingsPage()
        {
            return new global::lc4.Views.SystemSettings.GeneralSettingsPage();
        }
        private object Activate_144_StorageInfoChart()
        {
            return new global::lc4.Views.SystemSettings.StorageInfoChart();
        }
        private object Activate_145_StorageInfo()
        {
            return new global::lc4.Models.StorageInfo();
        }
        private object Activate_146_RecordingSettingsPage()
        {
            return new global::lc4.Views.SystemSettings.RecordingSettingsPage();
        }
        private object Activate_147_NavigationView()
        {
            return new global::Microsoft.UI.Xaml.Controls.NavigationView();
        }
        private object Activate_157_NavigationViewTemplateSettings()
        {
            return new global::Microsoft.UI.Xaml.Controls.NavigationViewTemplateSettings();
        }
        private object Activate_158_NavigationViewItem()
        {
            return new global::Microsoft.UI.Xaml.Controls.NavigationViewItem();
        }
        private object Activate_161_InfoBadge()
        {
            return new global::Microsoft.UI.Xaml.Controls.InfoBadge();
        }
        private object Activate_163_TreeViewNode()
        {
            return new global::Microsoft.UI.Xaml.Controls.TreeViewNode();
        }
        private void StaticInitializer_0_XamlControlsResources()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.UI.Xaml.Controls.XamlControlsResources).TypeHandle);
        }
        private void StaticInitializer_4_TaskbarIcon()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::H.NotifyIcon.TaskbarIcon).TypeHandle);
        }
        private void StaticInitializer_8_ICommand()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::System.Windows.Input.ICommand).TypeHandle);
        }
        private void StaticInitializer_9_TrayIcon()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::H.NotifyIcon.Core.TrayIcon).TypeHandle);
        }
        private void StaticInitializer_10_PopupActivationMode()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::H.NotifyIcon.Core.PopupActivationMode).TypeHandle);
        }
        private void StaticInitializer_11_Enum()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::System.Enum).TypeHandle);
        }
        private void StaticInitializer_12_ValueType()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::System.ValueType).TypeHandle);
        }
        private void StaticInitializer_13_ContextMenuMode()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::H.NotifyIcon.ContextMenuMode).TypeHandle);
        }
        private void StaticInitializer_17_Thickness()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.UI.Xaml.Thickness).TypeHandle);
        }
        private void StaticInitializer_18_Guid()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::System.Guid).TypeHandle);
        }
        private void StaticInitializer_19_Icon()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::System.Drawing.Icon).TypeHandle);
        }
        private void StaticInitializer_20_MarshalByRefObject()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::System.MarshalByRefObject).TypeHandle);
        }
        private void StaticInitializer_23_LocExtension()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::lc4.Views.Converters.LocExtension).TypeHandle);
        }
        private void StaticInitializer_25_MainWindow()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::MainWindow).TypeHandle);
        }
        private void StaticInitializer_27_IRelayCommand()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::CommunityToolkit.Mvvm.Input.IRelayCommand).TypeHandle);
        }
        private void StaticInitializer_28_LicenseInfo()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::lc4.Models.LicenseInfo).TypeHandle);
        }
        private void StaticInitializer_29_AboutPage()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::lc4.Views.About.AboutPage).TypeHandle);
        }
        private void StaticInitializer_32_MicaBackdrop()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.UI.Xaml.Media.MicaBackdrop).TypeHandle);
        }
        private void StaticInitializer_34_MicaKind()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.UI.Composition.SystemBackdrops.MicaKind).TypeHandle);
        }
        private void StaticInitializer_35_AboutWindow()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::lc4.Views.About.AboutWindow).TypeHandle);
        }
        private void StaticInitializer_36_PlacementStoreWindow()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::lc4.Views.PlacementStoreWindow).TypeHandle);
        }
        private void StaticInitializer_37_EventHandler()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::System.EventHandler).TypeHandle);
        }
        private void StaticInitializer_38_MulticastDelegate()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::System.MulticastDelegate).TypeHandle);
        }
        private void StaticInitializer_39_Delegate()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::System.Delegate).TypeHandle);
        }
        private void StaticInitializer_40_LiveRecordToggle()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::lc4.Views.Controls.LiveRecordToggle).TypeHandle);
        }
        private void StaticInitializer_41_ViewMode()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::lc4.Views.Controls.LiveRecordToggle.ViewMode).TypeHandle);
        }
        private void StaticInitializer_42_LivePanel()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::lc4.Views.Controls.LivePanel).TypeHandle);
        }
        private void StaticInitializer_44_PlaybackPanel()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::lc4.Views.Controls.PlaybackPanel).TypeHandle);
        }
        private void StaticInitializer_45_Camera()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::lc4.Models.Camera).TypeHandle);
        }
        private void StaticInitializer_46_ObservableObject()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::CommunityToolkit.Mvvm.ComponentModel.ObservableObject).TypeHandle);
        }
        private void StaticInitializer_47_CameraSettingPanel()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::lc4.Views.CameraPopup.Settings.CameraSettingPanel).TypeHandle);
        }
        private void StaticInitializer_48_CameraSettingViewModel()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::lc4.Views.CameraPopup.Settings.CameraSettingViewModel).TypeHandle);
        }
        private void StaticInitializer_49_CameraWindow()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::lc4.Views.CameraPopup.CameraWindow).TypeHandle);
        }
        private void StaticInitializer_50_ProcessorTemplateSelector()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::lc4.Views.CameraPopup.Settings.Processors.ProcessorTemplateSelector).TypeHandle);
        }
        private void StaticInitializer_53_FrameDiffSettingsPanel()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::lc4.Views.CameraPopup.Settings.Processors.FrameDiffSettingsPanel).TypeHandle);
        }
        private void StaticInitializer_54_FrameDiffProcessorSettingsViewModel()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::lc4.Views.CameraPopup.Settings.Processors.FrameDiffProcessorSettingsViewModel).TypeHandle);
        }
        private void StaticInitializer_55_ProcessorSettingsViewModel()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::lc4.Views.CameraPopup.Settings.Processors.ProcessorSettingsViewModel).TypeHandle);
        }
        private void StaticInitializer_56_ObjectDetectionSettingsPanel()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::lc4.Views.CameraPopup.Settings.Processors.ObjectDetectionSettingsPanel).TypeHandle);
        }
        private void StaticInitializer_57_ObjectDetectionProcessorSettingsViewModel()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::lc4.Views.CameraPopup.Settings.Processors.ObjectDetectionProcessorSettingsViewModel).TypeHandle);
        }
        private void StaticInitializer_58_InfoBar()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.UI.Xaml.Controls.InfoBar).TypeHandle);
        }
        private void StaticInitializer_60_InfoBarSeverity()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.UI.Xaml.Controls.InfoBarSeverity).TypeHandle);
        }
        private void StaticInitializer_64_InfoBarTemplateSettings()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.UI.Xaml.Controls.InfoBarTemplateSettings).TypeHandle);
        }
        private void StaticInitializer_65_Expander()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.UI.Xaml.Controls.Expander).TypeHandle);
        }
        private void StaticInitializer_67_ExpandDirection()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.UI.Xaml.Controls.ExpandDirection).TypeHandle);
        }
        private void StaticInitializer_68_ExpanderTemplateSettings()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.UI.Xaml.Controls.ExpanderTemplateSettings).TypeHandle);
        }
        private void StaticInitializer_69_NumberBox()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.UI.Xaml.Controls.NumberBox).TypeHandle);
        }
        private void StaticInitializer_70_NumberBoxValidationMode()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.UI.Xaml.Controls.NumberBoxValidationMode).TypeHandle);
        }
        private void StaticInitializer_71_INumberFormatter2()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Windows.Globalization.NumberFormatting.INumberFormatter2).TypeHandle);
        }
        private void StaticInitializer_74_NumberBoxSpinButtonPlacementMode()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.UI.Xaml.Controls.NumberBoxSpinButtonPlacementMode).TypeHandle);
        }
        private void StaticInitializer_76_DetectionAreaPreview()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::lc4.Views.Controls.DetectionAreaPreview).TypeHandle);
        }
        private void StaticInitializer_77_ItemsRepeater()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.UI.Xaml.Controls.ItemsRepeater).TypeHandle);
        }
        private void StaticInitializer_78_Layout()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.UI.Xaml.Controls.Layout).TypeHandle);
        }
        private void StaticInitializer_80_ItemCollectionTransitionProvider()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.UI.Xaml.Controls.ItemCollectionTransitionProvider).TypeHandle);
        }
        private void StaticInitializer_81_ItemsSourceView()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.UI.Xaml.Controls.ItemsSourceView).TypeHandle);
        }
        private void StaticInitializer_82_UniformGridLayout()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.UI.Xaml.Controls.UniformGridLayout).TypeHandle);
        }
        private void StaticInitializer_83_VirtualizingLayout()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.UI.Xaml.Controls.VirtualizingLayout).TypeHandle);
        }
        private void StaticInitializer_84_UniformGridLayoutItemsJustification()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.UI.Xaml.Controls.UniformGridLayoutItemsJustification).TypeHandle);
        }
        private void StaticInitializer_85_UniformGridLayoutItemsStretch()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.UI.Xaml.Controls.UniformGridLayoutItemsStretch).TypeHandle);
        }
        private void StaticInitializer_88_IndexBasedLayoutOrientation()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.UI.Xaml.Controls.IndexBasedLayoutOrientation).TypeHandle);
        }
        private void StaticInitializer_89_BoolToVisibilityConverter()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::CommunityToolkit.WinUI.Converters.BoolToVisibilityConverter).TypeHandle);
        }
        private void StaticInitializer_90_BoolToObjectConverter()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::CommunityToolkit.WinUI.Converters.BoolToObjectConverter).TypeHandle);
        }
        private void StaticInitializer_91_StringToVisibilityConverter()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::lc4.Views.Converters.StringToVisibilityConverter).TypeHandle);
        }
        private void StaticInitializer_92_DoubleFormatConverter()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::lc4.Views.Converters.DoubleFormatConverter).TypeHandle);
        }
        private void StaticInitializer_93_ResourceKeyToLocalizationConverter()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::lc4.Views.Converters.ResourceKeyToLocalizationConverter).TypeHandle);
        }
        private void StaticInitializer_94_ProgressRing()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.UI.Xaml.Controls.ProgressRing).TypeHandle);
        }
        private void StaticInitializer_95_ProgressRingTemplateSettings()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.UI.Xaml.Controls.ProgressRingTemplateSettings).TypeHandle);
        }
        private void StaticInitializer_96_H264TranscodePanel()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::lc4.Views.ConnectCamera.H264TranscodePanel).TypeHandle);
        }
        private void StaticInitializer_97_ConnectCameraPanel()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::lc4.Views.ConnectCamera.ConnectCameraPanel).TypeHandle);
        }
        private void StaticInitializer_98_ConnectCameraResult()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::lc4.Views.ConnectCamera.ConnectCameraPanel.ConnectCameraResult).TypeHandle);
        }
        private void StaticInitializer_99_RecordingIndicator()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::lc4.Views.Controls.RecordingIndicator).TypeHandle);
        }
        private void StaticInitializer_100_PreviewPanel()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::lc4.Views.Controls.PreviewPanel).TypeHandle);
        }
        private void StaticInitializer_101_Color()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Windows.UI.Color).TypeHandle);
        }
        private void StaticInitializer_103_ConnectedCameraList()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::lc4.Views.ConnectedCameraList).TypeHandle);
        }
        private void StaticInitializer_104_DetectionAreaEditor()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::lc4.Views.Controls.DetectionAreaEditor).TypeHandle);
        }
        private void StaticInitializer_105_IReadOnlyList()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::System.Collections.Generic.IReadOnlyList<global::Windows.Foundation.Point>).TypeHandle);
        }
        private void StaticInitializer_106_DownloadButton()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::lc4.Views.Controls.DownloadButton).TypeHandle);
        }
        private void StaticInitializer_107_EventList()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::lc4.Views.Controls.EventList).TypeHandle);
        }
        private void StaticInitializer_108_IReadOnlyList()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::System.Collections.Generic.IReadOnlyList<global::lc4.Models.MergedAIEvent>).TypeHandle);
        }
        private void StaticInitializer_110_ZoomableContentControl()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::lc4.Views.Controls.ZoomableContentControl).TypeHandle);
        }
        private void StaticInitializer_111_StreamingPanel()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::lc4.Views.Controls.StreamingPanel).TypeHandle);
        }
        private void StaticInitializer_114_Uri()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::System.Uri).TypeHandle);
        }
        private void StaticInitializer_115_StreamingPanelState()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::lc4.Views.Controls.StreamingPanelState).TypeHandle);
        }
        private void StaticInitializer_116_ModeToBrushConverter()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::lc4.Views.Converters.ModeToBrushConverter).TypeHandle);
        }
        private void StaticInitializer_118_RecordingTimelineControl()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::lc4.Views.Controls.RecordingTimelineControl).TypeHandle);
        }
        private void StaticInitializer_119_TimeSpan()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::System.TimeSpan).TypeHandle);
        }
        private void StaticInitializer_120_DateTime()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::System.DateTime).TypeHandle);
        }
        private void StaticInitializer_121_RecordingGroup()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::lc4.Models.RecordingGroup).TypeHandle);
        }
        private void StaticInitializer_122_VideoPlayer()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::lc4.Views.Controls.VideoPlayer).TypeHandle);
        }
        private void StaticInitializer_123_EventHandler()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::System.EventHandler<global::Windows.Media.Playback.MediaPlayerState>).TypeHandle);
        }
        private void StaticInitializer_124_EventHandler()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::System.EventHandler<global::Windows.Media.Playback.MediaPlayerFailedEventArgs>).TypeHandle);
        }
        private void StaticInitializer_125_EventHandler()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::System.EventHandler<bool>).TypeHandle);
        }
        private void StaticInitializer_126_CanvasControl()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.Graphics.Canvas.UI.Xaml.CanvasControl).TypeHandle);
        }
        private void StaticInitializer_127_CanvasDevice()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.Graphics.Canvas.CanvasDevice).TypeHandle);
        }
        private void StaticInitializer_130_RecordedCalendarControl()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::lc4.Views.Controls.RecordedCalendarControl).TypeHandle);
        }
        private void StaticInitializer_131_DropDownButton()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.UI.Xaml.Controls.DropDownButton).TypeHandle);
        }
        private void StaticInitializer_132_PopupDialog()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::lc4.Views.Dialogs.PopupDialog).TypeHandle);
        }
        private void StaticInitializer_133_PopupMessageBody()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::lc4.Views.Dialogs.PopupMessageBody).TypeHandle);
        }
        private void StaticInitializer_134_PopupMessageWindow()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::lc4.Views.Dialogs.PopupMessageWindow).TypeHandle);
        }
        private void StaticInitializer_135_Nullable()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::System.Nullable<bool>).TypeHandle);
        }
        private void StaticInitializer_136_GuideWindow()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::lc4.Views.Guide.GuideWindow).TypeHandle);
        }
        private void StaticInitializer_137_TasktrayGuidePanel()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::lc4.Views.Guide.TasktrayGuidePanel).TypeHandle);
        }
        private void StaticInitializer_138_LicenseActivationPage()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::lc4.Views.LicenseActivation.LicenseActivationPage).TypeHandle);
        }
        private void StaticInitializer_139_EllefenDevice()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::lc4.Models.EllefenDevice).TypeHandle);
        }
        private void StaticInitializer_140_LicenseActivationWindow()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::lc4.Views.LicenseActivation.LicenseActivationWindow).TypeHandle);
        }
        private void StaticInitializer_141_SelectRecStoragePanel()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::lc4.Views.SelectRecStorage.SelectRecStoragePanel).TypeHandle);
        }
        private void StaticInitializer_142_RecordingStorage()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::lc4.Models.RecordingStorage).TypeHandle);
        }
        private void StaticInitializer_143_GeneralSettingsPage()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::lc4.Views.SystemSettings.GeneralSettingsPage).TypeHandle);
        }
        private void StaticInitializer_144_StorageInfoChart()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::lc4.Views.SystemSettings.StorageInfoChart).TypeHandle);
        }
        private void StaticInitializer_145_StorageInfo()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::lc4.Models.StorageInfo).TypeHandle);
        }
        private void StaticInitializer_146_RecordingSettingsPage()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::lc4.Views.SystemSettings.RecordingSettingsPage).TypeHandle);
        }
    }
}
