/*
 * Moves a box through a tile map, clipping the step at blocking tiles. Positions and sizes are
 * scaled by 2^Shift, so Setup and SetShift come before Move. Move checks the horizontal step, then
 * the vertical step, each only when the box's leading edge enters a new tile. It leaves the
 * clipped steps in OutDx and OutDy and returns whether either was clipped.
 */
namespace DalleVia.Core
{
    public sealed class TileCollision : ITileCollision
    {
        int[] _map;
        int _mapW, _mapH;
        int _tileW, _tileH;
        int[] _flags;
        bool _hitX, _hitY;

        public int Shift { get; private set; }
        public int OutDx { get; private set; }
        public int OutDy { get; private set; }

        public void Setup(int[] map, int mapW, int mapH, int tileW, int tileH, int[] flags)
        {
            _map = map; _mapW = mapW; _mapH = mapH;
            _tileW = tileW; _tileH = tileH;
            _flags = flags;
        }

        public void SetShift(int s) { Shift = s; }

        public bool Move(int x, int y, int w, int h, int dx, int dy)
        {
            int shift = Shift;
            OutDx = dx; OutDy = dy;
            _hitX = false; _hitY = false;

            if (dx != 0)
            {
                int tileX = x, tileXTo = x + dx;
                if (dx > 0) { tileX += w; tileXTo += w; }
                tileX /= _tileW; tileXTo /= _tileW;
                tileX >>= shift; tileXTo >>= shift;
                if (tileX != tileXTo)
                {
                    // Every row from the box's top to its bottom edge, inclusive, is scanned in
                    // the target column.
                    int minTileY = (y / _tileH) >> shift;
                    int maxTileY = ((y + h) / _tileH) >> shift;
                    int offs = tileXTo + minTileY * _mapW;
                    for (int tileY = minTileY; tileY <= maxTileY; tileY++)
                    {
                        int flags = _flags[_map[offs]];
                        // A flag of 0 never blocks. Any other flag blocks unless its bit for this
                        // direction is set: 2 for moving right, 4 for left, 8 for down, 16 for up.
                        if (flags != 0)
                        {
                            // The clip stops the right edge one unit short of the tile: shift 0,
                            // tileW 14, x 10, w 16, dx 5 gives tileXTo 2 and OutDx 28 - 16 - 10 -
                            // 1 = 1. Moving left, x 30 and dx -5 give OutDx -2, landing at x 28.
                            if (dx > 0 && (flags & 2) == 0) { OutDx = tileXTo * _tileW - (w >> shift) - (x >> shift) - 1 << shift; _hitX = true; break; }
                            else if (dx < 0 && (flags & 4) == 0) { OutDx = (-x) % (_tileW << shift); _hitX = true; break; }
                        }
                        offs += _mapW;
                    }
                }
            }
            if (dy != 0)
            {
                int tileY = y, tileYTo = y + dy;
                if (dy > 0) { tileY += h; tileYTo += h; }
                tileY /= _tileH; tileYTo /= _tileH;
                tileY >>= shift; tileYTo >>= shift;
                if (tileY != tileYTo)
                {
                    // The vertical scan uses the unmoved x, not x plus OutDx.
                    int minTileX = (x / _tileW) >> shift;
                    int maxTileX = ((x + w) / _tileW) >> shift;
                    int offs = minTileX + tileYTo * _mapW;
                    for (int tileX = minTileX; tileX <= maxTileX; tileX++)
                    {
                        int flags = _flags[_map[offs]];
                        if (flags != 0)
                        {
                            if (dy > 0 && (flags & 8) == 0) { OutDy = tileYTo * _tileH - (h >> shift) - (y >> shift) - 1 << shift; _hitY = true; break; }
                            else if (dy < 0 && (flags & 16) == 0) { OutDy = (-y) % (_tileH << shift); _hitY = true; break; }
                        }
                        offs++;
                    }
                }
            }
            return _hitX || _hitY;
        }
    }
}
