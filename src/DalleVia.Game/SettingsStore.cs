/*
 * Loads and saves display and audio settings as indented JSON, at a full path that Load records
 * for Save. Load parses and clamps the stored values into DisplaySettings, with defaults for
 * anything missing or unreadable. StartMuted zeroes the volume and remembers the previous level,
 * so a save made while the volume is still zero writes the remembered level.
 */
using DalleVia.Core;
using System.Text.Json;

namespace DalleVia.Game;

internal static class SettingsStore
{
    private static readonly JsonSerializerOptions Opt = new() { WriteIndented = true };
    private static string? _path;
    private static int? _mutedFrom;

    public static void StartMuted(DisplaySettings s)
    {
        _mutedFrom = s.Volume;
        s.Volume = 0;
    }

    public static DisplaySettings Load(string path)
    {
        _path = Path.GetFullPath(path ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "DalleVia", "settings.json"));
        // These defaults apply when the file is absent, unreadable or holds JSON null: volume 100,
        // with integer scaling, revamped movement and vibration on.
        var dto = new Dto(100, true, false, true, true, null, false, null, 0, null);
        try
        {
            if (File.Exists(_path))
                dto = JsonSerializer.Deserialize<Dto>(File.ReadAllText(_path)) ?? dto;
        }
        catch (Exception e) when (e is IOException or JsonException or UnauthorizedAccessException)
        {
            // Keep the defaults.
        }
        // A parsable Filter name takes precedence. Otherwise the older Bilinear flag chooses
        // between Bilinear and Nearest.
        var f = Enum.TryParse<DisplayFilter>(dto.Filter, true, out var p) ? p
            : dto.Bilinear ? DisplayFilter.Bilinear : DisplayFilter.Nearest;
        // Volume is clamped to 0–100 and ViewZoom to 0–16. View and Resolution names that fail to
        // parse fall back to Original and Large.
        return new DisplaySettings
        {
            Volume = Math.Clamp(dto.Volume, 0, 100),
            IntegerScale = dto.IntegerScale,
            Filter = f,
            Ghosting = dto.Ghosting,
            View = Enum.TryParse<DisplayView>(dto.View, true, out var v) ? v : DisplayView.Original,
            ViewZoom = Math.Clamp(dto.ViewZoom, 0, 16),
            Resolution = Enum.TryParse<GameSize>(dto.Resolution, true, out var r) ? r : GameSize.Large,
            RevampedMovement = dto.RevampedMovement,
            Vibration = dto.Vibration,
        };
    }

    public static void Save(DisplaySettings s)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path!)!);
            // Enums are written by name and read back case-insensitively. Bilinear is still
            // written as a flag that mirrors the filter.
            var dto = new Dto(_mutedFrom is int muted && s.Volume == 0 ? muted : s.Volume, s.IntegerScale, s.Filter == DisplayFilter.Bilinear,
                s.RevampedMovement, s.Vibration, s.Filter.ToString(), s.Ghosting, s.View.ToString(),
                s.ViewZoom, s.Resolution.ToString());
            File.WriteAllText(_path!, JsonSerializer.Serialize(dto, Opt));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // Can't write: keep the settings for the session.
        }
    }

    /// <summary>
    /// The parameter defaults match Load's fallback values, so properties missing from the JSON
    /// take these values.
    /// </summary>
    private sealed record Dto(int Volume = 100, bool IntegerScale = true, bool Bilinear = false,
        bool RevampedMovement = true, bool Vibration = true,
        string? Filter = null, bool Ghosting = false, string? View = null, int ViewZoom = 0,
        string? Resolution = null);
}
