namespace DalleVia.Core;

/// <summary>
/// Services the gameplay core calls back into: sound and vibration.
/// Implementations may do nothing.
/// </summary>
public interface IGameHost
{
    /// <summary>Play a sound effect.</summary>
    void Play(Sfx sound);

    /// <summary>Stop any sound currently playing.</summary>
    void StopSound();

    /// <summary>Vibrate the device for <paramref name="milliseconds"/> at
    /// <paramref name="frequency"/> Hz. No-op is fine.
    /// This is the GAMEPLAY-triggered path: <see cref="SettingsHost"/> gates it by
    /// <see cref="SettingsHost.VibrationAllowed"/>. For a USER-TRIGGERED menu press
    /// use <see cref="VibrateFeedback"/> instead.</summary>
    void Vibrate(int frequency, int milliseconds);

    /// <summary>User-feedback vibration: UI press/focus. Default = plain <see cref="Vibrate"/>.</summary>
    void VibrateFeedback(int frequency, int milliseconds) => Vibrate(frequency, milliseconds);
}
