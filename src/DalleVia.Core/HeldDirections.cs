namespace DalleVia.Core;

/// <summary>
/// Held-direction tracker: keyCode 52/Left-action 2/49 adds to a left set keyed by keyCode;
/// 54/Right-action 5/51 adds to a right one; other keys are not tracked.
/// </summary>
public sealed class HeldDirections
{
    private static bool IsLeft(int key, int action) => key == 52 || action == 2 || key == 49;
    private static bool IsRight(int key, int action) => key == 54 || action == 5 || key == 51;

    /// <summary>
    /// A set ignores repeated presses of the same key, so one Release undoes any number of Press
    /// calls.
    /// </summary>
    private readonly HashSet<int> _left = new();
    private readonly HashSet<int> _right = new();
    private int _last; // -1 = last held direction was left, 1 = right

    /// <summary>
    /// Left keys add to the left set, right keys to the right set; the result is computed by
    /// <see cref="X"/>.
    /// </summary>
    public void Press(int key, int action)
    {
        // Left is tested first, so a key or action that matches both sides is tracked only as
        // left.
        if (IsLeft(key, action)) { _left.Add(key); _last = -1; }
        else if (IsRight(key, action)) { _right.Add(key); _last = 1; }
    }

    /// <summary>Clears <paramref name="key"/> from BOTH sets.</summary>
    public void Release(int key) { _left.Remove(key); _right.Remove(key); }

    /// <summary>
    /// -2 while only left is held, 2 while only right is held, the last pressed direction while
    /// both are held, else 0.
    /// </summary>
    public int X => (_left.Count > 0, _right.Count > 0) switch
    {
        (true, true) => _last >= 0 ? 2 : -2,
        (true, false) => -2,
        (false, true) => 2,
        _ => 0,
    };

    /// <summary>
    /// _last is kept, but X reads it only while both sets are non-empty, which needs new presses
    /// that set it again.
    /// </summary>
    public void Clear() { _left.Clear(); _right.Clear(); }
}
