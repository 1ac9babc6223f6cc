/*
 * Player actions that input can map to, including the jump-left and jump-right actions.
 */
namespace DalleVia.Core
{
    public enum GameAction
    {
        Left,
        Right,
        Jump,
        Interact,
        Confirm,
        JumpLeft,
        JumpRight,
    }
}
