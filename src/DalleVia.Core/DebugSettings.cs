namespace DalleVia.Core;

/// <summary>
/// Live, in-memory developer toggles that change game mechanics. Not persisted.
/// </summary>
public sealed class DebugSettings
{
    /// <summary>Player damage never lands.</summary>
    public bool Invincible { get; set; }

    /// <summary>The player never runs out of lives.</summary>
    public bool InfiniteLives { get; set; }

    /// <summary>Draw collision boxes over the game view.</summary>
    public bool ShowHitboxes { get; set; }
}
