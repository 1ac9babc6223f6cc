/*
 * Draws into a Bitmap's pixel array in software. Fills, outlines and images all go through Plot,
 * which applies the clip rectangle, then the translate offset, then the target bounds, then alpha
 * blending. Translate and the clip setters share the offset and clip fields, so the clip stays on
 * the same target pixels while the origin moves. Strings are not rasterised: DrawString only
 * appends a TextCommand in target coordinates for the host to draw.
 */
namespace DalleVia.Core;

/// <summary>
/// Software-rendered raster canvas drawing into <see cref="Bitmap"/>s, with clip, translate and
/// anchored string output. Text is recorded as <see cref="TextCommand"/>s for the host to draw.
/// </summary>
public sealed class Canvas
{
    /// <summary>
    /// Anchor bits. DrawImage acts only on HCenter, Right, VCenter and Bottom, so Left, Top and
    /// Baseline leave the point as the top-left corner.
    /// </summary>
    public const int HCenter = 1, VCenter = 2, Left = 4, Right = 8, Top = 16, Bottom = 32, Baseline = 64;

    /// <summary>Font metrics; set by the host. When unset, <see cref="SimpleFontMetrics"/>
    /// (6 px advance, 12 px height) is used.</summary>
    public IFontMetrics Metrics { get; set; } = new SimpleFontMetrics();

    private readonly Bitmap _target;
    private int _tx, _ty;          // translate origin
    /// <summary>
    /// Clip rectangle in current, untranslated coordinates; it starts as the whole target.
    /// </summary>
    private int _cx, _cy, _cw, _ch; // clip rect
    private FontKind _font;
    private int _color = unchecked((int)0xFF000000); // ARGB

    public readonly List<TextCommand> Texts = new();

    public Canvas(Bitmap target) { _target = target; _cw = target.Width; _ch = target.Height; }

    public Bitmap Target => _target;

    public void SetColor(int r, int g, int b) => _color = unchecked((int)0xFF000000) | ((r & 0xFF) << 16) | ((g & 0xFF) << 8) | (b & 0xFF);
    public void SetColorArgb(int a, int r, int g, int b) => _color = ((a & 0xFF) << 24) | ((r & 0xFF) << 16) | ((g & 0xFF) << 8) | (b & 0xFF);
    public void SetFont(FontKind f) => _font = f;

    /// <summary>
    /// The clip moves the opposite way so it keeps covering the same target pixels. After
    /// Translate(10,5) on a full clip, the clip starts at (-10,-5), which maps back to target
    /// (0,0).
    /// </summary>
    public void Translate(int x, int y) { _tx += x; _ty += y; _cx -= x; _cy -= y; }

    public void SetClip(int x, int y, int w, int h) { _cx = x; _cy = y; _cw = w; _ch = h; }

    public void ClipRect(int x, int y, int w, int h)
    {
        // Intersects with the current clip and never widens it. A clip of (0,0,100,100) and a rect
        // of (50,50,100,100) give (50,50,50,50); disjoint rects give zero width or height.
        int x2 = Math.Max(_cx, x), y2 = Math.Max(_cy, y);
        int r = Math.Min(_cx + _cw, x + w), b = Math.Min(_cy + _ch, y + h);
        _cx = x2; _cy = y2; _cw = Math.Max(0, r - x2); _ch = Math.Max(0, b - y2);
    }

    public int ClipX => _cx;
    public int ClipY => _cy;
    public int ClipWidth => _cw;
    public int ClipHeight => _ch;

    private void Plot(int x, int y, int argb)
    {
        // The clip test uses untranslated coordinates. The unsigned casts below reject negative
        // and too-large target indices in one comparison each.
        if (x < _cx || y < _cy || x >= _cx + _cw || y >= _cy + _ch) return;
        int tx = x + _tx, ty = y + _ty;
        if ((uint)tx >= (uint)_target.Width || (uint)ty >= (uint)_target.Height) return;
        // The unsigned shift gives alpha as 0..255. Zero alpha draws nothing, and full alpha
        // overwrites the pixel.
        int a = (argb >>> 24);
        if (a == 0) return;
        int i = ty * _target.Width + tx;
        if (a == 255) { _target.Pixels[i] = argb; return; }
        int d = _target.Pixels[i];
        // Source-over blend per channel with integer division: red 255 at alpha 128 over black
        // gives 255*128/255 = 128. The written pixel is always opaque.
        int nr = (((argb >> 16) & 0xFF) * a + ((d >> 16) & 0xFF) * (255 - a)) / 255;
        int ng = (((argb >> 8) & 0xFF) * a + ((d >> 8) & 0xFF) * (255 - a)) / 255;
        int nb = ((argb & 0xFF) * a + (d & 0xFF) * (255 - a)) / 255;
        _target.Pixels[i] = unchecked((int)0xFF000000) | (nr << 16) | (ng << 8) | nb;
    }

    public void FillRect(int x, int y, int w, int h)
    {
        for (int j = 0; j < h; j++)
            for (int i = 0; i < w; i++)
                Plot(x + i, y + j, _color);
    }

    public void DrawRect(int x, int y, int w, int h)
    {
        // Edges are inclusive, so the outline spans w+1 by h+1 pixels.
        for (int i = 0; i <= w; i++) { Plot(x + i, y, _color); Plot(x + i, y + h, _color); }
        for (int j = 0; j <= h; j++) { Plot(x, y + j, _color); Plot(x + w, y + j, _color); }
    }

    public void DrawImage(Bitmap img, int x, int y, int anchor)
    {
        int w = img.Width, h = img.Height;
        // Centre bits win over Right and Bottom when both are set.
        if ((anchor & HCenter) != 0) x -= w / 2;
        else if ((anchor & Right) != 0) x -= w;
        if ((anchor & VCenter) != 0) y -= h / 2;
        else if ((anchor & Bottom) != 0) y -= h;
        for (int j = 0; j < h; j++)
        {
            int row = j * w;
            for (int i = 0; i < w; i++)
                Plot(x + i, y + j, img.Pixels[row + i]);
        }
    }

    /// <summary>
    /// Records the text at target coordinates with the alpha dropped; it is not clipped here.
    /// </summary>
    public void DrawString(string s, int x, int y, int anchor)
        => Texts.Add(new TextCommand(s, x + _tx, y + _ty, anchor, _color & 0xFFFFFF, _font));
}

public readonly record struct TextCommand(string Text, int X, int Y, int Anchor, int Rgb, FontKind Font);

/// <summary>Fallback metrics (no resources): 6px advance, 12px cell.</summary>
public sealed class SimpleFontMetrics : IFontMetrics
{
    public int StringWidth(string s, FontKind font) => s.Length * 6;
    public int Height(FontKind font) => 12;
}
