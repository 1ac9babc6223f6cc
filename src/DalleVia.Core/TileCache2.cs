/*
 * Draws a scrolling tile map through a ring-buffer bitmap of cols by rows tiles, where map tile
 * (c, r) sits in slot (c % cols, r % rows). Setup and Attach must both run before Draw. Draw
 * repaints the whole cache on the first call or after a jump of more than one tile; otherwise it
 * repaints only the newly exposed column or row. It then blits the cache four times so the wrapped
 * slots appear contiguous. Map edits reach the cache only through OnTileChanged.
 */
namespace DalleVia.Core
{
    public sealed class TileCache2
    {
        const int TL = Canvas.Top | Canvas.Left;
        int[] _data;
        int _mapW, _mapH;
        int _tileW, _tileH;
        Bitmap[] _tiles;
        Bitmap _cache;
        Canvas _cg;
        int _cols, _rows;
        /// <summary>
        /// Map tile at the window's top-left after the last Draw; -1 means nothing is cached yet
        /// and forces a full repaint.
        /// </summary>
        int _lastCol = -1;
        int _lastRow = -1;
        /// <summary>
        /// True clamps the camera to the map on that axis; false wraps both the camera and tile
        /// lookups around.
        /// </summary>
        public bool ClampX = true;
        public bool ClampY = true;

        /// <summary>
        /// All tiles must share the size of tiles[0]; the cache bitmap and its canvas are rebuilt
        /// only when the size they need changes.
        /// </summary>
        public void Setup(Bitmap[] tiles, int cols, int rows)
        {
            int cacheW = cols * tiles[0].Width;
            int cacheH = rows * tiles[0].Height;

            if (_cache == null || _cache.Width != cacheW || _cache.Height != cacheH)
            {
                _cache = new Bitmap(cacheW, cacheH);
                _cg = new Canvas(_cache);
            }

            _tiles = tiles;
            _tileW = tiles[0].Width;
            _tileH = tiles[0].Height;
            _cols = cols;
            _rows = rows;
        }

        public void Attach(int[] data, int mapW, int mapH)
        {
            _data = data;
            _mapW = mapW;
            _mapH = mapH;
            Reset();
        }

        public void Reset()
        {
            _lastCol = -1;
            _lastRow = -1;
        }

        /// <summary>
        /// Repaints a changed tile into its slot only when it lies inside the window cached by the
        /// last Draw; other tiles are read when they scroll in.
        /// </summary>
        public void OnTileChanged(int x, int y, int tile)
        {
            if (_cg == null) return;
            if (x >= _lastCol && x < _lastCol + _cols && y >= _lastRow && y < _lastRow + _rows)
                _cg.DrawImage(_tiles[tile], (x % _cols) * _tileW, (y % _rows) * _tileH, TL);
        }

        void DrawTiles(Canvas g, int x, int y, int mapX, int mapY, int cntW, int cntH)
        {
            // Clamped blocks that run past the map's right or bottom edge lose one tile: mapW 20,
            // mapX 10, cntW 11 draws 10 tiles, ending at column 19.
            if (ClampX && mapX + cntW > _mapW) cntW--;
            if (ClampY && mapY + cntH > _mapH) cntH--;

            int drawY = y;
            for (int h = 0; h < cntH; h++)
            {
                int drawX = x;
                for (int w = 0; w < cntW; w++)
                {
                    g.DrawImage(_tiles[_data[(mapX + w) % _mapW + (mapY + h) % _mapH * _mapW]], drawX, drawY, TL);
                    drawX += _tileW;
                }
                drawY += _tileH;
            }
        }

        public void Draw(Canvas g, int x, int y, int viewW, int viewH, int camX, int camY)
        {
            int sw = _cache.Width;
            int sh = _cache.Height;

            // Wrapping lifts a negative camera into range: with a map width of 240 px, camX -10
            // gives 230.
            if (ClampX)
            {
                if (camX < 0) camX = 0;
                else if (camX >= _mapW * _tileW - viewW) camX = _mapW * _tileW - viewW;
            }
            else if (camX < 0) { camX = camX % (_mapW * _tileW) + _mapW * _tileW; }

            if (ClampY)
            {
                if (camY < 0) camY = 0;
                else if (camY >= _mapH * _tileH - viewH) camY = _mapH * _tileH - viewH;
            }
            else if (camY < 0) { camY = camY % (_mapH * _tileH) + _mapH * _tileH; }

            int col = camX / _tileW, row = camY / _tileH;
            int dx = camX % _tileW, dy = camY % _tileH;
            int actCol = col - _lastCol, actRow = row - _lastRow;

            // The window's first tile lands mid-cache, so a full repaint fills four blocks. With
            // cols 13 and col 15, map columns 15..25 go to slots 2..12, and 26..27 go to slots
            // 0..1.
            if (_lastCol == -1 || actCol > 1 || actCol < -1 || actRow > 1 || actRow < -1)
            {
                int camShiftX = camX - dx, camShiftY = camY - dy;
                int colShift = col % _cols, rowShift = row % _rows;
                int cntShiftW = _cols - colShift, cntShiftH = _rows - rowShift;
                camShiftX %= sw; camShiftY %= sh;
                DrawTiles(_cg, camShiftX, camShiftY, col, row, cntShiftW, cntShiftH);
                DrawTiles(_cg, camShiftX, camShiftY - rowShift * _tileH, col, row + cntShiftH, cntShiftW, rowShift);
                DrawTiles(_cg, camShiftX - colShift * _tileW, camShiftY, col + cntShiftW, row, colShift, cntShiftH);
                DrawTiles(_cg, camShiftX - colShift * _tileW, camShiftY - rowShift * _tileH, col + cntShiftW, row + cntShiftH, colShift, rowShift);
            }
            else if (actCol != 0 || actRow != 0)
            {
                // A one-tile step exposes the window's first column or row when moving left or up,
                // and its last when moving right or down.
                int oldColW = -1, oldRowH = -1;
                if (col < _lastCol) oldColW = 0; else if (col > _lastCol) oldColW = _cols - 1;
                if (row < _lastRow) oldRowH = 0; else if (row > _lastRow) oldRowH = _rows - 1;

                if (oldColW != -1)
                {
                    int newDataColX = (col + oldColW) % _mapW;
                    int camShiftX = camX - dx + oldColW * _tileW, camShiftY = camY - dy;
                    camShiftX %= sw; camShiftY %= sh;
                    int newDataOffs = newDataColX + row * _mapW;
                    int cnt = _rows;
                    if (row + cnt > _mapH) cnt = _mapH - row;
                    for (int r = 0; r < _rows; r++)
                    {
                        if (!ClampY) newDataOffs %= _data.Length;
                        _cg.DrawImage(_tiles[_data[newDataOffs]], camShiftX, camShiftY, TL);
                        newDataOffs += _mapW;
                        if ((camShiftY += _tileH) >= sh) camShiftY = 0;
                        // Past the map's bottom edge, the offset folds back to row 0 of this
                        // column.
                        if (r == cnt - 1) newDataOffs %= _mapW;
                    }
                }
                if (oldRowH != -1)
                {
                    int newDataRowY = (row + oldRowH) % _mapH;
                    int camShiftX = camX - dx, camShiftY = camY - dy + oldRowH * _tileH;
                    camShiftX %= sw; camShiftY %= sh;
                    int newDataOffs = col + newDataRowY * _mapW;
                    int cnt = _cols;
                    if (col + cnt > _mapW) cnt = _mapW - col;
                    for (int c = 0; c < _cols; c++)
                    {
                        if (!ClampX) newDataOffs %= _data.Length;
                        _cg.DrawImage(_tiles[_data[newDataOffs]], camShiftX, camShiftY, TL);
                        newDataOffs++;
                        if ((camShiftX += _tileW) >= sw) camShiftX = 0;
                        // Past the map's right edge, the offset steps back a map width to column 0
                        // of this row.
                        if (c == cnt - 1) newDataOffs -= _mapW;
                    }
                }
            }

            _lastCol = col;
            _lastRow = row;

            // finalX and finalY give the slot of the window's first tile. The four copies offset
            // by sw and sh put that slot at (x - dx, y - dy), with the wrapped slots after it. For
            // example, sw 182, finalX 28, dx 5 and x 0 give copies at -33 and 149, with slot 28 at
            // -5.
            int finalX = camX - dx;
            int finalY = camY - dy;
            finalX %= sw; finalY %= sh;

            g.DrawImage(_cache, x - dx - finalX, y - dy - finalY, TL); // top left
            g.DrawImage(_cache, x - dx - finalX, y - dy - finalY + sh, TL); // bottom left
            g.DrawImage(_cache, x - dx - finalX + sw, y - dy - finalY, TL); // top right
            g.DrawImage(_cache, x - dx - finalX + sw, y - dy - finalY + sh, TL); // bottom right
        }
    }
}
