using DalleVia.Core;
using DalleVia.Game;

namespace DalleVia.Tests;

/// <summary>Every sound and vibration the program asks for, in order.</summary>
internal sealed class RecordingHost : IGameHost
{
    public readonly List<Sfx> Played = new();
    public int Vibrations;
    public void Play(Sfx sound) => Played.Add(sound);
    public void StopSound() { }
    public void Vibrate(int frequency, int milliseconds) => Vibrations++;
}

/// <summary>The program as the desktop joins it: App with the real game over a stand-in JAR.</summary>
internal sealed class Session
{
    public static string Root
    {
        get
        {
            string dir = AppContext.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "DalleVia.sln"))) dir = Path.GetDirectoryName(dir);
            return dir;
        }
    }

    /// <summary>
    /// For example, game 2 with large false gives JAR/DalleVia2_128x128.jar.
    /// </summary>
    public static string Jar(int game, bool large = true) =>
        Path.Combine(Root, "JAR", (game == 2 ? "DalleVia2_" : "DalleVia_") + (large ? "176x144" : "128x128") + ".jar");

    public readonly App App;
    public readonly RecordingHost Host = new();
    public readonly MemoryStorage Storage = new();
    public readonly JarAssets Assets;

    public Session(int game, bool large = true, InputBindings bindings = null)
    {
        Assets = new JarAssets(Jar(game, large));
        // Any game number other than 2 builds the first game.
        App = game == 2
            ? new App(h => new Game2(Assets, h, 7), Assets, Host, Storage, AppInfo.DalleVia2, null, bindings)
            : new App(h => new Core.Game(Assets, h, 7), Assets, Host, Storage, AppInfo.DalleVia1, null, bindings);
    }

    public Core.Game Game => (Core.Game)App.Game;

    /// <summary>Title, any key for the menu, then its first entry: New game.</summary>
    public Session Menu()
    {
        App.Update(20);
        App.KeyPressed(0, 8);
        App.KeyPressed(0, 8);
        return this;
    }

    /// <summary>New game, the intro skipped, through the wipe into play.</summary>
    public Session NewGame()
    {
        Menu();
        Press(Confirm);
        TickUntil(() => Game.CurrentState == State.Playing, 30);
        return this;
    }

    /// <summary>Ticks through a wipe, from its first band to play.</summary>
    public void ThroughWipe(int then = State.Playing) => TickUntil(() => Game.CurrentState == then, 30);

    public void Tick(int n = 1)
    {
        // Every helper advances by the same 20 per update, so tick counts in tests line up.
        for (int i = 0; i < n; i++) App.Update(20);
    }

    // the logical keys the desktop's InputRouter sends for the default bindings
    public static readonly (int Key, int Action) Left = (-3, 2), Right = (-4, 5), Jump = (-1, 1),
        Interact = (-2, 6), Confirm = (-5, 8);

    public void Press((int Key, int Action) k) => App.KeyPressed(k.Key, k.Action);
    public void Release((int Key, int Action) k) => App.KeyReleased(k.Key, k.Action);

    /// <summary>Ticks until <paramref name="done"/> holds, at most <paramref name="max"/> ticks.</summary>
    public bool TickUntil(Func<bool> done, int max = 2000)
    {
        // done is checked again after the loop, so a condition reached on the last tick still
        // returns true. With max 0, no tick runs.
        for (int i = 0; i < max && !done(); i++) App.Update(20);
        return done();
    }
}
