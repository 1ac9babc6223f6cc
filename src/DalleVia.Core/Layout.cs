namespace DalleVia.Core
{
    /// <summary>
    /// Constants for the 176x144 screen; Layout2 holds the 128x128 counterparts.
    /// </summary>
    public static class Layout
    {
        // Level-1 screen layout
        public const int ScreenW = 176;
        /// <summary>
        /// Name-entry TitleW and TitleH below repeat these, 176 by 144.
        /// </summary>
        public const int ScreenH = 144;
        public const int TileW = 14, TileH = 14, ViewTilesW = 14, ViewTilesH = 12;   // 14*14=196 > 176: map scrolls
        public const int PlayerW = 16;

        // Lord screens (N1/N2): 40px frames, poses at 40k+0 and 40k+31
        public const int LordFrameW = 40, LordPoseW = 31;

        // game over
        public const int GameOverX = 59, GameOverY = 57;

        // level-1 HUD
        public const int LivesX = 158, LivesY = 130;
        public const int CoinHudX = 4, CoinHudY = 131;
        public const int DigitW = 8;
        public const int TimeHudX = 144, TimeHudY = 2, TimeDigitW = 14;

        // bonus: 25px cells, pole/player 11x11,
        // 5px bar strip at y=8
        public const int CellW = 25, CellH = 25;
        public const int OrbW = 11, OrbH = 11;
        /// <summary>
        /// RightBarX plus BarW is 166, leaving 10 pixels, matching LeftBarX.
        /// </summary>
        public const int BarW = 5, BarStripH = 8, LeftBarX = 10, RightBarX = 161;

        // name entry screen
        public const int TitleW = 176, TitleH = 144;
        public const int NameMaxLen = 8;
    }
}
