/*
 * Plays the game's sound effects through Raylib, keeping one loaded Sound per Sfx value. An effect
 * comes either from a replacement .ogg or .wav resource, played at the volume setting, or from a
 * decoded RingTone rendered to 16-bit mono PCM at 22050 Hz with the volume baked into its
 * amplitude. Build reloads every handle from these sources at construction, on Reload and once a
 * volume change settles. Pending volume changes and title loops only take effect while Tick is
 * called regularly.
 */
using DalleVia.Core;
using Raylib_cs;

namespace DalleVia.Game;

/// <summary>
/// Sound playback through Raylib.
/// Tones come from the shipped resources and are rendered to 16-bit PCM mono
/// buffers. A resource with the sound's name and an .ogg or .wav extension
/// replaces the corresponding tone.
/// Volume changes are deferred briefly so dragging a setting does not
/// regenerate the buffers on every tick.
/// </summary>
internal sealed class AudioHost : IGameHost, IDisposable
{
    private const int SampleRate = 22050;

    private readonly int _octaveShift;
    private readonly Dictionary<Sfx, RingTone> _tones = new();
    private readonly Dictionary<Sfx, Sound> _sounds = new();
    /// <summary>
    /// Holds the extension, which LoadWaveFromMemory needs to pick a decoder, and the raw file
    /// bytes.
    /// </summary>
    private readonly Dictionary<Sfx, (string Ext, byte[] Data)> _custom = new();

    private Sound? _current;
    private int _loopsLeft;
    private int _volume;
    /// <summary>
    /// -1 means nothing is pending; otherwise it holds the percent that Tick will apply.
    /// </summary>
    private int _pendingVolume = -1;
    private double _pendingSince;

    public int TitleLoops { get; set; } = 1;
    public bool Ready { get; }

    public AudioHost(IAssets assets, int octaveShift = -1, int volume = 100)
    {
        _octaveShift = octaveShift;
        _volume = Math.Clamp(volume, 0, 100);
        Raylib.InitAudioDevice();
        Ready = Raylib.IsAudioDeviceReady();
        // Without a ready device nothing is loaded, and Reload, Play and the audio part of Tick
        // return early.
        if (!Ready) { return; }

        LoadTones(assets);
        Build();
    }

    private void LoadTones(IAssets assets)
    {
        _tones.Clear();
        _custom.Clear();
        foreach (Sfx sound in Enum.GetValues<Sfx>())
        {
            string file = SfxFiles.FileName(sound);
            string stem = Path.GetFileNameWithoutExtension(file);
            // The lookup uses the file's stem plus each extension, and .ogg is tried first, so it
            // wins when both exist.
            string? ext = new[] { ".ogg", ".wav" }
                .FirstOrDefault(e => assets.Exists(stem + e));
            if (ext is not null)
            {
                _custom[sound] = (ext, assets.ReadResource(stem + ext));
            }
            else
            {
                _tones[sound] = RingTone.Decode(assets.ReadResource(file));
            }
        }
    }

    /// <summary>Reloads from new resources with the same octave shift.</summary>
    public void Reload(IAssets assets)
    {
        if (!Ready) { return; }
        LoadTones(assets);
        Build();
    }

    private unsafe void Build()
    {
        // The current sound is stopped first, so no unloaded handle is left as the current one.
        StopSound();
        foreach (Sound s in _sounds.Values) { Raylib.UnloadSound(s); }
        _sounds.Clear();
        // Generated tones carry the volume in their amplitude, so any volume change means
        // rendering them again.
        double amplitude = RingTone.AmplitudeForVolume(_volume);

        //custom sound files play at the volume setting
        foreach ((Sfx sound, (string ext, byte[] data)) in _custom)
        {
            Wave wave = Raylib.LoadWaveFromMemory(ext, data);
            _sounds[sound] = Raylib.LoadSoundFromWave(wave);
            Raylib.UnloadWave(wave);
            Raylib.SetSoundVolume(_sounds[sound], _volume / 100f);
        }

        foreach ((Sfx sound, RingTone ring) in _tones)
        {
            short[] samples = ring.Render(SampleRate, amplitude, _octaveShift);
            fixed (short* data = samples)
            {
                var wave = new Wave
                {
                    SampleCount = (uint)samples.Length,
                    SampleRate = SampleRate,
                    SampleSize = 16,
                    Channels = 1,
                    Data = data
                };
                _sounds[sound] = Raylib.LoadSoundFromWave(wave); //copies the buffer
            }
        }
    }

    public void SetVolume(int percent)
    {
        percent = Math.Clamp(percent, 0, 100);
        // An equal value is ignored only when nothing is pending; dragging 100 to 60 and back to
        // 100 still schedules a rebuild at 100.
        if (percent == _volume && _pendingVolume < 0) { return; }
        _pendingVolume = percent;
        // Each call restarts the timer, so Build runs once, more than 0.15 s after the last
        // change.
        _pendingSince = Raylib.GetTime();
    }

    public void Play(Sfx sound)
    {
        if (!Ready) { return; }
        StopSound();
        Sound handle = _sounds[sound];
        Raylib.PlaySound(handle);
        _current = handle;
        // The first play counts as one loop: TitleLoops 3 leaves 2 replays for Tick, and 1 or less
        // leaves none.
        _loopsLeft = sound == Sfx.Title ? TitleLoops - 1 : 0;
    }

    public void StopSound()
    {
        if (_current is { } s) { Raylib.StopSound(s); }
        _current = null;
        _loopsLeft = 0;
    }

    public bool IsPlaying => _current is { } s && Raylib.IsSoundPlaying(s);

    public void Tick()
    {
        Rumble.Update();
        if (!Ready) { return; }
        if (_pendingVolume >= 0 && Raylib.GetTime() - _pendingSince > 0.15)
        {
            _volume = _pendingVolume;
            _pendingVolume = -1;
            Build();
            if (_volume > 0) { Play(Sfx.Coin); } //so the setting can be heard
            // The loop check is skipped for this tick, since Build has already stopped the current
            // sound.
            return;
        }
        // A finished looping sound restarts on the first Tick after it ends, so the gap depends on
        // how often Tick runs.
        if (_loopsLeft > 0 && _current is { } s && !Raylib.IsSoundPlaying(s))
        {
            _loopsLeft--;
            Raylib.PlaySound(s);
        }
    }

    public void Vibrate(int frequency, int milliseconds) => Rumble.Pulse(frequency, milliseconds);

    public void Dispose()
    {
        Rumble.Stop();
        if (!Ready) { return; }
        StopSound();
        foreach (Sound s in _sounds.Values) { Raylib.UnloadSound(s); }
        Raylib.CloseAudioDevice();
    }

    /// <summary>
    /// Writes every shipped tone as a WAV file using the same rendering as
    /// playback, with the given octave shift and volume.
    /// </summary>
    public static void Export(IAssets assets, string dir, int octaveShift = -1, int volume = 100)
    {
        // No audio device is needed here, and only the shipped tones are rendered, ignoring any
        // replacement .ogg or .wav resources.
        Directory.CreateDirectory(dir);
        foreach (Sfx sound in Enum.GetValues<Sfx>())
        {
            RingTone ring = RingTone.Decode(assets.ReadResource(SfxFiles.FileName(sound)));
            short[] samples = ring.Render(SampleRate, RingTone.AmplitudeForVolume(volume), octaveShift);
            string path = Path.Combine(dir, Path.ChangeExtension(SfxFiles.FileName(sound), ".wav"));
            File.WriteAllBytes(path, RingTone.ToWav(samples, SampleRate));
            Console.WriteLine($"{path}  ({ring.TotalSeconds:F1}s)");
        }
    }
}
