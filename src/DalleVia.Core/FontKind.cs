/*
 * Two font kinds, and a metrics interface giving string width and line height for each.
 */
namespace DalleVia.Core
{
    public enum FontKind
    {
        Small,
        Bold,
    }

    public interface IFontMetrics
    {
        int StringWidth(string s, FontKind font);
        int Height(FontKind font);
    }
}
