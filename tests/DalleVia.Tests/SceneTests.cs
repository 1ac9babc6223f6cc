/*
 * Plays the scripted scenes through Session: game 1's intro running into play, skipping a scene
 * with Confirm, game 2's intro closing the gate and the key scene opening it, and the debug Skip
 * level passing both Lord screens into the ending. Checks state, area, map tiles, drawn text or
 * pixels, and the sounds and vibrations the host records.
 */
using DalleVia.Core;
using Xunit;
using static DalleVia.Tests.Session;

namespace DalleVia.Tests;

public class SceneTests
{
    [Fact]
    public void The_intro_runs_through_a_wipe_into_play()
    {
        var s = new Session(1).Menu();
        Assert.Equal((State.Cutscene, Area.IntroCutscene), (s.Game.CurrentState, s.Game.CurrentArea));
        // Menu selects New game without skipping, so the intro is running and its opening sound
        // was the last played.
        Assert.Equal(Sfx.OnceUponATime, s.Host.Played.Last());
        var g = new Canvas(new Bitmap(176, 144));
        s.Tick(5);
        s.App.Draw(g);
        Assert.Contains(g.Texts, t => t.Text.StartsWith("Once upon a time"));
        // Left alone, the intro ends in a WipeOut within 1000 ticks, and the wipe leads into Main
        // with the GameStart sound.
        Assert.True(s.TickUntil(() => s.Game.CurrentState == State.WipeOut, 1000));
        s.ThroughWipe();
        Assert.Equal(Area.Main, s.Game.CurrentArea);
        Assert.Equal(Sfx.GameStart, s.Host.Played.Last());
        Assert.Contains(Sfx.Lord, s.Host.Played);   // the script's own sound, through the player
    }

    [Fact]
    public void Confirm_skips_a_scene_with_its_sounds_kept_quiet()
    {
        var s = new Session(1).Menu();
        // Confirm jumps straight to the WipeOut, so the script's Lord sound is never played.
        s.Press(Confirm);
        Assert.Equal(State.WipeOut, s.Game.CurrentState);
        Assert.DoesNotContain(Sfx.Lord, s.Host.Played);
    }

    [Fact]
    public void Game_2s_intro_closes_the_gate_and_the_key_opens_it()
    {
        var s = new Session(2, large: false);
        s.App.LastDevice = BindingDevice.Gamepad;   // gameplay vibration is for the pad
        s.Menu();
        var main = s.Game.Layer(Area.Main);
        // Before the scene the gate's top-left cell at [30, 9] shows open; the script closes the
        // whole 2 × 2 gate at columns 30–31, rows 9–10.
        Assert.Equal(Tile2.GateOpenTL, main[30, 9]);
        var g = new Canvas(new Bitmap(128, 128));
        s.Tick(5);
        s.App.Draw(g);
        // The pixel at (64, 7) of the 128-wide frame.
        Assert.Equal(unchecked((int)0xFFFFFF80), g.Target.Pixels[64 + 7 * 128]);   // the script's bubble colour
        s.TickUntil(() => s.Game.CurrentState == State.Playing, 1000);
        Assert.Equal([Tile2.GateTL, Tile2.GateTR, Tile2.GateBL, Tile2.GateBR], new[] { main[30, 9], main[31, 9], main[30, 10], main[31, 10] });
        // The script plays Damage and buzzes once, since the last device is the gamepad.
        Assert.Contains(Sfx.Damage, s.Host.Played);  // the script's sound and buzz, through the player
        Assert.Equal(1, s.Host.Vibrations);

        // Walking left crosses the map's seam to the key at [33, 10]; taking it clears that cell
        // to Sky and starts a scene that opens the gate only when it ends.
        s.Press(Left);                              // across the seam to the key
        Assert.True(s.TickUntil(() => s.Game.CurrentState == State.Cutscene, 100));
        Assert.Equal(Sfx.Key, s.Host.Played.Last());
        Assert.Equal(Tile2.Sky, main[33, 10]);
        Assert.Equal(Tile2.GateTL, main[30, 9]);    // shut while the scene plays
        Assert.True(s.TickUntil(() => s.Game.CurrentState == State.Playing, 1000));
        Assert.Equal([Tile2.GateOpenTL, Tile2.GateOpenTR, Tile2.GateOpenBL, Tile2.GateOpenBR], new[] { main[30, 9], main[31, 9], main[30, 10], main[31, 10] });
        // X below 29 × 12 means Miki has walked past the gate's columns.
        Assert.True(s.TickUntil(() => s.Game.Miki.X < 29 * 12, 100));   // through the open gate
    }

    [Fact]
    public void Skipping_levels_passes_both_Lord_screens_each_moving_on_by_itself_to_the_ending()
    {
        var s = new Session(1).NewGame();
        s.App.ToggleDebugMenu();
        // Up from the first row reaches Skip level; Confirm jumps from Main straight to the Lord1
        // screen.
        s.App.KeyPressed(0, 1);
        s.App.KeyPressed(0, 8);
        Assert.Equal(State.Lord1, s.Game.CurrentState);
        Assert.Equal(Sfx.Lord, s.Host.Played.Last());
        var g = new Canvas(new Bitmap(176, 144));
        s.App.Draw(g);
        Assert.Contains(g.Texts, t => t.Text.StartsWith("Lord: You"));
        // Lord1 moves on by itself after 150 ticks: it holds through tick 149 and becomes
        // FinalStage on tick 150.
        s.Tick(149);
        Assert.Equal(State.Lord1, s.Game.CurrentState);
        s.Tick();
        Assert.Equal(State.FinalStage, s.Game.CurrentState);

        s.App.ToggleDebugMenu();
        s.App.KeyPressed(0, 1);
        s.App.KeyPressed(0, 8);
        Assert.Equal(State.Lord2, s.Game.CurrentState);
        // Lord2 also lasts 150 ticks, then the Ending starts with the GameEnd sound.
        s.Tick(150);
        Assert.Equal((State.Ending, Sfx.GameEnd), (s.Game.CurrentState, s.Host.Played.Last()));
        // The ending runs by itself into the name entry and unlocks the bonus.
        Assert.True(s.TickUntil(() => s.App.InNameEntry, 1000));
        Assert.True(s.Storage.Data.BonusUnlocked);
        Assert.Equal(99 * 10, s.Game.Score);          // the time bonus, the time untouched since Final began
    }
}
