/*
 * Pixel geometry for each game and screen size: screen, tile and sprite widths, HUD positions and
 * bar placement. Four preset instances cover the two games at a 176x144 or a 128x128 screen, and
 * For picks one from the game number and the title image width.
 */
namespace DalleVia.Core;

public sealed class GameLayout
{
    public int ScreenW, ScreenH, TileW, TileH;
    public int ViewTilesW, ViewTilesH;
    public int PlayerW;
    public int LordFrameW;
    public int LordPoseW;
    public int DigitW;
    public int TimeDigitW;
    public int CoinHudX, CoinHudY, TimeHudX, TimeHudY;
    public int LivesX, LivesY;
    public int CellW, CellH, OrbW, OrbH;
    public int BarW, BarStripH;
    public int LeftBarX, RightBarX;
    public int GameOverX, GameOverY;
    /// <summary>
    /// Number of interface strings ahead of the body text; 16 matches the default uiCount of
    /// GameStrings.Load, and only OneSmall raises it to 18.
    /// </summary>
    public int UiStrings = 16;
    public bool TileSky;

    public static readonly GameLayout One = new()
    {
        ScreenW = 176, ScreenH = 144, TileW = 14, TileH = 14,
        ViewTilesW = 14, ViewTilesH = 12, PlayerW = 16,
        LordFrameW = 40, LordPoseW = 31, DigitW = 8, TimeDigitW = 14,
        CoinHudX = 4, CoinHudY = 131, TimeHudX = 144, TimeHudY = 2,
        LivesX = 158, LivesY = 130,
        CellW = 25, CellH = 25, OrbW = 11, OrbH = 11,
        BarW = 5, BarStripH = 8, LeftBarX = 10, RightBarX = 161,
        GameOverX = 59, GameOverY = 57,
    };
    public static readonly GameLayout Two = new()
    {
        ScreenW = 128, ScreenH = 128, TileW = 12, TileH = 12,
        ViewTilesW = 12, ViewTilesH = 12, PlayerW = 15,
        LordFrameW = 36, LordPoseW = 24, DigitW = 8, TimeDigitW = 14,
        CoinHudX = 2, CoinHudY = 115, TimeHudX = 98, TimeHudY = 2,
        LivesX = 111, LivesY = 114,
        CellW = 20, CellH = 23, OrbW = 9, OrbH = 9,
        BarW = 5, BarStripH = 8, LeftBarX = 4, RightBarX = 119,
        TileSky = true,
    };
    // Game 1 with a narrow title image.
    public static readonly GameLayout OneSmall = new()
    {
        ScreenW = 128, ScreenH = 128, TileW = 12, TileH = 12,
        ViewTilesW = 12, ViewTilesH = 12, PlayerW = 15,
        LordFrameW = 36, LordPoseW = 28, DigitW = 8, TimeDigitW = 14,
        CoinHudX = 2, CoinHudY = 115, TimeHudX = 82, TimeHudY = 2,
        LivesX = 111, LivesY = 114,
        CellW = 20, CellH = 23, OrbW = 9, OrbH = 9,
        BarW = 5, BarStripH = 8, LeftBarX = 4, RightBarX = 119,
        GameOverX = 35, GameOverY = 49,
        TileSky = true, UiStrings = 18,
    };
    /// <summary>
    /// GameOverX and GameOverY are set neither here nor in Two, so both stay 0 for these layouts.
    /// </summary>
    public static readonly GameLayout TwoLarge = new()
    {
        ScreenW = 176, ScreenH = 144, TileW = 14, TileH = 14,
        ViewTilesW = 14, ViewTilesH = 12, PlayerW = 16,
        LordFrameW = 40, LordPoseW = 26, DigitW = 8, TimeDigitW = 14,
        CoinHudX = 4, CoinHudY = 131, TimeHudX = 144, TimeHudY = 2,
        LivesX = 158, LivesY = 130,
        CellW = 25, CellH = 25, OrbW = 11, OrbH = 11,
        BarW = 5, BarStripH = 8, LeftBarX = 10, RightBarX = 161,
    };

    /// <summary>
    /// A title at least 160 pixels wide picks a 176x144 layout: game 1 with a 176-wide title gives
    /// One, with a 128-wide title OneSmall, and any game number other than 1 or 2 falls back to
    /// Two.
    /// </summary>
    public static GameLayout For(int game, int titleWidth) => (game, titleWidth >= 160) switch
    {
        (1, true) => One,
        (1, false) => OneSmall,
        (2, true) => TwoLarge,
        (2, false) => Two,
        _ => Two,
    };
}
