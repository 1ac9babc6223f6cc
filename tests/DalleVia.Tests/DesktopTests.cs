/*
 * Tests the desktop layer around the core: rebound keys going through InputRouter into the game
 * and the menus, WAV export of every sound, the Ghosting frame blend, settings and bindings that
 * survive a save and load, and mod files overriding a game's resources. Each test that writes
 * files uses the temporary folder made per test instance and removed in Dispose.
 */
using DalleVia.Core;
using DalleVia.Game;
using Xunit;

namespace DalleVia.Tests;

public sealed class DesktopTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance for each test, so each test gets its own folder.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("dallevia").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    [Fact]
    public void A_key_rebound_in_the_controls_reaches_the_game_as_its_action()
    {
        var s = new Session(1);
        var router = new InputRouter(new AppTarget(s.App));
        void Tap(string key, int times = 1)
        {
            for (int i = 0; i < times; i++)
            {
                router.Press(BindingDevice.Keyboard, key, 0);
                router.Release(BindingDevice.Keyboard, key);
            }
        }
        s.Tick();
        Tap("Enter");                               // the title's menu
        Tap("Down", 3);
        Tap("Enter");                               // Options
        Tap("Down", 8);
        Tap("Enter");                               // Keyboard keys
        Tap("Down", 2);
        Tap("Enter");                               // Jump, first slot: listening
        // While the Jump slot listens, the next key pressed becomes its binding rather than a menu
        // move.
        Tap("K");
        Assert.Equal("K", s.App.Bindings.Get(BindingDevice.Keyboard, GameAction.Jump, 0));
        Tap("Escape", 2);                           // back to the menu
        Tap("Enter");                               // New game
        Tap("Enter");                               // the intro skipped
        s.ThroughWipe();
        // Miki's Y is taken before the jump, and a smaller Y afterwards means Miki rose on screen.
        int y = s.Game.Miki.Y;
        // K stays held and is not released before the four ticks, so the rebound Jump acts as a
        // held key.
        router.Press(BindingDevice.Keyboard, "K", 1);
        s.Tick(4);
        Assert.True(s.Game.Miki.Y < y);

        // in the menus the pad's A selects
        router.Release(BindingDevice.Keyboard, "K");
        Tap("Escape");
        Assert.True(s.App.DebugMenuOpen);
        router.Press(BindingDevice.Gamepad, "A", 2);
        Assert.False(s.App.DebugMenuOpen);          // its first entry, Continue, was chosen
    }

    [Fact]
    public void Export_writes_a_wav_for_each_sound()
    {
        using var assets = new JarAssets(Session.Jar(2));
        AudioHost.Export(assets, _dir, 0, 100);
        var files = Directory.GetFiles(_dir, "*.wav");
        Assert.Equal(12, files.Length);
        Assert.All(files, f => Assert.Equal("RIFF"u8.ToArray(), File.ReadAllBytes(f)[..4]));
        // Together with the count above, this ties each Sfx value to a WAV named after its own
        // resource file.
        Assert.All(Enum.GetValues<Sfx>(), s =>
            Assert.True(File.Exists(Path.Combine(_dir, Path.ChangeExtension(SfxFiles.FileName(s), ".wav")))));
    }

    [Fact]
    public void Ghosting_moves_a_channel_the_same_share_up_and_down()
    {
        var ghosting = new Ghosting(4);
        ghosting.Apply([0, 200, 0, 255], true);    // the first frame is shown as it is
        byte[] next = [200, 0, 0, 255];
        ghosting.Apply(next, true);
        // The red channel rises from 0 to 117 and green falls from 200 to 83, the same 117 of a
        // 200 step in each direction, while alpha stays 255.
        Assert.Equal(new byte[] { 117, 83, 0, 255 }, next);
    }

    [Fact]
    public void The_settings_and_bindings_stores_keep_what_was_changed()
    {
        string settings = Path.Combine(_dir, "settings.json"), bindings = Path.Combine(_dir, "bindings.json");
        var s = SettingsStore.Load(settings);
        s.Filter = DisplayFilter.CRT;
        s.View = DisplayView.Extended;
        s.Resolution = GameSize.Small;
        s.Volume = 35;
        SettingsStore.Save(s);
        var b = BindingsStore.Load(bindings);
        b.Set(BindingDevice.Gamepad, GameAction.Confirm, 1, "R1");
        BindingsStore.Save(b);

        var s2 = SettingsStore.Load(settings);
        Assert.Equal((DisplayFilter.CRT, DisplayView.Extended, GameSize.Small, 35), (s2.Filter, s2.View, s2.Resolution, s2.Volume));
        Assert.Equal("R1", BindingsStore.Load(bindings).Get(BindingDevice.Gamepad, GameAction.Confirm, 1));
    }

    [Fact]
    public void A_mods_file_replaces_the_games_own_and_Check_reports_an_unknown_picture()
    {
        string mod = Path.Combine(_dir, "mods", "blue");
        Directory.CreateDirectory(Path.Combine(mod, "game1"));
        File.WriteAllText(Path.Combine(mod, "mod.json"), """{ "name": "Blue title", "game": 1 }""");
        using var original = new JarAssets(Session.Jar(1));
        byte[] title = new JarAssets(Session.Jar(2)).ReadResource("title.png");   // same size, another colour
        File.WriteAllBytes(Path.Combine(mod, "game1", "title.png"), title);
        // A picture name the game does not have, put at the mod's root; Check must report it, and
        // it takes no part in the resources.
        File.WriteAllBytes(Path.Combine(mod, "titel.png"), title);

        var mods = new ModManager([Path.Combine(_dir, "mods")], Path.Combine(_dir, "mods.json"));
        var info = Assert.Single(mods.Mods);
        mods.SetEnabled(info, true);
        using var assets = new ModAssets(original, mods.ActiveFor(1), 1);
        Assert.Equal(title, assets.ReadResource("title.png"));
        // A resource the mod does not replace falls through to the game's own archive.
        Assert.Equal(original.ReadResource("tiles.png"), assets.ReadResource("tiles.png"));
        // mod.json declares game 1, so the mod stays inactive for game 2 even though it is
        // enabled.
        Assert.Empty(mods.ActiveFor(2));

        // Check takes a lookup from game number to that game's assets; here every game maps to
        // game 1's archive.
        var issues = ModManager.Check(info, _ => original);
        Assert.Equal(["titel.png: the game has no picture with this name, it is not used"], issues);
    }
}
