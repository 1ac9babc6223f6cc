/*
 * Decode walks the packed bits into a flat list of timed notes, with tempo, scale and style
 * changes applying to the notes after them. Render turns that list into square-wave samples, and
 * ToWav wraps the samples in a WAVE header.
 */
using System.Text;

namespace DalleVia.Core;

// Decodes the bit-packed ring-tone programs the game ships for its jingles: a name, then a
// list of patterns, each a stream of notes and scale, style and tempo changes, played a
// number of times.

public readonly record struct ToneNote(int Note, int Scale, int Style, double Milliseconds);

public sealed class RingTone
{
    /// <summary>
    /// Peak level as a fraction of full scale; AmplitudeForVolume(50) gives 0.11, and values above
    /// 100 are clamped, so 150 gives 0.22.
    /// </summary>
    public const double BaseAmplitude = 0.22;

    // Amplitude for a volume given as a 0..100 percentage.
    public static double AmplitudeForVolume(int percent)
        => BaseAmplitude * Math.Clamp(percent, 0, 100) / 100.0;

    public string Name { get; private set; } = "";
    public List<ToneNote> Notes { get; } = new();

    /// <summary>
    /// Indexed by a 5-bit field, so its 32 entries cover every value; the decoder's starting tempo
    /// of 63 is entry 8.
    /// </summary>
    private static readonly int[] Bpm = { 25, 28, 31, 35, 40, 45, 50, 56, 63, 70, 80, 90, 100,
        112, 125, 140, 160, 180, 200, 225, 250, 285, 320, 355, 400, 450, 500, 565, 635, 715,
        800, 900 };
    private static readonly double[] DurationFactor = { 1.0, 1.5, 2.25, 2.0 / 3 };

    // Reads bits most significant first.
    private sealed class Bits
    {
        private readonly byte[] _d;
        private int _p;
        public Bits(byte[] d) { _d = d; }
        /// <summary>
        /// _p counts bits; bit _p sits in byte _p &gt;&gt; 3 at shift 7 - (_p &amp; 7). Reading
        /// past the data throws IndexOutOfRangeException.
        /// </summary>
        public int Read(int n)
        {
            int value = 0;
            for (int i = 0; i < n; i++)
            {
                value = (value << 1) | ((_d[_p >> 3] >> (7 - (_p & 7))) & 1);
                _p++;
            }
            return value;
        }
        public void Align() => _p = (_p + 7) & ~7;
    }

    public static RingTone Decode(byte[] data)
    {
        var bits = new Bits(data);
        // The reads below are the header layout in order: 8 bits, 7 bits, pad to a byte, 7 bits,
        // then 3 bits.
        if (bits.Read(8) != 2) throw new System.IO.InvalidDataException("not a ring tone (header)");
        if (bits.Read(7) != 0x25) throw new System.IO.InvalidDataException("not a ringing tone programming command");
        bits.Align();
        if (bits.Read(7) != 0x1D) throw new System.IO.InvalidDataException("not a sound command");
        if (bits.Read(3) != 1) throw new System.IO.InvalidDataException("only basic songs are supported");
        var tone = new RingTone();
        int nameLength = bits.Read(4);
        var sb = new StringBuilder();
        for (int i = 0; i < nameLength; i++) sb.Append((char)bits.Read(8));
        tone.Name = sb.ToString();
        // Declared outside the pattern loop, so scale, style and tempo carry over from one pattern
        // into the next.
        int scale = 1, style = 0, bpm = 63;
        int patterns = bits.Read(8);
        for (int p = 0; p < patterns; p++)
        {
            if (bits.Read(3) != 0) throw new System.IO.InvalidDataException("pattern header expected");
            bits.Read(2);
            int repeat = bits.Read(4);
            int instructions = bits.Read(8);
            var pattern = new List<ToneNote>();
            for (int i = 0; i < instructions; i++)
            {
                switch (bits.Read(3))
                {
                    case 1: // a note, or a rest
                        int note = bits.Read(4), dots = bits.Read(3), duration = bits.Read(2);
                        // A whole length is 240000 / bpm ms, halved per dots and scaled; bpm 63,
                        // dots 2, duration 0 gives 240000 / 63 / 4 ≈ 952.4 ms.
                        double ms = 60000.0 * 4 / bpm / (1 << dots) * DurationFactor[duration];
                        pattern.Add(new ToneNote(note, scale, style, ms));
                        break;
                    case 2: scale = bits.Read(2); break;
                    case 3: style = bits.Read(2); break;
                    case 4: bpm = Bpm[bits.Read(5)]; break;
                    case 5: bits.Read(4); break;
                    default: throw new System.IO.InvalidDataException("unknown instruction");
                }
            }
            // Appends the pattern repeat + 1 times, so 0 plays it once.
            for (int r = 0; r <= repeat; r++) tone.Notes.AddRange(pattern);
        }
        return tone;
    }

    // Equal temperament reference: A4.
    public static double Frequency(ToneNote n)
        => 440.0 * System.Math.Pow(2, (n.Note - 1 - 9) / 12.0) * (1 << n.Scale);

    public double TotalSeconds => Notes.Sum(n => n.Milliseconds) / 1000.0;

    // Square-wave PCM from the note table. The style sets how much of each note sounds, and
    // each sounding part fades in and out briefly at its edges.
    public short[] Render(int sampleRate = 22050, double amplitude = BaseAmplitude, int octaveShift = 0)
    {
        double shift = System.Math.Pow(2, octaveShift);
        var pcm = new List<short>((int)(TotalSeconds * sampleRate) + 16);
        double carry = 0;
        // Kept across notes rather than reset, so each note starts at the phase where the previous
        // one ended.
        double phase = 0;
        foreach (var n in Notes)
        {
            // The fractional sample left from each note is added to the next, so rounding down
            // does not shorten the tune over many notes.
            double exact = n.Milliseconds * sampleRate / 1000.0 + carry;
            int total = (int)exact;
            carry = exact - total;
            // Style 1 sounds the whole note, style 2 half of it and any other style 92%; with 1000
            // samples at style 0, high is 920.
            double duty = n.Style == 1 ? 0.0 : n.Style == 2 ? 0.5 : 0.08;
            int high = n.Note == 0 ? 0 : (int)(total * (1.0 - duty)); // a rest stays silent
            double hz = n.Note == 0 ? 0 : Frequency(n) * shift;
            // At 22050 Hz the fade is at most 44 samples, or a quarter of the sounding part for
            // shorter notes.
            int edge = System.Math.Min(high / 4, sampleRate / 500); // a short fade on the edges
            for (int i = 0; i < total; i++)
            {
                double s = 0;
                if (i < high)
                {
                    phase += hz / sampleRate;
                    phase -= System.Math.Floor(phase);
                    s = phase < 0.5 ? 1 : -1;
                    double env = 1.0;
                    if (i < edge) env = (double)i / edge;
                    else if (i >= high - edge) env = (double)(high - i) / edge;
                    s *= env * amplitude;
                }
                pcm.Add((short)(s * 32767));
            }
        }
        return pcm.ToArray();
    }

    // One-channel 16-bit RIFF WAVE.
    public static byte[] ToWav(short[] pcm, int sampleRate)
    {
        using var ms = new System.IO.MemoryStream();
        using var bw = new System.IO.BinaryWriter(ms);
        // The RIFF size counts everything after this field: the 36 remaining header bytes plus two
        // bytes per sample.
        bw.Write("RIFF"u8.ToArray()); bw.Write(36 + pcm.Length * 2);
        bw.Write("WAVE"u8.ToArray());
        bw.Write("fmt "u8.ToArray()); bw.Write(16);
        // Format 1 (PCM) and one channel; the byte rate and block align then follow from two bytes
        // per 16-bit sample.
        bw.Write((short)1); bw.Write((short)1); bw.Write(sampleRate);
        bw.Write(sampleRate * 2); bw.Write((short)2); bw.Write((short)16);
        bw.Write("data"u8.ToArray()); bw.Write(pcm.Length * 2);
        foreach (var s in pcm) bw.Write(s);
        return ms.ToArray();
    }
}
