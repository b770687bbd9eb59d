/*
 * Backs a camera settings panel: LoadCameraAsync fetches the camera's AI config from
 * EllefenApiClient and fills the bindable properties from a Camera object, which must happen
 * before any command runs because _camera is dereferenced without checks. Name, startup recording
 * and auto-reconnect edits are sent to the server as soon as they change. The AI and event
 * settings are only collected and saved when UpdateAISettingsAsync runs. Every save works on a
 * copy of the camera and writes to the local Camera only after the server call returns. A
 * PropertyChanged handler marks the AI settings dirty so ConfirmCloseAsync can warn about unsaved
 * edits, and _updateLock makes the two kinds of save run one at a time.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using lc4.Models;
using lc4.Services;
using lc4.Services.Api;
using lc4.Views.CameraPopup.Settings.Processors;
using lc4.Views.ConnectCamera;
using lc4.Views.Dialogs;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Serilog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace lc4.Views.CameraPopup.Settings
{
    public partial class CameraSettingViewModel : ObservableObject
    {
        /// <summary>
        /// Null before loading and when GetAIConfigAsync fails; IsShowAIConfigPanel and
        /// LoadProcessors depend on it.
        /// </summary>
        private AIConfig? _aiConfig;
        /// <summary>
        /// Local copy of the server's camera state; set by LoadCameraAsync and changed only after a
        /// server call has succeeded.
        /// </summary>
        private Camera? _camera;
        /// <summary>
        /// True only while SetSilently runs, so the change handlers skip sending updates when
        /// values are written back from _camera.
        /// </summary>
        private bool _suppressUpdate;

        [ObservableProperty]
        public partial List<ProcessorSettingsViewModel> ProcessorItems { get; set; } = [];

        [ObservableProperty]
        public partial ProcessorSettingsViewModel? SelectedProcessor { get; set; }

        /// <summary>
        /// Maps a processor type string from the AI config to a new settings view model;
        /// LoadProcessors skips any type not listed here. The factory argument is not used by
        /// either entry.
        /// </summary>
        private static readonly Dictionary<string, Func<CameraSettingViewModel, ProcessorSettingsViewModel>> ProcessorFactories = new()
        {
            ["ObjectDetectionProcessor"] = _ => new ObjectDetectionProcessorSettingsViewModel(),
            ["FrameDiffProcessor"] = _ => new FrameDiffProcessorSettingsViewModel(),
        };

        /// <summary>
        /// Returns the first processor config with the given type, or null when no AI config is
        /// loaded or none matches.
        /// </summary>
        private AIProcessorConfig? FindProcessorConfig(string type)
            => _aiConfig?.Processors.FirstOrDefault(p => p.Type == type);

        [ObservableProperty]
        public partial bool IsProcessing { get; set; } = false;

        [ObservableProperty]
        public partial string ConnectionType { get; set; } = string.Empty;

        [ObservableProperty]
        public partial string VideoDevice { get; set; } = string.Empty;

        [ObservableProperty]
        public partial string EncodingSettings { get; set; } = string.Empty;

        [ObservableProperty]
        public partial string AudioDevice { get; set; } = string.Empty;

        [ObservableProperty]
        public partial string RtspUri { get; set; } = string.Empty;

        [ObservableProperty]
        public partial string PtzStatusText { get; set; } = string.Empty;

        /// <summary>
        /// Set to false by LoadConnectCameraSettings when the camera has no input video command;
        /// the AI panel needs this and a loaded AI config.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(IsShowAIConfigPanel))]
        public partial bool IsConfigured { get; set; } = true;

        public bool IsShowAIConfigPanel => IsConfigured && _aiConfig != null;

        [ObservableProperty]
        public partial bool IsEnableAI { get; set; } = true;

        [ObservableProperty]
        public partial bool IsEnableEventRecording { get; set; } = false;

        [ObservableProperty]
        public partial int EventRecordingSec { get; set; } = 30;

        [ObservableProperty]
        public partial bool IsEnableEventPopup { get; set; } = false;

        [ObservableProperty]
        public partial bool IsEnablePopupSound { get; set; } = false;

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(PopupSoundVolumeText))]
        public partial double PopupSoundVolume { get; set; } = 1;

        /// <summary>
        /// Scales the volume to a percent, e.g. 0.756 becomes 75.6, is rounded to 76 and shows as
        /// "76%"; the default of 1 shows "100%".
        /// </summary>
        public string PopupSoundVolumeText =>
            $"{(int)Math.Round(PopupSoundVolume * 100)}%";

        [ObservableProperty]
        public partial string PopupSoundFilePath { get; set; } = string.Empty;

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(IsCustomSoundSelected))]
        public partial int PopupSoundSourceIndex { get; set; } = 0;

        /// <summary>
        /// Index 1 is the custom sound file, so only then is the file picker shown.
        /// </summary>
        public Visibility IsCustomSoundSelected =>
            PopupSoundSourceIndex == 1 ? Visibility.Visible : Visibility.Collapsed;

        [ObservableProperty]
        public partial string CameraName { get; set; } = string.Empty;

        [ObservableProperty]
        public partial bool IsEnableStartupRecording { get; set; } = true;

        [ObservableProperty]
        public partial bool IsEnableAutoReconnect { get; set; } = true;

        /// <summary>
        /// Held in hours here and stored in seconds on the camera; see RestoreFromCamera and
        /// OnAutoReconnectIntervalHoursChanged.
        /// </summary>
        [ObservableProperty]
        public partial int AutoReconnectIntervalHours { get; set; } = 6;

        /// <summary>
        /// Applies the change to a copy and sends it, and applies the same change to _camera only
        /// after the server accepts it. On failure the immediate-save properties are reset from
        /// _camera so the UI shows the last accepted values. The lock makes queued edits each start
        /// from the _camera left by the one before.
        /// </summary>
        private async Task UpdateCameraAsync(Action<Camera> apply)
        {
            await _updateLock.WaitAsync();

            try
            {
                IsProcessing = true;

                // A copy keeps _camera unchanged if the request throws.
                var updated = _camera!.Copy();
                apply(updated);
                await EllefenApiClient.SetCameraAsync(updated);

                // Verified -> sync local state
                apply(_camera);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "EllefenApiClient.SetCameraAsync failed.");
                SetError(Resources.GetString("FailedToApplySettings"));
                // Runs under SetSilently, so resetting the properties does not start another
                // update.
                RestoreFromCamera();
            }
            finally
            {
                IsProcessing = false;
                // Released in finally so a failed save does not block later saves.
                _updateLock.Release();
            }
        }

        /// <summary>
        /// Clears the flag in finally, so a throwing action cannot leave updates switched off.
        /// </summary>
        private void SetSilently(Action action)
        {
            _suppressUpdate = true;

            try
            {
                action();
            }
            finally
            {
                _suppressUpdate = false;
            }
        }

        /// <summary>
        /// Covers only the four properties that save on change. The interval uses integer division,
        /// so 21600 seconds gives 6 hours and 5400 seconds gives 1.
        /// </summary>
        private void RestoreFromCamera()
        {
            SetSilently(() =>
            {
                CameraName = _camera!.name;
                IsEnableStartupRecording = _camera.startup_recording;
                IsEnableAutoReconnect = _camera.auto_reconnect;
                AutoReconnectIntervalHours = _camera.auto_reconnect_interval_sec / 60 / 60;
            });
        }

        [ObservableProperty]
        public partial string ErrorMessage { get; set; } = string.Empty;

        [ObservableProperty]
        public partial bool IsErrorBarOpen { get; set; } = false;

        /// <summary>
        /// Asks the server to reconnect the camera; it does not take _updateLock and does not
        /// change local state.
        /// </summary>
        [RelayCommand]
        public async Task ReconnectAsync()
        {
            try
            {
                IsProcessing = true;

                await EllefenApiClient.ReconnectAsync(_camera!);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "EllefenApiClient.SetCameraAsync failed.");
                SetError(Resources.GetString("FailedToApplySettings"));
            }
            finally
            {
                IsProcessing = false;
            }
        }

        /// <summary>
        /// Shows the connection dialog and does nothing if it is cancelled or returns no result.
        /// Otherwise the new connection is sent on a copy, applied to _camera once the server
        /// accepts it, and the connection display is refreshed. This path does not take
        /// _updateLock.
        /// </summary>
        [RelayCommand]
        public async Task ConnectCameraAsync()
        {
            var (ok, result) = await ConnectCameraDialog.ShowAsync(_camera!.Device, XamlRoot);

            if (ok && result is not null)
            {
                try
                {
                    IsProcessing = true;

                    var updated = _camera!.Copy();
                    updated.ptz_configuration = result.PTZConfiguration;
                    updated.ChangeConnection(
                        result.Type,
                        result.InputCommand,
                        result.EncodeCommand,
                        result.Description
                    );
                    await EllefenApiClient.SetCameraAsync(updated);

                    // Verified -> sync local state
                    _camera!.ptz_configuration = result.PTZConfiguration;
                    _camera.ChangeConnection(
                        result.Type,
                        result.InputCommand,
                        result.EncodeCommand,
                        result.Description);
                    // Rebuilds the connection fields from the updated camera, including
                    // IsConfigured and so the AI panel's visibility.
                    LoadConnectCameraSettings();
                }
                catch (Exception ex)
                {
                    Log.Error(ex, "EllefenApiClient.SetCameraAsync failed.");
                    SetError(Resources.GetString("FailedToApplySettings"));
                }
                finally
                {
                    IsProcessing = false;
                }
            }
        }

        [RelayCommand]
        public async Task UpdateAISettingsAsync()
        {
            // Taken like UpdateCameraAsync, so the copy below holds a name or reconnect change
            // still being sent and the two saves don't overwrite each other on the server.
            await _updateLock.WaitAsync();

            try
            {
                IsProcessing = true;

                // Starts from the current _camera, so fields saved by UpdateCameraAsync are kept
                // in this request.
                var updated = _camera!.Copy();
                updated.enable_aicamera = IsEnableAI;
                updated.event_recording = IsEnableEventRecording;
                updated.event_recording_duration_sec = EventRecordingSec;
                updated.event_popup = IsEnableEventPopup;
                updated.event_sound = IsEnablePopupSound;
                updated.event_sound_volunme_level = PopupSoundVolume;
                // With the built-in sound (index 0) an empty path is saved, even if a file path
                // was entered earlier.
                updated.event_sound_filepath = PopupSoundSourceIndex == 0 ? string.Empty : PopupSoundFilePath;
                await EllefenApiClient.SetCameraAsync(updated);

                // Verified -> sync local state
                _camera.enable_aicamera = IsEnableAI;
                _camera.event_recording = IsEnableEventRecording;
                _camera.event_recording_duration_sec = EventRecordingSec;
                _camera.event_popup = IsEnableEventPopup;
                _camera.event_sound = IsEnablePopupSound;
                _camera.event_sound_volunme_level = PopupSoundVolume;
                _camera.event_sound_filepath = PopupSoundSourceIndex == 0 ? string.Empty : PopupSoundFilePath;

                // The processor config is sent only after the camera settings are accepted. If
                // this second call fails, the camera fields are already synced locally but the
                // dirty flags stay set and the error bar opens.
                if (SelectedProcessor is not null)
                {
                    var cfg = FindProcessorConfig(SelectedProcessor.Type);
                    if (cfg is not null && _aiConfig is not null)
                    {
                        // cfg is the entry held in _aiConfig.Processors, so whatever ApplyAsync
                        // changes on it is part of the _aiConfig sent next.
                        await SelectedProcessor.ApplyAsync(cfg);
                        _aiConfig!.ActiveProcessor = SelectedProcessor.Type;
                        await EllefenApiClient.SetAIConfigAsync(_camera, _aiConfig);
                    }
                }

                // Cleared only once every save has succeeded, so ConfirmCloseAsync stops
                // prompting.
                _isAiConfigPropertyDirty = false;
                if (SelectedProcessor is not null) SelectedProcessor.IsDirty = false;
            }
            catch (Exception ex)
            {
                Log.Error(ex, "EllefenApiClient.SetCameraAsync failed.");
                SetError(Resources.GetString("FailedToApplySettings"));
            }
            finally
            {
                IsProcessing = false;
                _updateLock.Release();
            }
        }

        // --- Sound test ---

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(TestPlayVisibility))]
        [NotifyPropertyChangedFor(nameof(TestStopVisibility))]
        public partial bool IsTestPlaying { get; set; }

        public Visibility TestPlayVisibility => IsTestPlaying ? Visibility.Collapsed : Visibility.Visible;
        public Visibility TestStopVisibility => IsTestPlaying ? Visibility.Visible : Visibility.Collapsed;

        /// <summary>
        /// Toggles the test playback. IsTestPlaying is not set here; it follows the player's
        /// PlayingChanged event. A null source plays the built-in sound.
        /// </summary>
        [RelayCommand]
        public async Task TestSoundAsync()
        {
            if (IsTestPlaying)
            {
                _testSound.Stop();

            }
            else
            {
                var source = PopupSoundSourceIndex == 1 ? PopupSoundFilePath : null;
                await _testSound.PlayOnceAsync(source, PopupSoundVolume);
            }
        }

        public void StopTestSound()
        {
            _testSound.Stop();
        }

        partial void OnIsEnableEventRecordingChanged(bool value)
        {
            // Only warns; event recording stays enabled even without recording storage. Values set
            // while loading the camera are not user edits and give no warning.
            if (value && !_isInitializingAiConfigProp && !_camera!.Device.IsRecordingStorageConfigured)
            {
                Popup.ShowMessage(
                    Resources.GetString("NoRecordingStorageError"),
                    Resources.GetString("NoRecordingStorage"),
                    XamlRoot);
            }
        }

        /// <summary>
        /// Turning the popup off stops any running test sound.
        /// </summary>
        partial void OnIsEnableEventPopupChanged(bool value)
        {
            if (!value)
            {
                StopTestSound();
            }
        }

        /// <summary>
        /// Turning the sound off stops any running test sound.
        /// </summary>
        partial void OnIsEnablePopupSoundChanged(bool value)
        {
            if (!value)
            {
                StopTestSound();
            }
        }

        /// <summary>
        /// Passes each volume change to the player, so a running test sound changes volume right
        /// away.
        /// </summary>
        partial void OnPopupSoundVolumeChanged(double value)
        {
            _testSound.SetVolume(value);
        }

        /// <summary>
        /// Each change starts an update without awaiting it. _updateLock keeps the saves in order,
        /// and UpdateCameraAsync catches its own errors.
        /// </summary>
        partial void OnCameraNameChanged(string value)
        {
            if (_suppressUpdate) return;

            _ = UpdateCameraAsync(c => c.name = value);
        }

        /// <summary>
        /// Values written while loading return early above, so only user edits give the storage
        /// warning. The warning does not wait for the save to finish.
        /// </summary>
        partial void OnIsEnableStartupRecordingChanged(bool value)
        {
            if (_suppressUpdate) return;

            _ = UpdateCameraAsync(c => c.startup_recording = value);

            if (value && !_camera!.Device.IsRecordingStorageConfigured)
            {
                Popup.ShowMessage(
                    Resources.GetString("NoRecordingStorageError"),
                    Resources.GetString("NoRecordingStorage"),
                    XamlRoot);
            }
        }

        partial void OnIsEnableAutoReconnectChanged(bool value)
        {
            if (_suppressUpdate) return;

            _ = UpdateCameraAsync(c => c.auto_reconnect = value);
        }

        partial void OnAutoReconnectIntervalHoursChanged(int value)
        {
            if (_suppressUpdate) return;

            // Converts hours to seconds, e.g. 6 becomes 21600.
            _ = UpdateCameraAsync(c => c.auto_reconnect_interval_sec = value * 60 * 60);
        }

        /// <summary>
        /// Taken from the thread that builds the view model and used to raise PlayingChanged
        /// updates there.
        /// </summary>
        private readonly DispatcherQueue _dispatcher = DispatcherQueue.GetForCurrentThread();
        private readonly SoundPlayerService _testSound = new();

        /// <summary>
        /// Must be set before LoadCameraAsync, because processor view models receive it when they
        /// are created, and before any command that shows a dialog.
        /// </summary>
        public XamlRoot XamlRoot { get; set; } = null!;

        /// <summary>
        /// Shared by UpdateCameraAsync and UpdateAISettingsAsync; one permit lets only one save run
        /// at a time.
        /// </summary>
        private readonly SemaphoreSlim _updateLock = new(1, 1);

        public CameraSettingViewModel()
        {
            // The player may raise this event on another thread, so the property change is queued
            // to the dispatcher.
            _testSound.PlayingChanged += playing =>
            {
                _dispatcher.TryEnqueue(() => IsTestPlaying = playing);
            };

            // Names of the properties that UpdateAISettingsAsync saves; a change to any of them
            // marks the AI settings dirty.
            _aiConfigProperties.Add(nameof(SelectedProcessor));
            _aiConfigProperties.Add(nameof(IsEnableAI));
            _aiConfigProperties.Add(nameof(IsEnableEventRecording));
            _aiConfigProperties.Add(nameof(EventRecordingSec));
            _aiConfigProperties.Add(nameof(IsEnableEventPopup));
            _aiConfigProperties.Add(nameof(IsEnablePopupSound));
            _aiConfigProperties.Add(nameof(PopupSoundVolume));
            _aiConfigProperties.Add(nameof(PopupSoundFilePath));
            _aiConfigProperties.Add(nameof(PopupSoundSourceIndex));

            // Any change outside loading marks the settings dirty, even when the user later sets
            // the value back.
            PropertyChanged += (s, e) =>
            {
                if (_isInitializingAiConfigProp) return;
                if (e.PropertyName is not null && _aiConfigProperties.Contains(e.PropertyName))
                {
                    _isAiConfigPropertyDirty = true;
                }
            };
        }

        private void SetError(string message)
        {
            ErrorMessage = message;
            IsErrorBarOpen = true;
        }

        /// <summary>
        /// The order matters. If the AI config fetch fails, an error popup is shown and loading
        /// goes on with _aiConfig null, so the panel is hidden and no processors are loaded. Camera
        /// fields load silently, the dirty flag is reset, and the AI values are then loaded under
        /// the init flag.
        /// </summary>
        public async Task LoadCameraAsync(Camera camera)
        {
            _camera = camera;
            _aiConfig = null;

            try
            {
                var result = await EllefenApiClient.GetAIConfigAsync(_camera);
                _aiConfig = result;
            }
            catch (Exception ex)
            {
                Log.Error(ex, "EllefenApiClient.GetAIConfigAsync failed.");

                Popup.ShowError(
                    Resources.GetString("PleaseRemoveCameraAndReconnect"),
                    Resources.GetString("FailedToLoadAISettings"),
                    XamlRoot
                );
            }

            // IsShowAIConfigPanel reads _aiConfig, which raises no change of its own, so it is
            // notified by hand.
            OnPropertyChanged(nameof(IsShowAIConfigPanel));

            // Runs under SetSilently, so loading does not send updates back to the server.
            RestoreFromCamera();
            LoadConnectCameraSettings();

            // The init flag below keeps the loaded values, including SelectedProcessor, from
            // marking the settings dirty or giving the storage warning.
            _isAiConfigPropertyDirty = false;

            _isInitializingAiConfigProp = true;

            LoadAISettings();

            _isInitializingAiConfigProp = false;
        }

        private bool _isAiConfigPropertyDirty = false;
        private bool _isInitializingAiConfigProp = false;
        private readonly HashSet<string> _aiConfigProperties = [];

        /// <summary>
        /// Blanks every detail field first, so values from an earlier connection type, such as an
        /// RTSP URI, do not stay after a switch to local.
        /// </summary>
        private void LoadConnectCameraSettings()
        {
            VideoDevice = "";
            AudioDevice = "";
            EncodingSettings = "";
            RtspUri = "";
            PtzStatusText = "";

            // An empty input video command means no connection is set up.
            if (string.IsNullOrEmpty(_camera!.input_video_command))
            {
                IsConfigured = false;
                ConnectionType = Resources.GetString("NotConfigured");
                return;
            }

            IsConfigured = true;
            var desc = _camera.Description;

            // When no description is stored, the detail fields stay blank and ConnectionType keeps
            // its earlier text.
            if (desc is null) return;

            switch (_camera.Type)
            {
                case Camera.InputVideoType.Local:
                    {
                        ConnectionType = Resources.GetString("Local");
                        VideoDevice = desc.video;
                        // An empty audio device is shown as the localized "do not use" text.
                        AudioDevice = string.IsNullOrEmpty(desc.audio) ? Resources.GetString("DoNotUse") : desc.audio;
                        EncodingSettings = desc.video_encod_config;
                        break;
                    }

                case Camera.InputVideoType.Rtsp:
                    {
                        ConnectionType = "RTSP";
                        RtspUri = desc.path;
                        // Encoding is shown only when it is stored; otherwise the field stays
                        // blank.
                        if (!string.IsNullOrEmpty(desc.video_encod_config))
                        {
                            EncodingSettings = desc.video_encod_config;
                        }
                        break;
                    }

                case Camera.InputVideoType.Onvif:
                    {
                        ConnectionType = "ONVIF";
                        RtspUri = desc.path;
                        if (!string.IsNullOrEmpty(desc.video_encod_config))
                        {
                            EncodingSettings = desc.video_encod_config;
                        }
                        // PTZ status is filled only for ONVIF connections.
                        PtzStatusText = Resources.GetString(
                            _camera.IsEnablePTZ ? "Enable" : "Disable"
                        );
                        break;
                    }
            }
        }

        private void LoadAISettings()
        {
            IsEnableAI = _camera!.enable_aicamera;
            IsEnableEventRecording = _camera.event_recording;
            EventRecordingSec = _camera.event_recording_duration_sec;
            IsEnableEventPopup = _camera.event_popup;
            IsEnablePopupSound = _camera.event_sound;
            PopupSoundVolume = _camera.event_sound_volunme_level;
            PopupSoundFilePath = _camera.event_sound_filepath;
            // An empty path is the built-in sound (index 0); a stored file is the custom sound.
            PopupSoundSourceIndex = string.IsNullOrEmpty(_camera.event_sound_filepath) ? 0 : 1;
            LoadProcessors();
        }

        /// <summary>
        /// Builds one settings view model for each processor type the factories know, then picks
        /// the selection.
        /// </summary>
        private void LoadProcessors()
        {
            if (_aiConfig == null)
            {
                return;
            }

            List<ProcessorSettingsViewModel> items = [];

            foreach (var proc in _aiConfig.Processors)
            {
                if (ProcessorFactories.TryGetValue(proc.Type, out Func<CameraSettingViewModel, ProcessorSettingsViewModel>? value))
                {
                    var vmfac = value;
                    var item = vmfac(this);
                    // The current XamlRoot and camera are passed in when the item is created, so
                    // later changes to them do not reach existing items.
                    item.XamlRoot = XamlRoot;
                    item.Camera = _camera;
                    item.Load(proc);
                    items.Add(item);
                }
            }

            // A new list is assigned rather than the old one changed, so the property change
            // notification fires.
            ProcessorItems = items;

            // Picks the active processor, else the first item, else null. With items FrameDiff and
            // ObjectDetection and an active type of "ObjectDetectionProcessor", the second is
            // picked; with an unknown active type, FrameDiff is picked.
            SelectedProcessor = items.FirstOrDefault(x => x.Type == _aiConfig.ActiveProcessor) ?? items.FirstOrDefault();
        }

        /// <summary>
        /// Returns true when the panel may close. Unsaved edits give a prompt, and false is
        /// returned only if the user chooses to keep editing. Discarding does not reset the values.
        /// </summary>
        public async Task<bool> ConfirmCloseAsync()
        {
            var dirty = _isAiConfigPropertyDirty ||
                        (SelectedProcessor is not null && SelectedProcessor.IsDirty);

            if (dirty)
            {
                var continueEditing = await Popup.ShowConfirmAsync(
                    Resources.GetString("ConfirmDirtyAISettings"),
                    Resources.GetString("YourChangesHaveNotBeenSaved"),
                    XamlRoot,
                    Resources.GetString("ContinueEditing"),
                    Resources.GetString("DiscardChanges")
                );

                if (continueEditing) return false;
            }

            return true;
        }

        /// <summary>
        /// Stops any test sound when the panel closes.
        /// </summary>
        public void PanelClosed()
        {
            _testSound?.Stop();
        }
    }
}
