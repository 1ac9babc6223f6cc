namespace DalleVia.Core;

/// <summary>
/// Wraps the platform <see cref="IGameHost"/> and decides, per call: play or swallow
/// <see cref="Play"/>, and allow or suppress <see cref="Vibrate"/>.
/// </summary>
public sealed class SettingsHost : IGameHost
{
    private readonly IGameHost _inner;
    private bool _enabled = true;

    /// <summary>"Sound:" on/off. Off → <see cref="Play"/> is a no-op AND whatever is already playing
    /// is stopped; nothing else changes.</summary>
    public bool Enabled
    {
        get => _enabled;
        set
        {
            // Setting false always calls StopSound, even when sound was already off.
            _enabled = value;
            // Going silent cuts whatever is already playing. Going on does NOT replay.
            if (!value) _inner.StopSound();
        }
    }

    /// <summary>Vibration permission, sampled per call. Only the GAMEPLAY path (<see cref="Vibrate"/>)
    /// consults it; <see cref="VibrateFeedback"/> ignores it.</summary>
    public Func<bool> VibrationAllowed { get; set; } = () => true;

    public SettingsHost(IGameHost inner) => _inner = inner;

    public void Play(Sfx sound)
    {
        if (_enabled) _inner.Play(sound);
    }

    /// <summary>
    /// Stopping passes straight through whatever Enabled is.
    /// </summary>
    public void StopSound() => _inner.StopSound();

    public void Vibrate(int frequency, int milliseconds)
    {
        // The delegate is invoked on every call, so a change to the setting applies to the very
        // next vibration.
        if (VibrationAllowed()) _inner.Vibrate(frequency, milliseconds);
    }

    /// <summary>
    /// This calls the inner Vibrate rather than the inner VibrateFeedback and never consults
    /// VibrationAllowed.
    /// </summary>
    public void VibrateFeedback(int frequency, int milliseconds) => _inner.Vibrate(frequency, milliseconds);
}
