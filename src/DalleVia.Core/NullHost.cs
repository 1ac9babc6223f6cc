/*
 * A host whose sound and vibration calls do nothing.
 */
namespace DalleVia.Core;

public sealed class NullHost : IGameHost
{
    public void Play(Sfx sound) { }
    public void StopSound() { }
    public void Vibrate(int frequency, int milliseconds) { }
}
