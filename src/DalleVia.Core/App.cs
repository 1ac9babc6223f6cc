/*
 * Runs the whole program as a screen state machine around one INorsalorGame: splash, title, the
 * menu, forms such as help, scores and options, high-score name entry, control rebinding and play.
 * The host calls Update(dt) to advance time and the game, and Draw(canvas) to paint. Draw also
 * rebuilds a list of clickable areas, and the pointer methods test against that list, so a pointer
 * always acts on the last frame drawn. Key, Back, wheel and pointer input go first to an open
 * debug panel, then to the live filter preview, then to the current screen. Screen, menu, capture
 * and timer fields are shared by input, update and drawing. High scores and the bonus flag are
 * written back through IStorage; settings and binding changes only raise a "Saved." note when the
 * options form closes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace DalleVia.Core
{
    /// <summary>The whole program: navigation, menus, the game host, score entry and options.</summary>
    public sealed class App
    {
        /// <summary>
        /// Returned by Context, so the host can tell whether input is for menus, for a scene being
        /// shown, or for play.
        /// </summary>
        public enum InputContext { Menu, Scene, Gameplay }

        /// <summary>
        /// _screen holds one of these, and _formReturn keeps the one a form goes back to when it
        /// closes.
        /// </summary>
        private enum Screen { Splash, Title, Help, About, HighScores, NameEntry, Options, ControlsKeyboard, ControlsPad, Game }

        private readonly IStorage _storage;
        /// <summary>
        /// Comes from storage.Load(), or is a new SaveData when that returns null, and is saved
        /// whole after the bonus flag changes, after a name is entered, and after scores are
        /// cleared.
        /// </summary>
        private readonly SaveData _save;
        /// <summary>
        /// Every call in this class uses table 0 of this hall of fame.
        /// </summary>
        private readonly HallOfFame _hof;
        /// <summary>
        /// Wraps the host given to the constructor: sound is enabled only while volume is above
        /// zero, and vibration only while the setting is on and the last input came from a gamepad.
        /// </summary>
        private readonly SettingsHost _host;
        private readonly INorsalorGame _game;
        private readonly AppInfo _info;
        private readonly DisplaySettings _set;
        private readonly InputBindings _bind;
        /// <summary>
        /// Set only by the last menu item and never cleared here; the host reads it to close the
        /// program.
        /// </summary>
        public bool WantsExit { get; private set; }

        /// <summary>Which kind of input was read last, used to pick which glyph to draw and how the help reads.</summary>
        public BindingDevice LastDevice { get; set; } = BindingDevice.Keyboard;
        /// <summary>
        /// Picks gamepad wording such as "Press any button" or "[A]" over keyboard wording.
        /// </summary>
        private bool Pad => LastDevice == BindingDevice.Gamepad;
        /// <summary>
        /// W and H are the fixed screen size that all layout uses; the view can be larger than
        /// this, and Draw centres the screen inside it.
        /// </summary>
        private int W => _game.ScreenWidth;
        private int H => _game.ScreenHeight;
        /// <summary>
        /// _optSel and _optTop are the selected row and the first visible row of the options list;
        /// _menuTop is the first visible menu row, moved by Scroll while drawing.
        /// </summary>
        private int _optSel, _optTop, _menuTop;

        /// <summary>
        /// Builds a Game from the assets, the wrapped host and the seed, with the DalleVia1 app
        /// info and the default settings and bindings.
        /// </summary>
        public App(IAssets assets, IGameHost host, IStorage storage, long seed)
            : this(h => new Game(assets, h, seed), assets, host, storage, AppInfo.DalleVia1) { }

        /// <summary>
        /// Handed to the game in the constructor, so the game reads the same flags that the debug
        /// panel toggles.
        /// </summary>
        public DebugSettings Debug { get; } = new DebugSettings();
        /// <summary>
        /// _settingsDirty is set by the Changed events of the settings and bindings, and cleared
        /// when the options form opens and again once the note has been shown on closing it.
        /// </summary>
        private bool _debugOpen, _settingsDirty;
        private int _debugSel;
        /// <summary>
        /// The text of the corner note; ShowNote replaces it each time it is used.
        /// </summary>
        private string _note = "Saved.";
        /// <summary>
        /// How long, in milliseconds, select must be held on the scores screen before the table is
        /// cleared.
        /// </summary>
        private const int ScoreClearMs = 3000;
        /// <summary>
        /// Deadlines measured on _ms: the corner note is drawn while _ms is below _savedUntil, and
        /// the "Defaults restored" footer while _ms is below _resetShownUntil.
        /// </summary>
        private int _savedUntil, _resetShownUntil;
        /// <summary>
        /// Set once a hold has cleared the scores, so the hold does not clear them again and the
        /// following release does not also close the form.
        /// </summary>
        private bool _scoreCleared;
        /// <summary>
        /// True while the filter is previewed over the live game; only the Filter row sets it, and
        /// only when options were opened from the game screen.
        /// </summary>
        private bool _filterLive;

        // The cursor on the controls screen: the action row (or the Reset row) and which of its two slots.
        private int _ctrlRow, _ctrlCol;

        /// <summary>Set while a high-score name is being typed, so keys type rather than play.</summary>
        public bool InNameEntry => _screen == Screen.NameEntry;
        public string EnteredName => _name;

        /// <summary>A control is listening for its next keypress, so every key must go to it and nowhere else.</summary>
        public bool CapturingInput => _capturing;
        /// <summary>
        /// Becomes true only while the cursor is on an action row, so Actions[_ctrlRow] is always
        /// in range while it is set.
        /// </summary>
        private bool _capturing;

        /// <summary>Keyboard binding while the keyboard screen is up, gamepad binding while that one is.</summary>
        public BindingDevice CaptureDevice => _screen == Screen.ControlsPad
            ? BindingDevice.Gamepad : BindingDevice.Keyboard;

        /// <summary>
        /// Ignores input unless a slot is listening, the device matches the screen shown, and the
        /// name is not empty, so an empty name keeps it listening. The name is stored into the slot
        /// under the cursor, and listening stops.
        /// </summary>
        public void CaptureInput(BindingDevice device, string name)
        {
            if (!_capturing || device != CaptureDevice || string.IsNullOrEmpty(name)) return;
            _bind.Set(device, InputBindings.Actions[_ctrlRow], _ctrlCol, name);
            _capturing = false;
        }

        /// <summary>
        /// Lets the host stop listening, for example on Escape or Start, as the footer text on the
        /// controls screen says.
        /// </summary>
        public void CancelCapture() => _capturing = false;

        /// <summary>Key repeat is ignored everywhere except the points where holding it has something to change.</summary>
        public bool AcceptsRepeat =>
            _debugOpen || _filterLive || _screen == Screen.Options
            || _screen == Screen.ControlsKeyboard || _screen == Screen.ControlsPad;

        public int ScreenWidth => _game.ScreenWidth;
        public int ScreenHeight => _game.ScreenHeight;

        /// <summary>
        /// Internal read-outs of private state for code outside this class; the ones that return
        /// lists rebuild the menu, debug or option rows on each call.
        /// </summary>
        internal string DebugScreen => _screen.ToString();
        internal bool DebugMenuOpen => _menuOpen;
        internal List<string> DebugMenuLabels() => MenuItems().ConvertAll(i => i.Label);
        internal string DebugName => _name;
        internal bool DebugVibrationAllowed => _host.VibrationAllowed();
        internal int DebugScoreHighlight => _scoreHighlight;
        internal int DebugMenuSelected => _menuSel;
        internal List<string> DebugDebugRows() => DebugRows().ConvertAll(r => r.Label);
        internal (int sel, int top) DebugOptionsScroll => (_optSel, _optTop);

        /// <summary>
        /// The click areas registered by the last Draw, in screen coordinates.
        /// </summary>
        internal List<(int x, int y, int w, int h)> DebugHits() =>
            _hits.ConvertAll(h => (h.X, h.Y, h.W, h.H));

        internal string DebugHelp() => HelpWithBindings();
        internal (int x, int y) DebugViewOrigin => (_ox, _oy);
        internal bool DebugFilterLive => _filterLive;
        internal bool DebugSavedNote => _ms < _savedUntil;
        internal string DebugNote => _note;
        internal bool DebugDefaultsNotice => _ms < _resetShownUntil;
        internal (int row, int col) DebugControlsCursor => (_ctrlRow, _ctrlCol);
        internal List<string> DebugOptionRows() => OptionRows().ConvertAll(r => r.Label);
        /// <summary>
        /// Each toggle starts the selection at the top. Opening also stops any pending capture and
        /// releases the game's held input, because the game is not updated while the panel is open.
        /// </summary>
        public void ToggleDebugMenu()
        {
            _debugOpen = !_debugOpen;
            _debugSel = 0;
            if (_debugOpen) { _capturing = false; _game.ReleaseAll(); }
        }

        public bool DebugPanelOpen => _debugOpen;

        /// <summary>
        /// Rebuilt on each call, so every row reads live state. The bonus row also stores the flag
        /// in the save and writes it out. Skip level is a command row: it shows "&gt;", does
        /// nothing off the game screen, and closes the panel after it runs.
        /// </summary>
        private List<DebugRow> DebugRows() => new()
        {
            new DebugRow("Invincible", () => Debug.Invincible, () => Debug.Invincible = !Debug.Invincible),
            new DebugRow("Infinite lives", () => Debug.InfiniteLives, () => Debug.InfiniteLives = !Debug.InfiniteLives),
            new DebugRow("Hitboxes", () => Debug.ShowHitboxes, () => Debug.ShowHitboxes = !Debug.ShowHitboxes),
            new DebugRow("Unlock bonus", () => _game.BonusUnlocked, () => {
                _game.BonusUnlocked = !_game.BonusUnlocked;
                _save.BonusUnlocked = _game.BonusUnlocked;
                _storage.Save(_save);
            }),
            new DebugRow("Skip level", () => false, () => { if (_screen == Screen.Game) _game.DebugSkipLevel(); }, Command: true),
        };

        /// <summary>
        /// Clamps the selection first, then Up and Down wrap around the five rows; select, Left and
        /// Right all run the row, so a flag can be flipped from either side.
        /// </summary>
        private void DebugKey(int key, int action)
        {
            var rows = DebugRows();
            _debugSel = Math.Clamp(_debugSel, 0, rows.Count - 1);
            if (IsUp(key, action)) _debugSel = (_debugSel + rows.Count - 1) % rows.Count;
            else if (IsDown(key, action)) _debugSel = (_debugSel + 1) % rows.Count;
            else if (IsSelect(key, action) || IsLeft(key, action) || IsRight(key, action))
                RunDebugRow(rows[_debugSel]);
        }

        private void RunDebugRow(DebugRow row)
        {
            row.Toggle();
            // Command rows close the panel so their effect can be seen at once.
            if (row.Command) _debugOpen = false;
        }

        private sealed record DebugRow(string Label, Func<bool> On, Action Toggle, bool Command = false);

        private void DrawDebugMenu(Canvas g)
        {
            Dim(g);
            var rows = DebugRows();
            _debugSel = Math.Clamp(_debugSel, 0, rows.Count - 1);
            // A click anywhere outside the rows closes the panel; this hit is added before the row
            // hits, and the pointer tests the newest hits first, so the rows win where they
            // overlap.
            Hit(0, 0, W, H, (_, _) => _debugOpen = false);
            int lineH = g.Metrics.Height(FontKind.Bold) + 3;
            // The panel has one line for the title plus one per row: with a bold height of 10,
            // lineH is 13, and five rows give h = 6 * 13 + 10 = 88.
            int w = Math.Min(124, W - 4); int h = (rows.Count + 1) * lineH + 10;
            int x = (W - w) / 2; int y = (H - h) / 2;
            Panel(g, x, y, w, h);
            DrawShadowed(g, "Debug (F3)", x + 8, y + 5, FontKind.Bold, 0xffffff);
            for (int i = 0; i < rows.Count; i++)
            {
                int ly = y + 5 + (i + 1) * lineH;
                bool sel = i == _debugSel;
                if (sel) { g.SetClip(0, 0, W, H); g.SetColor(160, 90, 20); g.FillRect(x + 3, ly - 1, w - 5, lineH); }
                // Command rows show ">" and their On() is always false, so they are never drawn in
                // the green used for rows that are on.
                string val = rows[i].Command ? ">" : (rows[i].On() ? "on" : "off");
                DrawShadowed(g, rows[i].Label, x + 8, ly, FontKind.Bold, sel ? 0xffffff : 0xffe0a0);
                DrawShadowed(g, val, x + w - 8 - g.Metrics.StringWidth(val, FontKind.Bold), ly, FontKind.Bold,
                    rows[i].On() ? 0x80ff80 : (sel ? 0xffffff : 0xffe0a0));
                // Copies the loop index, because a lambda that captured i would see its final
                // value after the loop.
                int idx = i;
                Hit(x + 3, ly - 1, w - 5, lineH, (_, _) => { _debugSel = idx; RunDebugRow(rows[idx]); },
                    () => _debugSel = idx);
            }
        }

        // ------------------------------------------------------------------ UI

        /// <summary>Which state the program is showing.</summary>
        private Screen _screen;
        /// <summary>Where forms like help and options return to when closed.</summary>
        private Screen _formReturn;
        /// <summary>Whether a form opened from the pause menu puts it back afterwards.</summary>
        private bool _formReopensMenu;
        private bool _menuOpen;
        private int _menuSel;
        /// <summary>True while a run is going, so the menu offers to carry on.</summary>
        private bool _gameInProgress;
        /// <summary>Which of the two mode choices is selected; Up or Down swaps it while the mode list is showing.</summary>
        private int _modeSel;
        /// <summary>
        /// Milliseconds since start, reset to zero when the splash ends; it drives blinking, note
        /// deadlines, the backdrop and the splash timeline.
        /// </summary>
        private int _ms;
        /// <summary>
        /// Reset when a new game starts, and advanced only while the game itself is being updated,
        /// so it stops while the menu or debug panel is open.
        /// </summary>
        private int _gameClock;
        /// <summary>
        /// First visible help line; other forms reset it on opening.
        /// </summary>
        private int _scroll;
        private int _pendingScore;
        private bool _titleSoundPlayed;
        /// <summary>
        /// -1 means no highlighted row.
        /// </summary>
        private int _scoreHighlight;          // row index to draw in a different colour

        // After a few idle seconds on the title screen the menu opens by itself.
        private int _titleIdle;
        /// <summary>
        /// Counted by _titleIdle only while the title shows with no menu and no debug panel open;
        /// any other state sets the count back to zero.
        /// </summary>
        private const int TitleMenuDelayMs = 5000;

        // Where the retained view starts, for pointer input and overlays
        private int _ox, _oy, _tx, _ty;
        /// <summary>
        /// _splash stays null when the app has no splash, and the program then starts on the title
        /// screen.
        /// </summary>
        private Bitmap _titleArt, _splash;
        private readonly GameStrings _s;
        private string _helpText;

        /// <summary>The label the menu uses for the settings form.</summary>
        private const string OptionsLabel = "Options";
        /// <summary>
        /// Top-left anchoring for images and text.
        /// </summary>
        private const int TL = Canvas.Top | Canvas.Left;
        /// <summary>
        /// The text commands from the last frame the game drew, kept so frames where the game draws
        /// nothing new still carry its text.
        /// </summary>
        private List<TextCommand> _gameTexts = new();

        /// <summary>The assets this program draws from.</summary>
        public IAssets Assets => _assets;
        private readonly IAssets _assets;

        /// <summary>
        /// Counts up in Update while select is held on the scores screen, and is set back to -1 on
        /// every other screen.
        /// </summary>
        private int _scoreHold = -1;          // -1 idle, else ms the select key has been held

        public INorsalorGame Game => _game;
        public DisplaySettings Settings => _set;
        public InputBindings Bindings => _bind;

        /// <summary>What input is currently for: menus, a scene being shown, or play.</summary>
        public InputContext Context
        {
            get
            {
                // Debug, menus and every screen other than the game all count as menu input;
                // inside the game, the mode list also counts as menu input.
                if (_debugOpen || _screen != Screen.Game || _menuOpen) return InputContext.Menu;
                int state = _game.CurrentState;
                if (state == State.ModeMenu) return InputContext.Menu;
                // Cutscene, Ending, and any state numbered from BonusPlayerTurn up to
                // BonusAiMoving inclusive count as scene input.
                if (state == State.Cutscene || state == State.Ending || state >= State.BonusPlayerTurn && state <= State.BonusAiMoving)
                    return InputContext.Scene;
                return InputContext.Gameplay;
            }
        }

        public void Notify(string text) => ShowNote(text);

        /// <summary>Reloads the game's and this program's assets, e.g. after they have been replaced.</summary>
        public void ReloadAssets()
        {
            _game.ReloadAssets();
            _titleArt = _assets.LoadBitmap("title.png");
            if (_splash != null) _splash = _assets.LoadBitmap("splash.png");
            _helpText = GameStrings.LoadHelp(_assets, "en");
            ShowNote("Assets reloaded");
        }

        public int ViewWidth => _game.ViewWidth;
        public int ViewHeight => _game.ViewHeight;

        /// <summary>Sets the game view size, resizing the game buffer to match.</summary>
        public void SetView(int w, int h)
        {
            _game.SetView(w, h);
            if (_gameBuf.Width != _game.ViewWidth || _gameBuf.Height != _game.ViewHeight)
                _gameBuf = new Bitmap(_game.ViewWidth, _game.ViewHeight);
        }

        /// <summary>
        /// Engine tweaks are synced first on every frame. The splash ends at 4000 ms, a second
        /// after its image is taken down. The title sound plays once. The title menu opens itself
        /// after TitleMenuDelayMs idle. Leaving options ends any filter preview. A held select on
        /// the scores screen clears them after ScoreClearMs. The game is updated only on its screen
        /// with no menu and no debug panel open, which pauses it; a change to its bonus flag is
        /// saved at once, and a quit request ends the run.
        /// </summary>
        public void Update(int dt)
        {
            SyncTweaks();
            _ms += dt;
            if (_screen == Screen.Splash && _ms >= 4000) EndSplash();
            if (_screen == Screen.Title && !_titleSoundPlayed)
            {
                _titleSoundPlayed = true;
                _host.Play(Sfx.Title);
            }
            if (_screen == Screen.Title && !_menuOpen && !_debugOpen)
            {
                _titleIdle += dt;
                if (_titleIdle >= TitleMenuDelayMs) OpenMenu();
            }
            else _titleIdle = 0;
            if (_screen != Screen.Options) _filterLive = false;
            if (_screen != Screen.HighScores) _scoreHold = -1;
            else if (_scoreHold >= 0 && !_scoreCleared)
            {
                // The hold adds up frame times: at 16 ms per frame the sum first reaches 3008 on
                // the 188th frame, which clears the scores once; _scoreCleared then stops it from
                // clearing again.
                if ((_scoreHold += dt) >= ScoreClearMs) ClearScores();
            }
            if (_screen != Screen.Game || _menuOpen || _debugOpen) return;
            _gameClock += dt;
            _game.Update(dt, _gameClock);
            if (_game.BonusUnlocked != _save.BonusUnlocked)
            {
                _save.BonusUnlocked = _game.BonusUnlocked;
                _storage.Save(_save);
            }
            if (_game.WantsQuit) GameFinished();
        }

        private void EndSplash()
        {
            _screen = Screen.Title;
            // Restarts the clock, so title blinking and note deadlines are counted from the moment
            // the title appears.
            _ms = 0;
        }

        /// <summary>
        /// A qualifying score leads to name entry with an empty name, and ConfirmName then sets up
        /// the scores form. Any other score goes straight to the scores table with no row
        /// highlighted, returning to the title with the menu closed.
        /// </summary>
        private void GameFinished()
        {
            _gameInProgress = false;
            int score = _game.Score;
            if (_hof.IsHighScore(0, score))
            {
                _pendingScore = score;
                _name = "";
                _screen = Screen.NameEntry;
                return;
            }
            _scoreHighlight = -1;
            _formReturn = Screen.Title;
            _formReopensMenu = false;
            _scroll = 0;
            _menuOpen = false;
            _screen = Screen.HighScores;
        }

        /// <summary>
        /// Cleared and rebuilt at the start of each DrawScreens; later entries were drawn on top,
        /// so the pointer tests them first. Click gets coordinates relative to the area, and Hover
        /// may be null.
        /// </summary>
        private readonly List<(int X, int Y, int W, int H, Action<int, int> Click, Action Hover)> _hits = new();

        /// <summary>
        /// The settings, bindings and wrapped host are set up before createGame runs, because the
        /// game receives _host. The vibration check reads LastDevice live. Strings are taken from
        /// the game once it exists. The game buffer starts at screen size until SetView changes it.
        /// </summary>
        public App(Func<IGameHost, INorsalorGame> createGame, IAssets assets, IGameHost host, IStorage storage,
            AppInfo info, DisplaySettings settings = null, InputBindings bindings = null)
        {
            _assets = assets;
            _bind = bindings ?? new InputBindings();
            _storage = storage;
            _info = info;
            _hof = new HallOfFame("aaa", 0, 1, 10, true, info.EmptyNameBecomesSpace);
            _set = settings ?? new DisplaySettings();
            _save = storage.Load() ?? new SaveData();
            _host = new SettingsHost(host)
            {
                Enabled = _set.Volume > 0,
                VibrationAllowed = () => _set.Vibration && LastDevice == BindingDevice.Gamepad,
            };
            // Any change to display settings or bindings marks options dirty, so closing the form
            // can show "Saved.".
            _set.Changed += () => _settingsDirty = true;
            _bind.Changed += () => _settingsDirty = true;
            _game = createGame(_host);
            _game.BonusUnlocked = _save.BonusUnlocked;
            _game.Debug = Debug;
            // Gives the game a lookup for the first bound name of an action on the last-used
            // device.
            _game.ActionName = PrimaryName;
            _game.EnableRendering();
            _s = _game.Strings;
            _helpText = GameStrings.LoadHelp(assets, "en");
            _titleArt = assets.LoadBitmap("title.png");
            _splash = info.HasSplash ? assets.LoadBitmap("splash.png") : null;
            // Loads the saved entries into table 0 as name and score pairs.
            _hof.Import(0, _save.HighScores.Select(e => (e.Name, e.Score)).ToList());
            _gameBuf = new Bitmap(_game.ScreenWidth, _game.ScreenHeight);
            _screen = _splash != null ? Screen.Splash : Screen.Title;
        }

        // ---------------------------------------------------------------- input

        private static bool IsUp(int key, int action) => action == 1 || key == '2';
        /// <summary>
        /// These helpers, like IsUp above, each accept either an action code or a digit character,
        /// so both kinds of input reach the same menu steps.
        /// </summary>
        private static bool IsDown(int key, int action) => action == 6 || key == '8';
        private static bool IsSelect(int key, int action) => action == 8 || key == '5';
        private static bool IsLeft(int key, int action) => action == 2 || key == '4';
        private static bool IsRight(int key, int action) => action == 5 || key == '6';

        /// <summary>
        /// While the filter preview is live, Left and Right step the filter, and any other key only
        /// ends the preview. On the title the first key just opens the menu. In the game, keys go
        /// to the menu, then the mode list, then the game. Help's Down has no upper bound here;
        /// DrawHelp limits it. On scores a press only starts the hold timer, and the release
        /// decides what happens. Name entry takes characters through TextInput instead.
        /// </summary>
        public void KeyPressed(int key, int action)
        {
            if (_debugOpen) { DebugKey(key, action); return; }
            if (_filterLive)
            {
                if (IsLeft(key, action)) _set.StepFilter(-1);
                else if (IsRight(key, action)) _set.StepFilter(1);
                else _filterLive = false;
                return;
            }
            switch (_screen)
            {
                case Screen.Splash:
                    EndSplash();
                    break;
                case Screen.Title:
                    if (!_menuOpen) OpenMenu(); else MenuKey(key, action);
                    break;
                case Screen.Game:
                    if (_menuOpen) MenuKey(key, action);
                    else if (_game.CurrentState == State.ModeMenu) ModeListKey(key, action);
                    else _game.KeyPressed(key, action);
                    break;
                case Screen.Help:
                    if (IsUp(key, action) && _scroll > 0) _scroll--;
                    else if (IsDown(key, action)) _scroll++;
                    else if (IsSelect(key, action)) CloseForm();
                    break;
                case Screen.About:
                    if (IsSelect(key, action)) CloseForm();
                    break;
                case Screen.HighScores:
                    if (IsSelect(key, action)) { _scoreHold = 0; _scoreCleared = false; }
                    break;
                case Screen.Options:
                    OptionsKey(key, action);
                    break;
                case Screen.ControlsKeyboard:
                case Screen.ControlsPad:
                    ControlsKey(key, action);
                    break;
                case Screen.NameEntry: break; // keys arrive as characters instead
            }
        }

        /// <summary>
        /// On the scores screen the release of a held select closes the form, unless the hold has
        /// already cleared the scores. The game only gets releases when it would also get presses.
        /// </summary>
        public void KeyReleased(int key, int action)
        {
            if (_screen == Screen.HighScores && IsSelect(key, action) && _scoreHold >= 0)
            {
                bool wasCleared = _scoreCleared;
                _scoreHold = -1; _scoreCleared = false;
                if (!wasCleared) CloseForm();
                return;
            }
            if (_screen == Screen.Game && !_menuOpen && !_debugOpen && _game.CurrentState != State.ModeMenu)
                _game.KeyReleased(key, action);
        }

        /// <summary>
        /// Backs out one layer at a time: the debug panel, then the filter preview, then the
        /// screen. On the title it toggles the menu. The controls screens first stop listening, and
        /// only on a second Back return to options directly, leaving options' own return screen as
        /// it was.
        /// </summary>
        public void Back()
        {
            if (_debugOpen) { _debugOpen = false; return; }
            if (_filterLive) { _filterLive = false; return; }
            switch (_screen)
            {
                case Screen.Splash: EndSplash(); break;
                case Screen.Title: _menuOpen = !_menuOpen; _menuSel = 0; break;
                case Screen.Game:
                    if (_menuOpen) _menuOpen = false;
                    else OpenMenu();
                    break;
                case Screen.Help:
                case Screen.About:
                case Screen.HighScores:
                case Screen.Options:
                    CloseForm();
                    break;
                case Screen.ControlsKeyboard:
                case Screen.ControlsPad:
                    if (_capturing) { _capturing = false; break; }
                    _screen = Screen.Options;
                    break;
            }
        }

        private string _name = "";

        /// <summary>
        /// Only printable ASCII from space (32) to tilde (126) is taken, and characters past
        /// Layout.NameMaxLen are dropped.
        /// </summary>
        public void TextInput(char c)
        {
            if (_screen != Screen.NameEntry || c < 32 || c > 126) return;
            if (_name.Length < Layout.NameMaxLen) _name += c;
        }

        /// <summary>
        /// On a controls screen it clears the slot under the cursor, but not while listening and
        /// not on the Reset row; on name entry it removes the last character, and does nothing to
        /// an empty name.
        /// </summary>
        public void Backspace()
        {
            if (_screen == Screen.ControlsKeyboard || _screen == Screen.ControlsPad)
            { if (!_capturing && _ctrlRow < InputBindings.Actions.Length) _bind.Clear(CaptureDevice, InputBindings.Actions[_ctrlRow], _ctrlCol); }
            if (_screen == Screen.NameEntry && _name.Length > 0) _name = _name[..^1];
        }

        public void ConfirmName()
        {
            if (_screen != Screen.NameEntry) return;
            // The table takes the new entry, and the row Insert returns is highlighted; a negative
            // result is raised to 0, so the top row is highlighted then. The whole table is then
            // saved.
            _scoreHighlight = Math.Max(0, _hof.Insert(0, _name, _pendingScore));
            _save.HighScores = _hof.Export(0).Select(e => new ScoreEntry { Name = e.Name, Score = e.Score }).ToList();
            _storage.Save(_save);
            _formReturn = Screen.Title;
            _formReopensMenu = false;
            _scroll = 0;
            _screen = Screen.HighScores;
        }

        // ----------------------------------------------------------------- menu

        private List<(string Label, Action Act)> MenuItems()
        {
            // Rebuilt on each call, so the menu grows by one resume entry at the top while a run
            // is going, and indices shift with it. Help and scores swap places when the app lists
            // scores first. Options also puts the options selection back on the first row.
            var items = new List<(string, Action)>();
            if (_gameInProgress)
                items.Add((_s.Ui(0), () => { _menuOpen = false; _screen = Screen.Game; EnterGameSound(); }));
            items.Add((_s.Ui(10), StartNewGame));
            (string, Action) help = (_s.Ui(1), () => OpenForm(Screen.Help));
            (string, Action) scores = (_s.Ui(2), () => OpenForm(Screen.HighScores));
            if (_info.HighScoresFirst) { items.Add(scores); items.Add(help); }
            else { items.Add(help); items.Add(scores); }
            items.Add((OptionsLabel, () => { OpenForm(Screen.Options); _optSel = 0; }));
            items.Add((_s.Ui(11), () => OpenForm(Screen.About)));
            items.Add((_s.Ui(3), () => WantsExit = true));
            return items;
        }

        private void OpenMenu()
        {
            // Releases the game's held input, so keys held when the menu opens do not stay down
            // while the game is paused.
            _menuOpen = true; _menuSel = 0;
            _game.ReleaseAll();
        }

        private void SyncTweaks()
        {
            // Runs on every Update, so the fixed engine flags are forced each frame, and changes
            // to movement or view settings reach the engine on the next frame.
            EngineTweaks t = _game.Tweaks;
            t.SlowJump = true;
            t.FullWipeSnapshot = true;
            t.StackHintBubbles = true;
            t.SlowWalkAnimation = true;
            t.MorkSpeedPercent = 67;
            t.RevampedMovement = _set.RevampedMovement;
            t.WideView = _set.View == DisplayView.Extended;
        }

        private void MenuKey(int key, int action)
        {
            var items = MenuItems();
            // Selection wraps: with 7 items, Up from 0 gives (0 + 6) % 7 = 6. Min keeps the
            // selection in range if the list has shrunk since it was set.
            if (IsUp(key, action)) _menuSel = (_menuSel + items.Count - 1) % items.Count;
            else if (IsDown(key, action)) _menuSel = (_menuSel + 1) % items.Count;
            else if (IsSelect(key, action)) items[Math.Min(_menuSel, items.Count - 1)].Act();
        }

        /// <summary>Stops the title sound on entering the game, where the app asks for it.</summary>
        private void EnterGameSound()
        {
            if (_info.StopTitleSoundOnEnter) _host.StopSound();
        }

        private void StartNewGame()
        {
            // The mode choice and the game clock are reset before Start, so every new run begins
            // on the first mode with its clock at zero.
            _menuOpen = false;
            EnterGameSound();
            _screen = Screen.Game;
            _gameInProgress = true;
            _modeSel = 0;
            _gameClock = 0;
            _game.Start();
        }

        private sealed record OptionRow(string Label, Func<string> Value, Action<int> Adjust, bool Slider = false);

        /// <summary>
        /// Rebuilt on each call, so values are always current. Toggle rows ignore the direction, so
        /// Left and Right both flip them. The volume slider moves 5 per step within 0 to 100: 95
        /// raised gives 100, and 100 raised stays at 100.
        /// </summary>
        private List<OptionRow> OptionRows() => new List<OptionRow>
        {
            new(_s.Ui(14).TrimEnd(' ', ':'), () => $"{_set.Volume}%", d =>
            {
                _set.Volume = Math.Clamp(_set.Volume + d * 5, 0, 100);
                // Keeps the host's sound switch in step with the volume, so at 0 sound is turned
                // off, not merely made quiet.
                _host.Enabled = _set.Volume > 0;
                _set.NotifyChanged();
            }, Slider: true),
            new("Fullscreen", () => _s.Ui(_set.Fullscreen ? 12 : 13), _ =>
            {
                _set.Fullscreen = !_set.Fullscreen;
                _set.NotifyChanged();
            }),
            new("Integer scale", () => _s.Ui(_set.IntegerScale ? 12 : 13), _ =>
            {
                _set.IntegerScale = !_set.IntegerScale;
                _set.NotifyChanged();
            }),
            new("View", () => _set.View == DisplayView.Extended ? "extended" : "original", _ =>
            {
                _set.View = _set.View == DisplayView.Extended ? DisplayView.Original : DisplayView.Extended;
                _set.NotifyChanged();
            }),
            new("Filter", () => DisplaySettings.FilterName(_set.Filter), d =>
            {
                _set.StepFilter(d);
                // When the form was opened from the game, stepping the filter also starts the live
                // preview, where the game is drawn behind only a small filter note.
                if (_formReturn == Screen.Game) _filterLive = true;
            }),
            new("Ghosting", () => _s.Ui(_set.Ghosting ? 12 : 13), _ =>
            {
                _set.Ghosting = !_set.Ghosting;
                _set.NotifyChanged();
            }),
            new("Movement", () => _set.RevampedMovement ? "new" : "original", _ =>
            {
                _set.RevampedMovement = !_set.RevampedMovement;
                _set.NotifyChanged();
            }),
            new(_s.Ui(15).TrimEnd(' ', ':'), () => _s.Ui(_set.Vibration ? 12 : 13), _ =>
            {
                _set.Vibration = !_set.Vibration;
                _set.NotifyChanged();
                // a short buzz so the setting can be felt when it is switched on
                if (_set.Vibration) _host.VibrateFeedback(100, 100);
            }),
            new("Keyboard keys", () => ">", _ => OpenControls(Screen.ControlsKeyboard)),
            new("Gamepad", () => ">", _ => OpenControls(Screen.ControlsPad)),
        };

        private void OpenControls(Screen f)
        {
            // Opens the chosen device's table with the cursor on the first slot of the first
            // action, not listening.
            _screen = f; _ctrlRow = 0; _ctrlCol = 0; _capturing = false;
        }

        /// <summary>Restores one device's default layout and shows the notice for a moment.</summary>
        private void ResetBindings(BindingDevice device)
        {
            _bind.Reset(device);
            // The footer shows "Defaults restored" for 1500 ms.
            _resetShownUntil = _ms + 1500;
        }

        private void ControlsKey(int key, int action)
        {
            if (_capturing) return;         // next key is the control, decided elsewhere
            // With N actions there are N + 1 rows, and row N is Reset: with 6 actions, Down from
            // row 6 wraps to (6 + 1) % 7 = 0.
            int rows = InputBindings.Actions.Length + 1;   // one for Reset
            if (IsUp(key, action)) _ctrlRow = (_ctrlRow + rows - 1) % rows;
            else if (IsDown(key, action)) _ctrlRow = (_ctrlRow + 1) % rows;
            else if (IsLeft(key, action) || IsRight(key, action)) _ctrlCol = 1 - _ctrlCol;
            else if (IsSelect(key, action))
            {
                if (_ctrlRow == InputBindings.Actions.Length) ResetBindings(CaptureDevice);
                else _capturing = true;
            }
        }

        private void OptionsKey(int key, int action)
        {
            var rows = OptionRows();
            // The selection is clamped before use and again afterwards against a fresh row list,
            // so a row action cannot leave it past the end.
            _optSel = Math.Clamp(_optSel, 0, rows.Count - 1);
            if (IsUp(key, action)) _optSel = (_optSel + rows.Count - 1) % rows.Count;
            else if (IsDown(key, action)) _optSel = (_optSel + 1) % rows.Count;
            else if (IsLeft(key, action)) rows[_optSel].Adjust(-1);
            else if (IsRight(key, action)) rows[_optSel].Adjust(+1);
            else if (IsSelect(key, action))
            {
                // Select on the slider closes the form; on any other row it works like Right.
                if (rows[_optSel].Slider) CloseForm();
                else rows[_optSel].Adjust(+1);
            }
            // keep the selection on a row that exists
            _optSel = Math.Clamp(_optSel, 0, OptionRows().Count - 1);
        }

        private void OpenForm(Screen f)
        {
            // Remembers where to go back to, and that the menu should reopen there, since forms
            // are normally opened from the menu.
            _formReturn = _screen;
            _formReopensMenu = true;
            // Scores opened from the menu highlight the first row.
            if (f == Screen.HighScores) _scoreHighlight = 0;
            _screen = f;
            _scroll = 0;
            _menuOpen = false;
            // Clears the dirty flag, so only changes made during this visit lead to the "Saved."
            // note.
            if (f == Screen.Options) _settingsDirty = false;
        }

        private void CloseForm()
        {
            // The note is shown once per visit with changes, then the flag is cleared.
            if (_screen == Screen.Options && _settingsDirty)
            {
                ShowNote("Saved.");
                _settingsDirty = false;
            }
            _screen = _formReturn;
            _menuOpen = _formReopensMenu;
            _menuSel = 0;
        }

        private void ModeListKey(int key, int action)
        {
            // There are only two choices, so Up and Down both swap between 0 and 1.
            if (IsUp(key, action) || IsDown(key, action)) _modeSel = 1 - _modeSel;
            else if (IsSelect(key, action)) _game.ChooseMode(_modeSel);
        }

        // ---------------------------------------------------------------- draw

        private void Hit(int x, int y, int w, int h, Action<int, int> click, Action hover = null) =>
            _hits.Add((x, y, w, h, click, hover));

        /// <summary>
        /// Shifts the point into screen space and gives it to the newest hit under it that has a
        /// hover action; click-only areas, such as the full-screen back hits, are passed over so
        /// the rows beneath them still react. With no hover found, during play the point goes to
        /// the game as a move.
        /// </summary>
        public void PointerMoved(int x, int y)
        {
            x -= _ox; y -= _oy;
            for (int i = _hits.Count - 1; i >= 0; i--)
            {
                var h = _hits[i];
                if (x >= h.X && y >= h.Y && x < h.X + h.W && y < h.Y + h.H && h.Hover != null)
                {
                    h.Hover.Invoke();
                    return;
                }
            }
            if (_screen == Screen.Game && !_menuOpen && !_debugOpen) _game.BonusPointer(x, y, false);
        }

        /// <summary>
        /// Only the newest hit under the point is clicked, with coordinates relative to that hit. A
        /// press that hits nothing goes to the game during play.
        /// </summary>
        public void PointerPressed(int x, int y)
        {
            x -= _ox; y -= _oy;       // hits are kept in screen space, pointers arrive in view space
            for (int i = _hits.Count - 1; i >= 0; i--)
            {
                var h = _hits[i];
                if (x >= h.X && y >= h.Y && x < h.X + h.W && y < h.Y + h.H) { h.Click(x - h.X, y - h.Y); return; }
            }
            if (_screen == Screen.Game && !_menuOpen && !_debugOpen) _game.BonusPointer(x, y, true);
            // The controls screens register no full-screen hit, so a click outside every slot
            // arrives here.
            if (_capturing) _capturing = false;     // a press that misses every control stops listening
        }

        /// <summary>Pointer back gesture: stops a control listening, otherwise goes back.</summary>
        public void PointerBack()
        {
            // Back behaves like Back(), except that while a slot is listening it only stops the
            // listening.
            if (_capturing) { _capturing = false; return; }
            Back();
        }

        /// <summary>
        /// The wheel serves one target in this order: help scroll (when the debug panel is closed),
        /// the debug rows, the filter preview, the option rows, then the menu. Unlike the keys, it
        /// clamps at the ends instead of wrapping.
        /// </summary>
        public void PointerWheel(int dir)
        {
            if (_screen == Screen.Help && !_debugOpen)
            {
                _scroll = Math.Max(0, _scroll + dir);
                return;
            }

            if (_debugOpen)
            {
                _debugSel = Math.Clamp(_debugSel + dir, 0, DebugRows().Count - 1);
                return;
            }
            if (_filterLive) { _set.StepFilter(dir); return; }   // there is nothing else for the wheel to do there
            if (_screen == Screen.Options)
            {
                _optSel = Math.Clamp(_optSel + dir, 0, OptionRows().Count - 1);
                return;
            }
            if (_menuOpen) _menuSel = Math.Clamp(_menuSel + dir, 0, MenuItems().Count - 1);
        }

        /// <summary>
        /// The view is extended when it is larger than the screen in either direction, and the
        /// screen is then centred in it: a 320x240 view around a 240x160 screen gives _ox = 40 and
        /// _oy = 40.
        /// </summary>
        public void Draw(Canvas g)
        {
            int vw = _game.ViewWidth, vh = _game.ViewHeight;
            bool extended = vw > W || vh > H;
            _ox = extended ? (vw - W) / 2 : 0;
            _oy = extended ? (vh - H) / 2 : 0;
            if (!extended)
            {
                DrawScreens(g);
                return;
            }

            // Screens other than the game clear the whole view to black; the game buffer fills the
            // whole view itself.
            if (_screen != Screen.Game)
            {
                g.SetClip(0, 0, vw, vh);
                g.SetColor(0, 0, 0);
                g.FillRect(0, 0, vw, vh);
            }
            g.Translate(_ox, _oy);
            // _tx and _ty record this translation so that the game buffer and Dim can draw from
            // the view's origin; both are set back to 0 after drawing.
            _tx = _ox; _ty = _oy;
            DrawScreens(g);
            g.Translate(-_ox, -_oy);
            _tx = 0; _ty = 0;
        }

        private void DrawScreens(Canvas g)
        {
            // Clicks only ever see the areas of the frame just drawn, because the list is emptied
            // here.
            _hits.Clear();
            // During the filter preview only the game and the filter note are drawn, and a click
            // anywhere outside the arrows goes Back, which ends the preview.
            if (_filterLive && !_debugOpen && _screen == Screen.Options)
            {
                DrawGame(g);
                Hit(0, 0, W, H, (_, _) => Back());
                DrawFilterNote(g);
                if (_ms < _savedUntil) DrawSavedNote(g);
                return;
            }
            // Over a form the debug panel is drawn on the plain backdrop in place of the form. On
            // the splash, title and game it is drawn over them at the end.
            if (_debugOpen && _screen is not (Screen.Splash or Screen.Title or Screen.Game))
            {
                DrawBackdrop(g);
                DrawDebugMenu(g);
                return;
            }
            switch (_screen)
            {
                case Screen.Splash:
                    DrawSplash(g);
                    Hit(0, 0, W, H, (_, _) => EndSplash());
                    break;
                case Screen.Title:
                    {
                        g.SetClip(0, 0, W, H);
                        g.SetColor(0, 0, 0);
                        g.FillRect(0, 0, W, H);
                        g.DrawImage(_titleArt, (W - _titleArt.Width) / 2, (H - _titleArt.Height) / 2, TL);
                        if (!_debugOpen)
                        {
                            if (_menuOpen)
                            {
                                Dim(g);
                                Hit(0, 0, W, H, (_, _) => Back());
                                DrawMenu(g);
                            }
                            else
                            {
                                Hit(0, 0, W, H, (_, _) => OpenMenu());
                                // Shows the prompt for 600 ms and hides it for 600 ms.
                                if ((_ms / 600) % 2 == 0)
                                    DrawShadowed(g, Pad ? "Press any button" : "Press any key",
                                        W / 2, H - 14, FontKind.Small, 0xffffff, 1);
                            }
                        }
                        break;
                    }
                case Screen.Game:
                    DrawGame(g);
                    if (!_debugOpen)
                    {
                        if (_menuOpen) { Dim(g); Hit(0, 0, W, H, (_, _) => Back()); DrawMenu(g); }
                        else if (_game.CurrentState == State.ModeMenu) DrawModeList(g);
                    }
                    break;
                case Screen.Help:
                    DrawBackdrop(g);
                    DrawHelp(g);
                    // Help, about and scores add a full-screen back hit after their own drawing;
                    // options, controls and name entry add none, so only their own areas take
                    // clicks.
                    Hit(0, 0, W, H, (_, _) => Back());
                    break;
                case Screen.About:
                    DrawBackdrop(g);
                    DrawAbout(g);
                    Hit(0, 0, W, H, (_, _) => Back());
                    break;
                case Screen.HighScores:
                    DrawBackdrop(g);
                    DrawScores(g);
                    Hit(0, 0, W, H, (_, _) => Back());
                    break;
                case Screen.NameEntry:
                    DrawBackdrop(g);
                    DrawNameEntry(g);
                    break;
                case Screen.Options:
                    DrawBackdrop(g);
                    DrawOptions(g);
                    break;
                case Screen.ControlsKeyboard: DrawBackdrop(g); DrawControls(g, BindingDevice.Keyboard); break;
                case Screen.ControlsPad: DrawBackdrop(g); DrawControls(g, BindingDevice.Gamepad); break;
            }
            if (_debugOpen) DrawDebugMenu(g);
            // The corner note is drawn last, over everything else.
            if (_ms < _savedUntil) DrawSavedNote(g);
        }

        /// <summary>Shows a short note in the corner for a moment.</summary>
        private void ShowNote(string text)
        {
            // Shows the note for 1800 ms.
            _note = text;
            _savedUntil = _ms + 1800;
        }

        /// <summary>
        /// A small panel in the top-right corner with "&lt;" and "&gt;" arms around the filter
        /// name. The name area is at least 44 wide: if "&lt;" measures 5, then armW is 11 and noteW
        /// is 2 * 11 + 44 + 4 = 70. Each arm is a click area that steps the filter.
        /// </summary>
        private void DrawFilterNote(Canvas g)
        {
            string name = DisplaySettings.FilterName(_set.Filter);
            int th = g.Metrics.Height(FontKind.Bold);
            int armW = g.Metrics.StringWidth("<", FontKind.Bold) + 6;
            int nameW = Math.Max(g.Metrics.StringWidth(name, FontKind.Bold), 44);
            int noteW = armW * 2 + nameW + 4;
            int noteH = th + 6;
            int nx = W - noteW - 3, ny = 3;
            Panel(g, nx, ny, noteW, noteH);
            DrawShadowed(g, "<", nx + 5, ny + 3, FontKind.Bold, 0xffe0a0);
            DrawShadowed(g, ">", nx + noteW - armW, ny + 3, FontKind.Bold, 0xffe0a0);
            DrawShadowed(g, name, nx + armW + 2 + (nameW - g.Metrics.StringWidth(name, FontKind.Bold)) / 2,
                ny + 3, FontKind.Bold, 0xffffff);
            Hit(nx, ny, armW + 2, noteH, (_, _) => _set.StepFilter(-1));
            Hit(nx + noteW - armW - 2, ny, armW + 2, noteH, (_, _) => _set.StepFilter(+1));
        }

        private void DrawSavedNote(Canvas g)
        {
            // The note sits 3 pixels in from the bottom-right corner, with 4 pixels of padding on
            // each side and 2 above and below.
            int w = g.Metrics.StringWidth(_note, FontKind.Small);
            int h = g.Metrics.Height(FontKind.Small);
            int noteW = w + 8, noteH = h + 4;
            Panel(g, W - noteW - 3, H - noteH - 3, noteW, noteH);
            DrawShadowed(g, _note, W - noteW - 3 + 4, H - noteH - 3 + 2, FontKind.Small, 0xffffff);
        }

        /// <summary>
        /// Black for the first second, then the image until 3000 ms, then black again until Update
        /// ends the splash at 4000 ms.
        /// </summary>
        private void DrawSplash(Canvas g)
        {
            g.SetClip(0, 0, W, H);
            g.SetColor(0, 0, 0);
            g.FillRect(0, 0, W, H);
            // black for the first second, then the image until 3s
            if (_ms >= 1000 && _ms < 3000)
                g.DrawImage(_splash, (W - _splash.Width) / 2, (H - _splash.Height) / 2, TL);
        }

        /// <summary>
        /// The game's own picture, at view size after SetView.
        /// </summary>
        private Bitmap _gameBuf;

        /// <summary>
        /// The game draws into its own buffer. Its text commands are kept only when Draw returns
        /// true, so other frames reuse the last ones. The buffer is placed at the view origin,
        /// hitboxes are drawn in view space, and game text is left out while a menu or the debug
        /// panel is open.
        /// </summary>
        private void DrawGame(Canvas g)
        {
            var inner = new Canvas(_gameBuf) { Metrics = g.Metrics };
            if (_game.Draw(inner)) _gameTexts = new List<TextCommand>(inner.Texts);
            g.SetClip(-_tx, -_ty, _gameBuf.Width, _gameBuf.Height);
            g.DrawImage(_gameBuf, -_tx, -_ty, TL);
            g.Translate(-_tx, -_ty);
            _game.DrawHitboxes(g);
            g.Translate(_tx, _ty);
            if (!_menuOpen && !_debugOpen) g.Texts.AddRange(_gameTexts);
        }

        /// <summary>The game's animated backdrop behind the forms.</summary>
        private void DrawBackdrop(Canvas g)
        {
            g.SetClip(0, 0, W, H);
            // The backdrop advances by one step every 20 ms of _ms.
            _game.DrawBackdrop(g, _ms / 20);
        }

        /// <summary>Darkens the whole view behind an open menu or panel.</summary>
        private void Dim(Canvas g)
        {
            // Covers the whole view, not just the screen, with black at alpha 153 of 255.
            int vw = _game.ViewWidth, vh = _game.ViewHeight;
            g.SetClip(-_tx, -_ty, vw, vh);
            g.SetColorArgb(153, 0, 0, 0);
            g.FillRect(-_tx, -_ty, vw, vh);
        }
        /// <summary>
        /// Clips to the screen, then draws a filled brown box with a white outline.
        /// </summary>
        private void Panel(Canvas g, int x, int y, int w, int h)
        {
            g.SetClip(0, 0, W, H);
            g.SetColor(0x63, 0x30, 0x00);
            g.FillRect(x, y, w, h);
            g.SetColor(255, 255, 255);
            g.DrawRect(x, y, w, h);
        }

        /// <summary>Text with a one-pixel black shadow.</summary>
        private static void DrawShadowed(Canvas g, string text, int x, int y, FontKind font, int rgb,
            int anchorExtra = 0)
        {
            // The black copy is drawn one pixel right and down first, so the coloured text lands
            // over it; anchorExtra is combined with the top-left anchor, as in the title prompt,
            // which passes 1.
            g.SetFont(font);
            g.SetColor(0, 0, 0);
            g.DrawString(text, x + 1, y + 1, TL | anchorExtra);
            g.SetColor(rgb >> 16, rgb >> 8, rgb);
            g.DrawString(text, x, y, TL | anchorExtra);
        }

        /// <summary>The scrolling menu panel.</summary>
        private void DrawMenu(Canvas g)
        {
            var items = MenuItems();
            int lineH = g.Metrics.Height(FontKind.Bold) + 3;
            // Shows as many rows as fit in the screen minus 12 pixels, at least 1 and no more than
            // there are items: with H = 160 and lineH 13, (160 - 12) / 13 = 11, so a 7-item menu
            // shows all 7.
            int visible = Math.Max(1, Math.Min(items.Count, (H - 4 - 8) / lineH));
            _menuSel = Math.Clamp(_menuSel, 0, items.Count - 1);
            // Clamping comes first, because a smaller item list can leave _menuSel past the end.
            _menuTop = Scroll(_menuTop, _menuSel, items.Count, visible);
            int w = Math.Min(124, W - 4);
            int h = visible * lineH + 8;
            int x = (W - w) / 2, y = (H - h) / 2;
            Panel(g, x, y, w, h);
            DrawScrollMarks(g, _menuTop > 0, _menuTop + visible < items.Count, x + w - 12, y - 1, y + h - 11);
            for (int r = 0; r < visible; r++)
            {
                int i = _menuTop + r;
                int ly = y + 4 + r * lineH;
                if (i == _menuSel)
                {
                    g.SetClip(0, 0, W, H);
                    g.SetColor(160, 90, 20);
                    g.FillRect(x + 3, ly - 1, w - 5, lineH);
                }
                DrawShadowed(g, items[i].Label, x + 10, ly, FontKind.Bold, i == _menuSel ? 0xffffff : 0xffe0a0);
                int idx = i;
                Hit(x + 3, ly - 1, w - 5, lineH, (_, _) => { _menuSel = idx; items[idx].Act(); },
                    () => _menuSel = idx);
            }
        }

        private void DrawModeList(Canvas g)
        {
            // Drawn over the game's backdrop, with a wrapped prompt and two wrapped choices. Each
            // choice is highlighted across all of its lines, and clicking it chooses that mode at
            // once.
            DrawBackdrop(g);
            int lineH = g.Metrics.Height(FontKind.Bold) + 2;
            int w = Math.Min(124, W - 4);
            var prompt = Wrap(g, _s.Text(15), w - 16, FontKind.Bold);
            var choices = new[] { Wrap(g, _s.Text(13), w - 24, FontKind.Bold), Wrap(g, _s.Text(14), w - 24, FontKind.Bold) };
            int h = (prompt.Count + choices[0].Count + choices[1].Count) * lineH + 14;
            int x = (W - w) / 2, y = (H - h) / 2;
            Panel(g, x, y, w, h);
            int ly = y + 6;
            foreach (string line in prompt)
            {
                DrawShadowed(g, line, x + 8, ly, FontKind.Bold, 0xffffff);
                ly += lineH;
            }
            for (int c = 0; c < 2; c++)
            {
                int rowH = choices[c].Count * lineH;
                if (c == _modeSel)
                {
                    g.SetClip(0, 0, W, H); g.SetColor(160, 90, 20);
                    g.FillRect(x + 3, ly - 1, w - 5, rowH + 1);
                }
                for (int k = 0; k < choices[c].Count; k++)
                    DrawShadowed(g, choices[c][k], x + 14, ly + k * lineH, FontKind.Bold,
                        c == _modeSel ? 0xffffff : 0xffe0a0);
                int idx = c;
                Hit(x + 3, ly - 1, w - 5, rowH + 1, (_, _) => { _modeSel = idx; _game.ChooseMode(idx); },
                    () => _modeSel = idx);
                ly += rowH;
            }
        }

        /// <summary>
        /// Splits on "\n" into paragraphs and on single spaces into words, adding each word while
        /// the line still fits within maxW. A word that is wider than maxW on its own still goes on
        /// its own line, and each paragraph, even an empty one, adds at least one line. For
        /// example, if "a bb" fits and "a bb ccc" does not, the lines are "a bb" and "ccc".
        /// </summary>
        internal static List<string> Wrap(Canvas g, string text, int maxW, FontKind font)
        {
            var lines = new List<string>();
            foreach (var para in text.Split('\n'))
            {
                string cur = "";
                foreach (var word in para.Split(' '))
                {
                    string next = cur.Length == 0 ? word : cur + " " + word;
                    if (g.Metrics.StringWidth(next, font) <= maxW || cur.Length == 0) cur = next;
                    else
                    {
                        lines.Add(cur);
                        cur = word;
                    }
                }
                lines.Add(cur);
            }
            return lines;
        }

        /// <summary>Moves the top of a scrolled list so the selected row stays visible.</summary>
        private static int Scroll(int top, int sel, int count, int visible)
        {
            // Pulls the top up to a selection above it, or down so the selection is the last
            // visible row. It is then kept within 0 to count - visible: with top 0, sel 9, count
            // 12 and visible 7, top becomes 9 - 7 + 1 = 3.
            if (sel < top) top = sel;
            if (sel >= top + visible) top = sel - visible + 1;
            return Math.Clamp(top, 0, Math.Max(0, count - visible));
        }

        /// <summary>Arrows showing that there is more above or below.</summary>
        private void DrawScrollMarks(Canvas g, bool up, bool down, int x, int yTop, int yBottom)
        {
            if (up) DrawShadowed(g, "^", x, yTop, FontKind.Small, 0xffe0a0);
            if (down) DrawShadowed(g, "v", x, yBottom, FontKind.Small, 0xffe0a0);
        }

        /// <summary>A full-screen panel with its title, body area returned.</summary>
        private void DrawTitled(Canvas g, string title, out int bodyX, out int bodyY, out int bodyW, out int bodyH)
        {
            // The panel fills the screen less a 6-pixel border, with a white rule under the title.
            // With W = 240, H = 160 and a bold height of 10, the body starts at (12, 26) and is
            // 216 wide and 160 - 12 - 26 - 4 = 118 high.
            Panel(g, 6, 6, W - 12, H - 12);
            DrawShadowed(g, title, 12, 10, FontKind.Bold, 0xffffff);
            int lh = g.Metrics.Height(FontKind.Bold);
            g.SetClip(0, 0, W, H);
            g.SetColor(255, 255, 255);
            g.FillRect(10, 10 + lh + 2, W - 20, 1);
            bodyX = 12;
            bodyY = 10 + lh + 6;
            bodyW = W - 24;
            bodyH = H - 12 - bodyY - 4;
        }

        /// <summary>
        /// Matches help lines that begin with one of the key tokens "4,6", "2", "1,3", "8" or "5",
        /// then an "=" or "-" separator with optional spaces around it. The separator and the rest
        /// of the line are kept as groups 2 and 3.
        /// </summary>
        private static readonly Regex HelpKeyLine = new(@"^(4,6|2|1,3|8|5)(\s*[=-]\s*)(.*)$");

        /// <summary>Help text with each key line rewritten to the player's own bindings, read live rather than drawn once.</summary>
        private string HelpWithBindings()
        {
            // Lines are matched with a trailing "\r" trimmed, so CRLF help files also match, and
            // rewritten lines come out without it. When both JumpLeft and JumpRight are unbound,
            // "1,3" is written as the Jump binding plus " + direction".
            string[] lines = _helpText.Split('\n');
            for (int i = 0; i < lines.Length; i++)
            {
                Match m = HelpKeyLine.Match(lines[i].TrimEnd('\r'));
                if (!m.Success) continue;
                string keys = m.Groups[1].Value switch
                {
                    "4,6" => BoundNames(GameAction.Left, GameAction.Right),
                    "2" => BoundNames(GameAction.Jump),
                    "1,3" => BoundNames(GameAction.JumpLeft, GameAction.JumpRight) is var j && j != "-, -"
                        ? j : BoundNames(GameAction.Jump) + " + direction",
                    "8" => BoundNames(GameAction.Interact),
                    _ => BoundNames(GameAction.Confirm),
                };
                lines[i] = keys + m.Groups[2].Value + m.Groups[3].Value;
            }
            return string.Join("\n", lines);
        }

        /// <summary>The player's first key for the action, in its short name, or nothing bound.</summary>
        private string PrimaryName(GameAction action)
        {
            // Goes through the slots of the last-used device in order and returns the short form
            // of the first non-empty name; it returns null when none is bound.
            for (int s = 0; s < InputBindings.Slots; s++)
            { string n = _bind.Get(LastDevice, action, s); if (n != "") return InputBindings.Short(n); }
            return null;
        }

        /// <summary>The chosen action(s), one name per action, slash between double bindings.</summary>
        private string BoundNames(params GameAction[] actions)
        {
            // Names come from the last-used device. Slots of one action are joined with "/", and
            // actions with ", ", while an action with nothing bound shows "-": two bound names for
            // Left and none for Right read "n1/n2, -".
            var groups = new List<string>();
            foreach (var a in actions)
            {
                var slots = Enumerable.Range(0, InputBindings.Slots).Select(s => _bind.Get(LastDevice, a, s))
                    .Where(n => n != "").Select(InputBindings.Short);
                string joined = string.Join("/", slots);
                groups.Add(joined.Length == 0 ? "-" : joined);
            }
            return string.Join(", ", groups);
        }

        private void DrawHelp(Canvas g)
        {
            DrawTitled(g, _s.Ui(1), out int bx, out int by, out int bw, out int bh);
            // The help is rebuilt on every frame, so a rebinding shows at once.
            var lines = Wrap(g, HelpWithBindings(), bw, FontKind.Small);
            int lh = g.Metrics.Height(FontKind.Small) + 1;
            int visible = Math.Max(1, bh / lh);
            // Here the scroll is kept between 0 and lines - visible, which limits the Down key and
            // the wheel: 40 lines with 11 visible allow scrolling down to 29.
            _scroll = Math.Max(0, Math.Min(_scroll, Math.Max(0, lines.Count - visible)));
            for (int i = 0; i < visible && _scroll + i < lines.Count; i++)
                DrawShadowed(g, lines[_scroll + i], bx, by + i * lh, FontKind.Small, 0xffffff);
            if (_scroll > 0) DrawShadowed(g, "^", W - 18, by, FontKind.Small, 0xffe0a0);
            if (_scroll + visible < lines.Count)
                DrawShadowed(g, "v", W - 18, by + bh - lh, FontKind.Small, 0xffe0a0);
        }

        private void DrawAbout(Canvas g)
        {
            DrawTitled(g, _s.Ui(11), out int bx, out int by, out int bw, out int bh);
            // The about text is wrapped to the body width and drawn from the top, without
            // scrolling.
            var lines = Wrap(g, _info.About, bw, FontKind.Small);
            int lh = g.Metrics.Height(FontKind.Small) + 1;
            for (int i = 0; i < lines.Count; i++)
                DrawShadowed(g, lines[i], bx, by + i * lh, FontKind.Small, 0xffffff);
        }

        private void ClearScores()
        {
            _scoreCleared = true;
            // Resets table 0 with "aaa" and 0, then saves the exported table, so the cleared state
            // lasts.
            _hof.Clear(0, "aaa", 0);
            _save.HighScores = _hof.Export(0).Select(e => new ScoreEntry { Name = e.Name, Score = e.Score }).ToList();
            _storage.Save(_save);
            _scoreHighlight = -1;
            ShowNote("Scores cleared");
        }

        private void DrawScores(Canvas g)
        {
            DrawTitled(g, _s.Ui(2), out int bx, out int by, out int bw, out int bh);
            // Lines shrink so all entries fit the body: a body height of 118 with 10 entries
            // limits the line height to 11.
            int lh = Math.Min(g.Metrics.Height(FontKind.Small) + 1, bh / _hof.Entries);
            for (int i = 0; i < _hof.Entries; i++)
                DrawShadowed(g, $"{i + 1}. {_hof.Name(0, i)} - {_hof.Score(0, i)}",
                    bx, by + i * lh, FontKind.Small, i == _scoreHighlight ? 0xffe060 : 0xffffff);
        }

        private void DrawOptions(Canvas g)
        {
            int lh = g.Metrics.Height(FontKind.Bold) + 1;
            DrawTitled(g, OptionsLabel, out int bx, out int by, out int bw, out int bh);
            var rows = OptionRows();
            // With the bold height plus 1 as line height, (bh - 1) / lh rows fit, and at least one
            // always shows.
            int visible = Math.Max(1, (bh - 1) / lh);
            _optSel = Math.Clamp(_optSel, 0, rows.Count - 1);
            _optTop = Scroll(_optTop, _optSel, rows.Count, visible);
            DrawScrollMarks(g, _optTop > 0, _optTop + visible < rows.Count, W - 22, 10,
                H - 6 - g.Metrics.Height(FontKind.Small) - 1);
            for (int r = 0; r < visible && _optTop + r < rows.Count; r++)
            {
                int i = _optTop + r;
                int ly = by + 1 + r * lh;
                bool sel = i == _optSel;
                if (sel)
                {
                    g.SetClip(0, 0, W, H);
                    g.SetColor(160, 90, 20);
                    g.FillRect(bx - 3, ly - 1, bw + 5, lh);
                }
                int valColour = sel ? 0xffffff : 0xffe0a0;
                DrawShadowed(g, rows[i].Label, bx, ly, FontKind.Bold, valColour);
                int idx = i;
                var row = rows[i];
                Hit(bx - 3, ly - 1, bw + 5, lh, (px, _) =>
                {
                    // on a slider the left half lowers and the right half raises it
                    _optSel = idx;
                    // On the slider, a click left of the row's middle lowers and a click on or
                    // right of it raises: with bw = 216 the middle is 221 / 2 = 110, so px 109
                    // lowers and px 110 raises.
                    if (row.Slider) row.Adjust(px < (bw + 5) / 2 ? -1 : +1);
                    else row.Adjust(+1);
                    _optSel = Math.Clamp(_optSel, 0, OptionRows().Count - 1);
                }, () => _optSel = idx);
                string val = rows[i].Value();
                int vw = g.Metrics.StringWidth(val, FontKind.Bold);
                // Values are right-aligned to the body edge.
                DrawShadowed(g, val, bx + bw - vw, ly, FontKind.Bold, valColour);

                if (rows[i].Slider)
                {
                    // The bar is 36 pixels wide, sits 6 pixels left of the value, and fills in
                    // proportion to volume: at 50% it fills 36 * 50 / 100 = 18 pixels.
                    int barW = 36, barX = bx + bw - vw - 6 - barW, barY = ly + 3, barH = lh - 8;
                    g.SetClip(0, 0, W, H);
                    g.SetColor(40, 20, 0);
                    g.FillRect(barX, barY, barW, barH);
                    g.SetColor(255, 224, 160);
                    g.FillRect(barX, barY, barW * _set.Volume / 100, barH);
                    g.SetColor(255, 255, 255);
                    g.DrawRect(barX, barY, barW, barH);
                }
            }
        }

        /// <summary>One device's control table: each action with its two slots, then the Reset row.</summary>
        private void DrawControls(Canvas g, BindingDevice device)
        {
            DrawTitled(g, device == BindingDevice.Keyboard ? "Keyboard keys" : "Gamepad",
                out int bx, out int by, out int bw, out int bh);
            var actions = InputBindings.Actions;
            int footerH = g.Metrics.Height(FontKind.Small) + 2;
            // Rows shrink so every action, the Reset row and the footer fit in the body. The label
            // column is the widest action label plus 4, and the two slot columns share the rest
            // evenly.
            int lh = Math.Min(g.Metrics.Height(FontKind.Small) + 2, (bh - footerH) / (actions.Length + 1));
            int labelW = actions.Max(a => g.Metrics.StringWidth(InputBindings.Label(a), FontKind.Small)) + 4;
            int slotW = (bw - labelW) / 2;
            for (int r = 0; r <= actions.Length; r++)
            {
                int ly = by + r * lh;
                if (r == actions.Length)
                {
                    bool sel = r == _ctrlRow;
                    if (sel) { g.SetClip(0, 0, W, H); g.SetColor(160, 90, 20); g.FillRect(bx - 3, ly - 1, bw + 5, lh); }
                    DrawShadowed(g, "Reset to defaults", bx, ly, FontKind.Small, sel ? 0xffffff : 0xff9090);
                    int lastRow = r;
                    // Clicking Reset stops any listening and resets the device of this table;
                    // hovering moves the cursor only while nothing is listening.
                    Hit(bx - 3, ly - 1, bw + 5, lh, (_, _) => { _capturing = false; _ctrlRow = lastRow; ResetBindings(device); }, () => { if (!_capturing) _ctrlRow = lastRow; });
                    continue;
                }
                DrawShadowed(g, InputBindings.Label(actions[r]), bx, ly, FontKind.Small, 0xffe0a0);
                for (int s = 0; s < InputBindings.Slots; s++)
                {
                    int sx = bx + labelW + s * slotW;
                    bool sel = r == _ctrlRow && s == _ctrlCol;
                    if (sel)
                    {
                        g.SetClip(0, 0, W, H);
                        // The selected slot turns a brighter orange while it is listening.
                        g.SetColor(_capturing ? 200 : 160, _capturing ? 60 : 90, 20);
                        g.FillRect(sx - 2, ly - 1, slotW, lh);
                    }
                    int row = r, col = s;
                    // Clicking a slot starts listening for it. Hover only moves the cursor while
                    // nothing is listening, so moving the pointer cannot move a pending capture to
                    // another slot.
                    Hit(sx - 2, ly - 1, slotW, lh, (_, _) =>
                    {
                        _ctrlRow = row; _ctrlCol = col; _capturing = true;
                    }, () => { if (!_capturing) { _ctrlRow = row; _ctrlCol = col; } });
                    // A listening slot shows "..." in place of its name.
                    string name = sel && _capturing ? "..." : InputBindings.Short(_bind.Get(device, actions[r], s));
                    DrawShadowed(g, name, sx, ly, FontKind.Small, 0xffffff);
                }
            }

            string foot;
            // The reset notice takes priority over the listening prompt, and the listening prompt
            // over the usual key hints.
            if (_ms < _resetShownUntil) foot = "Defaults restored";
            else if (_capturing)
                foot = device == BindingDevice.Keyboard ? "Press a key (Esc: cancel)" : "Press a button (Start: cancel)";
            else
                foot = Pad ? "A: change  X: clear" : "Enter: change  Bksp: clear";
            // If the chosen footer is wider than the body, a shorter version is used.
            if (g.Metrics.StringWidth(foot, FontKind.Small) > bw)
                foot = _capturing
                    ? (device == BindingDevice.Keyboard ? "Press a key" : "Press a button")
                    : (Pad ? "A: set  X: clear" : "Enter: set  Bksp: clear");
            DrawShadowed(g, foot, bx, by + bh - g.Metrics.Height(FontKind.Small) + 1,
                FontKind.Small, 0xffe060);
        }

        private void DrawNameEntry(Canvas g)
        {
            DrawTitled(g, _s.Ui(7), out int bx, out int by, out int bw, out int bh);
            var lines = Wrap(g, _s.Ui(8), bw, FontKind.Small);
            int lh = g.Metrics.Height(FontKind.Small) + 1;
            for (int i = 0; i < lines.Count; i++)
                DrawShadowed(g, lines[i], bx, by + i * lh, FontKind.Small, 0xffffff);
            int fy = by + lines.Count * lh + 6;
            g.SetClip(0, 0, W, H);
            g.SetColor(40, 20, 0);
            g.FillRect(bx, fy, bw, lh + 6);
            g.SetColor(255, 255, 255);
            g.DrawRect(bx, fy, bw, lh + 6);
            // The caret blinks: an underscore for 400 ms, then a space for 400 ms.
            string caret = _name + (_ms / 400 % 2 == 0 ? "_" : " ");
            DrawShadowed(g, caret, bx + 4, fy + 3, FontKind.Small, 0xffffff);
            DrawShadowed(g, $"{_pendingScore} ", bx, fy + lh + 12, FontKind.Small, 0xffe060);
            // The confirm hint sits on the last line of the body, with the button name for the
            // last-used device.
            DrawShadowed(g, (Pad ? "[A] " : "[Enter] ") + _s.Ui(4), bx, by + bh - lh, FontKind.Small, 0xffe0a0);
        }
    }
}
