/*
 * Renders the running App into a bitmap and checks single pixels against known colours: the map
 * and Miki, the HUD digits, the centred screen in a wider view, the debug hitbox outline and the
 * closing wipe bands. Each test starts a game through Session, ticks it, then draws one frame.
 */
using DalleVia.Core;
using Xunit;

namespace DalleVia.Tests;

public class DrawTests
{
    private const int Sky = unchecked((int)0xFF70C0F0), MikiStanding = unchecked((int)0xFFE04040), Black = unchecked((int)0xFF000000);
    /// <summary>
    /// HUD colour of digit d: opaque, with 0x101010 × (6 + d) giving the same value in all three
    /// channels; e.g. Digit(3) is 0xFF909090 and Digit(9) is 0xFFF0F0F0.
    /// </summary>
    private static int Digit(int d) => unchecked((int)0xFF000000) | 0x101010 * (6 + d);

    /// <summary>
    /// Sizes the bitmap to the App's current view, so a SetView call changes the frame's size.
    /// </summary>
    private static Bitmap Frame(Session s)
    {
        var bmp = new Bitmap(s.App.ViewWidth, s.App.ViewHeight);
        s.App.Draw(new Canvas(bmp));
        return bmp;
    }

    /// <summary>
    /// Pixels are stored row by row, Width per row.
    /// </summary>
    private static int At(Bitmap b, int x, int y) => b.Pixels[x + y * b.Width];

    [Fact]
    public void Nothing_is_drawn_before_rendering_is_enabled()
    {
        // Drives Core.Game without App: Draw returns false until EnableRendering has been called.
        using var assets = new Game.JarAssets(Session.Jar(1));
        var game = new Core.Game(assets, new NullHost(), 1);
        Assert.False(game.Draw(new Canvas(new Bitmap(176, 144))));
        game.EnableRendering();
        Assert.True(game.Draw(new Canvas(new Bitmap(176, 144))));
    }

    [Fact]
    public void The_frame_shows_the_map_round_Miki_and_the_HUD()
    {
        var s = new Session(1).NewGame();
        s.Tick();
        var f = Frame(s);
        // the camera is clamped to the map: its bottom row shows, Miki stands at (13, 109 - 24)
        Assert.Equal(MikiStanding, At(f, 13 + 8, 85 + 8));
        Assert.Equal(Sky, At(f, 150, 70));
        Assert.Equal(Digit(3), At(f, 158 + 2, 130 + 2));   // lives
        Assert.Equal(Digit(0), At(f, 4 + 2, 131 + 2));     // coins
        Assert.Equal(Digit(9), At(f, 144 + 14 + 2, 2 + 2));   // time, the second digit
    }

    [Fact]
    public void A_wide_view_fills_with_the_map_centred_and_keeps_the_HUD_in_the_screen()
    {
        var s = new Session(1).NewGame();
        s.App.SetView(640, 480);
        s.Tick();
        var f = Frame(s);
        // The 176 × 144 screen centred gives sx = 232 and sy = 168; in the extended view the 560 ×
        // 168 map leaves 40 px at each side and 156 px above and below.
        int sx = (640 - 176) / 2, sy = (480 - 144) / 2;
        Assert.Equal(Black, At(f, sx - 10, 240));            // the original view: only the screen
        s.App.Settings.View = DisplayView.Extended;
        s.Tick();
        f = Frame(s);
        Assert.Equal(Sky, At(f, sx - 10, 240));               // the map fills the view...
        Assert.Equal(Black, At(f, 30, 240));                  // ...but is narrower (560 px): centred
        Assert.Equal(Black, At(f, 320, 50));                  // and shorter (168 px)
        Assert.Equal(Digit(3), At(f, sx + 158 + 2, sy + 130 + 2));
    }

    [Fact]
    public void Hitboxes_are_drawn_round_Miki_in_view_coordinates()
    {
        var s = new Session(1).NewGame();
        s.App.Debug.ShowHitboxes = true;
        s.Tick();
        var f = Frame(s);
        // The outline passes through Miki's top-left corner (13, 85) and the point 16 px right and
        // down of it.
        Assert.Equal(unchecked((int)0xFF00FF00), At(f, 13, 85));
        Assert.Equal(unchecked((int)0xFF00FF00), At(f, 13 + 16, 85 + 16));
    }

    [Fact]
    public void A_wipe_closes_black_bands_over_the_view()
    {
        var s = new Session(1).NewGame();
        // Interact starts a portal wipe; after 5 ticks rows 30 and 114 are covered while row 60
        // still shows the map.
        s.Press(Session.Interact);
        s.Tick(5);
        var f = Frame(s);
        Assert.Equal(Black, At(f, 88, 30));
        Assert.Equal(Black, At(f, 88, 114));
        Assert.Equal(Sky, At(f, 150, 60));
    }
}
