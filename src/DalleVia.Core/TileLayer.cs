/*
 * Holds a row-major grid of tile indices, read at x + y * Width, and fills it from packed 4- or
 * 8-bit map data.
 */
namespace DalleVia.Core
{
    public sealed class TileLayer
    {
        public int[] Tiles;
        public int Width, Height;

        public int this[int x, int y]
        {
            get { return Tiles[x + y * Width]; }
            set { Tiles[x + y * Width] = value; }
        }

        public void Set(int x, int y, int tile)
        {
            Tiles[x + y * Width] = tile;
        }

        /// <summary>
        /// Reaches a layer through a table of 4-byte offsets that follows a count byte. For layer 2
        /// at offset 100, 1 + 8 + 4 = 13 bytes are read, so 87 are skipped.
        /// </summary>
        public void LoadLayer(DataReader r, int layer)
        {
            r.ReadByte();
            r.Skip(layer * 4);
            int offset = r.ReadInt();
            r.Skip(offset - layer * 4 - 1 - 4);
            Load(r);
        }

        public void LoadLayerV2(DataReader r)
        {
            int nLayers = r.ReadByte();
            r.Skip((nLayers - 1) * 2);
            Load(r);
        }

        public void Load(DataReader r)
        {
            Width = r.ReadShort();
            Height = r.ReadShort();
            sbyte bitsPerTile = r.ReadByte();
            if (Tiles == null || Tiles.Length != Width * Height)
                Tiles = new int[Width * Height];
            // Any bitsPerTile other than 8 unpacks as 4 bits. Tiles come from each int's high end
            // first, so 0x12345678 at 4 bits gives 1 to 8. At 8 bits, the sbyte cast turns values
            // above 127 negative.
            int tilesPerWord = 8, nibbleSize = 4, bitmask = 0x0F;
            if (bitsPerTile == 8) { tilesPerWord = 4; nibbleSize = 8; bitmask = 0xFF; }
            for (int i = 0; i < Width * Height;)
            {
                int word = r.ReadInt();
                for (int j = 0; j < tilesPerWord && i < Tiles.Length; j++, i++)
                    Tiles[i] = (sbyte)(word >> 32 - (j + 1) * nibbleSize & bitmask);
            }
        }
    }
}
