namespace DalleVia.Core;

/// <summary>Software bitmap: width/height, ARGB int pixels; a new blank bitmap is filled with -1 (0xFFFFFFFF, opaque white).</summary>
public sealed class Bitmap
{
    public readonly int Width, Height;
    public readonly int[] Pixels;

    public Bitmap(int width, int height, int[]? pixels = null)
    {
        Width = width;
        Height = height;
        // A supplied array is kept as given and not filled; it should hold width * height pixels,
        // since no size check is made.
        Pixels = pixels ?? new int[width * height];
        if (pixels is null) Array.Fill(Pixels, unchecked((int)0xFFFFFFFF));
    }
}
