/*
 * Tile index constants for two map sets. Tile and Tile2 agree on 6, 7, 13, 15 to 20 and 22 to 24,
 * and differ at 8, 12 and 21. Tile2 also names 0, 5 and 9 to 11.
 */
namespace DalleVia.Core
{
    public static class Tile
    {
        public const int Coin = 6;
        public const int Key = 7;
        public const int GateMarker = 8;        // gate tile replacing key tile; triggers unlock cutscene
        public const int CagedBird = 12;
        public const int Cloud = 13;
        public const int PortalA = 15;
        /// <summary>
        /// The four gate corners are numbered in row order: top-left, top-right, bottom-left,
        /// bottom-right.
        /// </summary>
        public const int GateTL = 16;
        public const int GateTR = 17;
        public const int GateBL = 18;
        public const int GateBR = 19;
        public const int CoinB = 20;
        public const int BirdSign = 21;
        public const int PortalB = 22;
        public const int Ledge = 23;
        public const int Heart = 24;            // heart pickup (+1 life)
    }

    public static class Tile2
    {
        public const int Sky = 0;
        public const int Brick = 5;
        public const int Coin = 6;
        public const int Key = 7;
        /// <summary>
        /// Open corners keep the same order, eight below the closed ones, so GateTL 16 pairs with 8
        /// and GateBR 19 with 11.
        /// </summary>
        public const int GateOpenTL = 8;
        public const int GateOpenTR = 9;
        public const int GateOpenBL = 10;
        public const int GateOpenBR = 11;
        public const int RainbowL = 12;
        public const int Cloud = 13;
        public const int PortalA = 15;
        public const int GateTL = 16;
        public const int GateTR = 17;
        public const int GateBL = 18;
        public const int GateBR = 19;
        public const int CoinB = 20;
        public const int RainbowR = 21;
        public const int PortalB = 22;
        public const int Ledge = 23;
        public const int Heart = 24;
    }
}
