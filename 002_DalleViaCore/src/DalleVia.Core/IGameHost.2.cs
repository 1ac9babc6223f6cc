namespace DalleVia.Core
{
    public interface IGameHost
    {
        void Play(Sfx sound);
        void StopSound();
        void Vibrate(int frequency, int milliseconds);
    }
}
