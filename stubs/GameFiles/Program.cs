// STAND-IN GAME FILES. The real game files (the JARs of Miki's World 1 and 2) are the user's own and are
// not part of this project. This generator writes four stand-ins in their format, with every resource the
// engine reads, in its plainest form: single-colour blocks for the art, short tones, English strings and
// help, small maps that reach every rule, and cutscene scripts that use every opcode of their player.
//
//   dotnet run --project stubs/GameFiles [-- OUTPUT_DIR]      (default: JAR/ in the current folder)
using System.IO.Compression;
using System.Text;
using DalleVia.Core;

// Deletes and rewrites each archive, then fills it entry by entry from StandIn.Files, which builds
// every resource from the text maps through the Big, Bits and Png writers below.
string outDir = args.Length > 0 ? args[0] : "JAR";
Directory.CreateDirectory(outDir);
foreach (var (file, game, large) in new[]
{
    ("DalleVia_176x144.jar", 1, true), ("DalleVia_128x128.jar", 1, false),
    ("DalleVia2_176x144.jar", 2, true), ("DalleVia2_128x128.jar", 2, false),
})
{
    string path = Path.Combine(outDir, file);
    File.Delete(path);
    using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
    foreach (var (name, data) in StandIn.Files(game, large ? 176 : 128))
        using (var s = zip.CreateEntry(name).Open()) s.Write(data);
    Console.WriteLine(path);
}

static class StandIn
{
    // ---- maps: one character a tile, at its id ('R' is 12 too; 'G' and 'o' are 2x2 gates, closed and open)
    const string Legend = ".#=???ckooooB~mAGGGGCrP_h";

    static readonly string[][] Maps1 =
    {
        new[]
        {
            ".................................##.....",
            ".................................##.....",
            ".................................##.....",
            ".................................##.....",
            ".......................C.........##.....",
            "......................~~~~.......##.....",
            ".................................##.....",
            "....................____.........GG.....",
            ".A.cCh...#.......#....m...#...k..GG..P..",
            "############..##########################",
            "############..##########################",
            "############..##########################",
        },
        new[]
        {
            "....................",
            "....................",
            "....................",
            "....................",
            "....................",
            "......c.c.c.........",
            "....................",
            "..............__....",
            "..A.......m......h..",
            "####################",
            "####################",
            "####################",
        },
        new[]
        {
            "........................",
            "........................",
            "........................",
            "........................",
            "........................",
            "........................",
            "....c.c.c...............",
            "........................",
            "........B.........P.....",
            "########################",
            "########################",
            "########################",
        },
    };

    static readonly string[][] Maps2 =
    {
        new[]
        {
            "...........................#..##....",
            "...........................#..##....",
            "...........................#..##....",
            "....................~~~~...#..##....",
            "...........................#..##....",
            "...........................#..##....",
            "................C..........#..##....",
            "..............____.........#..##....",
            "...........................#..##....",
            "..........RRrr.............#..oo....",
            ".A.cCh...=....=.m..=.......#P.oo.k..",
            "#####################..#############",
            "#####################..#############",
            "#####################..#############",
        },
        new[]
        {
            "........................",
            "........................",
            "........................",
            "........................",
            "........................",
            "........................",
            "........................",
            "......c.c.c.............",
            "........................",
            "..............~~~.......",
            "..A.......m........h....",
            "########################",
            "########################",
            "########################",
        },
        new[]
        {
            "........................",
            "........................",
            "........................",
            "........................",
            "........................",
            "........................",
            "........................",
            "......c.C...............",
            "......RRrr..............",
            "........................",
            "..................P.....",
            "########################",
            "########################",
            "########################",
        },
    };

    static int[] Tiles(string[] rows)
    {
        int w = rows[0].Length, h = rows.Length;
        var t = new int[w * h];
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
            {
                char c = rows[y][x];
                int id = c == 'R' ? 12 : Legend.IndexOf(c);
                if (c is 'G' or 'o')   // the 2x2 block's corner by its neighbours
                    id = (c == 'G' ? 16 : 8) + (x > 0 && rows[y][x - 1] == c ? 1 : 0) + (y > 0 && rows[y - 1][x] == c ? 2 : 0);
                t[x + y * w] = id;
            }
        return t;
    }

    /// <summary>A layer: short W, short H, byte 8, then the tiles four to an int, high byte first.</summary>
    static byte[] Layer(string[] rows)
    {
        var b = new Big();
        b.Short(rows[0].Length).Short(rows.Length).Byte(8);
        int[] t = Tiles(rows);
        for (int i = 0; i < t.Length; i += 4)
            for (int j = 0; j < 4; j++) b.Byte(i + j < t.Length ? t[i + j] : 0);
        return b.ToArray();
    }

    static (int X, int Y) Find(string[] rows, char c)
    {
        for (int y = 0; y < rows.Length; y++)
            if (rows[y].IndexOf(c) is int x and >= 0) return (x, y);
        throw new InvalidOperationException("no " + c);
    }

    // ---- the whole file
    public static IEnumerable<(string Name, byte[] Data)> Files(int game, int width)
    {
        var l = GameLayout.For(game, width);
        var maps = game == 1 ? Maps1 : Maps2;
        yield return ("title.png", Png.Block(l.ScreenW, l.ScreenH, game == 1 ? 0x203070 : 0x602070));
        yield return ("en", Strings(game, l.UiStrings));
        yield return ("en.hlp", new Big().Utf(Help).ToArray());
        int i = 0;
        foreach (Sfx s in Enum.GetValues<Sfx>()) yield return (SfxFiles.FileName(s), Tone(s.ToString(), i++));
        yield return ("tiles.png", Png.Strip(25, l.TileW, l.TileH, 1, TileColours));
        yield return ("sprites.png", Png.Strip(5, l.PlayerW, l.PlayerW, 3, (f, type) => SpriteColours[type] - f * 0x100808));
        yield return ("lord.png", Png.Strip(2, l.LordFrameW, 48, 1, (f, _) => f == 0 ? 0x6020a0 : 0x402060));
        yield return ("digits.png", Png.Strip(10, l.DigitW, 10, 1, (d, _) => 0x101010 * (6 + d)));
        yield return ("orbs.png", Png.Strip(2, l.OrbW, l.OrbH, 1, (o, _) => o == 0 ? 0xe02020 : 0xf0e020));
        yield return ("gameover.png", l.GameOverX > 0 ? Png.Block(58, 30, 0xa00000) : Png.Block(l.ScreenW, l.ScreenH, 0xa00000));
        if (game == 1)
        {
            var b = new Big().Byte(3);
            var layers = maps.Select(Layer).ToArray();
            int offset = 1 + 4 * layers.Length;
            foreach (var layer in layers) { b.Int(offset); offset += layer.Length; }
            foreach (var layer in layers) b.Bytes(layer);
            yield return ("level", b.ToArray());
        }
        else
            for (int a = 0; a < 3; a++) yield return ("level" + a, new Big().Byte(1).Bytes(Layer(maps[a])).ToArray());
        foreach (var (name, script) in Scripts(game, l, maps)) yield return (name, script);
    }

    static readonly int[] SpriteColours = { 0xe04040, 0x40a040, 0xc080e0 };

    static int TileColours(int id, int _) => id switch
    {
        0 => 0x70c0f0,                       // sky
        >= 1 and <= 5 => 0x805020 + id * 8,  // ground, bricks
        6 => 0xf0d000, 20 => 0xffa000,       // coins
        7 => 0xf0f0a0,                       // key
        >= 8 and <= 11 => 0x90b0d0,          // open gate
        12 => 0xa0a0a0, 21 => 0xf080c0,      // cage / rainbow, bird sign / rainbow
        13 => 0xf0f0f0, 23 => 0xb08040,      // cloud, ledge
        15 => 0x4040f0, 22 => 0xa020f0,      // portals
        >= 16 and <= 19 => 0x505050,         // gate
        24 => 0xff4080,                      // heart
        _ => 0x70c0f0,
    };

    const string Help = "Find the Lord and take back what he stole.\n4,6 - walk\n2 - jump\n1,3 - jump left / right\n" +
                        "8 - use a portal, free a bird\n5 - confirm, skip a scene\nTake the key to open the gate.";

    static byte[] Strings(int game, int uiCount)
    {
        string[] ui = { "Continue", "Help", "High scores", "Exit", "OK", "Back", "Menu", "New high score!",
            "Enter your name:", "Score", "New game", "About", "On", "Off", "Sound: ", "Vibration: ", "Yes", "No" };
        string lost = game == 1 ? "the tiara" : "the sun";
        string[] text =
        {
            $"Once upon a time the Lord took {lost}.", "Miki sets off to find it.", "Take care of the Morks!",
            "The key! A gate opens.", "Hurry on, Miki.",
            $"Miki brings back {lost}.", "The Lord has gone.", "Peace returns.", "The end.",
            "Press {0} to use the portal", "Press {0} to free the bird",
            "Lord: You will never find it!", "Lord: No! My power is gone!",
            "Adventure", "Bonus game", "What do you want to play?", "You win!", "You lose!", "A draw!",
        };
        var b = new Big().Byte(uiCount + text.Length);
        foreach (string s in ui.Take(uiCount).Concat(text)) b.Utf(s);
        return b.ToArray();
    }

    /// <summary>A ring tone the way <see cref="RingTone.Decode"/> reads it: a tempo and a few notes.</summary>
    static byte[] Tone(string name, int seed)
    {
        var bits = new Bits();
        bits.Put(8, 2).Put(7, 0x25).Align().Put(7, 0x1D).Put(3, 1).Put(4, name.Length);
        foreach (char c in name) bits.Put(8, c);
        int notes = 3 + seed % 3;
        bits.Put(8, 1).Put(3, 0).Put(2, 0).Put(4, 0).Put(8, notes + 2);
        bits.Put(3, 4).Put(5, 18);            // 200 bpm
        bits.Put(3, 2).Put(2, 1 + seed % 2);  // the scale
        for (int n = 0; n < notes; n++) bits.Put(3, 1).Put(4, 1 + (seed * 5 + n * 4) % 12).Put(3, 3).Put(2, 0);
        return bits.ToArray();
    }

    // ---- cutscenes: [opcode, args..., delay], a negative delay ends the script
    static IEnumerable<(string, byte[])> Scripts(int game, GameLayout l, string[][] maps)
    {
        int scale = 2 * l.TileW;
        short Cam(int px) => (short)(px * 16 / scale);
        int Stand(string[] map) => (map.Length - 3) * l.TileH - l.PlayerW - 1;
        int Bottom(string[] map) => Math.Max(0, map.Length * l.TileH - l.ScreenH);
        Script Text(Script s, int id, int delay) => game == 1
            ? s.Op(6).Byte(id).Delay(delay)
            : s.Op(6).Byte(id).Int(id % 2 == 0 ? 0xffff80 : 0x80ffff).Delay(delay);

        var main = maps[0];
        var intro = new Script(0, 2).Op(2).Short(0).Short(Cam(Bottom(main))).Delay(0)
            .Op(0).Byte(0).Short(2 * l.TileW).Short(Stand(main)).Delay(0)
            .Op(0).Byte(1).Short(8 * l.TileW).Short(Stand(main)).Delay(0);
        Text(intro, 0, 40);
        for (int k = 0; k < 8; k++) intro.Op(3).Byte(0).Byte(3).Byte(0).Byte(k % 2).Delay(3);
        intro.Op(4).Byte(game == 1 ? 1 : 2).Delay(0).Op(5).Byte(0).Delay(0).Op(7).Byte(0).Delay(0);
        if (game == 2)
        {
            var gate = Find(main, 'o');
            intro.Op(8).Short(gate.X).Short(gate.Y).Delay(0);
        }
        Text(intro, 1, 40).Op(1).Byte(1).Delay(10).Op(7).Byte(1).Delay(0);
        Text(intro, 2, 40).Op(7).Byte(2).Delay(-1);
        yield return ("intro", intro.ToArray());

        var (gx, _) = Find(main, game == 1 ? 'G' : 'o');
        int gateCam = Math.Clamp(gx * l.TileW - l.ScreenW / 2, 0, main[0].Length * l.TileW - l.ScreenW);
        var gateScript = new Script(0).Op(2).Short(Cam(gateCam)).Short(Cam(Bottom(main))).Delay(0);
        Text(gateScript, 3, 40).Op(7).Byte(3).Delay(0).Op(4).Byte(game == 1 ? 0 : 2).Delay(0);
        Text(gateScript, 4, 40).Op(7).Byte(4).Delay(-1);
        yield return ("gate", gateScript.ToArray());

        var final = maps[2];
        var outro = new Script(0, 2).Op(2).Short(0).Short(Cam(Bottom(final))).Delay(0)
            .Op(0).Byte(0).Short(3 * l.TileW).Short(Stand(final)).Delay(0)
            .Op(0).Byte(1).Short(6 * l.TileW).Short(Stand(final)).Delay(0);
        for (int id = 5; id <= 8; id++)
        {
            Text(outro, id, 30);
            outro.Op(3).Byte(0).Byte(4).Byte(0).Byte(id % 2).Delay(0).Op(7).Byte(id).Delay(0);
        }
        outro.Op(1).Byte(1).Delay(-1);
        yield return ("outro", outro.ToArray());
    }

    sealed class Script : Big
    {
        public Script(params int[] actorTypes)
        {
            Byte(actorTypes.Length);
            foreach (int t in actorTypes) Byte(t);
            Byte(0);   // the spare byte
        }
        public Script Op(int op) { Byte(op); return this; }
        public new Script Byte(int v) { base.Byte(v); return this; }
        public new Script Short(int v) { base.Short(v); return this; }
        public new Script Int(int v) { base.Int(v); return this; }
        public Script Delay(int ticks) { base.Byte(ticks); return this; }
    }
}

/// <summary>Big-endian output, as java.io.DataOutputStream writes it.</summary>
class Big
{
    private readonly MemoryStream _s = new();
    public Big Byte(int v) { _s.WriteByte((byte)v); return this; }
    public Big Short(int v) => Byte(v >> 8).Byte(v);
    public Big Int(int v) => Short(v >> 16).Short(v);
    public Big Bytes(byte[] b) { _s.Write(b); return this; }
    /// <summary>
    /// This writes standard UTF-8, where DataOutputStream.writeUTF writes modified UTF-8, which
    /// encodes NUL as two bytes and a character outside the BMP as two three-byte surrogates; it
    /// also lacks writeUTF's check, which throws when the encoded length passes 65535.
    /// </summary>
    public Big Utf(string s) { var b = Encoding.UTF8.GetBytes(s); return Short(b.Length).Bytes(b); }
    public byte[] ToArray() => _s.ToArray();
}

/// <summary>Bits, most significant first.</summary>
sealed class Bits
{
    private readonly List<byte> _b = new();
    private int _n;
    public Bits Put(int count, int value)
    {
        for (int i = count - 1; i >= 0; i--, _n++)
        {
            if ((_n & 7) == 0) _b.Add(0);
            if (((value >> i) & 1) != 0) _b[^1] |= (byte)(0x80 >> (_n & 7));
        }
        return this;
    }
    public Bits Align() { _n = (_n + 7) & ~7; return this; }
    public byte[] ToArray() => _b.ToArray();
}

/// <summary>RGBA PNG files of flat colour blocks.</summary>
static class Png
{
    public static byte[] Block(int w, int h, int rgb) => Strip(1, w, h, 1, (_, _) => rgb);

    /// <summary>A grid of <paramref name="cols"/> x <paramref name="rows"/> cells, each one colour.</summary>
    public static byte[] Strip(int cols, int cw, int ch, int rows, Func<int, int, int> colour)
    {
        int w = cols * cw, h = rows * ch;
        var raw = new MemoryStream();
        for (int y = 0; y < h; y++)
        {
            raw.WriteByte(0);
            for (int x = 0; x < w; x++)
            {
                int c = colour(x / cw, y / ch);
                raw.Write([(byte)(c >> 16), (byte)(c >> 8), (byte)c, 255]);
            }
        }
        var z = new MemoryStream();
        using (var zs = new ZLibStream(z, CompressionLevel.Optimal, true)) raw.WriteTo(zs);
        var png = new Big().Bytes([0x89, (byte)'P', (byte)'N', (byte)'G', 13, 10, 26, 10]);
        Chunk(png, "IHDR", new Big().Int(w).Int(h).Byte(8).Byte(6).Byte(0).Byte(0).Byte(0).ToArray());
        Chunk(png, "IDAT", z.ToArray());
        Chunk(png, "IEND", []);
        return png.ToArray();
    }

    static void Chunk(Big png, string type, byte[] data)
    {
        byte[] body = [.. Encoding.ASCII.GetBytes(type), .. data];
        png.Int(data.Length).Bytes(body).Int((int)Crc(body));
    }

    static uint Crc(byte[] b)
    {
        uint c = 0xFFFFFFFF;
        foreach (byte x in b)
        {
            c ^= x;
            for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1;
        }
        return ~c;
    }
}
