using System;
using System.ComponentModel;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using lc4.Models;
using Microsoft.UI.Xaml;

namespace lc4.Views.CameraPopup.Settings.Processors;

/// <summary>
/// Settings of one AI processor of a camera. Load fills the view model from the processor's
/// config, ApplyAsync writes it back; any property change outside an initialization scope marks
/// the settings as unsaved.
/// </summary>
public abstract partial class ProcessorSettingsViewModel : ObservableObject
{
    private int _initializing;

    public abstract string Type { get; }

    public abstract string DisplayName { get; }

    public bool IsDirty { get; set; }

    public XamlRoot XamlRoot { get; set; } = null!;

    public Camera? Camera { get; set; }

    public abstract void Load(AIProcessorConfig config);

    public abstract Task ApplyAsync(AIProcessorConfig config);

    /// <summary>
    /// Changes made until the returned scope is disposed are not user edits.
    /// </summary>
    protected IDisposable BeginInitialization()
    {
        _initializing++;
        return new InitializationScope(this);
    }

    protected override void OnPropertyChanged(PropertyChangedEventArgs e)
    {
        base.OnPropertyChanged(e);
        if (_initializing == 0)
            IsDirty = true;
    }

    private sealed class InitializationScope(ProcessorSettingsViewModel owner) : IDisposable
    {
        private bool _disposed;

        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            owner._initializing--;
        }
    }
}
