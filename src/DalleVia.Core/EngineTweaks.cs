namespace DalleVia.Core;

/// <summary>
/// Optional overrides of the original gameplay behaviour. The flags default OFF.
/// </summary>
public sealed class EngineTweaks
{
    /// <summary>Jump at half speed: each jump step is split into two half steps.</summary>
    public bool SlowJump { get; set; }

    /// <summary>Slower walking animation.</summary>
    public bool SlowWalkAnimation { get; set; }

    /// <summary>Full redraw instead of a partial one when wiping.</summary>
    public bool FullWipeSnapshot { get; set; }

    /// <summary>Stack concurrently shown hint bubbles instead of replacing them.</summary>
    public bool StackHintBubbles { get; set; }

    /// <summary>Wider view.</summary>
    public bool WideView { get; set; }

    /// <summary>Revamped movement mode.</summary>
    public bool RevampedMovement { get; set; }

    /// <summary>
    /// Half-step jump stepping. Without <paramref name="slow"/> the step is taken whole. Otherwise
    /// the first call keeps the larger half of the deltas and reports false, the next keeps the
    /// smaller half and reports true.
    /// </summary>
    internal static bool JumpAdvance(bool slow, ref int sub, ref int dx, ref int dy)
    {
        // sub is left untouched here, so switching slow off mid-jump keeps any pending half step
        // in sub.
        if (!slow) return true;
        if (sub == 0)
        {
            sub = 1;
            // Integer division truncates toward zero, so this call keeps the larger half: dx = 5
            // leaves 3 and the next call leaves 2; dx = -5 leaves -3, then -2. The two halves
            // always add back to the whole.
            dx -= dx / 2;
            dy -= dy / 2;
            return false;
        }
        // Resetting to 0 lets the next jump start again with the larger half.
        sub = 0;
        dx /= 2;
        dy /= 2;
        return true;
    }

    /// <summary>Mork's speed in percent of the original.</summary>
    public int MorkSpeedPercent { get; set; } = 100;
}
