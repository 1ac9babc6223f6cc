/*
 * Runs the launcher's menus in the already open raylib window and returns the number of the game
 * to start, or 0 to quit. Run's loop is the main and options screen, and each sub-screen
 * (controls, mods, splash) is its own blocking loop. Each loop reads input, applies any scripted
 * actions for the current frame, changes settings, syncs fullscreen and scale, draws, then calls
 * EndFrame to take scripted screenshots and advance the shared frame counter. Rows open
 * sub-screens by setting a flag, and Run acts on that flag at the top of its next iteration. Every
 * draw method stores its scale and offset in _k, _ox and _oy, and the next frame's mouse hit tests
 * read them back.
 */
using System.Numerics;
using System.Reflection;
using DalleVia.Core;
using Raylib_cs;
using static Raylib_cs.Raylib;

namespace DalleVia.Game;

/// <summary>The collection's front door: which game to play, plus the shared display settings.
/// A 320x290 menu drawn in the already open window.
/// Returns 1 or 2 to launch that game, with that window still open; 0 to end the program.</summary>
internal static class Launcher
{
    /// <summary>
    /// Logical menu size. All layout below is in these units and is multiplied by _k when drawn.
    /// </summary>
    public const int W0 = 320, H0 = 290;
    /// <summary>
    /// Main-menu row geometry, shared by Draw and the mouse hit test in Run so that clicks land on
    /// the drawn rows.
    /// </summary>
    const int RowH = 15, RowX = 30, RowW = 260, RowY = 58;

    /// <summary>
    /// Panel fills the row box, Hi marks the selected row and Sub colours secondary text.
    /// </summary>
    static readonly Color Bg = new(60, 179, 210, 255);
    static readonly Color Panel = new(99, 48, 0, 255);
    static readonly Color Hi = new(160, 90, 20, 255);
    static readonly Color Sub = new(255, 224, 160, 255);

    /// <summary>
    /// Scale and top-left offset from the last Draw* call. Mouse tests use them to map window
    /// pixels back to logical units. Example: at k=2 and offset (0,0), a mouse at (100,150) maps to
    /// (50,75).
    /// </summary>
    static float _k = 1f, _ox, _oy;
    /// <summary>
    /// Hover only moves the selection when the mouse has actually moved, so a resting pointer does
    /// not override keyboard or pad navigation.
    /// </summary>
    static Vector2 _lastMouse;

    // Gamepad sticks report analog movement, not button presses, so they edge-detect here.
    // First gamepad found wins: menus are single-player, and polling every pad flips a row per pad.
    static bool _padLast;
    /// <summary>
    /// Stick direction held on the previous poll, one slot per pad index 0–3.
    /// </summary>
    static readonly bool[] _stickLeft = new bool[4], _stickRight = new bool[4], _stickUp = new bool[4], _stickDown = new bool[4];
    /// <summary>The assembly version, else "?".</summary>
    public static readonly string Version;

    /// <summary>
    /// Builds "v" plus major.minor.build from the assembly version, or "v?" when the assembly
    /// carries none.
    /// </summary>
    static Launcher()
    {
        string? tag = typeof(Launcher).Assembly.GetName().Version is { } build
            ? $"{build.Major}.{build.Minor}.{build.Build}" : null;
        Version = "v" + (tag ?? "?");
    }

    // Collection logo for the launcher title, plus the optional intro card shown before it
    // (main's --splash flag).
    static Texture2D? _logo;
    /// <summary>
    /// Set on the first attempt, so a missing or unreadable logo is tried once and then the text
    /// title is drawn every frame.
    /// </summary>
    static bool _logoTried;

    /// <summary>
    /// Copies the embedded PNG into a byte array, decodes it, uploads it as a texture and frees the
    /// CPU-side image. It is called from Draw, so the window is already open.
    /// </summary>
    static Texture2D? Logo()
    {
        if (_logoTried) return _logo;
        _logoTried = true;
        try
        {
            using Stream? s = typeof(Launcher).Assembly.GetManifestResourceStream("collectionlogo.png");
            if (s == null) return null;
            using var ms = new MemoryStream();
            s.CopyTo(ms);
            var img = LoadImageFromMemory(".png", ms.ToArray());
            _logo = LoadTextureFromImage(img);
            UnloadImage(img);
        }
        catch (Exception e) when (e is IOException or InvalidOperationException) { _logo = null; }
        return _logo;
    }

    /// <summary>
    /// Frames drawn by any launcher screen since Run began. It is the key into _script and _shots.
    /// </summary>
    static int _frame;
    static int _quitAfter = -1;  // --quit-after: exit on this frame without a keypress

    /// <summary>
    /// Called after EndDrawing in every loop. It takes the screenshots tagged for the current
    /// frame, then advances the counter.
    /// </summary>
    static void EndFrame()
    {
        // Each tag becomes a file named shot_<tag>.png. Several tags on one frame give several
        // files.
        if (_shots != null && _shots.TryGetValue(_frame, out var s))
            foreach (string tag in s) TakeScreenshot("shot_" + tag + ".png");
        _frame++;
    }

    /// <summary>
    /// Both map a frame number to names. In _script the names are actions (Up, Down, Left, Right,
    /// Enter, Escape, One, F11) used as input. In _shots they are screenshot tags. Both are null
    /// when not supplied.
    /// </summary>
    static Dictionary<int, List<string>>? _script, _shots;

    /// <summary>
    /// Resets per-call state, optionally shows the splash, then loops until a game, Quit or Back is
    /// chosen. It also returns 0 when the window is asked to close or the --quit-after frame
    /// passes.
    /// </summary>
    public static int Run(DisplaySettings s, InputBindings bind, ModManager mods, Func<int, IAssets> original,
        Dictionary<int, List<string>>? script = null, Dictionary<int, List<string>>? shots = null,
        int quitAfter = -1, bool splash = false)
    {
        // Stored in statics because ModsScreen is entered from inside this loop and needs both.
        _mods = mods; _original = original;
        // Each visit starts on the first row.
        int sel = 0;
        // The frame counter restarts, so script and screenshot frame numbers count from the start
        // of each call.
        _frame = 0; _script = script; _shots = shots; _quitAfter = quitAfter;
        // Held across frames of this loop and handed by ref to ApplyWindowScale, which keeps its
        // state there.
        double uiScale = -1;
        if (splash) Splash(s);
        // Refreshes key state before the first poll so a key still down from the previous screen
        // is not read as a new press.
        PollInputEvents();
        while (!WindowShouldClose())
        {
            // Rebuilt every frame: the list depends on _options, and sub-screens can change what
            // rows show.
            var rows = Rows(s);
            // ControlsScreen runs to completion here. The rows are then rebuilt because settings
            // may have changed while it ran.
            if (_openControls != null) { ControlsScreen(s, bind, (BindingDevice)_openControls); _openControls = null; rows = Rows(s); }
            if (_openMods) { _openMods = false; ModsScreen(s); rows = Rows(s); }
            // Page sizes differ (4 rows on the main screen, 13 on the options page), so a
            // selection carried over is clamped.
            sel = Math.Clamp(sel, 0, rows.Count - 1);
            // Number keys launch a game only from the main screen.
            if (!_options && (IsKeyPressed(KeyboardKey.One) || IsKeyPressed(KeyboardKey.Kp1))) return 1;
            if (!_options && (IsKeyPressed(KeyboardKey.Two) || IsKeyPressed(KeyboardKey.Kp2))) return 2;
            if (IsKeyPressed(KeyboardKey.F11)) { s.Fullscreen = !s.Fullscreen; s.NotifyChanged(); }
            Nav nav = Poll();
            Rumble.Update();
            // Scripted actions override the polled input. When several name directions, the last
            // one wins, while "One" returns at once and "F11" toggles without touching nav.
            if (script != null && script.TryGetValue(_frame, out var acts))
                foreach (string a in acts)
                {
                    if (a == "One") return 1;
                    if (a == "F11") { s.Fullscreen = !s.Fullscreen; s.NotifyChanged(); continue; }
                    nav = a switch { "Up" => Nav.Up, "Down" => Nav.Down, "Left" => Nav.Left, "Right" => Nav.Right,
                        "Enter" => Nav.Select, "Escape" => Nav.Back, _ => nav };
                }
            switch (nav)
            {
                // Wraps around. With 4 rows, Up from row 0 gives (0+4-1)%4 = 3.
                case Nav.Up: sel = (sel + rows.Count - 1) % rows.Count; break;
                case Nav.Down: sel = (sel + 1) % rows.Count; break;
                // Toggle rows ignore the sign of the step, so Left flips them too. The game rows'
                // Change does nothing.
                case Nav.Left: rows[sel].Change(-1); break;
                // Right steps every row but the game picks, which wait for Enter.
                case Nav.Right: if (rows[sel].Slider || rows[sel].Game == 0) rows[sel].Change(+1); break;
                case Nav.Select:
                    // Game rows carry 1 or 2, and that number is what Run returns.
                    if (rows[sel].Game != 0) return rows[sel].Game;
                    if (rows[sel].Label == "Quit") return 0;
                    // A page's own Back row returns to the main screen; anything else toggles.
                    if (!Navigate(rows[sel].Label, ref sel))
                        { if (!rows[sel].Slider) rows[sel].Change(1); }
                    break;
                case Nav.Back:
                    // On the options page, Back returns to the main screen with Options selected.
                    // On the main screen it quits.
                    if (_options) { _options = false; sel = OptionsRow; }
                    else return 0;
                    break;
            }
            // Wheel down (negative) moves the selection down. The wheel clamps at the ends instead
            // of wrapping.
            float wheel = GetMouseWheelMove();
            if (wheel != 0) sel = Math.Clamp(sel + (wheel < 0 ? 1 : -1), 0, rows.Count - 1);
            Vector2 m = GetMousePosition();
            // Uses the previous frame's scale and offset, which Draw overwrites later in this
            // iteration.
            float dx = (m.X - _ox) / _k, dy = (m.Y - _oy) / _k;
            // Covers the highlight band (2 units past each side) and every row. Example: dy=80
            // gives (80-58)/15 = 1, so row 1.
            int hover = dx >= RowX - 2 && dx < RowX + RowW + 2 && dy >= RowY && dy < RowY + rows.Count * RowH
                ? (int)((dy - RowY) / RowH) : -1;
            if (hover >= 0)
            {
                // Only when the pointer moved, so keyboard selection survives a still mouse.
                if (m != _lastMouse) sel = hover;
                if (IsMouseButtonPressed(MouseButton.Left))
                {
                    sel = hover;
                    Row row = rows[hover];
                    // A click behaves like Select on the row under the pointer.
                    if (row.Game != 0) return row.Game;
                    if (row.Label == "Quit") return 0;
                    if (!Navigate(row.Label, ref sel))
                    {
                        // A slider click steps down on the left half of the row and up on the
                        // right, split at 30+130 = 160 units.
                        if (row.Slider) row.Change(dx < RowX + RowW / 2 ? -1 : 1);  // after Navigate so sel stays on the slider
                        else row.Change(1);
                    }
                }
            }
            _lastMouse = m;
            bool full = Program.SyncFullscreen(s);
            Program.ApplyWindowScale(s, W0, H0, full, ref uiScale);
            BeginDrawing();
            ClearBackground(Color.Black);
            Draw(s, rows, sel);
            EndDrawing();
            EndFrame();
            // Checked after EndFrame has advanced the counter. With quitAfter=0, frame 0 is drawn,
            // _frame becomes 1, and Run returns.
            if (_quitAfter >= 0 && _frame > _quitAfter) return 0;
        }
        // Reached when the window is asked to close.
        return 0;
    }

    /// <summary>Switches between the main screen and the options page; false for any other row.</summary>
    static bool Navigate(string label, ref int sel)
    {
        // Writes through ref so the caller's selection follows the page change.
        if (label == "Options") { _options = true; sel = 0; return true; }
        if (label == "Back") { _options = false; sel = OptionsRow; return true; }
        return false;
    }

    // One menu line: its label, the value shown on the right, what a step does to it,
    // whether it steps both ways, and the game it launches (0 for none).
    sealed record Row(string Label, Func<string> Value, Action<int> Change, bool Slider = false, int Game = 0);

    const int OptionsRow = 2;  // Options on the main screen, Back on the page: remember one, not three
    /// <summary>
    /// Picks which page Rows builds and which hints Draw shows. It also disables the number-key
    /// launch.
    /// </summary>
    static bool _options;
    static BindingDevice? _openControls;  // set by a row's Right to run ControlsScreen after the frame

    /// <summary>
    /// The control table has a label column CtlLabelW wide, and the rest is split equally between
    /// the binding columns.
    /// </summary>
    const int CtlRowH = 16, CtlX = 20, CtlW = 280, CtlY = 44, CtlLabelW = 76;

    // Mods: list model and launcher. _mods / _original are wired in Run.
    static ModManager _mods = null!;
    /// <summary>
    /// Passed to ModManager.Check when the mods screen opens.
    /// </summary>
    static Func<int, IAssets> _original = null!;
    /// <summary>
    /// Set by the Mods row, cleared and acted on at the top of Run's next iteration.
    /// </summary>
    static bool _openMods;
    /// <summary>
    /// Only ModRows mods are visible at once. ModsScreen scrolls through the rest with its top
    /// index.
    /// </summary>
    const int ModRows = 7, ModX = 20, ModY = 44, ModW = 280, ModH = 16;

    /// <summary>
    /// Builds a fresh row list. The lambdas capture s, so Value reads live settings and Change
    /// writes them and then calls NotifyChanged. Change gets -1 or +1: toggles ignore it, screen
    /// openers act only on a positive step, and Filter treats 0 as +1.
    /// </summary>
    static List<Row> Rows(DisplaySettings s)
    {
        // Options page. Its last row, Back, is handled by Navigate, not by its empty Change.
        if (_options) return new List<Row>
        {
            new("Movement", () => s.RevampedMovement ? "new" : "original",
                _ => { s.RevampedMovement = !s.RevampedMovement; s.NotifyChanged(); }),
            new("Vibration", () => s.Vibration ? "on" : "off",
                _ => { s.Vibration = !s.Vibration; s.NotifyChanged(); if (s.Vibration) Rumble.Pulse(100, 100); }),
            new("Mods", () => _mods.Disabled ? "off (--no-mods)" : _mods.Mods.Count == 0 ? "none found" : _mods.Mods.Count(_mods.IsEnabled) + " on", d => { if (d > 0) _openMods = true; }),
            new("Keyboard keys", () => "", d => { if (d > 0) _openControls = BindingDevice.Keyboard; }),
            new("Gamepad", () => "", d => { if (d > 0) _openControls = BindingDevice.Gamepad; }),
            new("Fullscreen", () => s.Fullscreen ? "on" : "off", _ => { s.Fullscreen = !s.Fullscreen; s.NotifyChanged(); }),
            new("Integer scale", () => s.IntegerScale ? "on" : "off", _ => { s.IntegerScale = !s.IntegerScale; s.NotifyChanged(); }),
            new("Resolution", () => s.Resolution == GameSize.Small ? "128x128" : "176x144 (best)",
                _ => { s.Resolution = s.Resolution == GameSize.Small ? GameSize.Large : GameSize.Small; s.NotifyChanged(); }),
            new("View", () => s.View == DisplayView.Extended ? "extended" : "original",
                _ => { s.View = s.View == DisplayView.Extended ? DisplayView.Original : DisplayView.Extended; s.NotifyChanged(); }),
            new("Filter", () => DisplaySettings.FilterName(s.Filter), d => s.StepFilter(d == 0 ? 1 : d), true),
            new("Ghosting", () => s.Ghosting ? "on" : "off", _ => { s.Ghosting = !s.Ghosting; s.NotifyChanged(); }),
            new("Sound", () => s.Volume + "%", d => { s.Volume = Math.Clamp(s.Volume + d * 5, 0, 100); s.NotifyChanged(); }, true),
            new("Back", () => "", _ => { }),
        };
        // Main screen. Options is index 2, the row OptionsRow returns to.
        return new List<Row>
        {
            new("Miki's World 1", () => "The Lost Tiara", _ => { }, false, 1),
            new("Miki's World 2", () => "The Storm Master", _ => { }, false, 2),
            new("Options", () => ">", _ => { }),
            new("Quit", () => "", _ => { }),
        };
    }

    /// <summary>
    /// Fits the logical menu into the window and centres it. Integer mode uses whole-number
    /// division with a minimum of 1: for 1000x700 that gives min(3,2) = 2, against about 2.41 when
    /// not integer. The offsets are floored to whole pixels.
    /// </summary>
    static void Draw(DisplaySettings s, List<Row> rows, int sel)
    {
        int sw = GetScreenWidth(), sh = GetScreenHeight();
        float k = s.IntegerScale ? Math.Max(1, Math.Min(sw / W0, sh / H0))
            : Math.Min((float)sw / W0, (float)sh / H0);
        float ox = MathF.Floor((sw - W0 * k) / 2), oy = MathF.Floor((sh - H0 * k) / 2);
        // Saved for the next frame's mouse hit test in Run.
        _k = k; _ox = ox; _oy = oy;
        var font = GetFontDefault();
        // The font follows the same filter choice as the game display.
        SetTextureFilter(font.Texture, s.UsesBilinear ? TextureFilter.Bilinear : TextureFilter.Point);
        // Sizes are rounded up so neighbouring rectangles leave no gaps at fractional scales.
        void Rect(float x, float y, float w, float h, Color c) =>
            DrawRectangle((int)(ox + x * k), (int)(oy + y * k), (int)MathF.Ceiling(w * k), (int)MathF.Ceiling(h * k), c);
        // Measures at drawn size and divides back by k to get logical width. Spacing is a tenth of
        // the font size, matching Text.
        float Width(string t, int size) => MeasureTextEx(font, t, size * k, size * k / 10).X / k;
        void Text(string t, float x, float y, int size, Color c) =>
            DrawTextEx(font, t, new Vector2(ox + x * k, oy + y * k), size * k, size * k / 10, c);
        void Centered(string t, float y, int size, Color c) => Text(t, (W0 - Width(t, size)) / 2, y, size, c);

        // Fills the whole logical area first. The bars beside it keep the black from
        // ClearBackground.
        Rect(0, 0, W0, H0, Bg);
        // Logo in the frame's top strip (the opaque area), between the Bg fill and the rows.
        if (Logo() is { } t)
        {
            SetTextureFilter(t, s.UsesBilinear ? TextureFilter.Bilinear : TextureFilter.Point);
            // Drawn at native size times k, centred horizontally, 4 units below the top.
            DrawTexturePro(t, new Rectangle(0, 0, t.Width, t.Height),
                new Rectangle(ox + (W0 - t.Width) / 2 * k, oy + 4 * k, t.Width * k, t.Height * k),
                Vector2.Zero, 0, Color.White);
        }
        else Centered("Miki's World", 6, 30, Color.White);

        // Border around the selection panel.
        Rect(RowX - 4, RowY - 4, RowW + 8, rows.Count * RowH + 8, Color.White);
        // Drawn one unit inside the white rectangle, leaving a one-unit white border.
        Rect(RowX - 3, RowY - 3, RowW + 6, rows.Count * RowH + 6, Panel);

        for (int i = 0; i < rows.Count; i++)
        {
            float ry = RowY + i * RowH;
            // The band is RowH-1 tall, so a one-unit gap separates consecutive highlights.
            if (i == sel) Rect(RowX - 2, ry, RowW + 4, RowH - 1, Hi);
            Row row = rows[i];
            Text(row.Game != 0 ? "Play  " + row.Label : row.Label, RowX + 4, ry + 4, 10, Color.White);
            // Evaluated at draw time, so a change made earlier this frame already shows.
            string val = row.Value();
            if (val.Length != 0)
            {
                // Sliders get their arrows back; ON/OFF gets them only on the selected row.
                string shown = row.Game != 0 || row.Label == "Options" ? val
                    : row.Slider || i == sel ? "< " + val + " >" : val;
                // Right-aligned 4 units inside the row's right edge.
                Text(shown, (RowX + RowW - 4) - Width(shown, 10), ry + 4, 10, row.Game != 0 ? Sub : Color.White);
            }
        }
        // Bottom-right corner in a translucent version of Sub.
        Text(Version, W0 - Width(Version, 8) - 4, H0 - 11, 8, new(255, 224, 160, 140));

        // Hints follow whichever device Poll last saw input from.
        if (_padLast)
        {
            // Gamepad letters follow the shared convention: A select, B quit.
            Centered("D-pad: choose                  A: select", 266, 10, Sub);
            Centered(_options ? "Start: select     B: back" : "Start: select     B: quit", 277, 10, Sub);
        }
        else
        {
            Centered("Arrows: choose                  Enter: select", 266, 10, Sub);
            Centered(_options ? "F11: fullscreen     Esc: back" : "1 / 2: play     F11: fullscreen     Esc: quit", 277, 10, Sub);
        }
    }

    /// <summary>
    /// Poll returns at most one of these per frame.
    /// </summary>
    enum Nav { None, Up, Down, Left, Right, Select, Back }

    /// <summary>
    /// The keyboard takes priority, and the gamepad is read only when no key navigated. _padLast
    /// changes only when a device produced input, so hints stay on the last device used.
    /// </summary>
    static Nav Poll()
    {
        Nav key = KeyNav();
        if (key != Nav.None) { _padLast = false; return key; }
        Nav pad = PadNav();
        if (pad != Nav.None) _padLast = true;
        return pad;
    }

    static Nav KeyNav()
    {
        // Arrows and WASD also fire on key repeat, so holding them scrolls. Select and Back fire
        // on the press only.
        static bool K(KeyboardKey k) => IsKeyPressed(k) || IsKeyPressedRepeat(k);
        if (K(KeyboardKey.Up) || K(KeyboardKey.W)) return Nav.Up;
        if (K(KeyboardKey.Down) || K(KeyboardKey.S)) return Nav.Down;
        if (K(KeyboardKey.Left) || K(KeyboardKey.A)) return Nav.Left;
        if (K(KeyboardKey.Right) || K(KeyboardKey.D)) return Nav.Right;
        if (IsKeyPressed(KeyboardKey.Enter) || IsKeyPressed(KeyboardKey.KpEnter) || IsKeyPressed(KeyboardKey.Space)) return Nav.Select;
        if (IsKeyPressed(KeyboardKey.Escape)) return Nav.Back;
        return Nav.None;
    }

    static Nav PadNav()
    {
        // Returns on the first pad that produced anything, so pads after it are not read that
        // frame.
        for (int p = 0; p < 4; p++)
        {
            if (!IsGamepadAvailable(p)) continue;
            float x = GetGamepadAxisMovement(p, GamepadAxis.LeftX), y = GetGamepadAxisMovement(p, GamepadAxis.LeftY);
            // Threshold 0.6 on each axis. Negative y is up.
            bool l = x < -0.6f, r = x > 0.6f, u = y < -0.6f, d = y > 0.6f;
            // A direction counts only on the frame it first crosses the threshold, checked in the
            // order Left, Right, Up, Down. A stick held left for many frames gives one Left.
            Nav stick = l && !_stickLeft[p] ? Nav.Left : r && !_stickRight[p] ? Nav.Right : u && !_stickUp[p] ? Nav.Up : d && !_stickDown[p] ? Nav.Down : Nav.None;
            // Updated before returning so a held stick does not repeat.
            _stickLeft[p] = l; _stickRight[p] = r; _stickUp[p] = u; _stickDown[p] = d;
            if (stick != Nav.None) return stick;
            if (IsGamepadButtonPressed(p, GamepadButton.LeftFaceUp)) return Nav.Up;
            if (IsGamepadButtonPressed(p, GamepadButton.LeftFaceDown)) return Nav.Down;
            if (IsGamepadButtonPressed(p, GamepadButton.LeftFaceLeft)) return Nav.Left;
            if (IsGamepadButtonPressed(p, GamepadButton.LeftFaceRight)) return Nav.Right;
            // Select is the bottom face button or the right middle button. Back is the right face
            // button.
            if (IsGamepadButtonPressed(p, GamepadButton.RightFaceDown) || IsGamepadButtonPressed(p, GamepadButton.MiddleRight)) return Nav.Select;
            if (IsGamepadButtonPressed(p, GamepadButton.RightFaceRight)) return Nav.Back;
        }
        return Nav.None;
    }

    /// <summary>
    /// Edits the bindings for one device in a table of action rows plus a final Reset row, each
    /// action with selectable binding columns. Select or a click arms capture, and the next key or
    /// button becomes the binding for the selected action and column. Back or right-click returns
    /// to Run.
    /// </summary>
    static void ControlsScreen(DisplaySettings s, InputBindings bind, BindingDevice device)
    {
        var actions = InputBindings.Actions;
        int n = actions.Length + 1;  // plus Reset
        int sel = 0, col = 0;
        bool capturing = false;
        // Frame number up to which "Defaults restored" shows, set 90 frames after a reset.
        long toast = 0;
        double uiScale = -1;
        PollInputEvents();
        while (!WindowShouldClose())
        {
            if (IsKeyPressed(KeyboardKey.F11)) { s.Fullscreen = !s.Fullscreen; s.NotifyChanged(); }
            // This frame's scripted actions. During capture, the first one stands in for the
            // pressed input.
            string[] script = _script != null && _script.TryGetValue(_frame, out var acts) ? acts.ToArray() : Array.Empty<string>();
            if (capturing)
            {
                // Escape cancels a key capture, Start a button capture.
                string? key = device == BindingDevice.Keyboard ? CaptureKey() : DevicePoller.PressedPadInput();
                key ??= script.Length != 0 ? script[0] : null;
                // Any input ends capture. The device's cancel input (Escape or Start) is not
                // stored, and anything else replaces the selected slot.
                if (key != null) { capturing = false; if (key != (device == BindingDevice.Keyboard ? "Escape" : "Start")) bind.Set(device, actions[sel], col, key); }
            }
            else
            {
                Nav nav = Poll();
                foreach (string a in script)
                    nav = a switch { "Up" => Nav.Up, "Down" => Nav.Down, "Left" => Nav.Left, "Right" => Nav.Right,
                        "Enter" => Nav.Select, "Escape" => Nav.Back, _ => nav };
                // Backspace, Delete or any pad's left face button clears the selected slot.
                bool clearKey = IsKeyPressed(KeyboardKey.Backspace) || IsKeyPressed(KeyboardKey.Delete);
                for (int p = 0; p < 4; p++)
                    if (IsGamepadAvailable(p) && IsGamepadButtonPressed(p, GamepadButton.RightFaceLeft)) clearKey = true;
                switch (nav)
                {
                    case Nav.Up: sel = (sel + n - 1) % n; break;
                    case Nav.Down: sel = (sel + 1) % n; break;
                    // The column index flips between 0 and 1.
                    case Nav.Left: case Nav.Right: col = 1 - col; break;
                    case Nav.Select:
                        // The row after the last action is Reset.
                        if (sel == actions.Length) { bind.Reset(device); toast = _frame + 90; }
                        else { capturing = true; BeginCapture(); }
                        break;
                    case Nav.Back: Leave(); return;
                }
                // Applied after navigation, so it clears the slot selected this frame. Nothing
                // happens on the Reset row.
                if (clearKey && sel < actions.Length) bind.Clear(device, actions[sel], col);
            }
            Vector2 m = GetMousePosition();
            float dx = (m.X - _ox) / _k, dy = (m.Y - _oy) / _k;
            int hover = dx >= CtlX && dx < CtlX + CtlW && dy >= CtlY && dy < CtlY + n * CtlRowH
                ? (int)((dy - CtlY) / CtlRowH) : -1;
            // While capturing, the mouse does not move the selection, and a left click only
            // cancels the capture.
            if (hover >= 0 && !capturing)
            {
                // Picks the column by which half of the binding area the pointer is in, split at
                // 20+76+102 = 198 units.
                int hc = dx >= CtlX + CtlLabelW + (CtlW - CtlLabelW) / 2 ? 1 : 0;
                if (m != _lastMouse) { sel = hover; col = hc; }
                if (IsMouseButtonPressed(MouseButton.Left))
                {
                    sel = hover; col = hc;
                    if (sel == actions.Length) { bind.Reset(device); toast = _frame + 90; }
                    else { capturing = true; BeginCapture(); }
                }
            }
            else if (capturing && IsMouseButtonPressed(MouseButton.Left)) capturing = false;
            // Right-click backs out one level: first out of capture, then off the screen.
            if (IsMouseButtonPressed(MouseButton.Right))
            {
                if (capturing) capturing = false;
                else { Leave(); return; }
            }
            _lastMouse = m;
            bool full = Program.SyncFullscreen(s);
            Program.ApplyWindowScale(s, W0, H0, full, ref uiScale);
            BeginDrawing();
            ClearBackground(Color.Black);
            DrawControlsScreen(s, bind, device, sel, col, capturing, _frame < toast);
            EndDrawing();
            EndFrame();
            // Returns to Run, whose loop then checks the same frame limit and returns 0.
            if (_quitAfter >= 0 && _frame > _quitAfter) return;
        }
    }

    /// <summary>Leaves a sub-screen. Refreshes the key state before that first poll, or the same
    /// frame that opened us reads as a fresh keypress and sends us straight back in.</summary>
    static void Leave()
    {
        // EndFrame also advances _frame, so scripted actions aimed at the closing frame are not
        // read again.
        PollInputEvents();
        EndFrame();
    }

    /// <summary>
    /// Empties raylib's queue of pressed keys so the key that armed capture is not taken as the new
    /// binding, then readies the pad side through DevicePoller.
    /// </summary>
    static void BeginCapture()
    {
        while (GetKeyPressed() != 0) { }
        DevicePoller.PrimePadCapture();
    }

    /// <summary>
    /// Null while no key is queued, so capture waits frame after frame.
    /// </summary>
    static string? CaptureKey()
    {
        int k = GetKeyPressed();
        return k != 0 ? DevicePoller.KeyName((KeyboardKey)k) : null;
    }

    /// <summary>
    /// Uses the same scale and centring as Draw and stores them for ControlsScreen's hit test.
    /// </summary>
    static void DrawControlsScreen(DisplaySettings s, InputBindings bind, BindingDevice device,
        int row, int col, bool capturing, bool restored)
    {
        int sw = GetScreenWidth(), sh = GetScreenHeight();
        float k = s.IntegerScale ? Math.Max(1, Math.Min(sw / W0, sh / H0))
            : Math.Min((float)sw / W0, (float)sh / H0);
        float ox = MathF.Floor((sw - W0 * k) / 2), oy = MathF.Floor((sh - H0 * k) / 2);
        _k = k; _ox = ox; _oy = oy;
        var font = GetFontDefault();
        void Rect(float x, float y, float w, float h, Color c) =>
            DrawRectangle((int)(ox + x * k), (int)(oy + y * k), (int)MathF.Ceiling(w * k), (int)MathF.Ceiling(h * k), c);
        float Width(string t, int size) => MeasureTextEx(font, t, size * k, size * k / 10).X / k;
        void Text(string t, float x, float y, int size, Color c) =>
            DrawTextEx(font, t, new Vector2(ox + x * k, oy + y * k), size * k, size * k / 10, c);
        void Centered(string t, float y, int size, Color c) => Text(t, (W0 - Width(t, size)) / 2, y, size, c);

        SetTextureFilter(font.Texture, s.UsesBilinear ? TextureFilter.Bilinear : TextureFilter.Point);
        Rect(0, 0, W0, H0, Bg);
        Centered(device == BindingDevice.Keyboard ? "Keyboard keys" : "Gamepad", 12, 20, Color.White);
        var actions = InputBindings.Actions;
        Rect(CtlX - 4, CtlY - 4, CtlW + 8, (actions.Length + 1) * CtlRowH + 8, Color.White);
        Rect(CtlX - 3, CtlY - 3, CtlW + 6, (actions.Length + 1) * CtlRowH + 6, Panel);
        // With the current constants, each column is (280-76)/2 = 102 units wide, starting at x =
        // 96.
        float ctlBase = CtlX + CtlLabelW, colW = (CtlW - CtlLabelW) / 2f;  // two columns share what is left of the panel
        for (int i = 0; i <= actions.Length; i++)
        {
            float ry = CtlY + i * CtlRowH;
            if (i == actions.Length)
            {
                if (row == i) Rect(CtlX - 2, ry, CtlW + 4, CtlRowH - 1, Hi);
                Text("Reset to defaults", CtlX + 4, ry + 4, 10, row == i ? Color.White : new(255, 144, 144, 255));
                continue;
            }
            Text(InputBindings.Label(actions[i]), CtlX + 4, ry + 4, 10, Sub);
            for (int c = 0; c < InputBindings.Slots; c++)
            {
                float x = ctlBase + c * colW;
                bool cur = i == row && c == col;
                // The cell waiting for input is drawn in red-orange instead of the normal
                // highlight.
                if (cur) Rect(x - 2, ry, colW, CtlRowH - 1, capturing ? new(200, 60, 20, 255) : Hi);
                Text(cur && capturing ? "..." : InputBindings.Short(bind.Get(device, actions[i], c)), x + 2, ry + 4, 10, Color.White);
            }
        }
        // The footer shows, in priority order, the reset notice, the capture prompt, then hints
        // for the device in use.
        Centered(restored ? "Defaults restored"
            : capturing ? device == BindingDevice.Keyboard ? "Press a key  (Esc: cancel)" : "Press a button  (Start: cancel)"
            : device == BindingDevice.Gamepad && _padLast ? "A: change     X: clear     B: back" : "Enter: change     Backspace: clear     Esc: back", 276, 10, Sub);
    }

    // -- Mods -------------------------------------------------------------------------------------

    static void ModsScreen(DisplaySettings s)
    {
        // Rescans mods and runs ModManager.Check once per visit. Its notes are keyed by mod id,
        // logged a line each, and reused for every frame's drawing.
        _mods.Refresh();
        var notes = _mods.Mods.ToDictionary(m => m.Id, m => ModManager.Check(m, _original));  // once per visit
        foreach (var (id, ns) in notes) foreach (string n in ns) LogConsole.Log($"mod {id}: {n}");
        // top is the index of the first visible mod.
        int sel = 0, top = 0;
        double uiScale = -1;
        PollInputEvents();
        while (!WindowShouldClose())
        {
            var list = _mods.Mods;
            if (IsKeyPressed(KeyboardKey.F11)) { s.Fullscreen = !s.Fullscreen; s.NotifyChanged(); }
            string[] script = _script != null && _script.TryGetValue(_frame, out var acts) ? acts.ToArray() : Array.Empty<string>();
            Nav nav = Poll();
            foreach (string a in script)
                nav = a switch { "Up" => Nav.Up, "Down" => Nav.Down, "Left" => Nav.Left, "Right" => Nav.Right,
                    "Enter" => Nav.Select, "Escape" => Nav.Back, _ => nav };
            // With no mods, only Back does anything.
            if (list.Count > 0)
            {
                sel = Math.Clamp(sel, 0, list.Count - 1);
                switch (nav)
                {
                    case Nav.Up: sel = (sel + list.Count - 1) % list.Count; break;
                    case Nav.Down: sel = (sel + 1) % list.Count; break;
                    case Nav.Select: _mods.SetEnabled(list[sel], !_mods.IsEnabled(list[sel])); break;
                    // The list is the priority order: the row follows its mod.
                    case Nav.Left: _mods.Move(list[sel], -1); sel = Math.Max(0, sel - 1); break;
                    // The selection follows the moved mod, held inside the list bounds.
                    case Nav.Right: _mods.Move(list[sel], +1); sel = Math.Min(list.Count - 1, sel + 1); break;
                }
            }
            if (nav == Nav.Back) { Leave(); return; }
            // Keep the selection on screen: scroll when it leaves the window.
            if (sel < top) top = sel;
            // Example: with 7 visible rows, top 0 and sel 9, top becomes 3, showing mods 3 to 9.
            if (sel >= top + ModRows) top = sel - ModRows + 1;
            // Clicks reach any visible row.
            Vector2 m = GetMousePosition();
            float dx = (m.X - _ox) / _k, dy = (m.Y - _oy) / _k;
            // Adds top, so the hit index is a list index. The height is capped at the number of
            // mods, so empty slots take no clicks.
            int hover = dx >= ModX && dx < ModX + ModW && dy >= ModY && dy < ModY + Math.Min(ModRows, list.Count) * ModH
                ? top + (int)((dy - ModY) / ModH) : -1;
            if (hover >= 0 && hover < list.Count)
            {
                if (m != _lastMouse) sel = hover;
                // A click selects and toggles in one step.
                if (IsMouseButtonPressed(MouseButton.Left)) { sel = hover; _mods.SetEnabled(list[hover], !_mods.IsEnabled(list[hover])); }
            }
            float wheel = GetMouseWheelMove();
            if (wheel != 0 && list.Count > 0) sel = Math.Clamp(sel + (wheel < 0 ? 1 : -1), 0, list.Count - 1);
            if (IsMouseButtonPressed(MouseButton.Right)) { Leave(); return; }
            _lastMouse = m;
            bool full = Program.SyncFullscreen(s);
            Program.ApplyWindowScale(s, W0, H0, full, ref uiScale);
            BeginDrawing();
            ClearBackground(Color.Black);
            DrawMods(s, list, notes, sel, top);
            EndDrawing();
            EndFrame();
            if (_quitAfter >= 0 && _frame > _quitAfter) return;
        }
    }

    /// <summary>Which game a mod is for: its number, or both.</summary>
    static string GameTag(ModInfo m) => m.Game != 0 ? m.Game.ToString() : "1+2";

    /// <summary>
    /// Uses the same scale maths as Draw. It draws the visible mod rows, a detail block for the
    /// selected mod, or the search folders when the list is empty.
    /// </summary>
    static void DrawMods(DisplaySettings s, List<ModInfo> list, Dictionary<string, List<string>> notes, int sel, int top)
    {
        int sw = GetScreenWidth(), sh = GetScreenHeight();
        float k = s.IntegerScale ? Math.Max(1, Math.Min(sw / W0, sh / H0))
            : Math.Min((float)sw / W0, (float)sh / H0);
        float ox = MathF.Floor((sw - W0 * k) / 2), oy = MathF.Floor((sh - H0 * k) / 2);
        _k = k; _ox = ox; _oy = oy;
        var font = GetFontDefault();
        void Rect(float x, float y, float w, float h, Color c) =>
            DrawRectangle((int)(ox + x * k), (int)(oy + y * k), (int)MathF.Ceiling(w * k), (int)MathF.Ceiling(h * k), c);
        float Width(string t, int size) => MeasureTextEx(font, t, size * k, size * k / 10).X / k;
        void Text(string t, float x, float y, int size, Color c) =>
            DrawTextEx(font, t, new Vector2(ox + x * k, oy + y * k), size * k, size * k / 10, c);
        void Centered(string t, float y, int size, Color c) => Text(t, (W0 - Width(t, size)) / 2, y, size, c);

        // Trims one character at a time until the text plus "..." fits in max units, keeping at
        // least one character.
        string Fit(string t, float max, int size)
        {
            if (Width(t, size) <= max) return t;
            while (t.Length > 1 && Width(t + "...", size) > max) t = t[..^1];
            return t + "...";
        }

        SetTextureFilter(font.Texture, s.UsesBilinear ? TextureFilter.Bilinear : TextureFilter.Point);
        Rect(0, 0, W0, H0, Bg);
        Centered("Mods", 12, 20, Color.White);
        Rect(ModX - 4, ModY - 4, ModW + 8, ModRows * ModH + 8, Color.White);
        Rect(ModX - 3, ModY - 3, ModW + 6, ModRows * ModH + 6, Panel);

        if (list.Count == 0)
        {
            Text("No mods found. Put a folder per mod in:", ModX + 4, 48, 10, Color.White);
            int r = 0;
            // Each default mod folder gets its own line, 12 units apart, cut to fit the panel.
            foreach (string root in ModManager.DefaultRoots(AppContext.BaseDirectory))
                Text(Fit(root, 272, 8), ModX + 4, 66 + 12 * r++, 8, Sub);
        }

        // Draws at most ModRows mods, starting at top.
        for (int i = 0; i < ModRows && top + i < list.Count; i++)
        {
            var m = list[top + i];
            float ry = ModY + i * ModH;
            if (top + i == sel) Rect(ModX - 2, ry, ModW + 4, ModH - 1, Hi);
            bool on = _mods.IsEnabled(m);
            Text(on ? "[x]" : "[ ]", ModX + 4, ry + 4, 10, on ? new(160, 255, 160, 255) : Color.White);
            Text(Fit(m.Name, 190, 10), ModX + 28, ry + 4, 10, Color.White);
            // Reads e.g. "G1" or "G1+2", with "  !n" appended when Check produced n notes.
            string tag = "G" + GameTag(m) + (notes[m.Id].Count > 0 ? $"  !{notes[m.Id].Count}" : "");
            Text(tag, ModX + ModW - 4 - Width(tag, 10), ry + 4, 10, notes[m.Id].Count > 0 ? new(255, 200, 120, 255) : Sub);
        }

        // The selected mod's whole story: where it came from, what it does, and (in full) why it
        // is not running. Logs hold the same lines, a line each, for anyone reporting a problem.
        if (list.Count > 0)
        {
            // Clamped again because the list can shrink between the input step and drawing.
            var m = list[Math.Clamp(sel, 0, list.Count - 1)];
            float y = 166;
            // Either part can be empty. When both are empty, the line is skipped.
            string who = (m.Author.Length > 0 ? "by " + m.Author : "") + (m.Version.Length > 0 ? "  v" + m.Version : "");
            if (who.Length > 0) Text(Fit(who, 280, 8), ModX, y, 8, Sub);
            if (m.Description.Length > 0) Text(Fit(m.Description, 280, 8), ModX, y + 11, 8, Color.White);
            var ns = notes[m.Id];
            // Up to three notes are shown, then a count of the rest.
            for (int i = 0; i < Math.Min(3, ns.Count); i++)
                Text(Fit("! " + ns[i], 280, 8), ModX, y + 24 + 11 * i, 8, new(255, 200, 120, 255));
            if (ns.Count > 3)
                Text($"... and {ns.Count - 3} more (see --logs)", ModX, y + 24 + 3 * 11, 8, new(255, 200, 120, 255));
        }
        Centered("Enter: on/off     Left/Right: priority     Esc: back", 276, 8, Sub);
    }

    // --splash: an intro card before the launcher. Any key, click or gamepad button skips it,
    // and so does the timer.
    /// <summary>How long --splash holds the card.</summary>
    public const double SplashSeconds = 2.5;

    /// <summary>
    /// Loads the embedded card the same way as Logo and returns without showing anything if it is
    /// missing or unreadable. It then draws until input, a scripted action or SplashSeconds ends
    /// it, and frees the texture afterwards.
    /// </summary>
    static void Splash(DisplaySettings s)
    {
        Texture2D t;
        try
        {
            using Stream? stream = typeof(Launcher).Assembly.GetManifestResourceStream("splash.png");
            if (stream == null) return;
            using var ms = new MemoryStream();
            stream.CopyTo(ms);
            var img = LoadImageFromMemory(".png", ms.ToArray());
            t = LoadTextureFromImage(img);
            UnloadImage(img);
        }
        catch (Exception e) when (e is IOException or InvalidOperationException) { return; }
        double start = GetTime();
        double uiScale = -1;
        while (!WindowShouldClose())
        {
            if (IsKeyPressed(KeyboardKey.F11)) { s.Fullscreen = !s.Fullscreen; s.NotifyChanged(); }
            // Any key, mouse button or gamepad button skips the card.
            bool skip = GetKeyPressed() != 0 || IsMouseButtonPressed(MouseButton.Left)
                || IsMouseButtonPressed(MouseButton.Right) || GetGamepadButtonPressed() != 0;
            if (_script != null && _script.TryGetValue(_frame, out var acts) && acts.Count > 0) skip = true;  // any scripted key dismisses it
            if (skip || GetTime() - start >= SplashSeconds) break;
            bool full = Program.SyncFullscreen(s);
            Program.ApplyWindowScale(s, W0, H0, full, ref uiScale);
            int sw = GetScreenWidth(), sh = GetScreenHeight();
            // Scaled to the card's own size, not the menu's. Example: a 160x144 card in a 700x500
            // window fits at about 3.47, or floor 3 in integer mode, giving 480x432 centred at
            // (110,34).
            float k = s.IntegerScale ? Math.Max(1, Math.Min((float)sw / t.Width, (float)sh / t.Height))
                : Math.Min((float)sw / t.Width, (float)sh / t.Height);
            if (s.IntegerScale) k = MathF.Max(1, MathF.Floor(k));
            float w = t.Width * k, h = t.Height * k;
            // Per frame, not once, so a filter changed in the launcher lands on the card.
            SetTextureFilter(t, s.UsesBilinear ? TextureFilter.Bilinear : TextureFilter.Point);
            BeginDrawing();
            ClearBackground(Color.Black);
            DrawTexturePro(t, new Rectangle(0, 0, t.Width, t.Height),
                new Rectangle(MathF.Floor((sw - w) / 2), MathF.Floor((sh - h) / 2), w, h),
                Vector2.Zero, 0, Color.White);
            EndDrawing();
            EndFrame();
        }
        // Runs after a skip, the timer or a close request. The early returns above happen before a
        // texture exists.
        UnloadTexture(t);
    }
}
