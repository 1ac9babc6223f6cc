/*
 * Lists the seven display filter options, identified by name.
 */
namespace DalleVia.Core
{
    public enum DisplayFilter
    {
        Nearest,
        Bilinear,
        Sharp,
        XBRZ,
        ScaleFX,
        LCD,
        CRT,
    }
}
