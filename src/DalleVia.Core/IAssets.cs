/*
 * Abstracts reading resources, image sizes and bitmaps by name.
 */
namespace DalleVia.Core;

public interface IAssets
{
    byte[] ReadResource(string name);
    (int Width, int Height) ImageSize(string name);
    Bitmap LoadBitmap(string name);

    /// <summary>
    /// Reads the whole resource; other exception types propagate.
    /// </summary>
    bool Exists(string name)
    {
        try { ReadResource(name); return true; }
        catch (Exception e) when (e is IOException or KeyNotFoundException or InvalidOperationException) { return false; }
    }
}
