/*
 * Keeps fixed-size ranked score tables, each a parallel pair of name and score arrays filled with
 * a default entry at creation and by Clear. Insert ranks a score by shifting lower entries down
 * and dropping the last; Export and Import copy a table out and back.
 */
namespace DalleVia.Core;

public sealed class HallOfFame
{
    public readonly int Tables;
    public readonly int Entries;
    /// <summary>
    /// True ranks higher scores first; false ranks lower scores first.
    /// </summary>
    private readonly bool _descending;
    // [table][entry]
    private readonly string[][] _names;
    private readonly int[][] _scores;
    private readonly bool _emptyBecomesSpace;

    public HallOfFame(string defaultName, int defaultScore, int tables, int entries, bool descending, bool emptyBecomesSpace = false)
    {
        _emptyBecomesSpace = emptyBecomesSpace;
        Tables = tables;
        Entries = entries;
        _descending = descending;
        _names = new string[tables][];
        _scores = new int[tables][];
        for (int t = 0; t < tables; t++)
        {
            _names[t] = new string[entries];
            _scores[t] = new int[entries];
            for (int i = 0; i < entries; i++)
            {
                _names[t][i] = defaultName;
                _scores[t][i] = defaultScore;
            }
        }
    }

    public void Clear(int table, string defaultName, int defaultScore)
    {
        for (int i = 0; i < Entries; i++)
        {
            _names[table][i] = defaultName;
            _scores[table][i] = defaultScore;
        }
    }

    public string Name(int table, int index) => _names[table][index];
    public int Score(int table, int index) => _scores[table][index];

    /// <summary>
    /// Compares only with the last entry, so a score equal to it does not qualify.
    /// </summary>
    public bool IsHighScore(int table, int score)
    {
        int last = _scores[table][Entries - 1];
        return _descending ? score > last : score < last;
    }

    // Inserts a name/score pair into the table if it qualifies. Returns the index or -1.
    public int Insert(int table, string name, int score)
    {
        // With the flag set, a null or empty name becomes a single space; without it only null is
        // replaced and an empty name stays empty.
        if (name == null || name == (_emptyBecomesSpace ? "" : " ")) name = " ";
        // The walk below climbs past every entry the score beats, and a tie stops it, so a new
        // score lands below equal ones. Descending [50,40,30,20,10] with 35 stops at 40, i becomes
        // 2, and the table turns into [50,40,35,30,20].
        int i = Entries - 1;
        while (i >= 0 && (_descending ? score > _scores[table][i] : score < _scores[table][i])) i--;
        i++;
        for (int j = Entries - 2; j >= i; j--)
        {
            _names[table][j + 1] = _names[table][j];
            _scores[table][j + 1] = _scores[table][j];
        }
        // A score that beats nothing leaves i equal to Entries, so the shift loop ran zero times.
        if (i >= Entries) return -1;
        _names[table][i] = name;
        _scores[table][i] = score;
        return i;
    }

    // Flattened for serialisation.
    public (string Name, int Score)[] Export(int table)
    {
        var r = new (string, int)[Entries];
        for (int i = 0; i < Entries; i++) r[i] = (_names[table][i], _scores[table][i]);
        return r;
    }
    public void Import(int table, System.Collections.Generic.IReadOnlyList<(string Name, int Score)> rows)
    {
        for (int i = 0; i < Entries && i < rows.Count; i++)
        {
            _names[table][i] = rows[i].Name;
            _scores[table][i] = rows[i].Score;
        }
    }
}
