namespace DalleVia.Game;

/// <summary>
/// Eases a zoom step: the scale moves from the old value to the new one over a short
/// smoothstep tween instead of switching at once.
/// </summary>
internal sealed class ZoomTransition
{
    /// <summary>
    /// The step duration: 0.15 s.
    /// </summary>
    public const double Duration = 0.15;

    private double _start;

    private float _from;

    private float _to;

    private int _keptK;

    private bool _on;

    /// <summary>
    /// Begins a tween from one scale to another, keeping the given picture zoom while it runs.
    /// </summary>
    public void Start(double now, float fromScale, float toScale, int keptK)
    {
        _start = now;
        _from = fromScale;
        _to = toScale;
        _keptK = keptK;
        _on = true;
    }

    /// <summary>
    /// True while the scale is still easing; ends (and reports false once) at 0.15 s.
    /// </summary>
    public bool Running(double now)
    {
        // Once cleared, the flag stays off until the next Start. Before any Start it is false, so
        // Scale returns 0.
        if (_on && now - _start >= Duration) _on = false;
        return _on;
    }

    /// <summary>The eased scale: the target once the tween is over; smoothstep between.</summary>
    public float Scale(double now)
    {
        // While running, u stays in [0, 1), because Running turns false once the elapsed time
        // reaches Duration.
        if (!Running(now)) return _to;
        double u = (now - _start) / Duration;
        // Smoothstep is 3u² − 2u³, with zero slope at both ends. For example, u = 0.5 gives e =
        // 0.5, and u = 0.25 gives e = 0.15625.
        double e = u * u * (3 - 2 * u);
        return (float)(_from + (_to - _from) * e);
    }

    /// <summary>
    /// The picture zoom to draw with: the smaller of the kept and the target zoom while
    /// the tween runs, the target after.
    /// </summary>
    public int PictureZoom(double now, int targetK)
        => Running(now) ? Math.Min(_keptK, targetK) : targetK;
}
