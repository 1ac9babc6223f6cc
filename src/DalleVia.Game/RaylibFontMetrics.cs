/*
 * Measures and draws text for the core layout code using raylib's default font, at size 12 for
 * bold and 10 otherwise.
 */
using DalleVia.Core;
using Raylib_cs;
using System.Numerics;
using Color = Raylib_cs.Color;

namespace DalleVia.Game;

internal sealed class RaylibFontMetrics : IFontMetrics
{
    private readonly Font _font = Raylib.GetFontDefault();

    private static float Size(FontKind k) => k == FontKind.Bold ? 12 : 10;

    public int StringWidth(string s, FontKind font) => (int)Raylib.MeasureTextEx(_font, s, Size(font), 1).X;

    public int Height(FontKind font) => (int)Size(font);

    /// <summary>
    /// Draw a laid-out text command.
    /// </summary>
    public void Draw(TextCommand t, float ox, float oy, float k)
    {
        float size = Size(t.Font);
        var m = Raylib.MeasureTextEx(_font, t.Text, size, 1);
        float x = t.X, y = t.Y;
        // The anchor flags shift the text by its measured size. For example, a horizontally
        // centred text 40 wide placed at x 100 starts at 80.
        if ((t.Anchor & Canvas.HCenter) != 0) x -= m.X / 2;
        else if ((t.Anchor & Canvas.Right) != 0) x -= m.X;
        if ((t.Anchor & Canvas.Bottom) != 0) y -= m.Y;
        else if ((t.Anchor & Canvas.VCenter) != 0) y -= m.Y / 2;
        // Rgb packs red, green and blue into bits 16–23, 8–15 and 0–7. Each byte cast keeps the
        // low eight bits of its shift.
        var col = new Color((byte)(t.Rgb >> 16), (byte)(t.Rgb >> 8), (byte)t.Rgb, (byte)255);
        Raylib.DrawTextEx(_font, t.Text, new Vector2(ox + x * k, oy + y * k), size * k, k, col);
    }
}
