/*
 * Settings and high scores kept between runs; MemoryStorage keeps the last saved object and
 * returns that same instance from Load.
 */
namespace DalleVia.Core;

public sealed class SaveData
{
    public bool Sound { get; set; } = true;
    public bool BonusUnlocked { get; set; }
    public List<ScoreEntry> HighScores { get; set; } = new();
}

public sealed class ScoreEntry { public string Name { get; set; } = "aaa"; public int Score { get; set; } }
public sealed class MemoryStorage : IStorage
{
    public SaveData Data = new();
    public SaveData Load() => Data;
    public void Save(SaveData data) => Data = data;
}
