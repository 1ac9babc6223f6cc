/*
 * Names the two kinds of input device a binding can belong to.
 */
namespace DalleVia.Core
{
    public enum BindingDevice
    {
        Keyboard,
        Gamepad,
    }
}
