using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using DalleVia.Core;

namespace DalleVia.Game;

/// <summary>One mod: a directory in the mods folder, whose files replace the game's own.</summary>
internal sealed class ModInfo
{
    public required string Id { get; init; }            // directory name; unique
    public required string Dir { get; init; }
    public required string Name { get; init; }
    public string Author { get; init; }
    public string Version { get; init; }
    public string Description { get; init; }
    public int Game { get; init; }                      // 0 both games, otherwise 1 or 2
    public List<string> Problems { get; } = [];

    public bool Targets(int game) => Game == 0 || Game == game;

    /// <summary>Files in the mod's root are seen by both games; game1/ and game2/ only by their own game.</summary>
    public IEnumerable<(int game, string name, string path)> Files()
    {
        foreach (string f in Directory.EnumerateFiles(Dir))
            if (Path.GetFileName(f) != "mod.json") yield return (0, Path.GetFileName(f), f);
        for (int g = 1; g <= 2; g++)
        {
            string sub = Path.Combine(Dir, "game" + g);
            if (Directory.Exists(sub))
                foreach (string f in Directory.EnumerateFiles(sub))
                    yield return (g, Path.GetFileName(f), f);
        }
    }

    // artwork and sounds only; any other file may change how the game plays.
    private static readonly HashSet<string> Cosmetic = new(StringComparer.OrdinalIgnoreCase) { ".png", ".ott", ".wav", ".ogg" };
    /// <summary>
    /// Files for the other game are ignored. A mod that does not target the game has nothing left
    /// to test, and All then returns true, so it counts as cosmetic.
    /// </summary>
    public bool IsCosmetic(int game) => Files().Where(f => (f.game == 0 || f.game == game) && Targets(game)).All(f => Cosmetic.Contains(Path.GetExtension(f.name)));
}

/// <summary>Finds the mods, knows which are on and in what order, and answers the questions the game asks of them.</summary>
/// <remarks>The order lives in the state file rather than in the folder's sort, so moving a mod is not a rename.</remarks>
internal sealed class ModManager
{
    public List<ModInfo> Mods { get; private set; } = [];

    private readonly List<string> _roots;              // game's own mods folder, then the per user one
    private readonly string _statePath;
    private readonly List<string> _order = [];   // ids, the order the mods are checked in
    private readonly HashSet<string> _enabled = [];      // ids that are on
    /// <summary>
    /// This hides every mod without clearing the saved enabled set, so switching it back restores
    /// the setup.
    /// </summary>
    public bool Disabled { get; init; }

    public ModManager(IEnumerable<string> roots, string statePath)
    {
        _roots = roots.ToList();
        _statePath = statePath;
        // The state must be loaded before Refresh, which sorts by the saved order and trims the
        // enabled set.
        LoadState();
        Refresh();
    }

    public static string[] DefaultRoots(string exeDir) =>
    [
        Path.Combine(exeDir, "mods"),                                                // next to the exe
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "DalleVia", "mods"),
    ];

    /// <summary>Reads the folders again. The order set by the user wins over the folder sort for mods we know.</summary>
    public void Refresh()
    {
        var found = new List<ModInfo>();
        foreach (string root in _roots)
        {
            if (!Directory.Exists(root)) continue;
            foreach (string d in Directory.EnumerateDirectories(root).OrderBy(d => d, StringComparer.OrdinalIgnoreCase))
            {
                string id = Path.GetFileName(d);
                // Ids are folder names compared with case, so "Foo" and "foo" in different roots
                // are both kept.
                if (found.Any(m => m.Id == id)) continue;            // same folder name in both roots: the first wins
                found.Add(Read(id, d));
            }
        }
        // Known ids keep their saved place and new ones go last, by name. With saved order [b, a]
        // and folders a, b, c the result is b, a, c.
        Mods = found.OrderBy(m => { int i = _order.IndexOf(m.Id); return i < 0 ? int.MaxValue : i; })
                    .ThenBy(m => m.Id, StringComparer.OrdinalIgnoreCase).ToList();
        // The order is rewritten to the mods found, so a mod whose folder vanished loses its place
        // and is sorted by name if it returns.
        _order.Clear();
        _order.AddRange(Mods.Select(m => m.Id));
        // Ids with no folder are dropped from the enabled set too.
        _enabled.IntersectWith(_order);
    }

    private static ModInfo Read(string id, string dir)
    {
        var m = new Manifest();
        string? broken = null;
        string json = Path.Combine(dir, "mod.json");
        try
        {
            // A mod.json holding just null deserializes to null, and the defaults are kept.
            if (File.Exists(json))
                m = JsonSerializer.Deserialize<Manifest>(File.ReadAllText(json),
                        new JsonSerializerOptions { PropertyNameCaseInsensitive = true }) ?? m;
            else broken = "no mod.json (using the folder name)";
        }
        catch (Exception e) when (e is JsonException or IOException) { broken = "mod.json could not be read: " + e.Message; }
        // A game out of range is kept as 0 (both games) and reported as a problem.
        if (m.Game is < 0 or > 2) { broken = "game must be 0 (both), 1 or 2"; m = m with { Game = 0 }; }

        var info = new ModInfo { Id = id, Dir = dir, Name = string.IsNullOrWhiteSpace(m.Name) ? id : m.Name,
            Author = m.Author ?? "", Version = m.Version ?? "", Description = m.Description ?? "", Game = m.Game };
        if (broken != null) info.Problems.Add(broken);
        return info;
    }

    // What mod.json holds; the game is a plain number.
    private sealed record Manifest(string? Name = null, string? Author = null, string? Version = null, string? Description = null, int Game = 0);

    // The order is saved even when the mods are switched off and on again, so the shape of a setup is kept apart from whether it is in use.
    private sealed record State(List<string>? Order = null, List<string>? Enabled = null);

    // ---- on/off and order ------------------------------------------------------------------------- //
    public bool IsEnabled(ModInfo m) => !Disabled && _enabled.Contains(m.Id);

    public void SetEnabled(ModInfo m, bool on)
    {
        if (on) _enabled.Add(m.Id); else _enabled.Remove(m.Id);
        SaveState();
    }

    /// <summary>Puts a mod earlier (up, -1) or later (down, +1): the later one wins, so down is the visible change.</summary>
    public void Move(ModInfo m, int delta)
    {
        // A delta past either end clamps to the current index, so the move does nothing.
        int i = Mods.IndexOf(m), j = Math.Clamp(i + delta, 0, Mods.Count - 1);
        if (i < 0 || i == j) return;
        Mods.RemoveAt(i); Mods.Insert(j, m);
        // The saved order is rebuilt from the list as shown, so the two never disagree.
        _order.Clear(); _order.AddRange(Mods.Select(x => x.Id));
        SaveState();
    }

    private void LoadState()
    {
        try
        {
            if (!File.Exists(_statePath)) return;
            var s = JsonSerializer.Deserialize<State>(File.ReadAllText(_statePath),
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            // Ids are taken as saved, even for missing mods. Refresh trims them afterwards.
            if (s?.Order != null) _order.AddRange(s.Order);
            if (s?.Enabled != null) foreach (string id in s.Enabled) _enabled.Add(id);
        }
        catch (Exception e) when (e is JsonException or IOException or UnauthorizedAccessException)
        { /* an unreadable state file is an all off */ }
    }

    private void SaveState()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_statePath)!);
            File.WriteAllText(_statePath, JsonSerializer.Serialize(new State(_order.ToList(), _enabled.ToList()),
                new JsonSerializerOptions { WriteIndented = true }));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { /* remembering the order is not worth stopping for */ }
    }

    /// <summary>The active mods that change <paramref name="game"/>.</summary>
    public List<ModInfo> ActiveFor(int game) => Mods.Where(m => IsEnabled(m) && m.Targets(game)).ToList();

    /// <summary>A save file is only the mod setup it was written under; the cosmetic ones leave it as the unmodded game.</summary>
    public string SaveKey(int game)
    {
        // The key depends on each mod's id and version and on their order, so reordering or
        // updating a gameplay mod gives a new key. A missing version joins as "id@".
        var effecting = ActiveFor(game).Where(m => !m.IsCosmetic(game)).Select(m => m.Id + "@" + m.Version).ToList();
        // With only cosmetic mods, or none, the key is the one the unmodded game uses.
        if (effecting.Count == 0) return "";
        byte[] h = SHA1.HashData(Encoding.UTF8.GetBytes(string.Join("|", effecting)));
        // Eight hex characters are the first 4 bytes of the digest.
        return Convert.ToHexString(h)[..8].ToLowerInvariant();   // SHA1 (for a cache key, never for security)
    }

    /// <summary>Every file of <paramref name="mod"/>, checked against what the game expects.</summary>
    /// <remarks>A picture (or a ring tone) the game never uses is reported rather than loaded: a file that
    /// can never replace anything is a typo or a zip that unpacked into a folder one too deep, and nothing says so otherwise.
    /// Sizes are read from the PNG headers rather than by decoding, so checking a full setup does not load the RAM.</remarks>
    public static List<string> Check(ModInfo mod, Func<int, IAssets> original)
    {
        var issues = new List<string>(mod.Problems);
        foreach (var (game, name, path) in mod.Files())
        {
            // A gameN/ file is checked only for that game. A root file is checked for both games,
            // or only for the mod's one game.
            int[] targets = game != 0 ? [game] : (mod.Game == 0 ? [1, 2] : [mod.Game]);
            string where = (game == 0 ? "" : $"game{game}/") + name;
            string ext = Path.GetExtension(name).ToLowerInvariant();
            // A game2/ file in a mod for game 1 is dropped here and never reported.
            foreach (int g in targets.Where(mod.Targets))
            {
                IAssets orig = original(g);
                switch (ext)
                {
                    case ".png":
                        if (!orig.Exists(name)) { issues.Add($"{where}: the game has no picture with this name, it is not used"); break; }
                        try
                        {
                            (int mw, int mh) = ImageDecode.Size(File.ReadAllBytes(path));
                            (int ow, int oh) = orig.ImageSize(name);
                            if ((mw, mh) != (ow, oh)) issues.Add($"{where}: {mw}x{mh}, the game expects {ow}x{oh} (game {g})");
                        }
                        catch (Exception e) when (e is IOException or IndexOutOfRangeException) { issues.Add($"{where}: cannot be read as a PNG"); }
                        break;
                    case ".ott":
                        if (!orig.Exists(name)) { issues.Add($"{where}: the game has no sound with this name, it is not used"); break; }
                        try { RingTone.Decode(File.ReadAllBytes(path)); }
                        catch (Exception e) when (e is IOException or IndexOutOfRangeException or InvalidDataException or ArgumentException)
                        { issues.Add($"{where}: cannot be read as a ring tone"); }
                        break;
                    case ".wav" or ".ogg":
                        if (orig.Exists(Path.GetFileNameWithoutExtension(name) + ".ott")) break;
                        issues.Add($"{where}: no sound of the game has this name, it is not used");
                        break;
                    default:
                        if (!orig.Exists(name)) issues.Add($"{where}: the game has no resource with this name, it is not used");
                        break;
                }
            }
        }
        // A root file checked for both games can give the same message twice, and the duplicate is
        // dropped.
        return issues.Distinct().ToList();
    }
}

/// <summary>What the game asks of the mods: a file by name, whose mod copy wins when there is one.</summary>
/// <remarks>Later mods win, and within a mod a file in its gameN/ folder is preferred to one in its root.</remarks>
internal sealed class ModAssets : IAssets, IDisposable
{
    private readonly IAssets _inner;
    private readonly List<ModInfo> _mods;
    private readonly int _game;
    private readonly IDisposable? _owned;

    public ModAssets(IAssets inner, IEnumerable<ModInfo> mods, int game, IDisposable? owned = null)
    { _inner = inner; _mods = mods.ToList(); _game = game; _owned = owned; }

    public int Count => _mods.Count;

    private string? Find(string name)
    {
        // Walking from the end makes later mods win. Within a mod, the gameN/ copy is tried before
        // the root copy.
        for (int i = _mods.Count - 1; i >= 0; i--)
        {
            string sub = Path.Combine(_mods[i].Dir, "game" + _game, name);
            if (File.Exists(sub)) return sub;
            string root = Path.Combine(_mods[i].Dir, name);
            if (File.Exists(root)) return root;
        }
        return null;
    }

    public byte[] ReadResource(string name) { string? p = Find(name); return p == null ? _inner.ReadResource(name) : File.ReadAllBytes(p); }
    public bool Exists(string name) => Find(name) != null || _inner.Exists(name);
    /// <summary>
    /// The size is read from the resolved bytes, so a modded picture reports its own size.
    /// </summary>
    public (int Width, int Height) ImageSize(string name) => ImageDecode.Size(ReadResource(name));
    public Bitmap LoadBitmap(string name) => ImageDecode.Load(ReadResource(name));
    /// <summary>
    /// Only the object handed in as owned is disposed. The inner assets are left to their owner.
    /// </summary>
    public void Dispose() => _owned?.Dispose();
}
