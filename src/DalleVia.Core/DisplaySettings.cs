namespace DalleVia.Core;

/// <summary>
/// User-selectable display and feedback preferences (view, zoom, texture filter, ghosting,
/// fullscreen, movement mode, vibration, volume). A plain settings model.
/// </summary>
public sealed class DisplaySettings
{
    /// <summary>Which display view the renderer aims at.</summary>
    public DisplayView View { get; set; }
    public int ViewZoom { get; set; } = 0;

    public DisplayFilter Filter { get; set; }

    /// <summary>Single-frame motion ghosting.</summary>
    public bool Ghosting { get; set; } = false;

    /// <summary>Prefer a whole-number canvas scale factor, so every game pixel covers the same number of
    /// screen pixels.</summary>
    public bool IntegerScale { get; set; } = true;

    public GameSize Resolution { get; set; }

    /// <summary>"Revamped Movement": on by default.</summary>
    public bool RevampedMovement { get; set; } = true;

    /// <summary>"Vibration: ON/OFF": gameplay-triggered vibration. Default ON.</summary>
    public bool Vibration { get; set; } = true;

    /// <summary>The volume percent, 0 (mute) .. 100 (full).</summary>
    public int Volume { get; set; } = 100;

    /// <summary>Settings changed notification.</summary>
    public event Action? Changed;

    /// <summary>Fire <see cref="Changed"/>.</summary>
    public void NotifyChanged() => Changed?.Invoke();

    /// <summary>Next / previous filter, wrapping.</summary>
    public void StepFilter(int dir)
    {
        int n = Filters.Length;
        // C# % keeps the sign of the dividend, so the added n keeps the index non-negative; e.g.
        // index 0, dir -1, n = 7 gives (-1 % 7 + 7) % 7 = 6. This assumes the enum values run
        // 0..n-1 in declaration order.
        Filter = Filters[(((int)Filter + dir) % n + n) % n];
        // Changed fires on every step, even when the array holds a single filter and the value
        // stays the same.
        NotifyChanged();
    }

    /// <summary>All filters, as a cycle list.</summary>
    public static readonly DisplayFilter[] Filters = (DisplayFilter[])Enum.GetValues(typeof(DisplayFilter));

    /// <summary>The filter's display name.</summary>
    public static string FilterName(DisplayFilter f) => f switch
    {
        DisplayFilter.Nearest => "nearest",
        DisplayFilter.Bilinear => "bilinear",
        DisplayFilter.Sharp => "sharp",
        DisplayFilter.XBRZ => "xBRZ",
        DisplayFilter.ScaleFX => "ScaleFX",
        DisplayFilter.LCD => "LCD",
        DisplayFilter.CRT => "CRT",
        _ => f.ToString()
    };

    /// <summary>Borderless fullscreen instead of the default resizable window.</summary>
    public bool Fullscreen { get; set; }

    /// <summary>True when a non-integer scale is combined with the Bilinear or Sharp filter.</summary>
    public bool UsesBilinear => !IntegerScale && Filter is DisplayFilter.Bilinear or DisplayFilter.Sharp;
}
