/*
 * Reads big-endian values from a byte array, advancing the public Position by the size of each
 * value it reads.
 */
using System.Text;
namespace DalleVia.Core;

/// <summary>
/// Big-endian binary reader over a resource byte[]: the DataInputStream surface the scene parser
/// uses (readByte/readBoolean/readShort/readInt/skipBytes/readUTF).
/// </summary>
public sealed class DataReader
{
    private readonly byte[] _data;
    public int Position;

    public DataReader(byte[] data) => _data = data;

    public int Length => _data.Length;
    public int Remaining => _data.Length - Position;

    /// <summary>
    /// Signed: byte 0xFF reads as -1. Reading past the end throws IndexOutOfRangeException from the
    /// array.
    /// </summary>
    public sbyte ReadByte() => (sbyte)_data[Position++];
    public bool ReadBoolean() => _data[Position++] != 0;

    public short ReadShort()
    {
        // The cast to short sign-extends, so bytes 0xFF 0xFE give -2.
        short v = (short)((_data[Position] << 8) | _data[Position + 1]);
        Position += 2;
        return v;
    }

    public int ReadInt()
    {
        int v = (_data[Position] << 24) | (_data[Position + 1] << 16) | (_data[Position + 2] << 8) | _data[Position + 3];
        Position += 4;
        return v;
    }

    /// <summary>
    /// Skip does no bounds check; the next read past the end throws.
    /// </summary>
    public void Skip(int n) => Position += n;

    /// <summary>DataOutput.writeUTF: 2-byte length prefix + UTF-8.</summary>
    public string ReadUTF()
    {
        // The length is unsigned (0..65535) and counts bytes, not characters.
        int len = (_data[Position] << 8) | _data[Position + 1];
        Position += 2;
        string s = Encoding.UTF8.GetString(_data, Position, len);
        Position += len;
        return s;
    }
}
