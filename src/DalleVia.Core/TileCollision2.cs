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
            w -= 1 << shift; h -= 1 << shift;
            OutDx = dx; OutDy = dy;
            _hitX = false; _hitY = false;

            int pxW = _mapW * _tileW << shift;
            int pxH = _mapH * _tileH << shift;
            if (x < 0) x = (x % pxW) + pxW;
            else if (x >= pxW) x %= pxW;
            if (y < 0) y = (y % pxH) + pxH;
            else if (y >= pxH) y %= pxH;

            int tileX, tileXTo, tileY, maxTileY, dTile;
            if (dx != 0)
            {
                tileX = x; tileXTo = x + dx;
                if (dx > 0) { tileX += w; tileXTo += w; }
                else if (tileXTo < 0) tileXTo -= _tileW - 1;   // rounds down: left of column 0 is column -1
                tileX /= _tileW; tileXTo /= _tileW;
                if ((tileX >>= shift) != (tileXTo >>= shift))
                {
                    tileY = (y / _tileH) >> shift;
                    maxTileY = ((y + h) / _tileH) >> shift;
                    dTile = (tileXTo + _mapW) % _mapW + tileY * _mapW;
                    for (; tileY <= maxTileY; tileY++)
                    {
                        int flags = _flags[_map[dTile]];
                        if (flags != 0)
                        {
                            if (dx > 0 && (flags & 2) == 0) { OutDx = tileXTo * _tileW - (w >> shift) - (x >> shift) - 1 << shift; _hitX = true; break; }
                            else if (dx < 0 && (flags & 4) == 0) { OutDx = (-x) % (_tileW << shift); _hitX = true; break; }
                        }
                        dTile = (dTile + _mapW) < _map.Length ? dTile + _mapW : (dTile + _mapW) % _map.Length;
                    }
                }
            }
            if (dy != 0)
            {
                tileX = y; tileXTo = y + dy;
                if (dy > 0) { tileX += h; tileXTo += h; }
                else if (tileXTo < 0) tileXTo -= _tileH - 1;   // rounds down: above row 0 is row -1
                tileX /= _tileH; tileXTo /= _tileH;
                if ((tileX >>= shift) != (tileXTo >>= shift))
                {
                    tileY = (x + OutDx + pxW) / _tileW >> shift;   // a map width on, so past either edge stays positive
                    maxTileY = ((x + OutDx + pxW + w) / _tileW >> shift);
                    dTile = tileY % _mapW + (tileXTo + _mapH) * _mapW;   // a map height on: the loop's wrap brings it back
                    int dCol = tileY % _mapW;
                    for (; tileY <= maxTileY; tileY++)
                    {
                        if (dTile >= _map.Length) dTile %= _map.Length;
                        int flags = _flags[_map[dTile]];
                        if (flags != 0)
                        {
                            if (dy > 0 && (flags & 8) == 0) { OutDy = tileXTo * _tileH - (h >> shift) - (y >> shift) - 1 << shift; _hitY = true; break; }
                            else if (dy < 0 && (flags & 16) == 0) { OutDy = (-y) % (_tileH << shift); _hitY = true; break; }
                        }
                        dTile++;
                        if (++dCol == _mapW) { dCol = 0; dTile -= _mapW; }
                    }
                }
            }
            return _hitX || _hitY;
        }
    }
}
