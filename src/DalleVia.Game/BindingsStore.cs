/*
 * Loads and saves the keyboard and gamepad input bindings as indented JSON, and falls back to
 * default bindings when the file is missing or unreadable. Load records the full file path in
 * static state, and Save writes to that same path, so Load must run before Save.
 */
using DalleVia.Core;
using System.Text.Json;

namespace DalleVia.Game;

internal static class BindingsStore
{
    private static readonly JsonSerializerOptions Opt = new() { WriteIndented = true };
    private static string? _path;

    public static InputBindings Load(string path)
    {
        // A null path selects bindings.json in a DalleVia folder under the user's application
        // data. The full path is kept for Save.
        _path = Path.GetFullPath(path ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "DalleVia", "bindings.json"));
        var b = new InputBindings();
        try
        {
            if (File.Exists(_path))
            {
                var dto = JsonSerializer.Deserialize<Dto>(File.ReadAllText(_path));
                // Each device's map is imported on its own. A file holding JSON null passes null
                // for both devices.
                b.Import(BindingDevice.Keyboard, dto?.Keyboard);
                b.Import(BindingDevice.Gamepad, dto?.Gamepad);
            }
        }
        catch (Exception e) when (e is IOException or JsonException or UnauthorizedAccessException)
        {
            // Unreadable: keep the defaults.
        }
        return b;
    }

    public static void Save(InputBindings b)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path!)!);
            File.WriteAllText(_path!, JsonSerializer.Serialize(new Dto
            {
                Keyboard = b.Export(BindingDevice.Keyboard),
                Gamepad = b.Export(BindingDevice.Gamepad),
            }, Opt));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // Can't write: keep the bindings for the session.
        }
    }

    /// <summary>
    /// The file's shape has one dictionary per device, each mapping a name to an array of strings.
    /// </summary>
    private sealed class Dto
    {
        public Dictionary<string, string[]>? Keyboard { get; set; }
        public Dictionary<string, string[]>? Gamepad { get; set; }
    }
}
