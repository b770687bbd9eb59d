using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Markup;
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Windows.UI.Xaml.Interop;
using System.CodeDom.Compiler;

namespace lc4.lc4_XamlTypeInfo
{
    partial class XamlTypeInfoProvider
    {
        List<IXamlMetadataProvider> OtherProviders
        {
            get 
            {
                if(_otherProviders==null)
                {
                    var otherProviders = new List<IXamlMetadataProvider>();
                    IXamlMetadataProvider xamlMetaDataProvider;
                    xamlMetaDataProvider = new Microsoft.UI.Xaml.XamlTypeInfo.XamlControlsXamlMetaDataProvider();
                    otherProviders.Add(xamlMetaDataProvider);
                    xamlMetaDataProvider = new CommunityToolkit.WinUI.Controls.SettingsControlsRns.CommunityToolkit_WinUI_Controls_SettingsControls_XamlTypeInfo.XamlMetaDataProvider();
                    otherProviders.Add(xamlMetaDataProvider);
                    _otherProviders = otherProviders;
                }
                return _otherProviders;
            }
        }


        IXamlType CheckOtherMetadataProvidersForName(string typeName)
        {
            IXamlType xamlType = null;
            IXamlType xamlTypeLastResort = null;
            foreach(var xmp in OtherProviders)
            {
                xamlType = xmp.GetXamlType(typeName);
                if(xamlType!=null)
                {
                    if(xamlType.IsConstructible)
                    {
                        return xamlType;
                    }
                    xamlTypeLastResort = xamlType;
                }
            }
            return xamlTypeLastResort;
        }
        
        IXamlType CheckOtherMetadataProvidersForType(Type type)
        {
            IXamlType xamlType = null;
            IXamlType xamlTypeLastResort = null;
            foreach(var xmp in OtherProviders)
            {
                xamlType = xmp.GetXamlType(type);
                if(xamlType!=null)
                {
                    if(xamlType.IsConstructible)
                    {
                        return xamlType;
                    }
                    xamlTypeLastResort = xamlType;
                }
            }
            return xamlTypeLastResort;
        }


        // Property Getters and Setters

        // UseCompactResources
        object get_0_XamlControlsResources_UseCompactResources(object instance)
        {
            var that = (Microsoft.UI.Xaml.Controls.XamlControlsResources)instance;
            return that.UseCompactResources;
        }
        void set_0_XamlControlsResources_UseCompactResources(object instance, object Value)
        {
            var that = (Microsoft.UI.Xaml.Controls.XamlControlsResources)instance;
            that.UseCompactResources = (global::System.Boolean)Value;
        }

        // ToolTipText
        object get_1_TaskbarIcon_ToolTipText(object instance)
        {
            var that = (global::H.NotifyIcon.TaskbarIcon)instance;
            return that.ToolTipText;
        }
        void set_1_TaskbarIcon_ToolTipText(object instance, object Value)
        {
            var that = (global::H.NotifyIcon.TaskbarIcon)instance;
            that.ToolTipText = (global::System.String)Value;
        }

        // IconSource
        object get_2_TaskbarIcon_IconSource(object instance)
        {
            var that = (global::H.NotifyIcon.TaskbarIcon)instance;
            return that.IconSource;
        }
        void set_2_TaskbarIcon_IconSource(object instance, object Value)
        {
            var that = (global::H.NotifyIcon.TaskbarIcon)instance;
            that.IconSource = (global::Microsoft.UI.Xaml.Media.ImageSource)Value;
        }

        // NoLeftClickDelay
        object get_3_TaskbarIcon_NoLeftClickDelay(object instance)
        {
            var that = (global::H.NotifyIcon.TaskbarIcon)instance;
            return that.NoLeftClickDelay;
        }
        void set_3_TaskbarIcon_NoLeftClickDelay(object instance, object Value)
        {
            var that = (global::H.NotifyIcon.TaskbarIcon)instance;
            that.NoLeftClickDelay = (global::System.Boolean)Value;
        }

        // LeftClickCommand
        object get_4_TaskbarIcon_LeftClickCommand(object instance)
        {
            var that = (global::H.NotifyIcon.TaskbarIcon)instance;
            return that.LeftClickCommand;
        }
        void set_4_TaskbarIcon_LeftClickCommand(object instance, object Value)
        {
            var that = (global::H.NotifyIcon.TaskbarIcon)instance;
            that.LeftClickCommand = (global::System.Windows.Input.ICommand)Value;
        }

        // DoubleClickCommand
        object get_5_TaskbarIcon_DoubleClickCommand(object instance)
        {
            var that = (global::H.NotifyIcon.TaskbarIcon)instance;
            return that.DoubleClickCommand;
        }
        void set_5_TaskbarIcon_DoubleClickCommand(object instance, object Value)
        {
            var that = (global::H.NotifyIcon.TaskbarIcon)instance;
            that.DoubleClickCommand = (global::System.Windows.Input.ICommand)Value;
        }

        // TrayIcon
        object get_6_TaskbarIcon_TrayIcon(object instance)
        {
            var that = (global::H.NotifyIcon.TaskbarIcon)instance;
            return that.TrayIcon;
        }

        // IsCreated
        object get_7_TaskbarIcon_IsCreated(object instance)
        {
            var that = (global::H.NotifyIcon.TaskbarIcon)instance;
            return that.IsCreated;
        }

        // IsDisposed
        object get_8_TaskbarIcon_IsDisposed(object instance)
        {
            var that = (global::H.NotifyIcon.TaskbarIcon)instance;
            return that.IsDisposed;
        }

        // SupportsCustomToolTips
        object get_9_TaskbarIcon_SupportsCustomToolTips(object instance)
        {
            var that = (global::H.NotifyIcon.TaskbarIcon)instance;
            return that.SupportsCustomToolTips;
        }

        // DoubleClickCommandParameter
        object get_10_TaskbarIcon_DoubleClickCommandParameter(object instance)
        {
            var that = (global::H.NotifyIcon.TaskbarIcon)instance;
            return that.DoubleClickCommandParameter;
        }
        void set_10_TaskbarIcon_DoubleClickCommandParameter(object instance, object Value)
        {
            var that = (global::H.NotifyIcon.TaskbarIcon)instance;
            that.DoubleClickCommandParameter = Value;
        }

        // LeftClickCommandParameter
        object get_11_TaskbarIcon_LeftClickCommandParameter(object instance)
        {
            var that = (global::H.NotifyIcon.TaskbarIcon)instance;
            return that.LeftClickCommandParameter;
        }
        void set_11_TaskbarIcon_LeftClickCommandParameter(object instance, object Value)
        {
            var that = (global::H.NotifyIcon.TaskbarIcon)instance;
            that.LeftClickCommandParameter = Value;
        }

        // RightClickCommand
        object get_12_TaskbarIcon_RightClickCommand(object instance)
        {
            var that = (global::H.NotifyIcon.TaskbarIcon)instance;
            return that.RightClickCommand;
        }
        void set_12_TaskbarIcon_RightClickCommand(object instance, object Value)
        {
            var that = (global::H.NotifyIcon.TaskbarIcon)instance;
            that.RightClickCommand = (global::System.Windows.Input.ICommand)Value;
        }

        // RightClickCommandParameter
        object get_13_TaskbarIcon_RightClickCommandParameter(object instance)
        {
            var that = (global::H.NotifyIcon.TaskbarIcon)instance;
            return that.RightClickCommandParameter;
        }
        void set_13_TaskbarIcon_RightClickCommandParameter(object instance, object Value)
        {
            var that = (global::H.NotifyIcon.TaskbarIcon)instance;
            that.RightClickCommandParameter = Value;
        }

        // MiddleClickCommand
        object get_14_TaskbarIcon_MiddleClickCommand(object instance)
        {
            var that = (global::H.NotifyIcon.TaskbarIcon)instance;
            return that.MiddleClickCommand;
        }
        void set_14_TaskbarIcon_MiddleClickCommand(object instance, object Value)
        {
            var that = (global::H.NotifyIcon.TaskbarIcon)instance;
            that.MiddleClickCommand = (global::System.Windows.Input.ICommand)Value;
        }

        // MiddleClickCommandParameter
        object get_15_TaskbarIcon_MiddleClickCommandParameter(object instance)
        {
            var that = (global::H.NotifyIcon.TaskbarIcon)instance;
            return that.MiddleClickCommandParameter;
        }
        void set_15_TaskbarIcon_MiddleClickCommandParameter(object instance, object Value)
        {
            var that = (global::H.NotifyIcon.TaskbarIcon)instance;
            that.MiddleClickCommandParameter = Value;
        }

        // MenuActivation
        object get_16_TaskbarIcon_MenuActivation(object instance)
        {
            var that = (global::H.NotifyIcon.TaskbarIcon)instance;
            return that.MenuActivation;
        }
        void set_16_TaskbarIcon_MenuActivation(object instance, object Value)
        {
            var that = (global::H.NotifyIcon.TaskbarIcon)instance;
            that.MenuActivation = (global::H.NotifyIcon.Core.PopupActivationMode)Value;
        }

        // ContextMenuMode
        object get_17_TaskbarIcon_ContextMenuMode(object instance)
        {
            var that = (global::H.NotifyIcon.TaskbarIcon)instance;
            return that.ContextMenuMode;
        }
        void set_17_TaskbarIcon_ContextMenuMode(object instance, object Value)
        {
            var that = (global::H.NotifyIcon.TaskbarIcon)instance;
            that.ContextMenuMode = (global::H.NotifyIcon.ContextMenuMode)Value;
        }

        // PopupActivation
        object get_18_TaskbarIcon_PopupActivation(object instance)
        {
            var that = (global::H.NotifyIcon.TaskbarIcon)instance;
            return that.PopupActivation;
        }
        void set_18_TaskbarIcon_PopupActivation(object instance, object Value)
        {
            var that = (global::H.NotifyIcon.TaskbarIcon)instance;
            that.PopupActivation = (global::H.NotifyIcon.Core.PopupActivationMode)Value;
        }

        // TrayPopup
        object get_19_TaskbarIcon_TrayPopup(object instance)
        {
            var that = (global::H.NotifyIcon.TaskbarIcon)instance;
            return that.TrayPopup;
        }
        void set_19_TaskbarIcon_TrayPopup(object instance, object Value)
        {
            var that = (global::H.NotifyIcon.TaskbarIcon)instance;
            that.TrayPopup = (global::Microsoft.UI.Xaml.UIElement)Value;
        }

        // TrayPopupResolved
        object get_20_TaskbarIcon_TrayPopupResolved(object instance)
        {
            var that = (global::H.NotifyIcon.TaskbarIcon)instance;
            return that.TrayPopupResolved;
        }

        // PopupPlacement
        object get_21_TaskbarIcon_PopupPlacement(object instance)
        {
            var that = (global::H.NotifyIcon.TaskbarIcon)instance;
            return that.PopupPlacement;
        }
        void set_21_TaskbarIcon_PopupPlacement(object instance, object Value)
        {
            var that = (global::H.NotifyIcon.TaskbarIcon)instance;
            that.PopupPlacement = (global::Microsoft.UI.Xaml.Controls.Primitives.PlacementMode)Value;
        }

        // PopupOffset
        object get_22_TaskbarIcon_PopupOffset(object instance)
        {
            var that = (global::H.NotifyIcon.TaskbarIcon)instance;
            return that.PopupOffset;
        }
        void set_22_TaskbarIcon_PopupOffset(object instance, object Value)
        {
            var that = (global::H.NotifyIcon.TaskbarIcon)instance;
            that.PopupOffset = (global::Microsoft.UI.Xaml.Thickness)Value;
        }

        // Id
        object get_23_TaskbarIcon_Id(object instance)
        {
            var that = (global::H.NotifyIcon.TaskbarIcon)instance;
            return that.Id;
        }
        void set_23_TaskbarIcon_Id(object instance, object Value)
        {
            var that = (global::H.NotifyIcon.TaskbarIcon)instance;
            that.Id = (global::System.Guid)Value;
        }

        // CustomName
        object get_24_TaskbarIcon_CustomName(object instance)
        {
            var that = (global::H.NotifyIcon.TaskbarIcon)instance;
            return that.CustomName;
        }
        void set_24_TaskbarIcon_CustomName(object instance, object Value)
        {
            var that = (global::H.NotifyIcon.TaskbarIcon)instance;
            that.CustomName = (global::System.String)Value;
        }

        // Icon
        object get_25_TaskbarIcon_Icon(object instance)
        {
            var that = (global::H.NotifyIcon.TaskbarIcon)instance;
            return that.Icon;
        }
        void set_25_TaskbarIcon_Icon(object instance, object Value)
        {
            var that = (global::H.NotifyIcon.TaskbarIcon)instance;
            that.Icon = (global::System.Drawing.Icon)Value;
        }

        // TrayToolTip
        object get_26_TaskbarIcon_TrayToolTip(object instance)
        {
            var that = (global::H.NotifyIcon.TaskbarIcon)instance;
            return that.TrayToolTip;
        }
        void set_26_TaskbarIcon_TrayToolTip(object instance, object Value)
        {
            var that = (global::H.NotifyIcon.TaskbarIcon)instance;
            that.TrayToolTip = (global::Microsoft.UI.Xaml.UIElement)Value;
        }

        // TrayToolTipResolved
        object get_27_TaskbarIcon_TrayToolTipResolved(object instance)
        {
            var that = (global::H.NotifyIcon.TaskbarIcon)instance;
            return that.TrayToolTipResolved;
        }

        // ParentTaskbarIcon
        object get_28_TaskbarIcon_ParentTaskbarIcon(object instance)
        {
            return global::H.NotifyIcon.TaskbarIcon.GetParentTaskbarIcon((global::Microsoft.UI.Xaml.DependencyObject)instance);
        }
        void set_28_TaskbarIcon_ParentTaskbarIcon(object instance, object Value)
        {
            global::H.NotifyIcon.TaskbarIcon.SetParentTaskbarIcon((global::Microsoft.UI.Xaml.DependencyObject)instance, (global::H.NotifyIcon.TaskbarIcon)Value);
        }

        // Key
        object get_29_LocExtension_Key(object instance)
        {
            var that = (global::lc4.Views.Converters.LocExtension)instance;
            return that.Key;
        }
        void set_29_LocExtension_Key(object instance, object Value)
        {
            var that = (global::lc4.Views.Converters.LocExtension)instance;
            that.Key = (global::System.String)Value;
        }

        // IconClickCommand
        object get_30_MainWindow_IconClickCommand(object instance)
        {
            var that = (global::lc4. MainWindow)instance;
            return that.IconClickCommand;
        }

        // IconDblClickCommand
        object get_31_MainWindow_IconDblClickCommand(object instance)
        {
            var that = (global::lc4. MainWindow)instance;
            return that.IconDblClickCommand;
        }

        // OpenConnectedCamerasWindowCommand
        object get_32_MainWindow_OpenConnectedCamerasWindowCommand(object instance)
        {
            var that = (global::lc4. MainWindow)instance;
            return that.OpenConnectedCamerasWindowCommand;
        }

        // VersionCommand
        object get_33_MainWindow_VersionCommand(object instance)
        {
            var that = (global::lc4. MainWindow)instance;
            return that.VersionCommand;
        }

        // ExitCommand
        object get_34_MainWindow_ExitCommand(object instance)
        {
            var that = (global::lc4. MainWindow)instance;
            return that.ExitCommand;
        }

        // AddCameraCommand
        object get_35_MainWindow_AddCameraCommand(object instance)
        {
            var that = (global::lc4. MainWindow)instance;
            return that.AddCameraCommand;
        }

        // OpenSystemSettingsCommand
        object get_36_MainWindow_OpenSystemSettingsCommand(object instance)
        {
            var that = (global::lc4. MainWindow)instance;
            return that.OpenSystemSettingsCommand;
        }

        // Kind
        object get_37_MicaBackdrop_Kind(object instance)
        {
            var that = (global::Microsoft.UI.Xaml.Media.MicaBackdrop)instance;
            return that.Kind;
        }
        void set_37_MicaBackdrop_Kind(object instance, object Value)
        {
            var that = (global::Microsoft.UI.Xaml.Media.MicaBackdrop)instance;
            that.Kind = (global::Microsoft.UI.Composition.SystemBackdrops.MicaKind)Value;
        }

        // IsPinned
        object get_38_PlacementStoreWindow_IsPinned(object instance)
        {
            var that = (global::lc4.Views.PlacementStoreWindow)instance;
            return that.IsPinned;
        }

        // Restored
        object get_39_PlacementStoreWindow_Restored(object instance)
        {
            var that = (global::lc4.Views.PlacementStoreWindow)instance;
            return that.Restored;
        }
        void set_39_PlacementStoreWindow_Restored(object instance, object Value)
        {
            var that = (global::lc4.Views.PlacementStoreWindow)instance;
            that.Restored = (global::System.EventHandler)Value;
        }

        // Mode
        object get_40_LiveRecordToggle_Mode(object instance)
        {
            var that = (global::lc4.Views.Controls.LiveRecordToggle)instance;
            return that.Mode;
        }
        void set_40_LiveRecordToggle_Mode(object instance, object Value)
        {
            var that = (global::lc4.Views.Controls.LiveRecordToggle)instance;
            that.Mode = (global::lc4.Views.Controls.LiveRecordToggle.ViewMode)Value;
        }

        // PTZSpeed
        object get_41_LivePanel_PTZSpeed(object instance)
        {
            var that = (global::lc4.Views.Controls.LivePanel)instance;
            return that.PTZSpeed;
        }
        void set_41_LivePanel_PTZSpeed(object instance, object Value)
        {
            var that = (global::lc4.Views.Controls.LivePanel)instance;
            that.PTZSpeed = (global::System.Double)Value;
        }

        // IsRecording
        object get_42_LivePanel_IsRecording(object instance)
        {
            var that = (global::lc4.Views.Controls.LivePanel)instance;
            return that.IsRecording;
        }

        // Camera
        object get_43_PlaybackPanel_Camera(object instance)
        {
            var that = (global::lc4.Views.Controls.PlaybackPanel)instance;
            return that.Camera;
        }
        void set_43_PlaybackPanel_Camera(object instance, object Value)
        {
            var that = (global::lc4.Views.Controls.PlaybackPanel)instance;
            that.Camera = (global::lc4.Models.Camera)Value;
        }

        // IsMaximizedPlayer
        object get_44_PlaybackPanel_IsMaximizedPlayer(object instance)
        {
            var that = (global::lc4.Views.Controls.PlaybackPanel)instance;
            return that.IsMaximizedPlayer;
        }
        void set_44_PlaybackPanel_IsMaximizedPlayer(object instance, object Value)
        {
            var that = (global::lc4.Views.Controls.PlaybackPanel)instance;
            that.IsMaximizedPlayer = (global::System.Boolean)Value;
        }

        // ViewModel
        object get_45_CameraSettingPanel_ViewModel(object instance)
        {
            var that = (global::lc4.Views.CameraPopup.Settings.CameraSettingPanel)instance;
            return that.ViewModel;
        }

        // IsSettingPanelVisible
        object get_46_CameraWindow_IsSettingPanelVisible(object instance)
        {
            var that = (global::lc4.Views.CameraPopup.CameraWindow)instance;
            return that.IsSettingPanelVisible;
        }

        // Camera
        object get_47_CameraWindow_Camera(object instance)
        {
            var that = (global::lc4.Views.CameraPopup.CameraWindow)instance;
            return that.Camera;
        }

        // IsClosing
        object get_48_CameraWindow_IsClosing(object instance)
        {
            var that = (global::lc4.Views.CameraPopup.CameraWindow)instance;
            return that.IsClosing;
        }

        // ObjectDetectionTemplate
        object get_49_ProcessorTemplateSelector_ObjectDetectionTemplate(object instance)
        {
            var that = (global::lc4.Views.CameraPopup.Settings.Processors.ProcessorTemplateSelector)instance;
            return that.ObjectDetectionTemplate;
        }
        void set_49_ProcessorTemplateSelector_ObjectDetectionTemplate(object instance, object Value)
        {
            var that = (global::lc4.Views.CameraPopup.Settings.Processors.ProcessorTemplateSelector)instance;
            that.ObjectDetectionTemplate = (global::Microsoft.UI.Xaml.DataTemplate)Value;
        }

        // FrameDiffTemplate
        object get_50_ProcessorTemplateSelector_FrameDiffTemplate(object instance)
        {
            var that = (global::lc4.Views.CameraPopup.Settings.Processors.ProcessorTemplateSelector)instance;
            return that.FrameDiffTemplate;
        }
        void set_50_ProcessorTemplateSelector_FrameDiffTemplate(object instance, object Value)
        {
            var that = (global::lc4.Views.CameraPopup.Settings.Processors.ProcessorTemplateSelector)instance;
            that.FrameDiffTemplate = (global::Microsoft.UI.Xaml.DataTemplate)Value;
        }

        // ViewModel
        object get_51_FrameDiffSettingsPanel_ViewModel(object instance)
        {
            var that = (global::lc4.Views.CameraPopup.Settings.Processors.FrameDiffSettingsPanel)instance;
            return that.ViewModel;
        }
        void set_51_FrameDiffSettingsPanel_ViewModel(object instance, object Value)
        {
            var that = (global::lc4.Views.CameraPopup.Settings.Processors.FrameDiffSettingsPanel)instance;
            that.ViewModel = (global::lc4.Views.CameraPopup.Settings.Processors.FrameDiffProcessorSettingsViewModel)Value;
        }

        // ViewModel
        object get_52_ObjectDetectionSettingsPanel_ViewModel(object instance)
        {
            var that = (global::lc4.Views.CameraPopup.Settings.Processors.ObjectDetectionSettingsPanel)instance;
            return that.ViewModel;
        }
        void set_52_ObjectDetectionSettingsPanel_ViewModel(object instance, object Value)
        {
            var that = (global::lc4.Views.CameraPopup.Settings.Processors.ObjectDetectionSettingsPanel)instance;
            that.ViewModel = (global::lc4.Views.CameraPopup.Settings.Processors.ObjectDetectionProcessorSettingsViewModel)Value;
        }

        // Content
        object get_53_InfoBar_Content(object instance)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.InfoBar)instance;
            return that.Content;
        }
        void set_53_InfoBar_Content(object instance, object Value)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.InfoBar)instance;
            that.Content = (global::System.Object)Value;
        }

        // Severity
        object get_54_InfoBar_Severity(object instance)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.InfoBar)instance;
            return that.Severity;
        }
        void set_54_InfoBar_Severity(object instance, object Value)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.InfoBar)instance;
            that.Severity = (global::Microsoft.UI.Xaml.Controls.InfoBarSeverity)Value;
        }

        // Title
        object get_55_InfoBar_Title(object instance)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.InfoBar)instance;
            return that.Title;
        }
        void set_55_InfoBar_Title(object instance, object Value)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.InfoBar)instance;
            that.Title = (global::System.String)Value;
        }

        // Message
        object get_56_InfoBar_Message(object instance)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.InfoBar)instance;
            return that.Message;
        }
        void set_56_InfoBar_Message(object instance, object Value)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.InfoBar)instance;
            that.Message = (global::System.String)Value;
        }

        // IsOpen
        object get_57_InfoBar_IsOpen(object instance)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.InfoBar)instance;
            return that.IsOpen;
        }
        void set_57_InfoBar_IsOpen(object instance, object Value)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.InfoBar)instance;
            that.IsOpen = (global::System.Boolean)Value;
        }

        // IsClosable
        object get_58_InfoBar_IsClosable(object instance)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.InfoBar)instance;
            return that.IsClosable;
        }
        void set_58_InfoBar_IsClosable(object instance, object Value)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.InfoBar)instance;
            that.IsClosable = (global::System.Boolean)Value;
        }

        // ActionButton
        object get_59_InfoBar_ActionButton(object instance)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.InfoBar)instance;
            return that.ActionButton;
        }
        void set_59_InfoBar_ActionButton(object instance, object Value)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.InfoBar)instance;
            that.ActionButton = (global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)Value;
        }

        // CloseButtonCommand
        object get_60_InfoBar_CloseButtonCommand(object instance)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.InfoBar)instance;
            return that.CloseButtonCommand;
        }
        void set_60_InfoBar_CloseButtonCommand(object instance, object Value)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.InfoBar)instance;
            that.CloseButtonCommand = (global::System.Windows.Input.ICommand)Value;
        }

        // CloseButtonCommandParameter
        object get_61_InfoBar_CloseButtonCommandParameter(object instance)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.InfoBar)instance;
            return that.CloseButtonCommandParameter;
        }
        void set_61_InfoBar_CloseButtonCommandParameter(object instance, object Value)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.InfoBar)instance;
            that.CloseButtonCommandParameter = (global::System.Object)Value;
        }

        // CloseButtonStyle
        object get_62_InfoBar_CloseButtonStyle(object instance)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.InfoBar)instance;
            return that.CloseButtonStyle;
        }
        void set_62_InfoBar_CloseButtonStyle(object instance, object Value)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.InfoBar)instance;
            that.CloseButtonStyle = (global::Microsoft.UI.Xaml.Style)Value;
        }

        // ContentTemplate
        object get_63_InfoBar_ContentTemplate(object instance)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.InfoBar)instance;
            return that.ContentTemplate;
        }
        void set_63_InfoBar_ContentTemplate(object instance, object Value)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.InfoBar)instance;
            that.ContentTemplate = (global::Microsoft.UI.Xaml.DataTemplate)Value;
        }

        // IconSource
        object get_64_InfoBar_IconSource(object instance)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.InfoBar)instance;
            return that.IconSource;
        }
        void set_64_InfoBar_IconSource(object instance, object Value)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.InfoBar)instance;
            that.IconSource = (global::Microsoft.UI.Xaml.Controls.IconSource)Value;
        }

        // IsIconVisible
        object get_65_InfoBar_IsIconVisible(object instance)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.InfoBar)instance;
            return that.IsIconVisible;
        }
        void set_65_InfoBar_IsIconVisible(object instance, object Value)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.InfoBar)instance;
            that.IsIconVisible = (global::System.Boolean)Value;
        }

        // TemplateSettings
        object get_66_InfoBar_TemplateSettings(object instance)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.InfoBar)instance;
            return that.TemplateSettings;
        }

        // IsExpanded
        object get_67_Expander_IsExpanded(object instance)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.Expander)instance;
            return that.IsExpanded;
        }
        void set_67_Expander_IsExpanded(object instance, object Value)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.Expander)instance;
            that.IsExpanded = (global::System.Boolean)Value;
        }

        // Header
        object get_68_Expander_Header(object instance)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.Expander)instance;
            return that.Header;
        }
        void set_68_Expander_Header(object instance, object Value)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.Expander)instance;
            that.Header = (global::System.Object)Value;
        }

        // ExpandDirection
        object get_69_Expander_ExpandDirection(object instance)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.Expander)instance;
            return that.ExpandDirection;
        }
        void set_69_Expander_ExpandDirection(object instance, object Value)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.Expander)instance;
            that.ExpandDirection = (global::Microsoft.UI.Xaml.Controls.ExpandDirection)Value;
        }

        // HeaderTemplate
        object get_70_Expander_HeaderTemplate(object instance)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.Expander)instance;
            return that.HeaderTemplate;
        }
        void set_70_Expander_HeaderTemplate(object instance, object Value)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.Expander)instance;
            that.HeaderTemplate = (global::Microsoft.UI.Xaml.DataTemplate)Value;
        }

        // HeaderTemplateSelector
        object get_71_Expander_HeaderTemplateSelector(object instance)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.Expander)instance;
            return that.HeaderTemplateSelector;
        }
        void set_71_Expander_HeaderTemplateSelector(object instance, object Value)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.Expander)instance;
            that.HeaderTemplateSelector = (global::Microsoft.UI.Xaml.Controls.DataTemplateSelector)Value;
        }

        // TemplateSettings
        object get_72_Expander_TemplateSettings(object instance)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.Expander)instance;
            return that.TemplateSettings;
        }

        // Value
        object get_73_NumberBox_Value(object instance)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.NumberBox)instance;
            return that.Value;
        }
        void set_73_NumberBox_Value(object instance, object Value)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.NumberBox)instance;
            that.Value = (global::System.Double)Value;
        }

        // ValidationMode
        object get_74_NumberBox_ValidationMode(object instance)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.NumberBox)instance;
            return that.ValidationMode;
        }
        void set_74_NumberBox_ValidationMode(object instance, object Value)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.NumberBox)instance;
            that.ValidationMode = (global::Microsoft.UI.Xaml.Controls.NumberBoxValidationMode)Value;
        }

        // Minimum
        object get_75_NumberBox_Minimum(object instance)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.NumberBox)instance;
            return that.Minimum;
        }
        void set_75_NumberBox_Minimum(object instance, object Value)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.NumberBox)instance;
            that.Minimum = (global::System.Double)Value;
        }

        // AcceptsExpression
        object get_76_NumberBox_AcceptsExpression(object instance)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.NumberBox)instance;
            return that.AcceptsExpression;
        }
        void set_76_NumberBox_AcceptsExpression(object instance, object Value)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.NumberBox)instance;
            that.AcceptsExpression = (global::System.Boolean)Value;
        }

        // Description
        object get_77_NumberBox_Description(object instance)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.NumberBox)instance;
            return that.Description;
        }
        void set_77_NumberBox_Description(object instance, object Value)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.NumberBox)instance;
            that.Description = (global::System.Object)Value;
        }

        // Header
        object get_78_NumberBox_Header(object instance)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.NumberBox)instance;
            return that.Header;
        }
        void set_78_NumberBox_Header(object instance, object Value)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.NumberBox)instance;
            that.Header = (global::System.Object)Value;
        }

        // HeaderTemplate
        object get_79_NumberBox_HeaderTemplate(object instance)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.NumberBox)instance;
            return that.HeaderTemplate;
        }
        void set_79_NumberBox_HeaderTemplate(object instance, object Value)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.NumberBox)instance;
            that.HeaderTemplate = (global::Microsoft.UI.Xaml.DataTemplate)Value;
        }

        // IsWrapEnabled
        object get_80_NumberBox_IsWrapEnabled(object instance)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.NumberBox)instance;
            return that.IsWrapEnabled;
        }
        void set_80_NumberBox_IsWrapEnabled(object instance, object Value)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.NumberBox)instance;
            that.IsWrapEnabled = (global::System.Boolean)Value;
        }

        // LargeChange
        object get_81_NumberBox_LargeChange(object instance)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.NumberBox)instance;
            return that.LargeChange;
        }
        void set_81_NumberBox_LargeChange(object instance, object Value)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.NumberBox)instance;
            that.LargeChange = (global::System.Double)Value;
        }

        // Maximum
        object get_82_NumberBox_Maximum(object instance)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.NumberBox)instance;
            return that.Maximum;
        }
        void set_82_NumberBox_Maximum(object instance, object Value)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.NumberBox)instance;
            that.Maximum = (global::System.Double)Value;
        }

        // NumberFormatter
        object get_83_NumberBox_NumberFormatter(object instance)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.NumberBox)instance;
            return that.NumberFormatter;
        }
        void set_83_NumberBox_NumberFormatter(object instance, object Value)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.NumberBox)instance;
            that.NumberFormatter = (global::Windows.Globalization.NumberFormatting.INumberFormatter2)Value;
        }

        // PlaceholderText
        object get_84_NumberBox_PlaceholderText(object instance)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.NumberBox)instance;
            return that.PlaceholderText;
        }
        void set_84_NumberBox_PlaceholderText(object instance, object Value)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.NumberBox)instance;
            that.PlaceholderText = (global::System.String)Value;
        }

        // PreventKeyboardDisplayOnProgrammaticFocus
        object get_85_NumberBox_PreventKeyboardDisplayOnProgrammaticFocus(object instance)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.NumberBox)instance;
            return that.PreventKeyboardDisplayOnProgrammaticFocus;
        }
        void set_85_NumberBox_PreventKeyboardDisplayOnProgrammaticFocus(object instance, object Value)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.NumberBox)instance;
            that.PreventKeyboardDisplayOnProgrammaticFocus = (global::System.Boolean)Value;
        }

        // SelectionFlyout
        object get_86_NumberBox_SelectionFlyout(object instance)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.NumberBox)instance;
            return that.SelectionFlyout;
        }
        void set_86_NumberBox_SelectionFlyout(object instance, object Value)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.NumberBox)instance;
            that.SelectionFlyout = (global::Microsoft.UI.Xaml.Controls.Primitives.FlyoutBase)Value;
        }

        // SelectionHighlightColor
        object get_87_NumberBox_SelectionHighlightColor(object instance)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.NumberBox)instance;
            return that.SelectionHighlightColor;
        }
        void set_87_NumberBox_SelectionHighlightColor(object instance, object Value)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.NumberBox)instance;
            that.SelectionHighlightColor = (global::Microsoft.UI.Xaml.Media.SolidColorBrush)Value;
        }

        // SmallChange
        object get_88_NumberBox_SmallChange(object instance)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.NumberBox)instance;
            return that.SmallChange;
        }
        void set_88_NumberBox_SmallChange(object instance, object Value)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.NumberBox)instance;
            that.SmallChange = (global::System.Double)Value;
        }

        // SpinButtonPlacementMode
        object get_89_NumberBox_SpinButtonPlacementMode(object instance)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.NumberBox)instance;
            return that.SpinButtonPlacementMode;
        }

    }
}
