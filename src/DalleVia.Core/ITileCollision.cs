/*
 * Collision contract: Setup takes the map and tile flags, and Move tests a box step, exposing the
 * clipped OutDx and OutDy.
 */
namespace DalleVia.Core
{
    public interface ITileCollision
    {
        int Shift { get; }
        int OutDx { get; }
        int OutDy { get; }
        void Setup(int[] map, int mapW, int mapH, int tileW, int tileH, int[] flags);
        void SetShift(int s);
        bool Move(int x, int y, int w, int h, int dx, int dy);
    }
}
