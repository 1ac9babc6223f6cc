using System.Numerics;
using DalleVia.Core;
using Raylib_cs;

namespace DalleVia.Game;

// The desktop front-end: a launcher for both games and the game sessions, drawn with Raylib.
//
//   dotnet run --project src/DalleVia.Game -- [--game 1|2] [--scale N] [--save PATH]
//       JAR paths are resolved automatically (a JAR folder next to the executable or
//       above it). Pass them explicitly to override:
//   dotnet run --project src/DalleVia.Game -- DalleVia_176x144.jar [--game 1|2] [...]
//
//   --inject "frame:KEY,frame:KEY"   presses a key (a keyboard key name, or Pad:NAME)
//   --shoot  "frame:NAME,..."        saves shot_<NAME>.png
//   --quit-after N                   exits after frame N
//   --crash-at N   throws a test exception at frame N (crash log + message screen)
internal static class Program
{
    // the fixed game step: 20 ms, i.e. 50 updates per second
    private const int StepMs = 20;

    // the largest view the Frame View zoom may grow to
    private const int MaxViewW = 640;
    private const int MaxViewH = 480;

    private static int Main(string[] args)
    {
        // the desktop build's diagnostics go to the launcher terminal (when there is one),
        // never to the player's screen
        LogConsole.Configure(Array.IndexOf(args, "--logs") >= 0);

        var run = new Run
        {
            Scale = ArgInt(args, "--scale", 4),
            SavePath = ArgStr(args, "--save", null),
            Inject = ParseFrames(ArgStr(args, "--inject", "")),
            Shoot = ParseFrames(ArgStr(args, "--shoot", "")),
            QuitAfter = ArgInt(args, "--quit-after", -1),
            CrashAt = ArgInt(args, "--crash-at", -1),
            Octave = ArgInt(args, "--octave", -1),
            ResizeSpec = ArgStr(args, "--resize", null),
            // the launcher's own walkthrough
            LaunchInject = ParseFrames(ArgStr(args, "--launcher-inject", "")),
            LaunchShoot = ParseFrames(ArgStr(args, "--launcher-shoot", "")),
            LaunchQuitAfter = ArgInt(args, "--launcher-quit-after", -1),
        };
        // the game files, per game and resolution; explicit paths on the command line win.
        // --game's presence is what makes a session autonomous.
        run.Jars[0, 0] = FindJar(args, "DalleVia_176x144.jar", "DalleVia.jar");
        run.Jars[0, 1] = FindJar(args, "DalleVia_128x128.jar");
        run.Jars[1, 0] = FindJar(args, "DalleVia2_176x144.jar");
        // The unsuffixed DalleVia2.jar fills the 128x128 slot, while the unsuffixed DalleVia.jar
        // fills the 176x144 slot.
        run.Jars[1, 1] = FindJar(args, "DalleVia2_128x128.jar", "DalleVia2.jar");
        int game = ArgInt(args, "--game", 0);

        // --export-sounds writes one game's sound effects to a folder.
        // No audio device and no window are needed.
        string exportDir = ArgStr(args, "--export-sounds", null);
        bool soundTest = Array.IndexOf(args, "--sound-test") >= 0;
        // --rumble-test: one short pulse, then exit
        if (Array.IndexOf(args, "--rumble-test") >= 0)
        {
            Rumble.Pulse(100, 500);
            Console.WriteLine("rumble api: " + Rumble.Api);
            Thread.Sleep(600);
            Rumble.Update();
            Rumble.Stop();
            return 0;
        }

        // both games are required
        var missingJars = new List<string>();
        // Either resolution is enough for a game, because JarFor falls back to the other tier.
        if (run.Jars[0, 0] == null && run.Jars[0, 1] == null) missingJars.Add("DalleVia_176x144.jar (or DalleVia_128x128.jar)");
        if (run.Jars[1, 0] == null && run.Jars[1, 1] == null) missingJars.Add("DalleVia2_176x144.jar (or DalleVia2_128x128.jar)");
        if (missingJars.Count > 0)
            return ShowMissingJars(missingJars, run.QuitAfter >= 0 || exportDir != null || soundTest);
        // a session the caller set up by hand (quit/inject flags, or an explicit game) skips
        // the launcher; a bare run opens it
        if (game == 0 && (exportDir != null || soundTest ||
            run.LaunchInject.Count == 0 && (run.Inject.Count > 0 || run.QuitAfter >= 0)))
            game = 1;
        // && binds tighter than || in the test above, so --export-sounds or --sound-test alone
        // forces game 1. A fixed session ends the program when it ends instead of going back to
        // the launcher.
        run.Fixed = game != 0;
        // the splash runs into the launcher on a bare run; --splash forces it,
        // --no-splash skips it. A session the caller set up by hand doesn't get it.
        run.ShowSplash = Array.IndexOf(args, "--splash") >= 0 || (Array.IndexOf(args, "--no-splash") < 0 &&
            run.LaunchInject.Count == 0 && run.LaunchQuitAfter < 0 && run.QuitAfter < 0);

        // the settings outlive the sessions and are shared by both games
        run.Settings = SettingsStore.Load(ArgStr(args, "--settings", null));
        var resSpec = ArgStr(args, "--resolution", null);
        // Any value starting with "128" picks Small; anything else picks Large.
        if (resSpec != null) run.Settings.Resolution = resSpec.StartsWith("128")
            ? GameSize.Small : GameSize.Large;
        LogConsole.Log("games: " + run.JarFor(1) + " | " + run.JarFor(2));
        run.NoSound = Array.IndexOf(args, "--no-sound") >= 0;
        if (run.NoSound) SettingsStore.StartMuted(run.Settings);
        // Every change is saved at once, including F11 toggles and zoom steps.
        run.Settings.Changed += () => SettingsStore.Save(run.Settings);

        // ...and so do the keyboard bindings
        run.Bindings = BindingsStore.Load(ArgStr(args, "--bindings", null));
        run.Bindings.Changed += () => BindingsStore.Save(run.Bindings);

        // the mod system: content over both games, off by default
        var dirs = ModManager.DefaultRoots(AppContext.BaseDirectory).ToList();
        var modsArg = ArgStr(args, "--mods-dir", null);
        // A --mods-dir folder is searched ahead of the default roots.
        if (modsArg != null) dirs.Insert(0, Path.GetFullPath(modsArg));
        run.Mods = new ModManager(dirs, ArgStr(args, "--mods-state", null)
            ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "DalleVia", "mods.json"))
        { Disabled = Array.IndexOf(args, "--no-mods") >= 0 };
        LogConsole.Log($"mods: {run.Mods.Mods.Count} found ({run.Mods.Mods.Count(run.Mods.IsEnabled)} on) in {string.Join(" | ", dirs)}");

        // Raylib applies config flags when the window is created, so they must be set before
        // InitWindow.
        Raylib.SetConfigFlags(ConfigFlags.ResizableWindow | ConfigFlags.VSyncHint);

        if (exportDir != null)
        {
            // The export reads the plain jar with no mods, and game 1 unless --game says
            // otherwise.
            using var assets = new JarAssets(run.JarFor(game));
            // an explicit --octave makes the export reproducible
            AudioHost.Export(assets, exportDir, run.Octave, 100);
            return 0;
        }

        // One process for both games: the launcher is the hub, and preferences live with
        // it, not with any one game.
        LogConsole.Log($"settings: {ArgStr(args, "--settings", "%APPDATA%/DalleVia/settings.json")}  "
            + $"bindings: {ArgStr(args, "--bindings", "%APPDATA%/DalleVia/bindings.json")}  "
            + $"crash log: {CrashLogPath}");

        // the launcher opens a 640x580 window
        Raylib.InitWindow(MaxViewW, 580, "Miki's World");
        // Escape no longer closes the window, so the game and the crash screen can use it
        // themselves.
        Raylib.SetExitKey(KeyboardKey.Null);
        Raylib.SetTargetFPS(60);
        // the smallest window the launcher page still fits in
        Raylib.SetWindowMinSize(Launcher.W0, Launcher.H0);
        int result = 0;
        bool atLauncher = true;
        while (true)
        {
            try
            {
                if (game == 0)
                {
                    // Launcher injections and the splash apply only on the first visit; later
                    // visits get no injections, but LaunchShoot is passed every time.
                    game = Launcher.Run(run.Settings, run.Bindings, run.Mods, run.Original,
                        atLauncher ? run.LaunchInject : null, run.LaunchShoot,
                        run.LaunchQuitAfter, atLauncher && run.ShowSplash);
                    atLauncher = false;
                }
                if (game == 0) break;                    // closed without picking a game
                if (soundTest) { result = SoundTest(run, game); break; }

                var sessionResult = RunSession(run, game);
                // A fixed session ends the program even when it returns to the launcher, and a
                // crash gives exit code 1.
                if (sessionResult == SessionResult.CloseProgram || run.Fixed)
                {
                    result = sessionResult == SessionResult.Crashed ? 1 : 0;
                    break; // close the window and end the program.
                }
                // back to the launcher
                game = 0;
                RestoreLauncherWindow(run.Settings);
            }
            catch (Exception crash)
            {
                // say what happened instead of exiting with a raw stack trace
                ReportCrash(crash, game, null, false);

                // RunSession catches its own crashes, so this catches failures in the launcher or
                // while opening a game's assets and audio. ReportCrash may not return: Esc or
                // closing its window exits the process.
                if (run.Fixed)
                {
                    result = 1;
                    break;
                }

                game = 0;
                RestoreLauncherWindow(run.Settings);
            }
        }
        Raylib.CloseWindow();
        return result;
    }

    // --sound-test: starts the coin sound on one game's audio and reports whether the
    // device is ready and the sound is playing.
    private static int SoundTest(Run run, int game)
    {
        // Reads the plain jar with no mods. IsPlaying is checked after a 0.03 s wait, and the exit
        // code is 0 only if the device is ready and the sound is playing.
        using var assets = new JarAssets(run.JarFor(game));
        using var audio = new AudioHost(assets, run.Octave, run.Settings.Volume);
        audio.Play(Sfx.Coin);
        Raylib.WaitTime(0.03);
        Console.WriteLine($"audio device ready={audio.Ready}, coin playing={audio.IsPlaying}");
        return audio.Ready && audio.IsPlaying ? 0 : 1;
    }

    // The launcher lives in the main window: clear any per-game title/min size a session
    // left behind, and fit the window back to the launcher page (640x580) unless fullscreen.
    private static void RestoreLauncherWindow(DisplaySettings settings)
    {
        Raylib.SetWindowTitle("Miki's World");
        Raylib.SetWindowMinSize(Launcher.W0, Launcher.H0);
        // A fullscreen window keeps its size.
        if (!settings.Fullscreen) Raylib.SetWindowSize(MaxViewW, 580);
    }

    // launcher -> game -> launcher loop lives in Main: the two pages share one window,
    // and neither knows the other exists.
    private static SessionResult RunSession(Run run, int game)
    {
        LogConsole.Log($"starting game {game}");
        var settings = run.Settings;
        var active = run.Mods.ActiveFor(game);
        using var assets = new ModAssets(run.Original(game), active, game);
        foreach (var mod in active) LogConsole.Log($"mod on for game {game}: {mod.Name} ({mod.Id})");
        using var audio = new AudioHost(assets, run.Octave, settings.Volume)
        { TitleLoops = game == 2 ? 3 : 1 };
        Action onVolume = () => audio.SetVolume(settings.Volume);
        // The handler is removed in finally. Settings outlive the session, so otherwise volume
        // changes would reach this session's AudioHost after it is disposed.
        settings.Changed += onVolume;
        Texture2D texture = default;
        bool textureReady = false;
        App? app = null;
        try
        {
            // Seeded from the tick count, so each session differs.
            long seed = Environment.TickCount64;
            // each game keeps its own save, so progress in one never overwrites the other -
            // and a mod profile saves to its own file too. --save pins the path explicitly.
            var savePath = run.SavePath ?? DefaultSave(game, run.Mods.SaveKey(game));
            app = game == 2
                ? new App(h => new Game2(assets, h, seed), assets, audio, new FileStorage(savePath), AppInfo.DalleVia2, settings, run.Bindings)
                : new App(h => new DalleVia.Core.Game(assets, h, seed), assets, audio, new FileStorage(savePath), AppInfo.DalleVia1, settings, run.Bindings);
            int bw = app.ScreenWidth, bh = app.ScreenHeight;       // the game's native picture size
            int w = bw, h = bh;                                    // the current view size (Frame View grows it)
            // The first window is the native picture times --scale (default 4), for example
            // 176x144 to 704x576.
            if (!settings.Fullscreen) Raylib.SetWindowSize(bw * run.Scale, bh * run.Scale);
            Raylib.SetWindowMinSize(bw, bh);                       // the native picture always fits
            Raylib.SetWindowTitle(game == 2 ? "Miki's World 2: The Storm Master" : "Miki's World 1: The Lost Tiara");

            var metrics = new RaylibFontMetrics();

            Raylib.SetTextureFilter(Raylib.GetFontDefault().Texture, TextureFilter.Point);

            Bitmap bitmap = new(w, h);
            byte[] rgba = new byte[w * h * 4];
            unsafe
            {
                fixed (byte* pixels = rgba)
                    texture = Raylib.LoadTextureFromImage(new Image { Data = pixels, Width = w, Height = h, Mipmaps = 1, Format = PixelFormat.UncompressedR8G8B8A8 });
            }
            textureReady = true;
            Raylib.SetTextureFilter(texture, TextureFilter.Point);
            // Disposed at the end of the session, which unloads its shaders and targets.
            using var post = new PostProcessor();
            var ghosting = new Ghosting(w * h * 4);
            double accumulator = 0;
            int frameNo = 0;
            var zoom = new ZoomTransition();
            // Frame View 1 draws the game at a larger view, sized from the screen and the zoom
            int gameZoom = settings.View == DisplayView.Extended ? ViewZoom(settings, bh) : 0;
            int renderedZoom = gameZoom;  // the zoom last rendered
            float overlayScale = 1f;      // the last scale actually rendered (the zoom animation's source)
            double resizedAt = -1;        // when the window was last resized, for the snap delay
            Vector2 lastPointer = Vector2.Zero;
            // mouse/keyboard/pad all enter through one path (InputRouter / DevicePoller),
            // so a held key keeps repeating and a held button stays pressed across frames.
            var router = new InputRouter(new AppTarget(app));
            var poller = new DevicePoller(router);
            // keys injected without an edge prefix: released again on the next pass
            var injectedHolds = new List<(BindingDevice Device, string Key)>();
            Raylib.PollInputEvents();
            while (!app.WantsExit)
            {
                // The close button ends the whole program, not just the session.
                if (Raylib.WindowShouldClose()) return SessionResult.CloseProgram;
                // --crash-at: a deliberate crash to probe the recovery screen
                if (frameNo == run.CrashAt) throw new InvalidOperationException("test crash (--crash-at)");
                // The frame time is capped at 0.25 s, so after a stall one pass adds at most about
                // twelve 20 ms game steps (0.25 / 0.02 = 12.5), and the rest carries over.
                accumulator += Math.Min(Raylib.GetFrameTime(), 0.25);

                // --resize: a walkthrough resizes the actual window at frame 10
                if (run.ResizeSpec != null && frameNo == 10)
                {
                    var parts = run.ResizeSpec.Split('x');
                    // A malformed --resize value throws here and lands on the crash screen.
                    Raylib.SetWindowSize(int.Parse(parts[0]), int.Parse(parts[1]));
                }

                // the fixed function keys
                if (Raylib.IsKeyPressed(KeyboardKey.F11))
                {
                    settings.Fullscreen = !settings.Fullscreen;
                    settings.NotifyChanged();
                }
                if (Raylib.IsKeyPressed(KeyboardKey.F3)) app.ToggleDebugMenu();
                if (Raylib.IsKeyPressed(KeyboardKey.F5)) ReloadAssets(app, audio, game);

                // applied before the window geometry pass, so a toggle cannot leave a frame
                // at game scale
                bool fullscreenState = SyncFullscreen(settings);

                // View 0 = native picture in an integer-scaled window, View 1 = Frame View 1
                if (settings.View == DisplayView.Extended)
                {
                    // +/- step Frame View's zoom
                    ViewZoomKeys(settings, bh);
                }
                else ApplyWindowScale(settings, bw, bh, fullscreenState, ref resizedAt);
                double canvasNow = Raylib.GetTime();
                // Recomputed every pass, because the automatic zoom follows the screen height.
                int newGameZoom = settings.View == DisplayView.Extended ? ViewZoom(settings, bh) : 0;
                if (newGameZoom != gameZoom)
                {
                    // a zoom change animates; turning the view on or off does not
                    if (newGameZoom > 0 && gameZoom > 0)
                    {
                        // The animation starts from overlayScale, the scale actually drawn last
                        // pass, and heads for the natural scale at the new zoom's view size.
                        var (natW, natH) = SizeFor(newGameZoom, bw, bh);
                        zoom.Start(canvasNow, overlayScale, NaturalScale(settings, Raylib.GetScreenWidth(), Raylib.GetScreenHeight(), natW, natH),
                            renderedZoom); // from the value last rendered, not assumed 0
                    }
                    gameZoom = newGameZoom;
                }
                int pictureZoom = newGameZoom == 0 ? 0 : zoom.PictureZoom(canvasNow, newGameZoom);
                (w, h) = pictureZoom != 0 ? SizeFor(pictureZoom, bw, bh) : (bw, bh);
                renderedZoom = pictureZoom;
                // The bitmap, app view, rgba buffer, texture and ghosting buffer must all match w
                // x h, so they are rebuilt together.
                if (w != bitmap.Width || h != bitmap.Height)
                {
                    bitmap = new(w, h);
                    app.SetView(w, h);
                    rgba = new byte[w * h * 4];
                    // Each replaced texture is freed here; the finally block only frees the last
                    // one.
                    Raylib.UnloadTexture(texture);
                    unsafe
                    {
                        fixed (byte* pixels = rgba)
                            texture = Raylib.LoadTextureFromImage(new Image { Data = pixels, Width = w, Height = h, Mipmaps = 1, Format = PixelFormat.UncompressedR8G8B8A8 });
                    }
                    ghosting = new(rgba.Length);
                    LogConsole.Log($"view {w}x{h} (original {bw}x{bh})");
                }

                double now = Raylib.GetTime();
                // Holds injected without a prefix last exactly one pass; they are released here
                // before this pass's injections.
                foreach (var (device, key) in injectedHolds)
                    router.Release(device, key);
                injectedHolds.Clear();
                if (run.Inject.TryGetValue(frameNo, out var keys))
                    foreach (var spec in keys)
                    {
                        // "+KEY" presses and holds, "-KEY" only releases, and a bare KEY is
                        // pressed and then released at the start of the next pass. For example
                        // "12:+Right,40:-Right" holds Right for frames 12 to 39.
                        char edge = spec[0] is '+' or '-' ? spec[0] : ' ';
                        string body = edge != ' ' ? spec[1..] : spec;
                        var device = body.StartsWith("Pad:", StringComparison.OrdinalIgnoreCase)
                            ? BindingDevice.Gamepad : BindingDevice.Keyboard;
                        if (device == BindingDevice.Gamepad) body = body[4..];
                        else if (body.Equals("F11", StringComparison.OrdinalIgnoreCase))
                        {
                            settings.Fullscreen = !settings.Fullscreen;
                            settings.NotifyChanged();
                            continue;
                        }
                        else if (body.Equals("F3", StringComparison.OrdinalIgnoreCase))
                        { app.ToggleDebugMenu(); continue; }
                        else if (body.Equals("F5", StringComparison.OrdinalIgnoreCase))
                        { ReloadAssets(app, audio, game); continue; }
                        else if (body.Equals("ZoomIn", StringComparison.OrdinalIgnoreCase))
                        { StepViewZoom(settings, bh, 1); continue; }
                        else if (body.Equals("ZoomOut", StringComparison.OrdinalIgnoreCase))
                        { StepViewZoom(settings, bh, -1); continue; }
                        else if (Enum.TryParse<KeyboardKey>(body, true, out var named))
                            body = named.ToString();
                        else continue;
                        // Keyboard names are normalised to the KeyboardKey enum name,
                        // case-insensitively, and unknown names are skipped. Pad names pass
                        // through unchecked.
                        if (edge != '-') router.Press(device, body, now);
                        if (edge == ' ') injectedHolds.Add((device, body));
                        if (edge == '-') router.Release(device, body);
                    }
                // polled keyboard and pad state enter once per pass, at the pass's instant
                poller.Poll(now);
                int ch;
                while ((ch = Raylib.GetCharPressed()) != 0) app.TextInput((char)ch);

                // fixed 20 ms steps, so the game runs at the same speed whatever the host's
                // frame rate. The inject/shoot frame numbers count passes of this loop.
                while (accumulator >= StepMs / 1000.0)
                {
                    app.Update(StepMs);
                    accumulator -= StepMs / 1000.0;
                }
                audio.Tick();

                // the view is drawn into the bitmap, converted to RGBA, uploaded to the texture
                // and presented through the post-processing pass
                var canvas = new Canvas(bitmap) { Metrics = metrics };
                app.Draw(canvas);
                // Bitmap pixels are read as 0xRRGGBB ints and the top byte is ignored; alpha is
                // always 255. For example 0x00FF8000 becomes 255, 128, 0, 255.
                for (int i = 0; i < bitmap.Pixels.Length; i++)
                {
                    int c = bitmap.Pixels[i];
                    rgba[i * 4] = (byte)(c >> 16);
                    rgba[i * 4 + 1] = (byte)(c >> 8);
                    rgba[i * 4 + 2] = (byte)c;
                    rgba[i * 4 + 3] = 255;
                }
                // Ghosting works on the converted RGBA bytes, after the alpha is set.
                ghosting.Apply(rgba, settings.Ghosting);
                unsafe
                {
                    fixed (byte* pixels = rgba)
                        Raylib.UpdateTexture(texture, pixels);
                }
                // The font's filter follows the setting every frame, since the overlay text is
                // drawn scaled.
                Raylib.SetTextureFilter(Raylib.GetFontDefault().Texture,
                    settings.UsesBilinear ? TextureFilter.Bilinear : TextureFilter.Point);
                post.Prepare(texture, settings.Filter);

                Raylib.BeginDrawing();
                int sw = Raylib.GetScreenWidth(), sh = Raylib.GetScreenHeight();
                float scalef = zoom.Running(canvasNow) ? zoom.Scale(canvasNow)
                                                       : NaturalScale(settings, sw, sh, w, h);
                overlayScale = scalef;
                float drawW = w * scalef, drawH = h * scalef;
                // centred on whole pixels, so the pixel font stays sharp
                float ox = MathF.Floor((sw - drawW) / 2f), oy = MathF.Floor((sh - drawH) / 2f);
                post.Present(texture, settings.Filter, new Rectangle(ox, oy, drawW, drawH), () =>
                {
                    // The texts are drawn at screen resolution over the picture; in CRT/LCD mode
                    // they go into the scene and get shaded with it.
                    foreach (var t in canvas.Texts) metrics.Draw(t, ox, oy, scalef);
                });
                Raylib.EndDrawing();

                // the mouse, mapped into game coordinates
                var mouse = Raylib.GetMousePosition();
                // This inverts the picture placement. Floor keeps points left of or above the
                // picture negative: a mouse at ox - 1 gives -1, where truncation would give 0.
                int gx = (int)MathF.Floor((mouse.X - ox) / scalef), gy = (int)MathF.Floor((mouse.Y - oy) / scalef);
                if (gx >= 0 && gy >= 0 && gx < w && gy < h)
                {
                    if (mouse != lastPointer) app.PointerMoved(gx, gy);
                    if (Raylib.IsMouseButtonPressed(MouseButton.Left)) app.PointerPressed(gx, gy);
                    float wheel = Raylib.GetMouseWheelMove();
                    // The wheel moved down (negative) is sent as +1.
                    if (wheel != 0) app.PointerWheel(wheel < 0 ? 1 : -1);
                }
                // The right button counts anywhere in the window, not only over the picture.
                if (Raylib.IsMouseButtonPressed(MouseButton.Right)) app.PointerBack();
                lastPointer = mouse;

                if (run.Shoot.TryGetValue(frameNo, out var shots))
                    foreach (var tag in shots)
                        Raylib.TakeScreenshot($"shot_{tag}.png");

                frameNo++;
                // With --quit-after N, frames 0 to N run, which is N + 1 passes.
                if (run.QuitAfter >= 0 && frameNo > run.QuitAfter) return SessionResult.CloseProgram;
            }
            if (run.ResizeSpec != null)
                Console.WriteLine($"final window {Raylib.GetScreenWidth()}x{Raylib.GetScreenHeight()} " +
                    $"(native {w}x{h}) borderless={Raylib.IsWindowState(ConfigFlags.BorderlessWindowMode)} " +
                    $"fullscreenSetting={settings.Fullscreen}");
            return SessionResult.BackToLauncher;
        }
        catch (Exception crash)
        {
            // In a --quit-after run the crash screen only takes its screenshot and returns.
            ReportCrash(crash, game, app, run.QuitAfter >= 0);
            return SessionResult.Crashed;
        }
        finally
        {
            LogConsole.Log($"game {game} closed");
            settings.Changed -= onVolume;
            if (textureReady) Raylib.UnloadTexture(texture);
        }
    }

    // --- diagnostics (desktop) -------------------------------------------------
    // Appended, never overwritten, at %APPDATA%/DalleVia/crash.log (next to the saves).
    private static string CrashLogPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "DalleVia", "crash.log");

    // Says what happened (full details on the console - and the log file - and a cut-down
    // version in a window) instead of exiting with a raw .NET stack trace on every engine bug.
    private static void ReportCrash(Exception e, int game, App? app, bool dev)
    {
        string state = app == null ? "outside a game" : $"state {app.Game.CurrentState}, frame {app.Game.Frame}";
        string movement = app == null ? "?" : app.Settings.RevampedMovement ? "revamped" : "original";
        string details = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] Miki's World {(game == 0 ? "launcher" : game.ToString())} " +
                         $"({state}), movement={movement}\n{e}\n";
        string where = CrashLogPath;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(where)!);
            File.AppendAllText(where, details + "\n");
        }
        catch (Exception)
        {
            where += " (could not be written)";
        }
        if (LogConsole.Enabled) Console.Error.WriteLine(details);

        // what legibly fits on the screen: the exception with its top stack frames
        string[] shortLines = (e.GetType().Name + ": " + e.Message + "\n" + e.StackTrace)
            .Split('\n').Select(l => l.TrimEnd('\r')).Select(l => l.Length > 78 ? l[..75] + "..." : l).Take(14).ToArray();
        // At most 14 lines fit; any line over 78 characters is cut to 75 plus "...".
        string text = "The game crashed.\n\n" + string.Join("\n", shortLines) +
                      "\n\nDetails were saved to:\n" + where + "\n\nEnter: back     C: copy the error     Esc: quit";
        bool copied = false;
        int devFrame = 0;
        Raylib.PollInputEvents();   // the key that was pressed in the crashed frame is not this screen's
        while (!Raylib.WindowShouldClose())
        {
            // a dev session just captures the recovery screen and moves on
            if (dev && ++devFrame == 10) { Raylib.TakeScreenshot("shot_crash.png"); return; }
            if (Raylib.IsKeyPressed(KeyboardKey.C)) { Raylib.SetClipboardText(details); copied = true; }
            if (Raylib.IsKeyPressed(KeyboardKey.Enter) || Raylib.IsKeyPressed(KeyboardKey.KpEnter)) return;
            if (Raylib.IsKeyPressed(KeyboardKey.Escape)) break;
            Raylib.BeginDrawing();
            Raylib.ClearBackground(new Color(90, 20, 20, 255));
            Raylib.DrawText(text, 16, 16, 14, Color.White);
            if (copied) Raylib.DrawText("copied to the clipboard", 16, Raylib.GetScreenHeight() - 24, 14, new Color(255, 224, 160, 255));
            Raylib.EndDrawing();
        }
        // Reached on Esc or window close: the process ends with exit code 1 instead of returning
        // to the caller.
        Raylib.CloseWindow();
        Environment.Exit(1);
    }

    // Reloads game files from disk (F5): the edit/replace loop for desktop modders.
    // A bad file is reported on screen and the previous files stay in force.
    private static void ReloadAssets(App app, AudioHost audio, int game)
    {
        try
        {
            // The app reloads first and audio reads app.Assets. If the app reload throws, audio
            // keeps its files; exception types not listed propagate.
            app.ReloadAssets();
            audio.Reload(app.Assets);
            LogConsole.Log($"game {game}: assets reloaded");
        }
        catch (Exception bad) when (bad is IOException or InvalidDataException or IndexOutOfRangeException or ArgumentException)
        {
            LogConsole.Log($"game {game}: reload failed: {bad.Message}");
            app.Notify("Reload failed: " + bad.Message);
        }
    }

    // --- display options (desktop) ---------------------------------------------
    // the settings' explicit Frame View zoom, or one from the screen height
    private static int ViewZoom(DisplaySettings s, int lh) =>
        s.ViewZoom > 0 ? s.ViewZoom : Math.Max(1, Raylib.GetScreenHeight() * 2 / (lh * 3));

    // the view at zoom k: the screen divided by k, no smaller than the native picture and
    // no larger than 640x480
    internal static (int W, int H) SizeFor(int k, int lw, int lh) =>
        (Math.Clamp(Raylib.GetScreenWidth() / k, lw, MaxViewW),
         Math.Clamp(Raylib.GetScreenHeight() / k, lh, MaxViewH));

    /// <summary>
    /// Integer mode takes whole multiples and never goes below 1, even in a window smaller than the
    /// picture; otherwise it is the largest fractional fit. For example 1920x1080 with 176x144
    /// gives 7 or 7.5.
    /// </summary>
    internal static float NaturalScale(DisplaySettings s, int sw, int sh, int w, int h) =>
        s.IntegerScale ? Math.Max(1, Math.Min(sw / w, sh / h)) : Math.Min((float)sw / w, (float)sh / h);

    private static void ViewZoomKeys(DisplaySettings s, int lh)
    {
        // These keys are shared with ApplyWindowScale, and only one of the two runs per pass,
        // depending on View.
        int step = Raylib.IsKeyPressed(KeyboardKey.Equal) || Raylib.IsKeyPressed(KeyboardKey.KpAdd) ? 1 :
                   Raylib.IsKeyPressed(KeyboardKey.Minus) || Raylib.IsKeyPressed(KeyboardKey.KpSubtract) ? -1 : 0;
        if (step != 0) StepViewZoom(s, lh, step);
    }

    private static void StepViewZoom(DisplaySettings s, int lh, int step)
    {
        // Without a stored zoom, stepping starts from the automatic one. For example a 1080-pixel
        // screen and a 144-pixel game give 2160 / 432 = 5, so + gives 6. The result is kept in
        // 1-16 and saved.
        s.ViewZoom = Math.Clamp(ViewZoom(s, lh) + step, 1, 16);
        s.NotifyChanged();
    }

    // +/- resize to an integer multiple, and the resize settle (0.25 s of no resize
    // events, then snap to the nearest integer multiple) - whenever IntegerScale is on.
    // Skipped while borderless-fullscreen or maximized: the desktop owns that window's geometry.
    internal static void ApplyWindowScale(DisplaySettings settings, int w0, int h0, bool borderless, ref double resizedAt)
    {
        if (!settings.IntegerScale || borderless || Raylib.IsWindowMaximized()) return;

        int step = Raylib.IsKeyPressed(KeyboardKey.Equal) || Raylib.IsKeyPressed(KeyboardKey.KpAdd) ? 1 :
                   Raylib.IsKeyPressed(KeyboardKey.Minus) || Raylib.IsKeyPressed(KeyboardKey.KpSubtract) ? -1 : 0;
        if (step != 0) SnapWindow(w0, h0, CurrentScale(w0, h0) + step);

        // 0.25 s of no resize events, then snap to the nearest integer multiple
        if (Raylib.IsWindowResized())
            resizedAt = Raylib.GetTime();
        else if (resizedAt >= 0 && Raylib.GetTime() - resizedAt > 0.25)
        {
            // Reset, so the snap happens once per burst of resize events.
            resizedAt = -1;
            // Rounds to the nearest multiple. For example a 700x560 window with 176x144 gives
            // min(3.98, 3.89) = 3.89, which snaps to 4.
            SnapWindow(w0, h0, (int)Math.Round(Math.Min((double)Raylib.GetScreenWidth() / w0, (double)Raylib.GetScreenHeight() / h0)));
        }
    }

    private static int ShowMissingJars(List<string> missing, bool headless)
    {
        string text = "Miki's World needs both games.\n\n" + $"Missing: {string.Join(", ", missing)}\n\n" +
            "Put DalleVia.jar and DalleVia2.jar in the JAR folder next to the project,\n" +
            "or pass their paths as arguments.\n\n" + "(press any key to close)";
        Console.Error.WriteLine(text.Replace("\n\n(press any key to close)", ""));
        if (headless) return 1;
        Raylib.InitWindow(780, 300, "Miki's World");
        Raylib.SetTargetFPS(30);
        while (!Raylib.WindowShouldClose() && Raylib.GetKeyPressed() == 0)
        {
            Raylib.BeginDrawing();
            Raylib.ClearBackground(new Color(99, 48, 0, 255));
            Raylib.DrawText(text, 24, 24, 22, Color.White);
            Raylib.EndDrawing();
        }
        Raylib.CloseWindow();
        return 1;
    }

    private static int CurrentScale(int w, int h) =>
        Math.Max(1, Math.Min(Raylib.GetScreenWidth() / w, Raylib.GetScreenHeight() / h));

    private static void SnapWindow(int w, int h, int scale)
    {
        // the window may not spill off the monitor: cap the scale to the monitor,
        // with room left for the title bar
        int monitor = Raylib.GetCurrentMonitor();
        // 80 pixels of height are kept for the title bar. For example a 1920x1080 monitor with
        // 176x144 gives min(10, 1000 / 144) = 6.
        int max = Math.Max(1, Math.Min(Raylib.GetMonitorWidth(monitor) / w,
                                       (Raylib.GetMonitorHeight(monitor) - 80) / h));
        scale = Math.Clamp(scale, 1, max);
        if (Raylib.GetScreenWidth() != w * scale || Raylib.GetScreenHeight() != h * scale)
            Raylib.SetWindowSize(w * scale, h * scale);
    }

    // Fullscreen is the borderless window mode.
    // Returns whether the window is in borderless (fullscreen) state right now.
    internal static bool SyncFullscreen(DisplaySettings settings)
    {
        bool isBorderless = Raylib.IsWindowState(ConfigFlags.BorderlessWindowMode);
        if (settings.Fullscreen != isBorderless)
        {
            // The state is read back after the toggle instead of being assumed.
            Raylib.ToggleBorderlessWindowed();
            isBorderless = Raylib.IsWindowState(ConfigFlags.BorderlessWindowMode);
            Raylib.SetWindowState(ConfigFlags.TopmostWindow);
            Raylib.ClearWindowState(ConfigFlags.TopmostWindow);
        }
        return isBorderless;
    }

    // Each game has its own save, so one game never overwrites the other's progress;
    // a mod profile gets its own file as well.
    private static string DefaultSave(int game, string modKey)
    {
        // For example game 2 with mod key "abc" gives save2.abc.json, and an empty key gives
        // save2.json.
        string name = (game == 2 ? "save2" : "save") + (modKey.Length > 0 ? "." + modKey : "") + ".json";
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                            "DalleVia", name);
    }

    /// <summary>
    /// The order of names is priority, and null comes back when nothing is found. An explicit
    /// argument must exist and its file name must equal one of the names, ignoring case.
    /// </summary>
    private static string FindJar(string[] args, params string[] names)
    {
        // an explicit argument first, so the defaults are overridable
        foreach (var name in names)
            foreach (var a in args)
                if (a.EndsWith(".jar", StringComparison.OrdinalIgnoreCase) && File.Exists(a) &&
                    string.Equals(Path.GetFileName(a), name, StringComparison.OrdinalIgnoreCase))
                    return a;
        // then a JAR/ folder, searched from the executable's directory going up
        string? dir = AppContext.BaseDirectory;
        // Searches the executable's directory and up to seven parents.
        for (int i = 0; i < 8 && dir != null; i++, dir = Path.GetDirectoryName(dir))
            foreach (var name in names)
            {
                var candidate = Path.Combine(dir, "JAR", name);
                if (File.Exists(candidate)) return candidate;
            }
        return null;
    }

    private static int ArgInt(string[] args, string name, int dflt)
    {
        // The first occurrence with a parsable value wins; a flag given as the last argument is
        // ignored.
        for (int i = 0; i + 1 < args.Length; i++)
            if (args[i] == name && int.TryParse(args[i + 1], out int v)) return v;
        return dflt;
    }

    private static string ArgStr(string[] args, string name, string dflt)
    {
        // The first occurrence wins, even if its value starts with "--"; a flag given as the last
        // argument is ignored.
        for (int i = 0; i + 1 < args.Length; i++)
            if (args[i] == name) return args[i + 1];
        return dflt;
    }

    // --inject "10:Enter,14:Right" / --shoot "25:title,30:menu" - frame numbers and the
    // text after each colon, grouped per frame
    private static Dictionary<int, List<string>> ParseFrames(string spec)
    {
        var map = new Dictionary<int, List<string>>();
        foreach (var item in spec.Split(',', StringSplitOptions.RemoveEmptyEntries))
        {
            int colon = item.IndexOf(':');
            // Items with no colon or a non-numeric frame are dropped. The text after the first
            // colon is kept whole, so "5:Pad:A" stores "Pad:A" for frame 5.
            if (colon >= 0 && int.TryParse(item[..colon], out int frame))
            {
                if (!map.TryGetValue(frame, out var list)) map[frame] = list = new List<string>();
                list.Add(item[(colon + 1)..]);
            }
        }
        return map;
    }

    // the command line, merged into the loaded settings (commands win for the session)
    private sealed class Run
    {
        public string SavePath;
        public string ResizeSpec;
        public int Scale;
        public int Octave;    // -1: the player's remembered melody offset
        public int QuitAfter; // -1: run until the window closes
        public int CrashAt;   // -1: no deliberate crash (the recovery-screen probe)
        public bool NoSound;
        public bool Fixed;
        public Dictionary<int, List<string>> Inject;
        public Dictionary<int, List<string>> Shoot;
        public Dictionary<int, List<string>> LaunchInject, LaunchShoot;
        public int LaunchQuitAfter;
        public DisplaySettings Settings;
        public InputBindings Bindings;
        public ModManager Mods;
        public bool ShowSplash;

        public string JarFor(int game)
        {
            // Tier 1 for Small, otherwise 0, falling back to the other tier. Main refuses to start
            // unless each game has at least one.
            int t = Settings.Resolution == GameSize.Small ? 1 : 0;
            return Jars[game - 1, t] ?? Jars[game - 1, 1 - t];
        }

        // one reader per game jar, opened once and shared by the launcher and the sessions
        public IAssets Original(int game)
        {
            string path = JarFor(game);
            // One reader per path, so the same jar is never opened twice.
            return _opened.TryGetValue(path, out var assets) ? assets : _opened[path] = new JarAssets(path);
        }

        public string[,] Jars = new string[2, 2]; // [game-1, resolution tier]

        private readonly Dictionary<string, JarAssets> _opened = new();
    }

    private enum SessionResult { BackToLauncher, CloseProgram, Crashed }
}
