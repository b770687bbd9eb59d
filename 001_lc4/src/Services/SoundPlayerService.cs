using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Windows.Media.Core;
using Windows.Media.Playback;
using Windows.Storage.Streams;

namespace lc4.Services;

/// <summary>
/// Plays the event popup sound once: a sound file, or the built-in chime when no file is given.
/// </summary>
public sealed class SoundPlayerService
{
    private MediaPlayer? _player;

    /// <summary>
    /// True when playback starts, false when it ends, fails or is stopped. It may be raised off
    /// the UI thread.
    /// </summary>
    public event Action<bool>? PlayingChanged;

    /// <summary>
    /// Starts the sound and returns without waiting for it to end; a sound still playing is
    /// stopped first.
    /// </summary>
    public Task PlayOnceAsync(string? path, double volume)
    {
        Stop();
        var player = new MediaPlayer { Volume = volume };
        player.Source = string.IsNullOrEmpty(path)
            ? MediaSource.CreateFromStream(CreateChime(), "audio/wav")
            : MediaSource.CreateFromUri(new Uri(path));
        // Stopped off the player's own event, since the stop disposes the player.
        player.MediaEnded += (s, _) => Task.Run(() => Stop(s));
        player.MediaFailed += (s, _) => Task.Run(() => Stop(s));
        _player = player;
        player.Play();
        PlayingChanged?.Invoke(true);
        return Task.CompletedTask;
    }

    public void Stop() => Stop(_player);

    public void SetVolume(double volume)
    {
        var player = _player;
        if (player != null)
            player.Volume = volume;
    }

    private void Stop(MediaPlayer? player)
    {
        // Only the current player is stopped, so the end of an older sound leaves a newer one playing.
        if (player == null || Interlocked.CompareExchange(ref _player, null, player) != player)
            return;
        player.Pause();
        player.Dispose();
        PlayingChanged?.Invoke(false);
    }

    /// <summary>
    /// Two short sine tones (880 Hz then 660 Hz) as a 16-bit mono PCM WAV.
    /// </summary>
    private static IRandomAccessStream CreateChime()
    {
        const int rate = 16000;
        var samples = new short[rate * 6 / 10];
        for (var i = 0; i < samples.Length; i++)
        {
            var t = (double)(i % (samples.Length / 2)) / rate;
            var freq = i < samples.Length / 2 ? 880 : 660;
            // Fades each tone out so it ends without a click.
            var envelope = 1 - t / 0.3;
            samples[i] = (short)(Math.Sin(2 * Math.PI * freq * t) * envelope * short.MaxValue * 0.5);
        }

        var ms = new MemoryStream();
        using (var w = new BinaryWriter(ms, System.Text.Encoding.ASCII, leaveOpen: true))
        {
            w.Write("RIFF"u8); w.Write(36 + samples.Length * 2); w.Write("WAVEfmt "u8);
            w.Write(16); w.Write((short)1); w.Write((short)1); w.Write(rate); w.Write(rate * 2);
            w.Write((short)2); w.Write((short)16); w.Write("data"u8); w.Write(samples.Length * 2);
            foreach (var s in samples) w.Write(s);
        }
        ms.Position = 0;
        return ms.AsRandomAccessStream();
    }
}
