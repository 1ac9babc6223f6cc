/*
 * Two interpreters play binary event scripts one tick at a time. Load reads an actor roster and
 * resets the timing. Each Update advances a tick counter and runs every event whose deadline has
 * been reached; an event is an opcode, its operands and a signed delay byte. The public arrays and
 * camera fields hold the resulting scene for a renderer to read. Sounds, vibration and tile writes
 * go out through IGameHost and a tile callback. The second player adds a bubble colour to text
 * events and an opcode that writes tiles.
 */
namespace DalleVia.Core;

/// <summary>
/// Cutscene driver: a tick counter against the next-event deadline, opcodes Create/Destroy/
/// MoveCamera/MoveActor/PlaySound/ShowText/HideText. The camera offset is the event value times
/// scale/16. Word reads are signed 16-bit.
/// </summary>
public sealed class CutscenePlayer
{
    private readonly IAssets _assets;
    private readonly IGameHost _host;
    private readonly int _scaleX;
    private readonly int _scaleY;
    /// <summary>
    /// Null until Load and again after Close; Update needs a loaded script.
    /// </summary>
    private DataReader? _script;
    private int _counter;
    /// <summary>
    /// Tick at which the next event runs. -1 marks the end of the script and makes Finished true.
    /// </summary>
    private int _nextEventAt;

    // -- Render state ------------------------------------------------------------
    public bool[] ActorVisible = null!;
    /// <summary>
    /// Actor arrays are sized by the roster count and indexed by the id byte in events. An id
    /// outside the roster throws IndexOutOfRangeException.
    /// </summary>
    public sbyte[] SpriteType = null!;
    public sbyte[] Frame = null!;
    public short[] ActorX = null!;
    public short[] ActorY = null!;
    /// <summary>
    /// Indexed by the text id in show and hide events, and sized by the string count given to the
    /// constructor.
    /// </summary>
    public bool[] TextVisible;
    private readonly int _stringCount;

    /// <summary>
    /// Camera offset in scaled units; only MoveCamera sets it.
    /// </summary>
    public int CameraX, CameraY;

    public CutscenePlayer(IAssets assets, IGameHost host, int scaleX, int scaleY, int stringCount)
    {
        _assets = assets;
        _host = host;
        _scaleX = scaleX;
        _scaleY = scaleY;
        _stringCount = stringCount;
        TextVisible = new bool[stringCount];
    }

    public bool Finished => _nextEventAt == -1;
    public void Close() => _script = null;

    /// <summary>Load an event-list resource: read the actor roster, reset the counter.</summary>
    public void Load(string name)
    {
        _script = new DataReader(_assets.ReadResource(name));
        TextVisible = new bool[_stringCount];   // a new script clears the text visibility
        // Roster layout: a count byte, one sprite-type byte per actor, then one more byte that is
        // read and discarded.
        int actorCount = _script.ReadByte();
        ActorVisible = new bool[actorCount];
        SpriteType = new sbyte[actorCount];
        Frame = new sbyte[actorCount];
        ActorX = new short[actorCount];
        ActorY = new short[actorCount];
        for (int i = 0; i < actorCount; i++)
            SpriteType[i] = _script.ReadByte();
        _script.ReadByte();
        _counter = 0;
        // A deadline of 0 with the counter at 0 makes the first Update run the first event at
        // once.
        _nextEventAt = 0;
    }

    /// <summary>One tick of the cutscene machine.</summary>
    public void Update()
    {
        _counter++;
        // Several events can run in one tick. A delay of 0 keeps the deadline at the current tick,
        // so the loop reads the next event immediately.
        while (_nextEventAt != -1 && _counter >= _nextEventAt)
        {
            sbyte opcode = _script!.ReadByte();
            // An opcode outside 0..7 reads no operands, so the next byte is taken as the delay.
            switch (opcode)
            {
                case 0: // Create
                {
                    sbyte id = _script.ReadByte();
                    ActorX[id] = _script.ReadShort();
                    ActorY[id] = _script.ReadShort();
                    ActorVisible[id] = true;
                    break;
                }
                case 1: // Destroy
                {
                    sbyte id = _script.ReadByte();
                    ActorVisible[id] = false;
                    break;
                }
                case 2: // MoveCamera
                {
                    // The multiply happens before the shift. A value of 32 with scale 24 gives 768
                    // >> 4 = 48. The shift rounds negatives down, so -1 gives -2.
                    CameraX = _script.ReadShort() * _scaleX >> 4;
                    CameraY = _script.ReadShort() * _scaleY >> 4;
                    break;
                }
                case 3: // MoveActor (8-bit deltas, new frame)
                {
                    sbyte id = _script.ReadByte();
                    // Deltas are signed bytes (-128..127), and the sum wraps to 16 bits.
                    ActorX[id] = (short)(ActorX[id] + _script.ReadByte());
                    ActorY[id] = (short)(ActorY[id] + _script.ReadByte());
                    Frame[id] = _script.ReadByte();
                    break;
                }
                case 4: // PlaySound
                    PlaySound(_script.ReadByte());
                    break;
                case 5: // one byte, ignored
                    _script.ReadByte();
                    break;
                case 6: // ShowText
                {
                    sbyte id = _script.ReadByte();
                    TextVisible[id] = true;
                    break;
                }
                case 7: // HideText
                {
                    sbyte id = _script.ReadByte();
                    TextVisible[id] = false;
                    break;
                }
            }
            // Setting the counter to the deadline measures the next delay from the scheduled tick.
            // Example: the first Update runs the event due at 0 and sets the counter to 0. A delay
            // of 3 then makes the next event due at 3, which runs on the fourth Update overall.
            _counter = _nextEventAt;

            sbyte delay = _script.ReadByte();
            // Any negative delay ends the script; after that, Updates only advance the counter.
            if (delay >= 0)
                _nextEventAt += delay;
            else
                _nextEventAt = -1;
        }
    }

    private void PlaySound(int id)
    {
        // Sound ids other than 0, 1 and 2 play nothing.
        switch (id)
        {
            case 0: _host.Play(Sfx.Cage); break;
            case 1: _host.Play(Sfx.Lord); break;
            case 2: _host.Play(Sfx.Damage); break;
        }
    }
}

/// <summary>
/// A second cutscene driver with opcodes 0..8: ShowText carries a bubble colour, and SetTile
/// writes 16/17/18/19 to (tileX,tileY)/(+1,0)/(0,+1)/(+1,+1). Camera uses a 24/16 scale by default.
/// </summary>
public sealed class CutscenePlayer2
{
    private readonly IAssets _assets;
    private readonly IGameHost _host;
    private readonly Action<int, int, int> _setTile;
    private DataReader? _script;
    private int _counter;
    private int _nextEventAt;

    public bool[] ActorVisible = null!;
    public sbyte[] SpriteType = null!;
    public sbyte[] Frame = null!;
    public short[] ActorX = null!;
    public short[] ActorY = null!;
    public bool[] TextVisible;
    private readonly int _stringCount;

    /// <summary>Text-bubble colour (split from the event's 0x00RRGGBB int).</summary>
    public int BubbleR, BubbleG, BubbleB;

    public int CameraX, CameraY;
    /// <summary>
    /// Camera scale in sixteenths, public so callers can change it; 24 maps a value of 16 to 24.
    /// </summary>
    public int ScaleX = 24, ScaleY = 24;

    public CutscenePlayer2(IAssets assets, IGameHost host, int stringCount, Action<int, int, int> setTile)
    {
        _assets = assets;
        _host = host;
        _setTile = setTile;
        _stringCount = stringCount;
        TextVisible = new bool[stringCount];
    }

    public bool Finished => _nextEventAt == -1;
    public void Close() => _script = null;

    public void Load(string name)
    {
        _script = new DataReader(_assets.ReadResource(name));
        TextVisible = new bool[_stringCount];
        int actorCount = _script.ReadByte();
        ActorVisible = new bool[actorCount];
        SpriteType = new sbyte[actorCount];
        Frame = new sbyte[actorCount];
        ActorX = new short[actorCount];
        ActorY = new short[actorCount];
        for (int i = 0; i < actorCount; i++)
            SpriteType[i] = _script.ReadByte();
        _script.ReadByte();
        _counter = 0;
        _nextEventAt = 0;
    }

    /// <summary>One tick of the machine.</summary>
    public void Update()
    {
        _counter++;
        while (_nextEventAt != -1 && _counter >= _nextEventAt)
        {
            sbyte opcode = _script!.ReadByte();
            switch (opcode)
            {
                case 0: // Create
                {
                    sbyte id = _script.ReadByte();
                    ActorX[id] = _script.ReadShort();
                    ActorY[id] = _script.ReadShort();
                    ActorVisible[id] = true;
                    break;
                }
                case 1: // Destroy
                {
                    sbyte id = _script.ReadByte();
                    ActorVisible[id] = false;
                    break;
                }
                case 2: // MoveCamera
                {
                    CameraX = _script.ReadShort() * ScaleX >> 4;
                    CameraY = _script.ReadShort() * ScaleY >> 4;
                    break;
                }
                case 3: // MoveActor
                {
                    sbyte id = _script.ReadByte();
                    ActorX[id] = (short)(ActorX[id] + _script.ReadByte());
                    ActorY[id] = (short)(ActorY[id] + _script.ReadByte());
                    Frame[id] = _script.ReadByte();
                    break;
                }
                case 4: // PlaySound (only 2 = Damage, with a 100 Hz / 200 ms buzz)
                {
                    // Ids other than 2 are read and ignored.
                    if (_script.ReadByte() == 2)
                    {
                        _host.Play(Sfx.Damage);
                        _host.Vibrate(100, 200);
                    }
                    break;
                }
                case 5: // one byte, ignored
                    _script.ReadByte();
                    break;
                case 6: // ShowText (id + 4-byte RGB)
                {
                    sbyte id = _script.ReadByte();
                    // Only the low three bytes are used. One colour is shared by all texts, so the
                    // latest ShowText wins.
                    int rgb = _script.ReadInt();
                    BubbleR = (rgb >> 16) & 0xFF;
                    BubbleG = (rgb >> 8) & 0xFF;
                    BubbleB = rgb & 0xFF;
                    TextVisible[id] = true;
                    break;
                }
                case 7: // HideText
                {
                    sbyte id = _script.ReadByte();
                    TextVisible[id] = false;
                    break;
                }
                case 8: // SetTile (2x2 block of tiles 16..19)
                {
                    // Coordinates are signed 16-bit. The 2x2 block from (x,y) to (x+1,y+1) is
                    // written through the constructor's callback.
                    int x = _script.ReadShort();
                    int y = _script.ReadShort();
                    _setTile(x, y, Tile2.GateTL);
                    _setTile(x + 1, y, Tile2.GateTR);
                    _setTile(x, y + 1, Tile2.GateBL);
                    _setTile(x + 1, y + 1, Tile2.GateBR);
                    break;
                }
            }
            // Same deadline-relative timing as the first player.
            _counter = _nextEventAt;

            sbyte delay = _script.ReadByte();
            if (delay >= 0)
                _nextEventAt += delay;
            else
                _nextEventAt = -1;
        }
    }
}
