/*
 * Pixel layout constants for a 128 by 128 screen: tile and view sizes, player and lord frame
 * widths, HUD digit and icon positions, and bonus grid cell, orb and side bar geometry.
 */
namespace DalleVia.Core
{
    public static class Layout2
    {
        // Level-1 screen layout
        public const int ScreenW = 128;
        public const int ScreenH = 128;
        public const int TileW = 12, TileH = 12, ViewTilesW = 12, ViewTilesH = 12;
        public const int PlayerW = 15;

        public const int LordFrameW = 36, LordPoseW = 24;

        public const int DigitW = 8;
        public const int TimeDigitW = 14;

        // level-1 HUD
        public const int CoinHudX = 2, CoinHudY = 115;
        public const int TimeHudX = 98, TimeHudY = 2;
        public const int LivesX = 111, LivesY = 114;

        // bonus: 20px cells, pole/player 9x9,
        // 5px bar strip at y=8
        public const int CellW = 20, CellH = 23;
        public const int OrbW = 9, OrbH = 9;
        /// <summary>
        /// The bars sit symmetrically: 119 + 5 = 124 leaves 4 px on the right, matching LeftBarX.
        /// </summary>
        public const int BarW = 5, BarStripH = 8, LeftBarX = 4, RightBarX = 119;

        public const int UiStrings = 18;
    }
}
