/*
 * A 48-bit linear congruential generator: each step multiplies, adds and masks the seed, then
 * returns its top bits.
 */
namespace DalleVia.Core;

// java.util.Random's generator reimplemented exactly.
public sealed class JavaRandom
{
    private long _seed;
    public JavaRandom(long seed) { _seed = (seed ^ 0x5DEECE66DL) & ((1L << 48) - 1); }
    private int Next(int bits)
    {
        _seed = (_seed * 0x5DEECE66DL + 0xBL) & ((1L << 48) - 1);
        return (int)(_seed >> (48 - bits));
    }
    public int NextInt() => Next(32);
}
