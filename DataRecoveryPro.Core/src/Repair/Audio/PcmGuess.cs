namespace DataRecoveryPro.Core.Repair.Audio;

using DataRecoveryPro.Core.Repair.Video;

/// <summary>Recognizes uncompressed stereo PCM from a sample of its own bytes. The 16-bit heuristic compares
/// steps between neighbouring values with steps two values apart, and the steps at odd positions with those
/// at even positions.</summary>
internal static class PcmGuess
{
    private const int Window = 262144;

    /// <summary>True when the bytes read as 16-bit stereo in the given byte order, false when they do not or
    /// when no sample is conclusive.</summary>
    public static bool Fits16BitStereo(MediaReader media, long start, long length, bool bigEndian)
    {
        if (length < 16384)
            return false;
        foreach (double where in new[] { 0.5, 0.25, 0.75, 0.1 })
        {
            // The offset is rounded down to a multiple of 4 so the sample starts on a whole stereo
            // frame of two 16-bit values.
            long at = start + ((long)(length * where) & ~3);
            byte[] sample = media.Bytes(at, (int)Math.Min(Window, start + length - at));
            // A sample cut short by the end of the range is skipped; the next position is tried
            // instead.
            if (sample.Length < 8192)
                continue;
            bool? fits = Judge(sample, bigEndian);
            if (fits is not null)
                return fits.Value;
        }
        return false;
    }

    internal static bool? Judge(ReadOnlySpan<byte> bytes, bool bigEndian)
    {
        // This counts 16-bit values and rounds down to an even number so every left value has its
        // right partner; 8193 bytes give 4096 values.
        int pairs = bytes.Length / 2 & ~1;
        if (pairs < 64)
            return null;
        double magnitude = 0, jump = 0, stride2 = 0, evenStep = 0, oddStep = 0;
        int previous = 0, before = 0;
        for (int j = 0; j < pairs; j++)
        {
            int value = bigEndian
                ? (short)(bytes[2 * j] << 8 | bytes[2 * j + 1])
                : (short)(bytes[2 * j + 1] << 8 | bytes[2 * j]);
            magnitude += Math.Abs(value);
            if (j >= 1)
            {
                double step = Math.Abs(value - previous);
                jump += step;
                // An odd j is the step from a left value to its right partner, so evenStep
                // collects within-frame steps and oddStep the steps across frames.
                if ((j & 1) == 1) evenStep += step; else oddStep += step;
            }
            if (j >= 2)
                stride2 += Math.Abs(value - before);
            before = previous;
            previous = value;
        }
        magnitude /= pairs;
        jump /= pairs - 1;
        stride2 /= pairs - 2;
        evenStep /= pairs / 2.0;
        // With 64 values there are 32 within-frame steps (j = 1..63) and 31 across-frame steps.
        oddStep /= Math.Max(1, pairs / 2 - 1);
        // Near-silent samples say nothing about layout and are left inconclusive, so the caller
        // tries another position.
        if (magnitude < 64)
            return null;
        // Values two apart belong to the same channel, so a small stride-2 difference against the
        // average level suggests correct byte order and channel pairing.
        bool signsAlike = stride2 < 0.5 * magnitude;
        bool separateChannels = jump < 0.8 * stride2 && Math.Abs(evenStep - oddStep) < 0.2 * Math.Max(evenStep, oddStep);
        return signsAlike && !separateChannels;
    }
}
