/*
 * Runs a tile-map platform adventure and a four-in-a-row bonus game as one state machine that
 * advances a tick per Update call, with _state choosing what each tick and each Draw does. Key and
 * pointer input either moves Miki and interacts with tiles, steers the bonus board, or confirms a
 * waiting screen. Cutscenes and wipes store an end action or a between action plus a next state,
 * and Update runs them once the scene ends or the bands close. _area picks the map, the Mork list
 * and the collision that EnterArea rebuilds. Draw produces nothing until EnableRendering has
 * loaded the images, and sprites are placed using the camera that the same frame's DrawWorld set.
 */
namespace DalleVia.Core;

/// <summary>
/// Game 1, "The Lost Tiara": the engine that runs the maps, the collision, the tile cache, Miki, the Morks
/// and the HUD, one tick per <see cref="Update"/>. <see cref="Game2"/> overrides only what differs.
/// </summary>
public class Game : INorsalorGame
{
    /// <summary>
    /// Vertical pixels per step while rising, 36 up in all; after the last entry the fall speed _vy
    /// takes over, growing by one per step up to MaxFall.
    /// </summary>
    private static readonly int[] JumpUp = { -6, -5, -5, -4, -4, -3, -3, -2, -2, -1, -1 };
    /// <summary>
    /// The area clock starts at 99 and loses one second every 50 ticks; after a hit Morks are
    /// ignored for 50 ticks; the Lord and game-over screens confirm themselves after 150 ticks;
    /// each half of a wipe lasts 10 ticks.
    /// </summary>
    private const int MaxFall = 6, AreaTime = 99, TicksPerSecond = 50, SafeTicks = 50, ScreenTicks = 150, WipeTicks = 10;
    private const int TL = Canvas.Top | Canvas.Left;

    protected readonly IAssets Assets;
    protected readonly IGameHost Host;
    protected readonly long Seed;
    protected readonly GameLayout L;

    /// <summary>
    /// X is the held horizontal direction, which walking and steerable jumps read each tick.
    /// </summary>
    private readonly HeldDirections _held = new();
    /// <summary>
    /// One map per area index 0 to 2, replaced as a whole by LoadAreas; the cutscene areas borrow
    /// one of these through Map.
    /// </summary>
    private readonly TileLayer[] _layers = new TileLayer[3];
    private readonly List<Mork>[] _morks = new List<Mork>[3];
    /// <summary>
    /// Per-tile flags, indexed by tile number, that EnterArea hands to the collision; solid tiles
    /// get 1 and one-way tiles 23, and any tile number used must be below 25.
    /// </summary>
    private readonly int[] _flags = new int[25];
    /// <summary>
    /// Text ids of the hint bubbles now shown, oldest first, so the newest is last.
    /// </summary>
    private readonly List<int> _hints = new();
    /// <summary>
    /// Replaced on every EnterArea; after each Move, callers read OutDx and OutDy straight away.
    /// </summary>
    private ITileCollision _col;

    private bool _rendering;
    private Bitmap[] _tiles;
    private Bitmap _sprites, _lord, _digits, _orbs, _gameOver;
    /// <summary>
    /// _view draws the play map and clamps at the edges only when the world does not wrap;
    /// _backdrop draws the title backdrop and never clamps.
    /// </summary>
    private MapView _view, _backdrop;
    private int _drawX, _drawY, _camX, _camY;   // where the last frame put the map

    // Miki: a PlayerW square, top-left at (_x, _y)
    private int _x, _y, _dir = 1, _walkFrame, _walkTicks, _safe;
    /// <summary>
    /// _fixedDx is set by a diagonal jump so the air movement keeps that direction whatever is
    /// held.
    /// </summary>
    private bool _air, _fixedDx;
    /// <summary>
    /// _jumpStep indexes JumpUp and equals its length once Miki is falling; _jumpSub is the
    /// sub-step counter that EngineTweaks.JumpAdvance updates by reference.
    /// </summary>
    private int _jumpStep, _vy, _airDx, _jumpSub;

    /// <summary>
    /// _stateTicks counts from the last SetState and drives every timed wait; _timeTicks counts up
    /// to one second of play.
    /// </summary>
    private int _state, _area, _frame, _stateTicks, _score, _coins, _lives, _time, _timeTicks;
    private bool _wantsQuit;

    // cutscenes and wipes
    private CutscenePlayer _scene;
    /// <summary>
    /// Run when the scene ends, by Update when it ends by itself or by Confirm after a skip.
    /// </summary>
    private Action _sceneEnd;
    /// <summary>
    /// True only while Confirm runs a skipped scene to its end; SceneHost then holds back sounds
    /// and vibration.
    /// </summary>
    private bool _skipping;
    /// <summary>
    /// The wipe's between action runs once the bands are fully closed; _wipeFrom is the state drawn
    /// while they close, _wipeNext the state entered once they open, and _wipeSound plays on that
    /// entry.
    /// </summary>
    private Action _wipeBetween;
    private int _wipeFrom, _wipeNext;
    private Sfx? _wipeSound;
    /// <summary>
    /// With FullWipeSnapshot, the first frame of each wipe half is copied here and reused; it is
    /// cleared at the start of each half so the opening half copies the new scene.
    /// </summary>
    private Bitmap _snapshot;
    private List<TextCommand> _snapshotTexts;

    // the bonus game: [col, row] 0 empty, 1 Miki's orb, 2 the opponent's
    private const int BonusFallTicks = 3, BonusThinkTicks = 25, BonusEndTicks = 100;
    private int[,] _board;
    /// <summary>
    /// _dropRow is the falling orb's current row and _dropTo the row it lands in; _endText is -1
    /// while the game runs, else the id of the result text.
    /// </summary>
    private int _cursor, _dropCol, _dropRow, _dropTo, _endText = -1;
    /// <summary>
    /// Orbs each side may still drop, indexed by side 1 and 2; index 0 is not used.
    /// </summary>
    private readonly int[] _orbsLeft = new int[3];
    /// <summary>
    /// Seeded from Seed on every StartBonus, so the opponent's random picks repeat for the same
    /// seed and the same moves.
    /// </summary>
    private JavaRandom _random;

    public Game(IAssets assets, IGameHost host, long seed)
    {
        Assets = assets;
        Host = host;
        Seed = seed;
        // The layout depends on the game number and the title image width, and every size below
        // reads it, so it must be set first.
        L = GameLayout.For(Number, assets.ImageSize("title.png").Width);
        Strings = GameStrings.Load(assets, "en", L.UiStrings);
        // The flags must be filled before LoadAreas and EnterArea, since EnterArea passes them to
        // the collision; one-way tiles are written last, so a tile in both lists ends up one-way.
        foreach (int t in SolidTiles) _flags[t] = 1;
        foreach (int t in OneWayTiles) _flags[t] = 23;
        ViewWidth = L.ScreenW;
        ViewHeight = L.ScreenH;
        // The maps must be loaded before EnterArea, which reads Map, and Miki is placed on Main's
        // start; Start later reloads the maps and picks the real first state.
        LoadAreas();
        EnterArea(Area.Main);
        SetState(State.Playing);
    }

    // ---- what game 2 changes

    protected virtual int Number => 1;
    /// <summary>
    /// Tiles 1 to 5, the four gate pieces and the caged bird block Miki and the Morks; the gates
    /// stay solid until OpenGates replaces them.
    /// </summary>
    protected virtual int[] SolidTiles => [1, 2, 3, 4, 5, Tile.GateTL, Tile.GateTR, Tile.GateBL, Tile.GateBR, Tile.CagedBird];
    protected virtual int[] OneWayTiles => [Tile.Cloud, Tile.Ledge];
    /// <summary>The world wraps both ways: nothing falls out of it and the camera is not clamped.</summary>
    protected virtual bool Wraps => false;
    /// <summary>
    /// When false, CageBeside always returns null, so the cage hint and the cage interaction never
    /// happen.
    /// </summary>
    protected virtual bool HasCage => true;
    /// <summary>
    /// What the key's cell becomes once the key is taken.
    /// </summary>
    protected virtual int KeyTakenTile => Tile.GateMarker;
    /// <summary>
    /// What each gate piece becomes when the gates open; here every piece becomes tile 0.
    /// </summary>
    protected virtual int OpenGateTile(int gate) => 0;
    protected virtual ITileCollision NewCollision() => new TileCollision();

    /// <summary>
    /// Reads the level resource again on each call, so reloading gives back the coins, keys, gates
    /// and Mork markers as they were at the start.
    /// </summary>
    protected virtual TileLayer LoadLayer(int area)
    {
        var layer = new TileLayer();
        layer.LoadLayer(new DataReader(Assets.ReadResource("level")), area);
        return layer;
    }

    /// <summary>What a cutscene shows, read off its player.</summary>
    protected readonly record struct SceneView(bool[] ActorVisible, sbyte[] SpriteType, sbyte[] Frame,
        short[] ActorX, short[] ActorY, bool[] TextVisible, int CameraX, int CameraY, int BubbleRgb);

    /// <summary>
    /// The player is created on first use and reused; each call loads a named script into it.
    /// </summary>
    protected virtual void LoadScene(string name) =>
        (_scene ??= new CutscenePlayer(Assets, new SceneHost(this), 2 * L.TileW, 2 * L.TileW, Strings.TextCount)).Load(name);
    protected virtual void UpdateScene() => _scene.Update();
    protected virtual bool SceneFinished => _scene.Finished;
    /// <summary>
    /// Built fresh on each call from the player's current arrays and camera, with white speech
    /// bubbles.
    /// </summary>
    protected virtual SceneView Scene => new(_scene.ActorVisible, _scene.SpriteType, _scene.Frame,
        _scene.ActorX, _scene.ActorY, _scene.TextVisible, _scene.CameraX, _scene.CameraY, 0xffffff);

    /// <summary>The players' sounds reach the host, except while a skipped scene is run to its end.</summary>
    protected sealed class SceneHost(Game game) : IGameHost
    {
        /// <summary>
        /// StopSound still passes through during a skip; only new sounds and vibration are held
        /// back.
        /// </summary>
        public void Play(Sfx sound) { if (!game._skipping) game.Host.Play(sound); }
        public void StopSound() => game.Host.StopSound();
        public void Vibrate(int frequency, int milliseconds) { if (!game._skipping) game.Host.Vibrate(frequency, milliseconds); }
    }

    // ---- INorsalorGame

    public int ScreenWidth => L.ScreenW;
    public int ScreenHeight => L.ScreenH;
    /// <summary>
    /// Starts at the screen size; SetView never lets it fall below that.
    /// </summary>
    public int ViewWidth { get; private set; }
    public int ViewHeight { get; private set; }
    public GameStrings Strings { get; private set; }
    /// <summary>
    /// Set by Finish once the adventure is won; Start then offers the mode menu.
    /// </summary>
    public bool BonusUnlocked { get; set; }
    public bool WantsQuit => _wantsQuit;
    public int Score => _score;
    public int CurrentState => _state;
    public int CurrentArea => _area;
    public int Frame => _frame;
    public DebugSettings Debug { get; set; } = new();
    /// <summary>
    /// Optional; DrawHints shows "8" as the interact key when it is null.
    /// </summary>
    public Func<GameAction, string> ActionName { get; set; }
    public EngineTweaks Tweaks { get; } = new();

    internal int Lives => _lives;
    internal int Coins => _coins;
    internal int TimeLeft => _time;
    internal (int X, int Y) Miki => (_x, _y);
    internal TileLayer Layer(int area) => _layers[area];
    internal int[,] Board => _board;

    /// <summary>
    /// The view never shrinks below the screen rectangle: with a 176-wide screen, asking for 160
    /// keeps 176 and asking for 240 gives 240, with the screen centred in it.
    /// </summary>
    public void SetView(int w, int h)
    {
        ViewWidth = Math.Max(w, L.ScreenW);
        ViewHeight = Math.Max(h, L.ScreenH);
    }

    /// <summary>
    /// Until this runs, Draw returns false and the other draw entry points return at once, as there
    /// are no images or caches yet.
    /// </summary>
    public void EnableRendering()
    {
        LoadImages();
        _view = new MapView(!Wraps);
        _backdrop = new MapView(false);
        _rendering = true;
    }

    /// <summary>
    /// Strings always reload; images only once rendering is on. Zeroing the column counts makes the
    /// next MapView.Show set the caches up again with the new tile images and reattach the map.
    /// </summary>
    public void ReloadAssets()
    {
        Strings = GameStrings.Load(Assets, "en", L.UiStrings);
        if (!_rendering) return;
        LoadImages();
        _view.Cols = _backdrop.Cols = 0;   // set up again with the new tiles
    }

    /// <summary>
    /// Cuts the tile strip into TileW-wide images: drawing the strip at -i*TileW puts tile i at the
    /// origin, so a 160-wide strip of 16-pixel tiles gives 10 tiles, and any leftover width is
    /// dropped.
    /// </summary>
    private void LoadImages()
    {
        Bitmap strip = Assets.LoadBitmap("tiles.png");
        _tiles = new Bitmap[strip.Width / L.TileW];
        for (int i = 0; i < _tiles.Length; i++)
        {
            var tile = new Bitmap(L.TileW, L.TileH);
            new Canvas(tile).DrawImage(strip, -i * L.TileW, 0, TL);
            _tiles[i] = tile;
        }
        _sprites = Assets.LoadBitmap("sprites.png");
        _lord = Assets.LoadBitmap("lord.png");
        _digits = Assets.LoadBitmap("digits.png");
        _orbs = Assets.LoadBitmap("orbs.png");
        _gameOver = Assets.LoadBitmap("gameover.png");
    }

    /// <summary>
    /// Resets score, coins, lives and the tick count and reloads every map with its Morks; the area
    /// clock is reset later, when EnterArea runs.
    /// </summary>
    public void Start()
    {
        _score = 0;
        _coins = 0;
        _lives = 3;
        _frame = 0;
        _wantsQuit = false;
        _held.Clear();
        LoadAreas();
        if (BonusUnlocked) SetState(State.ModeMenu);
        else BeginAdventure();
    }

    /// <summary>
    /// Ignored outside the mode menu; index 1 starts the bonus game and any other index the
    /// adventure.
    /// </summary>
    public void ChooseMode(int index)
    {
        if (_state != State.ModeMenu) return;
        if (index == 1) StartBonus();
        else BeginAdventure();
    }

    /// <summary>The intro, then a wipe into Main.</summary>
    private void BeginAdventure()
    {
        // When the intro ends, by itself or by a skip, a wipe enters Main and GameStart plays once
        // the bands have opened.
        Host.Play(Sfx.OnceUponATime);
        StartScene(Area.IntroCutscene, "intro", State.Cutscene,
            () => Wipe(() => EnterArea(Area.Main), State.Playing, Sfx.GameStart));
    }

    /// <summary>
    /// One game tick. The counters advance before the dispatch, so a state's first tick sees
    /// _stateTicks at 1.
    /// </summary>
    public void Update(int dt, int totalMs)
    {
        if (_wantsQuit) return;   // over: the program takes the score
        _frame++;
        _stateTicks++;
        switch (_state)
        {
            case State.Playing:
            case State.FinalStage:
                Play();
                break;
            case State.Cutscene:
            case State.Ending:
                UpdateScene();
                // The end action picks what follows: a wipe, a return to play or the end of the
                // game.
                if (SceneFinished) _sceneEnd();
                break;
            case State.WipeOut:
                // The between action runs while the view is fully covered, so an area change is
                // never seen half done; the snapshot is then cleared for the opening half.
                if (_stateTicks < WipeTicks) break;
                _wipeBetween();
                SetState(State.WipeIn);
                _snapshot = null;
                break;
            case State.WipeIn:
                if (_stateTicks < WipeTicks) break;
                // The state changes first and the wipe's sound, if any, plays as the new state
                // begins.
                SetState(_wipeNext);
                if (_wipeSound is Sfx sound) Host.Play(sound);
                break;
            case State.Lord1:
            case State.Lord2:
            case State.GameOver:
                // 150 ticks is three seconds at 50 ticks a second.
                if (_stateTicks >= ScreenTicks) Confirm();
                break;
            case State.BonusAnimating:
            case State.BonusAiMoving:
                // Once a result is shown only the 100-tick countdown runs; otherwise the orb falls
                // a row every third tick, so an orb landing in row 5 lands on the fifteenth tick.
                if (_endText >= 0) { if (_stateTicks >= BonusEndTicks) _wantsQuit = true; }
                else if (_stateTicks % BonusFallTicks == 0 && ++_dropRow >= _dropTo) Landed();
                break;
            case State.BonusAiThinking:
                // After the 25-tick pause the opponent drops into the column OpponentColumn picks.
                if (_stateTicks >= BonusThinkTicks) Drop(OpponentColumn(), 2);
                break;
        }
    }

    /// <summary>Confirm, or the time up, on a screen that waits for it.</summary>
    private void Confirm()
    {
        // States without a case here, such as the mode menu or play, ignore Confirm.
        switch (_state)
        {
            case State.Cutscene:
            case State.Ending:
                // A skip runs the player to its end in one call with its sounds held back, then
                // runs the end action, so effects such as opening the gates still happen.
                _skipping = true;
                while (!SceneFinished) UpdateScene();
                _skipping = false;
                _sceneEnd();
                break;
            case State.Lord1:
                // The wipe that showed Lord1 has already entered the Final area; confirming just
                // lets play resume there.
                SetState(State.FinalStage);
                break;
            case State.Lord2:
                Host.Play(Sfx.GameEnd);
                StartScene(Area.OutroCutscene, "outro", State.Ending, Finish);
                break;
            case State.GameOver:
                _wantsQuit = true;
                break;
        }
    }

    /// <summary>
    /// Setting _area makes Map pick the map the scene plays on; the gate scene passes the current
    /// area and so keeps its map. The end action is stored before the state changes.
    /// </summary>
    private void StartScene(int area, string script, int state, Action atEnd)
    {
        _area = area;
        LoadScene(script);
        _sceneEnd = atEnd;
        SetState(state);
    }

    /// <summary>Bands close over the view, <paramref name="between"/> runs, they open on <paramref name="next"/>.</summary>
    private void Wipe(Action between, int next, Sfx? sound)
    {
        // Taken before SetState so the closing bands draw over the scene being left.
        _wipeFrom = _state;
        (_wipeBetween, _wipeNext, _wipeSound) = (between, next, sound);
        SetState(State.WipeOut);
        _snapshot = null;
    }

    public void KeyPressed(int key, int action)
    {
        // The press is recorded before anything else, so walking sees it whatever the state.
        _held.Press(key, action);
        if (_state is State.Playing or State.FinalStage)
        {
            // Both action codes and digit keys work: action 1 or '2' jumps straight up, '1' and
            // '3' jump with a fixed sideways speed of 2, and action 6 or '8' interacts; Jump does
            // nothing in the air.
            if (action == 1 || key == '2') Jump(0);
            else if (key == '1') Jump(-2);
            else if (key == '3') Jump(2);
            else if (action == 6 || key == '8') Interact();
        }
        else if (_state == State.BonusPlayerTurn)
        {
            // The cursor stays between column 0 and the last column.
            if (action == 2 || key == '4') _cursor = Math.Max(_cursor - 1, 0);
            else if (action == 5 || key == '6') _cursor = Math.Min(_cursor + 1, BoardCols - 1);
            else if (action == 8 || key == '5') Drop(_cursor, 1);
        }
        else if (action == 8 || key == '5') Confirm();
    }

    /// <summary>
    /// Only the key is needed to forget a held direction.
    /// </summary>
    public void KeyReleased(int key, int action) => _held.Release(key);

    public void ReleaseAll() => _held.Clear();

    /// <summary>
    /// Ends a running bonus game as a draw, or in play jumps ahead with no wipe: from Final to the
    /// Lord2 screen, elsewhere into Final and the Lord1 screen.
    /// </summary>
    public void DebugSkipLevel()
    {
        if (_state is >= State.BonusPlayerTurn and <= State.BonusAiMoving)
        {
            if (_endText < 0) EndBonus();
            return;
        }
        if (_state is not (State.Playing or State.FinalStage)) return;
        if (_area == Area.Final) ShowLord(State.Lord2);
        else
        {
            EnterArea(Area.Final);
            ShowLord(State.Lord1);
        }
    }

    /// <summary>
    /// The screen then waits for a confirm or for ScreenTicks.
    /// </summary>
    private void ShowLord(int state)
    {
        SetState(state);
        Host.Play(Sfx.Lord);
    }

    /// <summary>
    /// The pointer is in screen-rectangle coordinates and only x picks a column: with BoardX 40 and
    /// 20-pixel cells, x 75 selects column 1.
    /// </summary>
    public void BonusPointer(int x, int y, bool click)
    {
        if (_state != State.BonusPlayerTurn || x < BoardX || x >= BoardX + BoardCols * L.CellW) return;
        _cursor = (x - BoardX) / L.CellW;
        if (click) Drop(_cursor, 1);
    }

    // ---- the bonus game: four in a row against the opponent

    private int BoardCols => (L.RightBarX - L.LeftBarX - L.BarW) / L.CellW;
    /// <summary>
    /// Whole cells in the height below the bar strip.
    /// </summary>
    private int BoardRows => (L.ScreenH - L.BarStripH) / L.CellH;
    /// <summary>The board's corner in the screen, centred between the bars.</summary>
    private int BoardX => L.LeftBarX + L.BarW + (L.RightBarX - L.LeftBarX - L.BarW - BoardCols * L.CellW) / 2;
    /// <summary>
    /// The leftover height below the strip is split evenly above and below the board.
    /// </summary>
    private int BoardY => L.BarStripH + (L.ScreenH - L.BarStripH - BoardRows * L.CellH) / 2;

    /// <summary>
    /// Miki moves first and gets the odd orb when the cell count is odd: 7 by 5 cells give Miki 18
    /// orbs and the opponent 17. The cursor starts in the middle column, 3 of 7.
    /// </summary>
    private void StartBonus()
    {
        _board = new int[BoardCols, BoardRows];
        _orbsLeft[1] = (BoardCols * BoardRows + 1) / 2;
        _orbsLeft[2] = BoardCols * BoardRows / 2;
        _cursor = BoardCols / 2;
        _endText = -1;
        _random = new JavaRandom(Seed);
        SetState(State.BonusPlayerTurn);
    }

    /// <summary>The lowest free row of a column, or -1 when it is full.</summary>
    private int FreeRow(int col)
    {
        // Row 0 is the top, so the search starts at the bottom row.
        for (int r = BoardRows - 1; r >= 0; r--)
            if (_board[col, r] == 0) return r;
        return -1;
    }

    private void Drop(int col, int side)
    {
        // A full column plays no sound, spends no orb and keeps the state.
        if (FreeRow(col) < 0) return;
        Host.Play(Sfx.Coin);
        (_dropCol, _dropRow, _dropTo) = (col, 0, FreeRow(col));
        _orbsLeft[side]--;
        SetState(side == 1 ? State.BonusAnimating : State.BonusAiMoving);
        // When only the top row is free there is nothing to animate, so the orb lands at once.
        if (_dropTo == 0) Landed();
    }

    /// <summary>The falling orb is in place: a win, a full board, or the other side's turn.</summary>
    private void Landed()
    {
        // The state tells whose orb fell: BonusAnimating is Miki's and BonusAiMoving the
        // opponent's.
        int side = _state == State.BonusAnimating ? 1 : 2;
        _board[_dropCol, _dropTo] = side;
        // Only lines through the new orb are checked, since the game would have ended earlier had
        // any other line made four; a full board without four is a draw.
        if (FourFrom(_dropCol, _dropTo)) EndBonus(side);
        else if (Enumerable.Range(0, BoardCols).All(c => FreeRow(c) < 0)) EndBonus();
        else SetState(side == 1 ? State.BonusAiThinking : State.BonusPlayerTurn);
    }

    /// <summary>Whether the orb at (col, row) stands in four of its side in a row, any direction.</summary>
    private bool FourFrom(int col, int row)
    {
        // Counts the run through the orb along each axis, both ways: orbs of one side at columns 2
        // to 5 in a row, checked from column 3, count 1 + 2 + 1 = 4.
        int side = _board[col, row];
        foreach (var (dx, dy) in new[] { (1, 0), (0, 1), (1, 1), (1, -1) })
        {
            int n = 1;
            foreach (int sign in new[] { 1, -1 })
                for (int c = col + sign * dx, r = row + sign * dy;
                     c >= 0 && c < BoardCols && r >= 0 && r < BoardRows && _board[c, r] == side;
                     c += sign * dx, r += sign * dy)
                    n++;
            if (n >= 4) return true;
        }
        return false;
    }

    /// <summary>A column where <paramref name="side"/>'s next orb would make four, or -1.</summary>
    private int Winning(int side)
    {
        // Tries an orb in each column's free cell and takes it back, returning the leftmost column
        // that wins.
        for (int c = 0; c < BoardCols; c++)
        {
            int r = FreeRow(c);
            if (r < 0) continue;
            _board[c, r] = side;
            bool four = FourFrom(c, r);
            _board[c, r] = 0;
            if (four) return c;
        }
        return -1;
    }

    /// <summary>The opponent wins where it can, else blocks Miki, else takes a random free column.</summary>
    private int OpponentColumn()
    {
        // Its own win comes first, then blocking Miki's win in the column Miki needs.
        int col = Winning(2);
        if (col < 0) col = Winning(1);
        if (col >= 0) return col;
        // There is always a free column here, because Landed ends the game when the board is full.
        var free = Enumerable.Range(0, BoardCols).Where(c => FreeRow(c) >= 0).ToList();
        // The unsigned cast keeps the index in range even when NextInt is negative.
        return free[(int)((uint)_random.NextInt() % (uint)free.Count)];
    }

    /// <summary>The end: won by a side (1 Miki, 2 the opponent), or a draw.</summary>
    private void EndBonus(int winner = 0)
    {
        // The score is replaced, not added to: a win with 5 orbs left scores 1000 + 500 = 1500, a
        // loss 0 and a draw 500.
        _endText = winner switch { 1 => 16, 2 => 17, _ => 18 };
        _score = winner switch { 1 => 1000 + 100 * _orbsLeft[1], 2 => 0, _ => 500 };
        Host.Play(winner switch { 1 => Sfx.Bonus, 2 => Sfx.GameOver, _ => Sfx.Coin });
        // The end countdown runs only in the two animating states, so an end called from another
        // state moves to one; the tick count restarts so the result stays up the full 100 ticks.
        if (_state is not (State.BonusAnimating or State.BonusAiMoving)) SetState(State.BonusAnimating);
        _stateTicks = 0;
    }

    // ---- areas

    private void LoadAreas()
    {
        // Each tile 14 is cleared and becomes a Mork standing on the cell below it: with 16-pixel
        // tiles and a 12-pixel box, a marker in row 3 gives Y = 64 - 12 - 1 = 51.
        for (int a = 0; a < 3; a++)
        {
            var layer = _layers[a] = LoadLayer(a);
            _morks[a] = new List<Mork>();
            for (int ty = 0; ty < layer.Height; ty++)
                for (int tx = 0; tx < layer.Width; tx++)
                    if (layer[tx, ty] == 14)
                    {
                        layer[tx, ty] = 0;
                        _morks[a].Add(new Mork { X = tx * L.TileW, Y = (ty + 1) * L.TileH - L.PlayerW - 1 });
                    }
        }
    }

    /// <summary>The current area's map; the intro plays on Main's, the outro on Final's.</summary>
    private TileLayer Map => _layers[_area switch { Area.IntroCutscene => Area.Main, Area.OutroCutscene => Area.Final, _ => _area }];
    /// <summary>
    /// The map's size in pixels, used for clamping, wrapping and the camera.
    /// </summary>
    private int MapW => Map.Width * L.TileW;
    private int MapH => Map.Height * L.TileH;

    /// <summary>
    /// Each area gets a new collision over its own map, a full clock and no hints; lives, score and
    /// the safe period are left alone.
    /// </summary>
    private void EnterArea(int area)
    {
        _area = area;
        _col = NewCollision();
        _col.Setup(Map.Tiles, Map.Width, Map.Height, L.TileW, L.TileH, _flags);
        _col.SetShift(0);
        _time = AreaTime;
        _timeTicks = 0;
        _hints.Clear();
        ToStart();
    }

    private void SetState(int state)
    {
        _state = state;
        _stateTicks = 0;
    }

    /// <summary>Miki to the area's start: standing on its PortalA, else dropped in from its top-left corner.</summary>
    private void ToStart()
    {
        (_x, _y) = (L.TileW, 0);
        // The first PortalA in row order wins; with none, Miki starts at (TileW, 0) and falls from
        // there.
        for (int i = 0; i < Map.Tiles.Length; i++)
            if (Map.Tiles[i] == Tile.PortalA)
            {
                StandOn(i % Map.Width, i / Map.Width);
                break;
            }
        // Miki is put on the ground; if there is nothing below, the next MoveMiki's one-pixel
        // probe starts a fall.
        _air = false;
        _fixedDx = false;
        _jumpSub = 0;
    }

    /// <summary>
    /// Centres the box in the tile and puts it on the row below: with 16-pixel tiles and a 12-pixel
    /// box, tile (3, 4) gives x = 48 + 2 = 50 and y = 80 - 12 - 1 = 67.
    /// </summary>
    private void StandOn(int tx, int ty)
    {
        _x = tx * L.TileW + (L.TileW - L.PlayerW) / 2;
        _y = (ty + 1) * L.TileH - L.PlayerW - 1;
    }

    /// <summary>
    /// Each view whose cache is attached to this map's array is told of the change, so the tile
    /// redraws without the cache being rebuilt.
    /// </summary>
    protected void SetTile(int tx, int ty, int tile)
    {
        Map.Set(tx, ty, tile);
        foreach (var view in new[] { _view, _backdrop })
            if (view != null && view.Data == Map.Tiles) view.Cache.OnTileChanged(tx, ty, tile);
    }

    /// <summary>
    /// A remainder that is never negative: Mod(-3, 20) is 17, where -3 % 20 is -3.
    /// </summary>
    private static int Mod(int a, int n) => (a % n + n) % n;

    // ---- play

    private void Play()
    {
        // Moving can end play, through a fall that costs the last life, and the rest of the tick
        // is then skipped.
        MoveMiki();
        if (_state is not (State.Playing or State.FinalStage)) return;
        TakeTiles();
        MoveMorks();
        // During the safe period the count runs down and Morks are not checked.
        if (_safe > 0) _safe--;
        else if (TouchesMork()) Hit(false);
        // Every 50 ticks is a second; when the clock reaches 0 it counts as a hit and the clock
        // starts again from 99.
        if (++_timeTicks >= TicksPerSecond)
        {
            _timeTicks = 0;
            if (--_time <= 0)
            {
                Hit(false);
                _time = AreaTime;
            }
        }
        UpdateHints();
    }

    /// <summary>
    /// A jump only starts on the ground. With no sideways speed given it takes the held direction,
    /// not fixed, so with RevampedMovement Miki can still steer in the air.
    /// </summary>
    private void Jump(int dx)
    {
        if (_air) return;
        _air = true;
        _jumpStep = 0;
        _jumpSub = 0;
        _vy = 1;
        _fixedDx = dx != 0;
        _airDx = dx != 0 ? dx : _held.X;
    }

    private void MoveMiki()
    {
        // On the ground: walk, check for a fall out of the map, then probe one pixel down for
        // ground.
        int w = L.PlayerW;
        if (!_air)
        {
            int walk = _held.X;
            if (walk != 0)
            {
                _dir = Math.Sign(walk);
                // The walk picture flips every 4 ticks a direction is held, or every 8 with
                // SlowWalkAnimation.
                if (++_walkTicks >= (Tweaks.SlowWalkAnimation ? 8 : 4)) { _walkTicks = 0; _walkFrame ^= 1; }
            }
            Step(walk, 0);
            if (!Wraps && _y + w + 1 >= MapH) { Hit(true); return; }
            // When the one-pixel probe returns false Miki starts falling from the top of the fall,
            // skipping the rise, and keeps the walking direction.
            if (!_col.Move(_x, _y, w, w, 0, 1))
            {
                _air = true;
                _jumpStep = JumpUp.Length;
                _vy = 1;
                _fixedDx = false;
                _airDx = walk;
            }
            return;
        }
        // Fixed jumps, and every jump without RevampedMovement, keep the direction from the
        // take-off; otherwise the held direction steers.
        int dx = _fixedDx || !Tweaks.RevampedMovement ? _airDx : _held.X;
        int dy = _jumpStep < JumpUp.Length ? JumpUp[_jumpStep] : _vy;
        // JumpAdvance may change this tick's dx and dy and says whether the jump moves on a step;
        // only then do the rise index or the fall speed advance.
        if (EngineTweaks.JumpAdvance(Tweaks.SlowJump, ref _jumpSub, ref dx, ref dy))
        {
            if (_jumpStep < JumpUp.Length) _jumpStep++;
            else _vy = Math.Min(_vy + 1, MaxFall);
        }
        if (dx != 0) _dir = Math.Sign(dx);
        // Without wrapping, reaching the bottom of the map is a fall out of it.
        if (!Wraps && _y + dy + w >= MapH) { Hit(true); return; }
        // A free vertical move leaves Miki in the air.
        if (!Step(dx, dy)) return;
        if (dy > 0)
        {
            _air = false;    // a fall that hits lands
            _jumpSub = 0;
        }
        else
        {
            _jumpStep = JumpUp.Length;   // the head hit something: fall from here
            _vy = 1;
        }
    }

    /// <summary>Moves Miki through the collision; true when the vertical move was stopped.</summary>
    private bool Step(int dx, int dy)
    {
        // Without wrapping the move is cut to keep the box inside the map's width and below its
        // top: at _x 3, dx -5 becomes -3.
        int w = L.PlayerW;
        if (!Wraps)
        {
            dx = Math.Clamp(dx, -_x, MapW - w - 1 - _x);
            dy = Math.Max(dy, -_y);
        }
        _col.Move(_x, _y, w, w, dx, dy);
        _x += _col.OutDx;
        _y += _col.OutDy;
        if (Wraps)
        {
            _x = Mod(_x, MapW);
            _y = Mod(_y, MapH);
        }
        // Compared with the already-cut dy, so being held at the map's top does not count as a
        // stop.
        return _col.OutDy != dy;
    }

    /// <summary>Every map cell under Miki's box, wrapped into the map.</summary>
    private IEnumerable<(int X, int Y)> CellsUnder(int grow)
    {
        // grow widens the box sideways by that many pixels on each side; CageBeside uses 2 to find
        // a cage next to Miki.
        int w = L.PlayerW;
        for (int ty = _y / L.TileH; ty <= (_y + w - 1) / L.TileH; ty++)
            for (int tx = (_x - grow) / L.TileW; tx <= (_x + w - 1 + grow) / L.TileW; tx++)
                yield return (Mod(tx, Map.Width), Mod(ty, Map.Height));
    }

    private void TakeTiles()
    {
        // A key starts the gate scene and returns, so any other cells under Miki are taken on a
        // later tick.
        foreach (var (tx, ty) in CellsUnder(0).ToList())
            switch (Map[tx, ty])
            {
                case Tile.Coin:
                case Tile.CoinB:
                    // A Coin scores 10 and a CoinB 50, and both add to the coin count.
                    _score += Map[tx, ty] == Tile.Coin ? 10 : 50;
                    _coins++;
                    SetTile(tx, ty, 0);
                    Host.Play(Sfx.Coin);
                    break;
                case Tile.Heart:
                    _lives++;
                    SetTile(tx, ty, 0);
                    Host.Play(Sfx.Bonus);
                    break;
                case Tile.Key:
                    SetTile(tx, ty, KeyTakenTile);
                    Host.Play(Sfx.Key);
                    // The cutscene's end opens the gates and returns to Playing or FinalStage,
                    // whichever was running.
                    int resume = _state;
                    StartScene(_area, "gate", State.Cutscene, () =>
                    {
                        OpenGates();
                        SetState(resume);
                    });
                    return;
            }
    }

    private void OpenGates()
    {
        // Every tile numbered from GateTL to GateBR in the current map is a gate piece and is
        // replaced.
        for (int ty = 0; ty < Map.Height; ty++)
            for (int tx = 0; tx < Map.Width; tx++)
                if (Map[tx, ty] is >= Tile.GateTL and <= Tile.GateBR)
                    SetTile(tx, ty, OpenGateTile(Map[tx, ty]));
    }

    /// <summary>The tile under the middle of Miki's box.</summary>
    private int CentreTile =>
        Map[Mod((_x + L.PlayerW / 2) / L.TileW, Map.Width), Mod((_y + L.PlayerW / 2) / L.TileH, Map.Height)];

    /// <summary>
    /// A caged bird beside or under Miki, within 2 pixels sideways, or null.
    /// </summary>
    private (int X, int Y)? CageBeside()
    {
        if (!HasCage) return null;
        foreach (var cell in CellsUnder(2))
            if (Map[cell.X, cell.Y] == Tile.CagedBird) return cell;
        return null;
    }

    private void Interact()
    {
        // A portal under Miki's centre wins over a cage next to him; PortalA is ignored in Final,
        // where only PortalB or a cage can act.
        int tile = CentreTile;
        if (tile == Tile.PortalA && _area != Area.Final)
        {
            Host.Play(Sfx.Transportation);
            // PortalA switches between Main and the sub-area, with no sound after the wipe.
            int other = _area == Area.Main ? Area.SubArea : Area.Main;
            Wipe(() => EnterArea(other), State.Playing, null);
        }
        else if (tile == Tile.PortalB)
        {
            Host.Play(Sfx.Transportation);
            // PortalB in Final shows the Lord2 screen without changing the map; elsewhere it
            // enters Final and shows Lord1, whose confirm then starts FinalStage.
            if (_area == Area.Final) Wipe(() => { }, State.Lord2, Sfx.Lord);
            else Wipe(() => EnterArea(Area.Final), State.Lord1, Sfx.Lord);
        }
        else if (CageBeside() is { } cage)
        {
            Host.Play(Sfx.Cage);
            _score += 500;
            // The sign tile is no caged bird, so each cage pays its 500 once.
            SetTile(cage.X, cage.Y, Tile.BirdSign);
        }
    }

    /// <summary>The adventure is won: time bonus, the bonus game unlocked, back to the program.</summary>
    private void Finish()
    {
        // Each second left is worth 10: finishing with 42 seconds adds 420. The program then takes
        // the score.
        _score += _time * 10;
        BonusUnlocked = true;
        _wantsQuit = true;
    }

    /// <summary>
    /// Hint 9 shows on a portal and hint 10 beside a cage; each is removed when that no longer
    /// holds and added at the end when it starts, so the newest hint is last.
    /// </summary>
    private void UpdateHints()
    {
        int tile = CentreTile;
        bool portal = tile is Tile.PortalA or Tile.PortalB;
        bool cage = CageBeside() != null;
        if (!portal) _hints.Remove(9);
        if (!cage) _hints.Remove(10);
        if (portal && !_hints.Contains(9)) _hints.Add(9);
        if (cage && !_hints.Contains(10)) _hints.Add(10);
    }

    private void MoveMorks()
    {
        int w = L.PlayerW;
        foreach (var m in _morks[_area])
        {
            // MorkSpeedPercent is kept as hundredths of a pixel: at 150 the steps go 1, 2, 1, 2 as
            // the remainder carries 50 over.
            m.Acc += Tweaks.MorkSpeedPercent;
            int step = m.Acc / 100;
            m.Acc %= 100;
            // The walking picture flips every 8 ticks even on ticks without a step.
            if (++m.Ticks % 8 == 0) m.Frame ^= 1;
            if (step == 0) continue;
            int dx = step * m.Dir;
            // Without wrapping the step is cut at the map's edges, which makes the Mork turn there
            // as if it hit a wall.
            if (!Wraps) dx = Math.Clamp(dx, -m.X, MapW - w - 1 - m.X);
            _col.Move(m.X, m.Y, w, w, dx, 0);
            if (_col.OutDx != step * m.Dir) m.Dir = -m.Dir;   // stopped: turn round
            m.X += _col.OutDx;
            if (Wraps) m.X = Mod(m.X, MapW);
        }
    }

    private bool TouchesMork()
    {
        int w = L.PlayerW;
        foreach (var m in _morks[_area])
        {
            int dx = m.X - _x, dy = m.Y - _y;
            if (Wraps) { dx = Near(dx, MapW); dy = Near(dy, MapH); }
            // Two boxes of the same size overlap when both distances are below the box width.
            if (Math.Abs(dx) < w && Math.Abs(dy) < w) return true;
        }
        return false;
    }

    /// <summary>A distance on a wrapping axis, as the shorter way round.</summary>
    private static int Near(int d, int size)
    {
        // On a 320-pixel axis a distance of 300 becomes -20, the shorter way.
        d = Mod(d, size);
        return d > size / 2 ? d - size : d;
    }

    /// <summary>A Mork touch, a fall or the time running out.</summary>
    private void Hit(bool fall)
    {
        // When invincible, a fall still sends Miki back to the start; other hits do nothing.
        if (Debug.Invincible)
        {
            if (fall) ToStart();
            return;
        }
        Host.Play(Sfx.Damage);
        Host.Vibrate(100, 200);
        // Every hit, the time running out included, costs a life unless lives are infinite, and
        // sends Miki back to the start with 50 safe ticks.
        if (!Debug.InfiniteLives) _lives--;
        ToStart();
        _safe = SafeTicks;
        if (_lives <= 0)
        {
            SetState(State.GameOver);
            Host.Play(Sfx.GameOver);
        }
    }

    // ---- drawing

    public bool Draw(Canvas g)
    {
        // False until EnableRendering, so nothing can be drawn before the images exist.
        if (!_rendering) return false;
        if (_state is State.WipeOut or State.WipeIn) DrawWipe(g);
        else DrawScene(g, _state);
        return true;
    }

    private void DrawScene(Canvas g, int state)
    {
        // The whole view is cleared to black before each frame.
        g.SetClip(0, 0, ViewWidth, ViewHeight);
        g.SetColor(0, 0, 0);
        g.FillRect(0, 0, ViewWidth, ViewHeight);
        int w = L.PlayerW;
        switch (state)
        {
            case State.Playing:
            case State.FinalStage:
                // Sprite frames: 4 in the air, else 0 and 1 facing right or 2 and 3 facing left,
                // the walk picture picking between the pair.
                DrawWorld(g, _x + w / 2, _y + w / 2);
                foreach (var m in _morks[_area]) DrawSprite(g, 1, m.Frame, m.X, m.Y);
                DrawSprite(g, 0, _air ? 4 : (_dir < 0 ? 2 : 0) + _walkFrame, _x, _y);
                DrawHud(g);
                DrawHints(g);
                break;
            case State.Cutscene:
            case State.Ending:
                var scene = Scene;
                // The scene camera is a top-left corner, so half the screen is added to give the
                // centre DrawWorld expects.
                DrawWorld(g, scene.CameraX + L.ScreenW / 2, scene.CameraY + L.ScreenH / 2);
                for (int i = 0; i < scene.ActorVisible.Length; i++)
                    if (scene.ActorVisible[i]) DrawSprite(g, scene.SpriteType[i], scene.Frame[i], scene.ActorX[i], scene.ActorY[i]);
                // Visible texts stack as bubbles from the screen's top, 2 pixels apart.
                int y = ScreenY + 4;
                for (int id = 0; id < scene.TextVisible.Length; id++)
                    if (scene.TextVisible[id]) y += Bubble(g, Strings.Text(id), y, scene.BubbleRgb) + 2;
                break;
            case State.Lord1:
            case State.Lord2:
                // Lord1 shows picture 0 with text 11 and Lord2 picture 1 with text 12.
                int frame = state == State.Lord1 ? 0 : 1, top = ScreenY + 16;
                Cell(g, _lord, frame, 0, L.LordFrameW, _lord.Height, ScreenX + (L.ScreenW - L.LordFrameW) / 2, top);
                Bubble(g, Strings.Text(11 + frame), top + _lord.Height + 8, 0xffffff);
                break;
            case State.GameOver:
                g.DrawImage(_gameOver, ScreenX + L.GameOverX, ScreenY + L.GameOverY, TL);
                break;
            case >= State.BonusPlayerTurn and <= State.BonusAiMoving:
                DrawBoard(g);
                break;
        }
        // The clip is reset so drawing after this frame is not cut by the map's clip.
        g.SetClip(0, 0, ViewWidth, ViewHeight);
    }

    private void DrawBoard(Canvas g)
    {
        // The board's positions are inside the screen rectangle, so the screen's place in the view
        // is added.
        int sx = ScreenX, sy = ScreenY, bx = sx + BoardX, by = sy + BoardY;
        g.SetClip(sx, sy, L.ScreenW, L.ScreenH);
        g.SetColor(0x20, 0x40, 0xa0);
        g.FillRect(bx, by, BoardCols * L.CellW, BoardRows * L.CellH);
        g.SetColor(0x10, 0x20, 0x60);
        for (int c = 0; c < BoardCols; c++)
            for (int r = 0; r < BoardRows; r++)
                g.DrawRect(bx + c * L.CellW, by + r * L.CellH, L.CellW - 1, L.CellH - 1);
        if (_state == State.BonusPlayerTurn)
        {
            g.SetColor(255, 255, 255);
            g.DrawRect(bx + _cursor * L.CellW, by, L.CellW - 1, BoardRows * L.CellH - 1);
        }
        for (int c = 0; c < BoardCols; c++)
            for (int r = 0; r < BoardRows; r++)
                if (_board[c, r] != 0) DrawOrb(g, _board[c, r], c, r);
        // The falling orb is drawn only while no result is shown.
        if (_state is State.BonusAnimating or State.BonusAiMoving && _endText < 0)
            DrawOrb(g, _state == State.BonusAnimating ? 1 : 2, _dropCol, _dropRow);
        g.SetColor(0xe0, 0x20, 0x20);
        // Each bar is as tall as its side's remaining orbs, one orb height per orb.
        g.FillRect(sx + L.LeftBarX, sy + L.BarStripH, L.BarW, _orbsLeft[1] * L.OrbH);
        g.SetColor(0xf0, 0xe0, 0x20);
        g.FillRect(sx + L.RightBarX, sy + L.BarStripH, L.BarW, _orbsLeft[2] * L.OrbH);
        if (_endText >= 0) Bubble(g, Strings.Text(_endText), sy + L.ScreenH / 2 - 8, 0xffffff);
    }

    /// <summary>
    /// Picks column side - 1 of the orb sheet, centred in the cell.
    /// </summary>
    private void DrawOrb(Canvas g, int side, int col, int row) =>
        Cell(g, _orbs, side - 1, 0, L.OrbW, L.OrbH, ScreenX + BoardX + col * L.CellW + (L.CellW - L.OrbW) / 2,
            ScreenY + BoardY + row * L.CellH + (L.CellH - L.OrbH) / 2);

    /// <summary>Black bands closing over the scene the wipe leaves, or opening on the one it brings,
    /// drawn live or, with <see cref="EngineTweaks.FullWipeSnapshot"/>, over a copy of that frame.</summary>
    private void DrawWipe(Canvas g)
    {
        // The closing half shows the state being left, the opening half the state being entered.
        int shown = _state == State.WipeOut ? _wipeFrom : _wipeNext;
        if (!Tweaks.FullWipeSnapshot) DrawScene(g, shown);
        else if (_snapshot == null)
        {
            DrawScene(g, shown);
            // The canvas keeps text apart from the pixels, so both are copied for the later
            // frames.
            _snapshot = new Bitmap(g.Target.Width, g.Target.Height, (int[])g.Target.Pixels.Clone());
            _snapshotTexts = g.Texts.ToList();
        }
        else
        {
            g.DrawImage(_snapshot, 0, 0, TL);
            g.Texts.AddRange(_snapshotTexts);
        }
        // Closed runs 0 to 10 on the way out and 10 to 0 on the way in; with a 200-high view at
        // tick 5 each band is 100 * 5 / 10 = 50 pixels.
        int closed = _state == State.WipeOut ? _stateTicks : WipeTicks - _stateTicks;
        int band = ViewHeight / 2 * closed / WipeTicks;
        g.SetColor(0, 0, 0);
        g.FillRect(0, 0, ViewWidth, band);
        g.FillRect(0, ViewHeight - band, ViewWidth, band);
    }

    /// <summary>Where the screen rectangle sits in the view.</summary>
    private int ScreenX => (ViewWidth - L.ScreenW) / 2;
    private int ScreenY => (ViewHeight - L.ScreenH) / 2;

    /// <summary>The area's map filling its part of the view, with the camera centred on (cx, cy), clipped
    /// for the sprites drawn over it.</summary>
    private void DrawWorld(Canvas g, int cx, int cy)
    {
        // With WideView the map fills the whole view, else just the screen rectangle.
        var (fx, fy, fw, fh) = Tweaks.WideView ? (0, 0, ViewWidth, ViewHeight) : (ScreenX, ScreenY, L.ScreenW, L.ScreenH);
        // A map smaller than the frame is centred in it: a 160-wide map in a 240-wide frame is
        // drawn at 40 across.
        int dw = Math.Min(fw, MapW), dh = Math.Min(fh, MapH);
        _drawX = fx + (fw - dw) / 2;
        _drawY = fy + (fh - dh) / 2;
        _camX = Camera(cx - dw / 2, MapW - dw);
        _camY = Camera(cy - dh / 2, MapH - dh);
        DrawMap(g, _view, Map, _drawX, _drawY, dw, dh, _camX, _camY);
    }

    /// <summary>A camera position: clamped inside the map, or free where the world wraps.</summary>
    private int Camera(int centred, int max) => max <= 0 ? 0 : Wraps ? centred : Math.Clamp(centred, 0, max);

    private void DrawMap(Canvas g, MapView view, TileLayer layer, int x, int y, int w, int h, int camX, int camY)
    {
        // Show runs first so the cache matches this size and this layer before it draws.
        view.Show(_tiles, layer, w, h, L.TileW, L.TileH);
        g.SetClip(x, y, w, h);
        view.Cache.Draw(g, x, y, w, h, camX, camY);
    }

    /// <summary>A world-positioned sprite at its place in the last drawn map.</summary>
    private void DrawSprite(Canvas g, int type, int frame, int wx, int wy)
    {
        // Uses the camera the frame's DrawWorld set, so it must come after it in the same frame.
        var (x, y) = InView(wx, wy);
        Cell(g, _sprites, frame, type, L.PlayerW, L.PlayerW, x, y);
    }

    /// <summary>Where a world position shows in the view, as the last frame placed the map.</summary>
    private (int X, int Y) InView(int wx, int wy)
    {
        int sx = wx - _camX, sy = wy - _camY;
        // On a wrapping world the sprite is drawn at its nearest copy to the camera.
        if (Wraps) { sx = Near(sx, MapW); sy = Near(sy, MapH); }
        return (_drawX + sx, _drawY + sy);
    }

    /// <summary>One cell of a sprite sheet, through a clip inside the current one.</summary>
    private static void Cell(Canvas g, Bitmap sheet, int col, int row, int w, int h, int x, int y)
    {
        // The sheet is offset so cell (col, row) lands at (x, y), and the old clip is put back so
        // later drawing is not cut to this cell.
        int cx = g.ClipX, cy = g.ClipY, cw = g.ClipWidth, ch = g.ClipHeight;
        g.ClipRect(x, y, w, h);
        g.DrawImage(sheet, x - col * w, y - row * h, TL);
        g.SetClip(cx, cy, cw, ch);
    }

    private void DrawHud(Canvas g)
    {
        // Coins take 3 digits, time 2 and lives 1, each at its layout place in the screen
        // rectangle.
        int x = ScreenX, y = ScreenY;
        DrawNumber(g, _coins, 3, x + L.CoinHudX, y + L.CoinHudY, L.DigitW);
        DrawNumber(g, _time, 2, x + L.TimeHudX, y + L.TimeHudY, L.TimeDigitW);
        DrawNumber(g, _lives, 1, x + L.LivesX, y + L.LivesY, L.DigitW);
    }

    private void DrawNumber(Canvas g, int value, int digits, int x, int y, int spacing)
    {
        // The value is held to what the digits can show: 3 digits show 1234 as 999, a negative
        // value as 0, and 7 as 007.
        value = Math.Clamp(value, 0, (int)Math.Pow(10, digits) - 1);
        for (int i = digits - 1; i >= 0; i--, value /= 10)
            Cell(g, _digits, value % 10, 0, L.DigitW, _digits.Height, x + i * spacing, y);
    }

    private void DrawHints(Canvas g)
    {
        // The interact key's name is put in for the {0} in hint texts.
        string key = ActionName?.Invoke(GameAction.Interact) ?? "8";
        int y = ScreenY + L.TimeHudY + _digits.Height + 4;
        // Without StackHintBubbles only the newest hint shows.
        var shown = Tweaks.StackHintBubbles ? _hints : _hints.TakeLast(1);
        foreach (int id in shown)
            y += Bubble(g, Strings.Text(id).Replace("{0}", key), y, 0xffffff) + 2;
    }

    /// <summary>A text bubble across the screen rectangle at <paramref name="y"/>; returns its height.</summary>
    protected int Bubble(Canvas g, string text, int y, int rgb)
    {
        // The bubble is the widest line plus 8 pixels wide and the lines plus 4 pixels high,
        // centred across the screen rectangle.
        int lh = g.Metrics.Height(FontKind.Small);
        var lines = App.Wrap(g, text, L.ScreenW - 16, FontKind.Small);
        int w = lines.Max(s => g.Metrics.StringWidth(s, FontKind.Small)) + 8, h = lines.Count * lh + 4;
        int x = ScreenX + (L.ScreenW - w) / 2;
        // The full-view clip lets a bubble cross the map's edges.
        g.SetClip(0, 0, ViewWidth, ViewHeight);
        g.SetColor(rgb >> 16, rgb >> 8, rgb);
        g.FillRect(x, y, w, h);
        g.SetColor(0, 0, 0);
        g.DrawRect(x, y, w, h);
        g.SetFont(FontKind.Small);
        for (int i = 0; i < lines.Count; i++) g.DrawString(lines[i], x + 4, y + 2 + i * lh, TL);
        return h;
    }

    public void DrawHitboxes(Canvas g)
    {
        // Only during play, with rendering on and the debug setting set; Morks are outlined in red
        // and Miki in green.
        if (!Debug.ShowHitboxes || _state is not (State.Playing or State.FinalStage) || !_rendering) return;
        g.SetClip(0, 0, ViewWidth, ViewHeight);
        g.SetColor(255, 0, 0);
        foreach (var m in _morks[_area]) HitboxAt(g, m.X, m.Y);
        g.SetColor(0, 255, 0);
        HitboxAt(g, _x, _y);
    }

    private void HitboxAt(Canvas g, int wx, int wy)
    {
        // Each box is traced at the place the last map drawing gives it.
        var (x, y) = InView(wx, wy);
        g.DrawRect(x, y, L.PlayerW, L.PlayerW);
    }

    public void DrawBackdrop(Canvas g, int frame)
    {
        // Scrolls Main's map sideways one pixel per frame, showing its bottom rows; frame % mw
        // wraps the scroll and the backdrop cache never clamps. It is drawn from the canvas
        // origin, without the view's centring.
        if (!_rendering) return;
        var main = _layers[Area.Main];
        int mw = main.Width * L.TileW, mh = main.Height * L.TileH;
        int w = Math.Min(L.ScreenW, mw), h = Math.Min(L.ScreenH, mh);
        int x = (L.ScreenW - w) / 2, y = (L.ScreenH - h) / 2;
        g.SetColor(0, 0, 0);
        g.FillRect(0, 0, L.ScreenW, L.ScreenH);
        DrawMap(g, _backdrop, main, x, y, w, h, frame % mw, mh - h);
        g.SetClip(0, 0, L.ScreenW, L.ScreenH);
    }

    private sealed class Mork
    {
        /// <summary>
        /// Every Mork starts walking left; Acc holds the leftover hundredths of a pixel.
        /// </summary>
        public int X, Y, Dir = -1, Acc, Ticks, Frame;
    }

    /// <summary>A tile cache with the size and map it was last set up for.</summary>
    private sealed class MapView(bool clamp)
    {
        /// <summary>
        /// Clamping is fixed per view when it is made.
        /// </summary>
        public readonly TileCache2 Cache = new() { ClampX = clamp, ClampY = clamp };
        public int Cols, Rows;
        public int[] Data;

        /// <summary>
        /// Covers the area with one extra column and row for part-shown tiles, but never more than
        /// the map: a 240-wide area of 16-pixel tiles needs 16 columns.
        /// </summary>
        public void Show(Bitmap[] tiles, TileLayer layer, int w, int h, int tw, int th)
        {
            int cols = Math.Min((w + tw - 1) / tw + 1, layer.Width), rows = Math.Min((h + th - 1) / th + 1, layer.Height);
            if (cols != Cols || rows != Rows)
            {
                // A new size sets the cache up again and clears Data, so the map is attached again
                // below.
                Cache.Setup(tiles, cols, rows);
                (Cols, Rows, Data) = (cols, rows, null);
            }
            // Reattaches only when a different map array is shown, such as after an area change or
            // a reload.
            if (Data != layer.Tiles)
            {
                Cache.Attach(layer.Tiles, layer.Width, layer.Height);
                Data = layer.Tiles;
            }
        }
    }
}
