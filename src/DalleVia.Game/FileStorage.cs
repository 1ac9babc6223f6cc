using DalleVia.Core;
using System.Text.Json;

namespace DalleVia.Game;

internal sealed class FileStorage : IStorage
{
    private readonly string _path;
    public FileStorage(string path) => _path = path;

    public SaveData Load()
    {
        try
        {
            // A file holding only the JSON literal null deserializes to null, so that case also
            // falls back to an empty save.
            if (File.Exists(_path))
                return JsonSerializer.Deserialize<SaveData>(File.ReadAllText(_path)) ?? new SaveData();
        }
        catch (Exception e) when (e is IOException or JsonException or UnauthorizedAccessException)
        {
            // Unreadable or corrupt save file: carry on with no save rather than fail to start.
        }
        return new SaveData();
    }

    public void Save(SaveData data)
    {
        try
        {
            // Create the folder first because a first save may find it missing. This is a no-op
            // when it already exists.
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            File.WriteAllText(_path, JsonSerializer.Serialize(data, Opt));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // Can't write: lose the save, not the session.
        }
    }

    private static readonly JsonSerializerOptions Opt = new() { WriteIndented = true };
}
