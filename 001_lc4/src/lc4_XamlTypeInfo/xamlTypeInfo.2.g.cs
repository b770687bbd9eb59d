namespace lc4.lc4_XamlTypeInfo
{
    using System;
    using System.CodeDom.Compiler;
    using System.Collections.Generic;
    using System.Runtime.InteropServices;

    internal partial class XamlTypeInfoProvider
    {
        private void InitTypeTables()
        {
            _typeNameTable = new string[161];
            _typeNameTable[0] = "Microsoft.UI.Xaml.Controls.XamlControlsResources";
            _typeNameTable[1] = "Microsoft.UI.Xaml.ResourceDictionary";
            _typeNameTable[2] = "Object";
            _typeNameTable[3] = "Boolean";
            _typeNameTable[4] = "H.NotifyIcon.TaskbarIcon";
            _typeNameTable[5] = "Microsoft.UI.Xaml.FrameworkElement";
            _typeNameTable[6] = "String";
            _typeNameTable[7] = "Microsoft.UI.Xaml.Media.ImageSource";
            _typeNameTable[8] = "System.Windows.Input.ICommand";
            _typeNameTable[9] = "H.NotifyIcon.Core.TrayIcon";
            _typeNameTable[10] = "H.NotifyIcon.Core.PopupActivationMode";
            _typeNameTable[11] = "System.Enum";
            _typeNameTable[12] = "System.ValueType";
            _typeNameTable[13] = "H.NotifyIcon.ContextMenuMode";
            _typeNameTable[14] = "Microsoft.UI.Xaml.UIElement";
            _typeNameTable[15] = "Microsoft.UI.Xaml.Controls.Primitives.Popup";
            _typeNameTable[16] = "Microsoft.UI.Xaml.Controls.Primitives.PlacementMode";
            _typeNameTable[17] = "Microsoft.UI.Xaml.Thickness";
            _typeNameTable[18] = "Guid";
            _typeNameTable[19] = "System.Drawing.Icon";
            _typeNameTable[20] = "System.MarshalByRefObject";
            _typeNameTable[21] = "Microsoft.UI.Xaml.Controls.ToolTip";
            _typeNameTable[22] = "Microsoft.UI.Xaml.DependencyObject";
            _typeNameTable[23] = "lc4.Views.Converters.LocExtension";
            _typeNameTable[24] = "Microsoft.UI.Xaml.Markup.MarkupExtension";
            _typeNameTable[25] = "lc4.MainWindow";
            _typeNameTable[26] = "Microsoft.UI.Xaml.Window";
            _typeNameTable[27] = "CommunityToolkit.Mvvm.Input.IRelayCommand";
            _typeNameTable[28] = "lc4.Views.About.AboutPage";
            _typeNameTable[29] = "Microsoft.UI.Xaml.Controls.Page";
            _typeNameTable[30] = "Microsoft.UI.Xaml.Controls.UserControl";
            _typeNameTable[31] = "Microsoft.UI.Xaml.Media.MicaBackdrop";
            _typeNameTable[32] = "Microsoft.UI.Xaml.Media.SystemBackdrop";
            _typeNameTable[33] = "Microsoft.UI.Composition.SystemBackdrops.MicaKind";
            _typeNameTable[34] = "lc4.Views.About.AboutWindow";
            _typeNameTable[35] = "lc4.Views.PlacementStoreWindow";
            _typeNameTable[36] = "System.EventHandler";
            _typeNameTable[37] = "System.MulticastDelegate";
            _typeNameTable[38] = "System.Delegate";
            _typeNameTable[39] = "lc4.Views.Controls.LiveRecordToggle";
            _typeNameTable[40] = "lc4.Views.Controls.LiveRecordToggle.ViewMode";
            _typeNameTable[41] = "lc4.Views.Controls.LivePanel";
            _typeNameTable[42] = "Double";
            _typeNameTable[43] = "lc4.Views.Controls.PlaybackPanel";
            _typeNameTable[44] = "lc4.Models.Camera";
            _typeNameTable[45] = "CommunityToolkit.Mvvm.ComponentModel.ObservableObject";
            _typeNameTable[46] = "lc4.Views.CameraPopup.Settings.CameraSettingPanel";
            _typeNameTable[47] = "lc4.Views.CameraPopup.Settings.CameraSettingViewModel";
            _typeNameTable[48] = "lc4.Views.CameraPopup.CameraWindow";
            _typeNameTable[49] = "lc4.Views.CameraPopup.Settings.Processors.ProcessorTemplateSelector";
            _typeNameTable[50] = "Microsoft.UI.Xaml.Controls.DataTemplateSelector";
            _typeNameTable[51] = "Microsoft.UI.Xaml.DataTemplate";
            _typeNameTable[52] = "lc4.Views.CameraPopup.Settings.Processors.FrameDiffSettingsPanel";
            _typeNameTable[53] = "lc4.Views.CameraPopup.Settings.Processors.FrameDiffProcessorSettingsViewModel";
            _typeNameTable[54] = "lc4.Views.CameraPopup.Settings.Processors.ProcessorSettingsViewModel";
            _typeNameTable[55] = "lc4.Views.CameraPopup.Settings.Processors.ObjectDetectionSettingsPanel";
            _typeNameTable[56] = "lc4.Views.CameraPopup.Settings.Processors.ObjectDetectionProcessorSettingsViewModel";
            _typeNameTable[57] = "Microsoft.UI.Xaml.Controls.InfoBar";
            _typeNameTable[58] = "Microsoft.UI.Xaml.Controls.Control";
            _typeNameTable[59] = "Microsoft.UI.Xaml.Controls.InfoBarSeverity";
            _typeNameTable[60] = "Microsoft.UI.Xaml.Controls.Primitives.ButtonBase";
            _typeNameTable[61] = "Microsoft.UI.Xaml.Style";
            _typeNameTable[62] = "Microsoft.UI.Xaml.Controls.IconSource";
            _typeNameTable[63] = "Microsoft.UI.Xaml.Controls.InfoBarTemplateSettings";
            _typeNameTable[64] = "Microsoft.UI.Xaml.Controls.Expander";
            _typeNameTable[65] = "Microsoft.UI.Xaml.Controls.ContentControl";
            _typeNameTable[66] = "Microsoft.UI.Xaml.Controls.ExpandDirection";
            _typeNameTable[67] = "Microsoft.UI.Xaml.Controls.ExpanderTemplateSettings";
            _typeNameTable[68] = "Microsoft.UI.Xaml.Controls.NumberBox";
            _typeNameTable[69] = "Microsoft.UI.Xaml.Controls.NumberBoxValidationMode";
            _typeNameTable[70] = "Windows.Globalization.NumberFormatting.INumberFormatter2";
            _typeNameTable[71] = "Microsoft.UI.Xaml.Controls.Primitives.FlyoutBase";
            _typeNameTable[72] = "Microsoft.UI.Xaml.Media.SolidColorBrush";
            _typeNameTable[73] = "Microsoft.UI.Xaml.Controls.NumberBoxSpinButtonPlacementMode";
            _typeNameTable[74] = "Microsoft.UI.Xaml.TextReadingOrder";
            _typeNameTable[75] = "lc4.Views.Controls.DetectionAreaPreview";
            _typeNameTable[76] = "Microsoft.UI.Xaml.Controls.ItemsRepeater";
            _typeNameTable[77] = "Microsoft.UI.Xaml.Controls.Layout";
            _typeNameTable[78] = "Microsoft.UI.Xaml.Media.Brush";
            _typeNameTable[79] = "Microsoft.UI.Xaml.Controls.ItemCollectionTransitionProvider";
            _typeNameTable[80] = "Microsoft.UI.Xaml.Controls.ItemsSourceView";
            _typeNameTable[81] = "Microsoft.UI.Xaml.Controls.UniformGridLayout";
            _typeNameTable[82] = "Microsoft.UI.Xaml.Controls.VirtualizingLayout";
            _typeNameTable[83] = "Microsoft.UI.Xaml.Controls.UniformGridLayoutItemsJustification";
            _typeNameTable[84] = "Microsoft.UI.Xaml.Controls.UniformGridLayoutItemsStretch";
            _typeNameTable[85] = "Int32";
            _typeNameTable[86] = "Microsoft.UI.Xaml.Controls.Orientation";
            _typeNameTable[87] = "Microsoft.UI.Xaml.Controls.IndexBasedLayoutOrientation";
            _typeNameTable[88] = "CommunityToolkit.WinUI.Converters.BoolToVisibilityConverter";
            _typeNameTable[89] = "CommunityToolkit.WinUI.Converters.BoolToObjectConverter";
            _typeNameTable[90] = "lc4.Views.Converters.StringToVisibilityConverter";
            _typeNameTable[91] = "lc4.Views.Converters.DoubleFormatConverter";
            _typeNameTable[92] = "lc4.Views.Converters.ResourceKeyToLocalizationConverter";
            _typeNameTable[93] = "Microsoft.UI.Xaml.Controls.ProgressRing";
            _typeNameTable[94] = "Microsoft.UI.Xaml.Controls.ProgressRingTemplateSettings";
            _typeNameTable[95] = "lc4.Views.ConnectCamera.H264TranscodePanel";
            _typeNameTable[96] = "lc4.Views.ConnectCamera.ConnectCameraPanel";
            _typeNameTable[97] = "lc4.Views.ConnectCamera.ConnectCameraPanel.ConnectCameraResult";
            _typeNameTable[98] = "lc4.Views.Controls.RecordingIndicator";
            _typeNameTable[99] = "lc4.Views.Controls.PreviewPanel";
            _typeNameTable[100] = "Windows.UI.Color";
            _typeNameTable[101] = "Windows.Foundation.Size";
            _typeNameTable[102] = "lc4.Views.ConnectedCameraList";
            _typeNameTable[103] = "lc4.Views.Controls.DetectionAreaEditor";
            _typeNameTable[104] = "System.Collections.Generic.IReadOnlyList`1<Windows.Foundation.Point>";
            _typeNameTable[105] = "lc4.Views.Controls.DownloadButton";
            _typeNameTable[106] = "lc4.Views.Controls.EventList";
            _typeNameTable[107] = "System.Collections.Generic.IReadOnlyList`1<lc4.Models.MergedAIEvent>";
            _typeNameTable[108] = "Microsoft.UI.Xaml.Controls.Button";
            _typeNameTable[109] = "lc4.Views.Controls.ZoomableContentControl";
            _typeNameTable[110] = "lc4.Views.Controls.StreamingPanel";
            _typeNameTable[111] = "Microsoft.UI.Xaml.Controls.Grid";
            _typeNameTable[112] = "Microsoft.UI.Xaml.Controls.Panel";
            _typeNameTable[113] = "System.Uri";
            _typeNameTable[114] = "lc4.Views.Controls.StreamingPanelState";
            _typeNameTable[115] = "lc4.Views.Converters.ModeToBrushConverter";
            _typeNameTable[116] = "Microsoft.UI.Xaml.Controls.Primitives.ToggleButton";
            _typeNameTable[117] = "lc4.Views.Controls.RecordingTimelineControl";
            _typeNameTable[118] = "TimeSpan";
            _typeNameTable[119] = "System.DateTime";
            _typeNameTable[120] = "lc4.Models.RecordingGroup";
            _typeNameTable[121] = "lc4.Views.Controls.VideoPlayer";
            _typeNameTable[122] = "System.EventHandler`1<Windows.Media.Playback.MediaPlayerState>";
            _typeNameTable[123] = "System.EventHandler`1<Windows.Media.Playback.MediaPlayerFailedEventArgs>";
            _typeNameTable[124] = "System.EventHandler`1<Boolean>";
            _typeNameTable[125] = "Microsoft.Graphics.Canvas.UI.Xaml.CanvasControl";
            _typeNameTable[126] = "Microsoft.Graphics.Canvas.CanvasDevice";
            _typeNameTable[127] = "Single";
            _typeNameTable[128] = "Microsoft.UI.Xaml.Controls.CalendarViewDayItem";
            _typeNameTable[129] = "lc4.Views.Controls.RecordedCalendarControl";
            _typeNameTable[130] = "Microsoft.UI.Xaml.Controls.DropDownButton";
            _typeNameTable[131] = "lc4.Views.Dialogs.PopupDialog";
            _typeNameTable[132] = "lc4.Views.Dialogs.PopupMessageBody";
            _typeNameTable[133] = "lc4.Views.Dialogs.PopupMessageWindow";
            _typeNameTable[134] = "System.Nullable`1<Boolean>";
            _typeNameTable[135] = "lc4.Views.Guide.GuideWindow";
            _typeNameTable[136] = "lc4.Views.Guide.TasktrayGuidePanel";
            _typeNameTable[137] = "lc4.Views.SelectRecStorage.SelectRecStoragePanel";
            _typeNameTable[138] = "lc4.Models.RecordingStorage";
            _typeNameTable[139] = "lc4.Views.SystemSettings.GeneralSettingsPage";
            _typeNameTable[140] = "lc4.Views.SystemSettings.StorageInfoChart";
            _typeNameTable[141] = "lc4.Models.StorageInfo";
            _typeNameTable[142] = "lc4.Views.SystemSettings.RecordingSettingsPage";
            _typeNameTable[143] = "Microsoft.UI.Xaml.Controls.NavigationView";
            _typeNameTable[144] = "Microsoft.UI.Xaml.Controls.NavigationViewPaneDisplayMode";
            _typeNameTable[145] = "Microsoft.UI.Xaml.Controls.NavigationViewBackButtonVisible";
            _typeNameTable[146] = "System.Collections.Generic.IList`1<Object>";
            _typeNameTable[147] = "Microsoft.UI.Xaml.Controls.AutoSuggestBox";
            _typeNameTable[148] = "Microsoft.UI.Xaml.Controls.NavigationViewDisplayMode";
            _typeNameTable[149] = "Microsoft.UI.Xaml.Controls.StyleSelector";
            _typeNameTable[150] = "Microsoft.UI.Xaml.Controls.NavigationViewOverflowLabelMode";
            _typeNameTable[151] = "Microsoft.UI.Xaml.Controls.NavigationViewSelectionFollowsFocus";
            _typeNameTable[152] = "Microsoft.UI.Xaml.Controls.NavigationViewShoulderNavigationEnabled";
            _typeNameTable[153] = "Microsoft.UI.Xaml.Controls.NavigationViewTemplateSettings";
            _typeNameTable[154] = "Microsoft.UI.Xaml.Controls.NavigationViewItem";
            _typeNameTable[155] = "Microsoft.UI.Xaml.Controls.NavigationViewItemBase";
            _typeNameTable[156] = "Microsoft.UI.Xaml.Controls.IconElement";
            _typeNameTable[157] = "Microsoft.UI.Xaml.Controls.InfoBadge";
            _typeNameTable[158] = "lc4.Views.SystemSettings.SystemSettingsWindow";
            _typeNameTable[159] = "Microsoft.UI.Xaml.Controls.TreeViewNode";
            _typeNameTable[160] = "System.Collections.Generic.IList`1<Microsoft.UI.Xaml.Controls.TreeViewNode>";

            _typeTable = new Type[161];
            _typeTable[0] = typeof(global::Microsoft.UI.Xaml.Controls.XamlControlsResources);
            _typeTable[1] = typeof(global::Microsoft.UI.Xaml.ResourceDictionary);
            _typeTable[2] = typeof(global::System.Object);
            _typeTable[3] = typeof(global::System.Boolean);
            _typeTable[4] = typeof(global::H.NotifyIcon.TaskbarIcon);
            _typeTable[5] = typeof(global::Microsoft.UI.Xaml.FrameworkElement);
            _typeTable[6] = typeof(global::System.String);
            _typeTable[7] = typeof(global::Microsoft.UI.Xaml.Media.ImageSource);
            _typeTable[8] = typeof(global::System.Windows.Input.ICommand);
            _typeTable[9] = typeof(global::H.NotifyIcon.Core.TrayIcon);
            _typeTable[10] = typeof(global::H.NotifyIcon.Core.PopupActivationMode);
            _typeTable[11] = typeof(global::System.Enum);
            _typeTable[12] = typeof(global::System.ValueType);
            _typeTable[13] = typeof(global::H.NotifyIcon.ContextMenuMode);
            _typeTable[14] = typeof(global::Microsoft.UI.Xaml.UIElement);
            _typeTable[15] = typeof(global::Microsoft.UI.Xaml.Controls.Primitives.Popup);
            _typeTable[16] = typeof(global::Microsoft.UI.Xaml.Controls.Primitives.PlacementMode);
            _typeTable[17] = typeof(global::Microsoft.UI.Xaml.Thickness);
            _typeTable[18] = typeof(global::System.Guid);
            _typeTable[19] = typeof(global::System.Drawing.Icon);
            _typeTable[20] = typeof(global::System.MarshalByRefObject);
            _typeTable[21] = typeof(global::Microsoft.UI.Xaml.Controls.ToolTip);
            _typeTable[22] = typeof(global::Microsoft.UI.Xaml.DependencyObject);
            _typeTable[23] = typeof(global::lc4.Views.Converters.LocExtension);
            _typeTable[24] = typeof(global::Microsoft.UI.Xaml.Markup.MarkupExtension);
            _typeTable[25] = typeof(global::lc4.MainWindow);
            _typeTable[26] = typeof(global::Microsoft.UI.Xaml.Window);
            _typeTable[27] = typeof(global::CommunityToolkit.Mvvm.Input.IRelayCommand);
            _typeTable[28] = typeof(global::lc4.Views.About.AboutPage);
            _typeTable[29] = typeof(global::Microsoft.UI.Xaml.Controls.Page);
            _typeTable[30] = typeof(global::Microsoft.UI.Xaml.Controls.UserControl);
            _typeTable[31] = typeof(global::Microsoft.UI.Xaml.Media.MicaBackdrop);
            _typeTable[32] = typeof(global::Microsoft.UI.Xaml.Media.SystemBackdrop);
            _typeTable[33] = typeof(global::Microsoft.UI.Composition.SystemBackdrops.MicaKind);
            _typeTable[34] = typeof(global::lc4.Views.About.AboutWindow);
            _typeTable[35] = typeof(global::lc4.Views.PlacementStoreWindow);
            _typeTable[36] = typeof(global::System.EventHandler);
            _typeTable[37] = typeof(global::System.MulticastDelegate);
            _typeTable[38] = typeof(global::System.Delegate);
            _typeTable[39] = typeof(global::lc4.Views.Controls.LiveRecordToggle);
            _typeTable[40] = typeof(global::lc4.Views.Controls.LiveRecordToggle.ViewMode);
            _typeTable[41] = typeof(global::lc4.Views.Controls.LivePanel);
            _typeTable[42] = typeof(global::System.Double);
            _typeTable[43] = typeof(global::lc4.Views.Controls.PlaybackPanel);
            _typeTable[44] = typeof(global::lc4.Models.Camera);
            _typeTable[45] = typeof(global::CommunityToolkit.Mvvm.ComponentModel.ObservableObject);
            _typeTable[46] = typeof(global::lc4.Views.CameraPopup.Settings.CameraSettingPanel);
            _typeTable[47] = typeof(global::lc4.Views.CameraPopup.Settings.CameraSettingViewModel);
            _typeTable[48] = typeof(global::lc4.Views.CameraPopup.CameraWindow);
            _typeTable[49] = typeof(global::lc4.Views.CameraPopup.Settings.Processors.ProcessorTemplateSelector);
            _typeTable[50] = typeof(global::Microsoft.UI.Xaml.Controls.DataTemplateSelector);
            _typeTable[51] = typeof(global::Microsoft.UI.Xaml.DataTemplate);
            _typeTable[52] = typeof(global::lc4.Views.CameraPopup.Settings.Processors.FrameDiffSettingsPanel);
            _typeTable[53] = typeof(global::lc4.Views.CameraPopup.Settings.Processors.FrameDiffProcessorSettingsViewModel);
            _typeTable[54] = typeof(global::lc4.Views.CameraPopup.Settings.Processors.ProcessorSettingsViewModel);
            _typeTable[55] = typeof(global::lc4.Views.CameraPopup.Settings.Processors.ObjectDetectionSettingsPanel);
            _typeTable[56] = typeof(global::lc4.Views.CameraPopup.Settings.Processors.ObjectDetectionProcessorSettingsViewModel);
            _typeTable[57] = typeof(global::Microsoft.UI.Xaml.Controls.InfoBar);
            _typeTable[58] = typeof(global::Microsoft.UI.Xaml.Controls.Control);
            _typeTable[59] = typeof(global::Microsoft.UI.Xaml.Controls.InfoBarSeverity);
            _typeTable[60] = typeof(global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase);
            _typeTable[61] = typeof(global::Microsoft.UI.Xaml.Style);
            _typeTable[62] = typeof(global::Microsoft.UI.Xaml.Controls.IconSource);
            _typeTable[63] = typeof(global::Microsoft.UI.Xaml.Controls.InfoBarTemplateSettings);
            _typeTable[64] = typeof(global::Microsoft.UI.Xaml.Controls.Expander);
            _typeTable[65] = typeof(global::Microsoft.UI.Xaml.Controls.ContentControl);
            _typeTable[66] = typeof(global::Microsoft.UI.Xaml.Controls.ExpandDirection);
            _typeTable[67] = typeof(global::Microsoft.UI.Xaml.Controls.ExpanderTemplateSettings);
            _typeTable[68] = typeof(global::Microsoft.UI.Xaml.Controls.NumberBox);
            _typeTable[69] = typeof(global::Microsoft.UI.Xaml.Controls.NumberBoxValidationMode);
            _typeTable[70] = typeof(global::Windows.Globalization.NumberFormatting.INumberFormatter2);
            _typeTable[71] = typeof(global::Microsoft.UI.Xaml.Controls.Primitives.FlyoutBase);
            _typeTable[72] = typeof(global::Microsoft.UI.Xaml.Media.SolidColorBrush);
            _typeTable[73] = typeof(global::Microsoft.UI.Xaml.Controls.NumberBoxSpinButtonPlacementMode);
            _typeTable[74] = typeof(global::Microsoft.UI.Xaml.TextReadingOrder);
            _typeTable[75] = typeof(global::lc4.Views.Controls.DetectionAreaPreview);
            _typeTable[76] = typeof(global::Microsoft.UI.Xaml.Controls.ItemsRepeater);
            _typeTable[77] = typeof(global::Microsoft.UI.Xaml.Controls.Layout);
            _typeTable[78] = typeof(global::Microsoft.UI.Xaml.Media.Brush);
            _typeTable[79] = typeof(global::Microsoft.UI.Xaml.Controls.ItemCollectionTransitionProvider);
            _typeTable[80] = typeof(global::Microsoft.UI.Xaml.Controls.ItemsSourceView);
            _typeTable[81] = typeof(global::Microsoft.UI.Xaml.Controls.UniformGridLayout);
            _typeTable[82] = typeof(global::Microsoft.UI.Xaml.Controls.VirtualizingLayout);
            _typeTable[83] = typeof(global::Microsoft.UI.Xaml.Controls.UniformGridLayoutItemsJustification);
            _typeTable[84] = typeof(global::Microsoft.UI.Xaml.Controls.UniformGridLayoutItemsStretch);
            _typeTable[85] = typeof(global::System.Int32);
            _typeTable[86] = typeof(global::Microsoft.UI.Xaml.Controls.Orientation);
            _typeTable[87] = typeof(global::Microsoft.UI.Xaml.Controls.IndexBasedLayoutOrientation);
            _typeTable[88] = typeof(global::CommunityToolkit.WinUI.Converters.BoolToVisibilityConverter);
            _typeTable[89] = typeof(global::CommunityToolkit.WinUI.Converters.BoolToObjectConverter);
            _typeTable[90] = typeof(global::lc4.Views.Converters.StringToVisibilityConverter);
            _typeTable[91] = typeof(global::lc4.Views.Converters.DoubleFormatConverter);
            _typeTable[92] = typeof(global::lc4.Views.Converters.ResourceKeyToLocalizationConverter);
            _typeTable[93] = typeof(global::Microsoft.UI.Xaml.Controls.ProgressRing);
            _typeTable[94] = typeof(global::Microsoft.UI.Xaml.Controls.ProgressRingTemplateSettings);
            _typeTable[95] = typeof(global::lc4.Views.ConnectCamera.H264TranscodePanel);
            _typeTable[96] = typeof(global::lc4.Views.ConnectCamera.ConnectCameraPanel);
            _typeTable[97] = typeof(global::lc4.Views.ConnectCamera.ConnectCameraPanel.ConnectCameraResult);
            _typeTable[98] = typeof(global::lc4.Views.Controls.RecordingIndicator);
            _typeTable[99] = typeof(global::lc4.Views.Controls.PreviewPanel);
            _typeTable[100] = typeof(global::Windows.UI.Color);
            _typeTable[101] = typeof(global::Windows.Foundation.Size);
            _typeTable[102] = typeof(global::lc4.Views.ConnectedCameraList);
            _typeTable[103] = typeof(global::lc4.Views.Controls.DetectionAreaEditor);
            _typeTable[104] = typeof(global::System.Collections.Generic.IReadOnlyList<global::Windows.Foundation.Point>);
            _typeTable[105] = typeof(global::lc4.Views.Controls.DownloadButton);
            _typeTable[106] = typeof(global::lc4.Views.Controls.EventList);
            _typeTable[107] = typeof(global::System.Collections.Generic.IReadOnlyList<global::lc4.Models.MergedAIEvent>);
            _typeTable[108] = typeof(global::Microsoft.UI.Xaml.Controls.Button);
            _typeTable[109] = typeof(global::lc4.Views.Controls.ZoomableContentControl);
            _typeTable[110] = typeof(global::lc4.Views.Controls.StreamingPanel);
            _typeTable[111] = typeof(global::Microsoft.UI.Xaml.Controls.Grid);
            _typeTable[112] = typeof(global::Microsoft.UI.Xaml.Controls.Panel);
            _typeTable[113] = typeof(global::System.Uri);
            _typeTable[114] = typeof(global::lc4.Views.Controls.StreamingPanelState);
            _typeTable[115] = typeof(global::lc4.Views.Converters.ModeToBrushConverter);
            _typeTable[116] = typeof(global::Microsoft.UI.Xaml.Controls.Primitives.ToggleButton);
            _typeTable[117] = typeof(global::lc4.Views.Controls.RecordingTimelineControl);
            _typeTable[118] = typeof(global::System.TimeSpan);
            _typeTable[119] = typeof(global::System.DateTime);
            _typeTable[120] = typeof(global::lc4.Models.RecordingGroup);
            _typeTable[121] = typeof(global::lc4.Views.Controls.VideoPlayer);
            _typeTable[122] = typeof(global::System.EventHandler<global::Windows.Media.Playback.MediaPlayerState>);
            _typeTable[123] = typeof(global::System.EventHandler<global::Windows.Media.Playback.MediaPlayerFailedEventArgs>);
            _typeTable[124] = typeof(global::System.EventHandler<bool>);
            _typeTable[125] = typeof(global::Microsoft.Graphics.Canvas.UI.Xaml.CanvasControl);
            _typeTable[126] = typeof(global::Microsoft.Graphics.Canvas.CanvasDevice);
            _typeTable[127] = typeof(global::System.Single);
            _typeTable[128] = typeof(global::Microsoft.UI.Xaml.Controls.CalendarViewDayItem);
            _typeTable[129] = typeof(global::lc4.Views.Controls.RecordedCalendarControl);
            _typeTable[130] = typeof(global::Microsoft.UI.Xaml.Controls.DropDownButton);
            _typeTable[131] = typeof(global::lc4.Views.Dialogs.PopupDialog);
            _typeTable[132] = typeof(global::lc4.Views.Dialogs.PopupMessageBody);
            _typeTable[133] = typeof(global::lc4.Views.Dialogs.PopupMessageWindow);
            _typeTable[134] = typeof(global::System.Nullable<bool>);
            _typeTable[135] = typeof(global::lc4.Views.Guide.GuideWindow);
            _typeTable[136] = typeof(global::lc4.Views.Guide.TasktrayGuidePanel);
            _typeTable[137] = typeof(global::lc4.Views.SelectRecStorage.SelectRecStoragePanel);
            _typeTable[138] = typeof(global::lc4.Models.RecordingStorage);
            _typeTable[139] = typeof(global::lc4.Views.SystemSettings.GeneralSettingsPage);
            _typeTable[140] = typeof(global::lc4.Views.SystemSettings.StorageInfoChart);
            _typeTable[141] = typeof(global::lc4.Models.StorageInfo);
            _typeTable[142] = typeof(global::lc4.Views.SystemSettings.RecordingSettingsPage);
            _typeTable[143] = typeof(global::Microsoft.UI.Xaml.Controls.NavigationView);
            _typeTable[144] = typeof(global::Microsoft.UI.Xaml.Controls.NavigationViewPaneDisplayMode);
            _typeTable[145] = typeof(global::Microsoft.UI.Xaml.Controls.NavigationViewBackButtonVisible);
            _typeTable[146] = typeof(global::System.Collections.Generic.IList<global::System.Object>);
            _typeTable[147] = typeof(global::Microsoft.UI.Xaml.Controls.AutoSuggestBox);
            _typeTable[148] = typeof(global::Microsoft.UI.Xaml.Controls.NavigationViewDisplayMode);
            _typeTable[149] = typeof(global::Microsoft.UI.Xaml.Controls.StyleSelector);
            _typeTable[150] = typeof(global::Microsoft.UI.Xaml.Controls.NavigationViewOverflowLabelMode);
            _typeTable[151] = typeof(global::Microsoft.UI.Xaml.Controls.NavigationViewSelectionFollowsFocus);
            _typeTable[152] = typeof(global::Microsoft.UI.Xaml.Controls.NavigationViewShoulderNavigationEnabled);
            _typeTable[153] = typeof(global::Microsoft.UI.Xaml.Controls.NavigationViewTemplateSettings);
            _typeTable[154] = typeof(global::Microsoft.UI.Xaml.Controls.NavigationViewItem);
            _typeTable[155] = typeof(global::Microsoft.UI.Xaml.Controls.NavigationViewItemBase);
            _typeTable[156] = typeof(global::Microsoft.UI.Xaml.Controls.IconElement);
            _typeTable[157] = typeof(global::Microsoft.UI.Xaml.Controls.InfoBadge);
            _typeTable[158] = typeof(global::lc4.Views.SystemSettings.SystemSettingsWindow);
            _typeTable[159] = typeof(global::Microsoft.UI.Xaml.Controls.TreeViewNode);
            _typeTable[160] = typeof(global::System.Collections.Generic.IList<global::Microsoft.UI.Xaml.Controls.TreeViewNode>);
        }

        private int LookupTypeIndexByName(string typeName)
        {
            if (_typeNameTable == null)
            {
                InitTypeTables();
            }
            for (int i=0; i<_typeNameTable.Length; i++)
            {
                if (string.CompareOrdinal(_typeNameTable[i], typeName)==0)
                {
                    return i;
                }
            }
            return -1;
        }

        private int LookupTypeIndexByType(Type type)
        {
            if (_typeTable == null)
            {
                InitTypeTables();
            }
            for (int i=0; i<_typeTable.Length; i++)
            {
                if(type == _typeTable[i])
                {
                    return i;
                }
            }
            return -1;
        }

        private object Activate_0_XamlControlsResources() { return new global::Microsoft.UI.Xaml.Controls.XamlControlsResources(); }
        private object Activate_4_TaskbarIcon() { return new global::H.NotifyIcon.TaskbarIcon(); }
        private object Activate_9_TrayIcon() { return new global::H.NotifyIcon.Core.TrayIcon(); }
        private object Activate_23_LocExtension() { return new global::lc4.Views.Converters.LocExtension(); }
        private object Activate_25_MainWindow() { return new global::lc4.MainWindow(); }
        private object Activate_28_AboutPage() { return new global::lc4.Views.About.AboutPage(); }
        private object Activate_31_MicaBackdrop() { return new global::Microsoft.UI.Xaml.Media.MicaBackdrop(); }
        private object Activate_39_LiveRecordToggle() { return new global::lc4.Views.Controls.LiveRecordToggle(); }
        private object Activate_41_LivePanel() { return new global::lc4.Views.Controls.LivePanel(); }
        private object Activate_43_PlaybackPanel() { return new global::lc4.Views.Controls.PlaybackPanel(); }
        private object Activate_44_Camera() { return new global::lc4.Models.Camera(); }
        private object Activate_46_CameraSettingPanel() { return new global::lc4.Views.CameraPopup.Settings.CameraSettingPanel(); }
        private object Activate_47_CameraSettingViewModel() { return new global::lc4.Views.CameraPopup.Settings.CameraSettingViewModel(); }
        private object Activate_49_ProcessorTemplateSelector() { return new global::lc4.Views.CameraPopup.Settings.Processors.ProcessorTemplateSelector(); }
        private object Activate_52_FrameDiffSettingsPanel() { return new global::lc4.Views.CameraPopup.Settings.Processors.FrameDiffSettingsPanel(); }
        private object Activate_53_FrameDiffProcessorSettingsViewModel() { return new global::lc4.Views.CameraPopup.Settings.Processors.FrameDiffProcessorSettingsViewModel(); }
    }
}
