namespace DalleVia.Game;

/// <summary>
/// Emulates LCD persistence on top of the fast panel: each pixel channel
/// moves towards its target by at most 150/256 of the difference per frame.
/// </summary>
internal sealed class Ghosting(int bytes)
{
    // 150/256 of the difference per frame.
    private const int Response = 150;

    private readonly byte[] _shown = new byte[bytes];

    //lets the first frame after turning the flag on start from the image itself
    private bool _primed;

    /// <summary>
    /// Modifies <paramref name="rgba"/> IN PLACE with the image the player
    /// sees. Alpha is left untouched.
    /// </summary>
    public void Apply(byte[] rgba, bool on)
    {
        if (!on) { _primed = false; return; }
        if (!_primed)
        {
            // Throws if rgba is longer than the size given at construction.
            System.Buffer.BlockCopy(rgba, 0, _shown, 0, rgba.Length);
            _primed = true;
            return;
        }
        for (int i = 0; i < rgba.Length; i++)
        {
            if ((i & 3) == 3) { continue; } //alpha
            int diff = rgba[i] - _shown[i];
            if (diff == 0) { continue; }
            // Integer division truncates toward zero: a difference of 100 moves 58 and one of -100
            // moves -58, so a channel never overshoots its target.
            int step = diff * Response / 256;
            if (step == 0) { step = diff > 0 ? 1 : -1; } //it always converges
            _shown[i] = (byte)(_shown[i] + step);
            rgba[i] = _shown[i];
        }
    }
}
