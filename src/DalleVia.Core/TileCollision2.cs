/*
 * Applies the same clipping as TileCollision, on a map that wraps at both edges. Positions are
 * first wrapped into the map's scaled pixel size. Tile columns and rows beyond an edge index the
 * opposite side. The vertical check scans the columns under the box after its clipped horizontal
 * move, x plus OutDx. Flag bits and clip formulas match TileCollision.
 */
namespace DalleVia.Core
{
    public sealed class TileCollision2 : ITileCollision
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
            // Reducing w and h by one scaled unit makes x + w and y + h the box's last covered
            // unit rather than the one after it.
            w -= 1 << shift; h -= 1 << shift;
            OutDx = dx; OutDy = dy;
            _hitX = false; _hitY = false;

            int pxW = _mapW * _tileW << shift;
            int pxH = _mapH * _tileH << shift;
            // Wrap example: for a map 240 scaled units wide, x -10 gives ((-10 % 240) + 240) % 240
            // = 230, and x 250 gives 10.
            if (x < 0) x = ((x % pxW) + pxW) % pxW;
            else if (x >= pxW) x %= pxW;
            if (y < 0) y = ((y % pxH) + pxH) % pxH;
            else if (y >= pxH) y %= pxH;

            int tileFrom, tileTo, spanTile, spanEnd, dTile;
            if (dx != 0)
            {
                tileFrom = x; tileTo = x + dx;
                if (dx > 0) { tileFrom += w; tileTo += w; }
                else if (tileTo < 0) tileTo -= _tileW - 1;   // rounds down: left of column 0 is column -1
                tileFrom /= _tileW; tileTo /= _tileW;
                if ((tileFrom >>= shift) != (tileTo >>= shift))
                {
                    spanTile = (y / _tileH) >> shift;
                    spanEnd = ((y + h) / _tileH) >> shift;
                    // Adding mapW before the modulo maps column -1 to the last column and column
                    // mapW to column 0.
                    dTile = (tileTo + _mapW) % _mapW + spanTile * _mapW;
                    for (; spanTile <= spanEnd; spanTile++)
                    {
                        int flags = _flags[_map[dTile]];
                        if (flags != 0)
                        {
                            if (dx > 0 && (flags & 2) == 0) { OutDx = tileTo * _tileW - (w >> shift) - (x >> shift) - 1 << shift; _hitX = true; break; }
                            else if (dx < 0 && (flags & 4) == 0) { OutDx = (-x) % (_tileW << shift); _hitX = true; break; }
                        }
                        // Stepping down past the last row wraps the index to the same column of
                        // row 0.
                        dTile = (dTile + _mapW) < _map.Length ? dTile + _mapW : (dTile + _mapW) % _map.Length;
                    }
                }
            }
            if (dy != 0)
            {
                tileFrom = y; tileTo = y + dy;
                if (dy > 0) { tileFrom += h; tileTo += h; }
                else if (tileTo < 0) tileTo -= _tileH - 1;   // rounds down: above row 0 is row -1
                tileFrom /= _tileH; tileTo /= _tileH;
                if ((tileFrom >>= shift) != (tileTo >>= shift))
                {
                    spanTile = (x + OutDx + pxW) / _tileW >> shift;   // a map width on, so past either edge stays positive
                    spanEnd = ((x + OutDx + pxW + w) / _tileW >> shift);
                    dTile = spanTile % _mapW + (tileTo + _mapH) * _mapW;   // a map height on: the loop's wrap brings it back
                    int dCol = spanTile % _mapW;
                    for (; spanTile <= spanEnd; spanTile++)
                    {
                        if (dTile >= _map.Length) dTile %= _map.Length;
                        int flags = _flags[_map[dTile]];
                        if (flags != 0)
                        {
                            if (dy > 0 && (flags & 8) == 0) { OutDy = tileTo * _tileH - (h >> shift) - (y >> shift) - 1 << shift; _hitY = true; break; }
                            else if (dy < 0 && (flags & 16) == 0) { OutDy = (-y) % (_tileH << shift); _hitY = true; break; }
                        }
                        dTile++;
                        // dCol tracks the map column; when the scan passes the right edge, the
                        // index steps back a row's width to column 0 of the same row.
                        if (++dCol == _mapW) { dCol = 0; dTile -= _mapW; }
                    }
                }
            }
            return _hitX || _hitY;
        }
    }
}
