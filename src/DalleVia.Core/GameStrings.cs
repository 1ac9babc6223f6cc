/*
 * Loads the localized string table and a separate help text. The table holds a leading block of
 * interface strings with the body texts after it.
 */
namespace DalleVia.Core;

public sealed class GameStrings
{
    private readonly string[] _s;
    private readonly int _uiCount;
    private GameStrings(string[] s, int uiCount) { _s = s; _uiCount = uiCount; }

    // Whole table (UI + body), in declaration order.
    public int Count => _s.Length;
    public string Ui(int i) => _s[i];

    /// <summary>
    /// Body indices start after the interface block, so with the default count Text(0) reads
    /// _s[16].
    /// </summary>
    public string Text(int i) => _s[_uiCount + i];
    public int TextCount => _s.Length - _uiCount;

    /// <summary>
    /// Any failure reading the locale resource falls back to "en"; the data is a count byte
    /// followed by that many strings.
    /// </summary>
    public static GameStrings Load(IAssets assets, string locale = "en", int uiCount = 16)
    {
        byte[] bytes;
        try { bytes = assets.ReadResource(locale); }
        catch { bytes = assets.ReadResource("en"); }
        var r = new DataReader(bytes);
        int n = r.ReadByte();
        var list = new string[n];
        for (int i = 0; i < n; i++) list[i] = r.ReadUTF();
        return new GameStrings(list, uiCount);
    }

    public static string LoadHelp(IAssets assets, string locale = "en")
    {
        byte[] bytes;
        try { bytes = assets.ReadResource(locale + ".hlp"); }
        catch { bytes = assets.ReadResource("en.hlp"); }
        return new DataReader(bytes).ReadUTF();
    }
}
