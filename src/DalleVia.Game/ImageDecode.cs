using DalleVia.Core;
using StbImageSharp;

namespace DalleVia.Game;

internal static class ImageDecode
{
    /// <summary>Width and height straight from a PNG's IHDR chunk, which always sits immediately after the signature.</summary>
    public static (int w, int h) Size(byte[] b)
        => ((b[16] << 24) | (b[17] << 16) | (b[18] << 8) | b[19], (b[20] << 24) | (b[21] << 16) | (b[22] << 8) | b[23]);

    /// <summary>
    /// Forces every input to RGBA, whatever channels the file stores.
    /// </summary>
    public static Bitmap Load(byte[] bytes)
    {
        // Decoded in managed code with StbImageSharp, not through Raylib.
        ImageResult img = ImageResult.FromMemory(bytes, ColorComponents.RedGreenBlueAlpha);
        // Four channels were requested, so Data holds four bytes per pixel and i * 4 + 3 stays in
        // range.
        int[] px = new int[img.Width * img.Height];
        for (int i = 0; i < px.Length; i++)            // RGBA bytes -> ARGB ints
            px[i] = (img.Data[i * 4 + 3] << 24) | (img.Data[i * 4] << 16) | (img.Data[i * 4 + 1] << 8) | img.Data[i * 4 + 2];
        return new Bitmap(img.Width, img.Height, px);
    }
}
