/*
 * Plays the real game through Session, pressing logical keys and ticking App in 20 ms steps, then
 * checks its state, map cells, score, lives and the sounds and vibrations RecordingHost records.
 * PlayTests covers starting, walking and jumping, pickups, Mork hits, debug options, the timer,
 * the pit, game 2's wrapping world and its collision, game over with name entry, and the portals.
 * AdventureTests covers the portal hint and the final area through to the ending. Each test builds
 * a fresh Session.
 */
using DalleVia.Core;
using Xunit;
using static DalleVia.Tests.Session;

namespace DalleVia.Tests;

public class PlayTests
{
    [Theory]
    [InlineData(1, true)]
    [InlineData(2, false)]
    public void New_game_starts_play_in_Main(int game, bool large)
    {
        // Game 1 runs on its 176 × 144 JAR and game 2 on its 128 × 128 one; NewGame skips the
        // intro, so play begins in Main with no score and three lives.
        var s = new Session(game, large).NewGame();
        Assert.Equal("Game", s.App.DebugScreen);
        Assert.Equal(State.Playing, s.Game.CurrentState);
        Assert.Equal(Area.Main, s.Game.CurrentArea);
        Assert.Equal((0, 3), (s.Game.Score, s.Game.Lives));
        int frame = s.Game.Frame;
        s.Tick(10);
        // Each Update(20) advances Frame by exactly one.
        Assert.Equal(frame + 10, s.Game.Frame);
    }

    [Fact]
    public void Walking_and_jumping_move_Miki_and_a_wall_stops_him()
    {
        var s = new Session(1).NewGame();
        var start = s.Game.Miki;
        s.Press(Right);
        s.Tick(10);
        // Ten ticks give 20 px, so walking is 2 px per tick.
        Assert.Equal(start.X + 20, s.Game.Miki.X);
        s.Tick(100);
        int atWall = s.Game.Miki.X;
        s.Tick(20);
        Assert.Equal(atWall, s.Game.Miki.X);          // the wall at column 9 stops him
        s.Press(Jump);
        s.Tick(10);
        Assert.True(s.Game.Miki.Y < start.Y);
        // TickUntil reports whether the condition held within 60 ticks, so a jump that fails to
        // clear the wall fails here.
        Assert.True(s.TickUntil(() => s.Game.Miki.X > atWall + 20, 60));   // over the wall
    }

    [Fact]
    public void Coins_and_the_heart_are_taken_with_their_score_and_sound()
    {
        var s = new Session(1).NewGame();
        s.Press(Right);
        s.Tick(40);
        // The two coins bring 60 points together and the heart raises the lives from 3 to 4; only
        // coin and bonus sounds are compared, in order.
        Assert.Equal((2, 60, 4), (s.Game.Coins, s.Game.Score, s.Game.Lives));   // a coin, a CoinB, the heart
        Assert.Equal(new[] { Sfx.Coin, Sfx.Coin, Sfx.Bonus }, s.Host.Played.Where(p => p is Sfx.Coin or Sfx.Bonus));
        // The taken pickup's cell at [3, 8] of Main's layer is cleared to 0.
        Assert.Equal(0, s.Game.Layer(Area.Main)[3, 8]);
    }

    [Fact]
    public void A_Mork_touch_costs_a_life_and_puts_Miki_back_at_the_start()
    {
        var s = new Session(1).NewGame();
        s.App.LastDevice = BindingDevice.Gamepad;   // gameplay vibration is for the pad
        s.Press(Interact);                          // the start is Main's PortalA: to the SubArea
        s.ThroughWipe();
        Assert.Equal(Area.SubArea, s.Game.CurrentArea);
        var start = s.Game.Miki;
        // Miki waits in the SubArea until a Mork reaches him, at most 400 ticks; the hit puts him
        // back at exactly the position he entered at.
        Assert.True(s.TickUntil(() => s.Game.Lives == 2, 400));
        Assert.Equal(start, s.Game.Miki);
        Assert.Contains(Sfx.Damage, s.Host.Played);
        Assert.Equal(1, s.Host.Vibrations);
        // One hit gives a grace period: 49 more ticks pass with the lives still at 2.
        s.Tick(49);
        Assert.Equal(2, s.Game.Lives);              // 50 ticks safe
    }

    [Fact]
    public void Debug_invincible_and_infinite_lives_keep_the_lives()
    {
        var s = new Session(1).NewGame();
        s.App.Debug.InfiniteLives = true;
        s.Press(Interact);
        s.ThroughWipe();
        // With InfiniteLives a hit still plays its sound but the lives stay at 3; Invincible then
        // stops further hits, so the count of damage sounds does not grow.
        Assert.True(s.TickUntil(() => s.Host.Played.Contains(Sfx.Damage), 400));
        Assert.Equal(3, s.Game.Lives);
        s.App.Debug.Invincible = true;
        int hits = s.Host.Played.Count(p => p == Sfx.Damage);
        s.Tick(400);
        Assert.Equal(hits, s.Host.Played.Count(p => p == Sfx.Damage));
    }

    [Fact]
    public void Over_a_form_the_wheel_moves_the_debug_selection()
    {
        var s = new Session(1);
        // One 20 ms update leaves the title; the first Confirm (action 8) opens the menu, action 6
        // moves down and the next Confirm opens Help.
        s.App.Update(20);
        s.App.KeyPressed(0, 8);                     // the title's menu
        s.App.KeyPressed(0, 6);
        s.App.KeyPressed(0, 8);                     // Help
        Assert.Equal("Help", s.App.DebugScreen);
        s.App.ToggleDebugMenu();
        // With the debug menu over the Help form, one wheel step moves the selection to the second
        // row, which Confirm then toggles.
        s.App.PointerWheel(1);
        s.App.KeyPressed(0, 8);
        Assert.True(s.App.Debug.InfiniteLives);     // the second row, not the first
    }

    [Fact]
    public void Time_runs_out_as_a_hit_and_starts_again()
    {
        var s = new Session(1).NewGame();
        // The timer starts at 99 and drops by one every 50 ticks. After 99 × 50 − 1 ticks Miki
        // still has 3 lives; the 4950th tick runs it out, costing a life and restarting it at 99.
        s.Tick(50);
        Assert.Equal(98, s.Game.TimeLeft);
        s.Tick(98 * 50 - 1);
        Assert.Equal(3, s.Game.Lives);
        s.Tick(1);
        Assert.Equal((2, 99), (s.Game.Lives, s.Game.TimeLeft));
    }

    [Fact]
    public void A_fall_into_the_pit_is_a_hit()
    {
        var s = new Session(1).NewGame();
        var start = s.Game.Miki;
        s.Press(Right);
        // 60 ticks of walking right bring Miki to the wall, as in the walking test.
        s.Tick(60);
        int lives = s.Game.Lives;
        s.Press(Jump);                              // over the wall, then on into the pit
        Assert.True(s.TickUntil(() => s.Game.Lives < lives, 300));
        Assert.Equal(start, s.Game.Miki);
        Assert.Contains(Sfx.Damage, s.Host.Played);
    }

    [Fact]
    public void Game_2s_world_wraps()
    {
        var s = new Session(2, large: false).NewGame();
        s.Press(Left);
        // Leaving the left edge puts Miki near the right end of the map, whose width in pixels is
        // the layer width in 12 px tiles; it is not a fall, so the lives stay at 3.
        s.Tick(10);                                 // from x = 11 past the left edge
        int mapW = s.Game.Layer(Area.Main).Width * 12;
        Assert.InRange(s.Game.Miki.X, mapW - 20, mapW - 1);
        Assert.Equal(3, s.Game.Lives);
    }

    [Fact]
    public void Game_2s_collision_finds_the_wall_across_the_seam()
    {
        // a 4 x 3 map of 8 px tiles with one wall, and an 8 px box moving 2 px towards it through an edge
        int OutAcross(int wall, int x, int y, int dx, int dy)
        {
            // The map is indexed column + row × 4: wall 3 is column 3 of row 0, 8 is column 0 of
            // row 2, 4 is column 0 of row 1. OutAcross returns the vertical outcome when dy is set
            // and the horizontal one otherwise; 0 means the move was stopped before the wall.
            var map = new int[12];
            map[wall] = 1;
            var col = new TileCollision2();
            col.Setup(map, 4, 3, 8, 8, new[] { 0, 1 });
            col.Move(x, y, 8, 8, dx, dy);
            return dy != 0 ? col.OutDy : col.OutDx;
        }
        Assert.Equal(0, OutAcross(wall: 3, x: 0, y: 0, dx: -2, dy: 0));     // left of column 0: column 3
        Assert.Equal(0, OutAcross(wall: 8, x: 24, y: 16, dx: 2, dy: 0));    // right of column 3: column 0, same row
        Assert.Equal(0, OutAcross(wall: 8, x: 0, y: 0, dx: 0, dy: -2));     // above row 0: row 2
        // At x = 31 the box spans 31 to 38 and so reaches over the right edge into column 0;
        // falling 2 px from row 0 it meets the wall in row 1.
        Assert.Equal(0, OutAcross(wall: 4, x: 31, y: 0, dx: 2, dy: 2));     // a fall while crossing the right edge
        // y = -24 is three rows of 8 px, exactly one map height, so the box wraps onto row 0 and
        // meets the wall in column 0 past the right edge.
        Assert.Equal(0, OutAcross(wall: 0, x: 24, y: -24, dx: 2, dy: 0));   // a whole map height above: row 0
    }

    [Fact]
    public void Losing_the_last_life_ends_in_game_over_and_the_name_entry()
    {
        var s = new Session(1).NewGame();
        s.Press(Right);
        // After 16 ticks Miki stands still with 60 points; the timer then takes the lives, three
        // runs of 99 × 50 ticks, with 10 ticks of slack.
        s.Tick(16);                                 // the two coins, not the heart
        s.Release(Right);
        Assert.True(s.TickUntil(() => s.Game.CurrentState == State.GameOver, 3 * 99 * 50 + 10));
        Assert.Contains(Sfx.GameOver, s.Host.Played);
        s.Press(Confirm);
        s.Tick();
        Assert.True(s.App.InNameEntry);
        // The name is typed a character at a time and confirmed; the 60 points from the two coins
        // become the first high score.
        foreach (char c in "MIKI") s.App.TextInput(c);
        s.App.ConfirmName();
        Assert.Equal(("MIKI", 60), (s.Storage.Data.HighScores[0].Name, s.Storage.Data.HighScores[0].Score));
        Assert.Equal("HighScores", s.App.DebugScreen);
    }

    [Fact]
    public void Portals_lead_between_the_areas()
    {
        var s = new Session(1).NewGame();
        s.Press(Interact);
        // The area changes at the wipe's midpoint: after 10 ticks the WipeOut has switched to the
        // SubArea and a WipeIn.
        Assert.Equal(State.WipeOut, s.Game.CurrentState);
        s.Tick(10);
        Assert.Equal((State.WipeIn, Area.SubArea), (s.Game.CurrentState, s.Game.CurrentArea));
        s.ThroughWipe();
        s.Press(Interact);
        s.ThroughWipe();
        Assert.Equal(Area.Main, s.Game.CurrentArea);
        // One transportation sound per portal use, there and back.
        Assert.Equal(2, s.Host.Played.Count(p => p == Sfx.Transportation));
    }
}

public class AdventureTests
{
    [Fact]
    public void The_portal_hint_names_the_bound_key_until_Miki_walks_off()
    {
        // Miki starts on Main's portal, so the first frame carries the hint with the bound key's
        // name; ten ticks walking right take him off it and no text starting with Press is drawn.
        var s = new Session(1).NewGame();
        s.Tick();
        var g = new Canvas(new Bitmap(176, 144));
        s.App.Draw(g);
        Assert.Contains(g.Texts, t => t.Text.StartsWith("Press Down to use"));
        s.Press(Session.Right);
        s.Tick(10);
        g = new Canvas(new Bitmap(176, 144));
        s.App.Draw(g);
        Assert.DoesNotContain(g.Texts, t => t.Text.StartsWith("Press"));
    }

    [Fact]
    public void In_Final_the_bird_is_freed_and_PortalB_ends_the_adventure_with_the_time_bonus()
    {
        var s = new Session(1).NewGame();
        s.App.ToggleDebugMenu();
        // Skip level jumps to the Lord1 screen in Final, and Confirm passes it into FinalStage.
        s.App.KeyPressed(0, 1);                     // up from the first row: Skip level
        s.App.KeyPressed(0, 8);
        Assert.Equal((State.Lord1, Area.Final), (s.Game.CurrentState, s.Game.CurrentArea));
        s.Press(Session.Confirm);
        Assert.Equal(State.FinalStage, s.Game.CurrentState);
        s.Press(Session.Right);
        s.Tick(120);                                // dropped in at the left, then against the cage
        int score = s.Game.Score;
        s.Press(Session.Interact);
        // Interact at the cage frees the bird: 500 points, the Cage sound, and the cell at [8, 8]
        // of Final's layer becomes BirdSign.
        Assert.Equal(score + 500, s.Game.Score);
        Assert.Equal(Tile.BirdSign, s.Game.Layer(Area.Final)[8, 8]);
        Assert.Contains(Sfx.Cage, s.Host.Played);
        // Walks on until Miki's X divided by 14 is 18, where PortalB is used.
        Assert.True(s.TickUntil(() => s.Game.Miki.X / 14 == 18, 200));
        s.Release(Session.Right);
        int time = s.Game.TimeLeft;
        s.Press(Session.Interact);
        // PortalB wipes to the Lord2 screen; Confirm passes it into the Ending in the outro
        // cutscene, and a further Confirm and tick open the name entry.
        s.ThroughWipe(State.Lord2);
        s.Press(Session.Confirm);                   // the Lord's last words, then the outro
        Assert.Equal((State.Ending, Area.OutroCutscene), (s.Game.CurrentState, s.Game.CurrentArea));
        s.Press(Session.Confirm);
        s.Tick();
        Assert.True(s.App.InNameEntry);
        // The time left when PortalB was used is paid at 10 points each, e.g. 90 left adds 900,
        // and finishing unlocks the bonus.
        Assert.Equal(score + 500 + time * 10, s.Game.Score);
        Assert.True(s.Storage.Data.BonusUnlocked);
    }
}
