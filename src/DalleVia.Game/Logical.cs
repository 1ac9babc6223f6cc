using DalleVia.Core;

namespace DalleVia.Game;

/// <summary>
/// A logical input: a code and its action.
/// </summary>
/// <remarks>
/// The direction and fire codes are negative so they never collide with
/// real device codes.
/// </remarks>
internal readonly record struct Logical(int Code, int Action)
{
    public static readonly Logical Up = new(-1, 1), Down = new(-2, 6), Left = new(-3, 2),
        Right = new(-4, 5), Fire = new(-5, 8);

    /// <summary>
    /// Only Left (-3) and Right (-4) count. Up (-1) and Down (-2) are not directions here.
    /// </summary>
    public bool IsDirection => Code is -3 or -4;
    /// <summary>
    /// JumpLeft gets code 49 and any other unlisted action gets 51, both with action 0.
    /// </summary>
    public static Logical Of(GameAction action) => action switch
    {
        GameAction.Left => Left,
        GameAction.Right => Right,
        GameAction.Jump => Up,
        GameAction.Interact => Down,
        GameAction.Confirm => Fire,
        GameAction.JumpLeft => new Logical(49, 0),
        _ => new Logical(51, 0),
    };
}
