/*
 * Parses a JPEG's marker segments up to the first scan header, collecting Huffman tables,
 * quantisation tables and the frame's component sampling. It returns a JpegFrame describing the
 * coded-unit grid, where entropy-coded data begins, and each scan component's tables and block
 * layout. Tables sit in four slots per kind and are looked up only when the scan header arrives,
 * so a later definition of a slot replaces an earlier one. Progressive, lossless and
 * arithmetic-coded frames, sample precision other than 8 bits, and a non-zero restart interval all
 * make Parse return null.
 */
using System.Buffers.Binary;

namespace DataRecoveryPro.Core.Repair;

/// <summary>Component sampling and entropy coded segment location for a baseline JPEG.</summary>
internal sealed class JpegFrame
{
    public required int Width { get; init; }
    public required int Height { get; init; }
    /// <summary>
    /// Coded units across, rounded up so a partial unit covers the right edge.
    /// </summary>
    public required int McusWide { get; init; }
    public required int McusHigh { get; init; }
    public int McuCount => McusWide * McusHigh;

    /// <summary>Where entropy coded data starts, right after the scan header.</summary>
    public required int ScanStart { get; init; }

    /// <summary>
    /// Kept in scan order, which is the order their blocks appear inside each coded unit.
    /// </summary>
    public required JpegComponent[] Components { get; init; }

    /// <summary>Number of blocks in a minimum coded unit.</summary>
    public required int BlocksPerMcu { get; init; }

    /// <summary>
    /// ZigZag[k] gives the row-major index of the k-th coefficient in zig-zag order; for example,
    /// ZigZag[2] = 8 is row 1, column 0.
    /// </summary>
    internal static readonly int[] ZigZag =
    [
         0,  1,  8, 16,  9,  2,  3, 10,
        17, 24, 32, 25, 18, 11,  4,  5,
        12, 19, 26, 33, 40, 48, 41, 34,
        27, 20, 13,  6,  7, 14, 21, 28,
        35, 42, 49, 56, 57, 50, 43, 36,
        29, 22, 15, 23, 30, 37, 44, 51,
        58, 59, 52, 45, 38, 31, 39, 46,
        53, 60, 61, 54, 47, 55, 62, 63,
    ];

    public static JpegFrame? Parse(ReadOnlySpan<byte> data)
    {
        if (data.Length < 4 || data[0] != 0xFF || data[1] != 0xD8) return null;

        var dcTables = new HuffmanTable?[4];
        var acTables = new HuffmanTable?[4];
        var quants = new float[4][];
        (int Id, int H, int V, int Quant)[]? specs = null;
        int width = 0, height = 0;

        int at = 2;
        while (at + 4 <= data.Length)
        {
            // Every segment must start directly with 0xFF; any other byte here rejects the file.
            if (data[at] != 0xFF) return null;
            byte marker = data[at + 1];
            if (marker == 0xFF) { at++; continue; }
            // Restart, start-of-image and end-of-image markers carry no length, so meeting them in
            // the header means the data is malformed.
            if (marker is >= 0xD0 and <= 0xD7 or 0xD8 or 0xD9) return null;

            // The length includes its own two bytes, so the body is length - 2 bytes starting
            // after it.
            int length = BinaryPrimitives.ReadUInt16BigEndian(data[(at + 2)..]);
            if (length < 2 || at + 2 + length > data.Length) return null;
            var body = data.Slice(at + 4, length - 2);

            switch (marker)
            {
                case 0xC4: // Huffman tables
                {
                    int p = 0;
                    while (p < body.Length)
                    {
                        // Each table is a class/slot byte and 16 code-length counts, followed by
                        // total symbol values.
                        if (p + 17 > body.Length) return null;
                        int type = body[p] >> 4, slot = body[p] & 0x0F;
                        var counts = body.Slice(p + 1, 16);
                        int total = 0;
                        foreach (byte c in counts) { total += c; }
                        // Type 0 is a DC table and type 1 an AC table.
                        if (slot > 3 || type > 1 || p + 17 + total > body.Length) return null;

                        // Build returns null for an over-subscribed set of code counts.
                        var table = HuffmanTable.Build(counts, body.Slice(p + 17, total));
                        if (table is null) return null;
                        (type == 0 ? dcTables : acTables)[slot] = table;

                        p += 17 + total;
                    }
                    break;
                }

                case 0xDB: // quantisation tables
                {
                    int p = 0;
                    while (p < body.Length)
                    {
                        int precision = body[p] >> 4, slot = body[p] & 0x0F;
                        // Tables with 16-bit entries take 128 bytes instead of 64.
                        int size = precision == 0 ? 64 : 128;
                        if (slot > 3 || p + 1 + size > body.Length) return null;

                        var quant = new float[64];
                        for (int k = 0; k < 64; k++)
                            quant[ZigZag[k]] = precision == 0 ? body[p + 1 + k] : BinaryPrimitives.ReadUInt16BigEndian(body[(p + 1 + k * 2)..]);
                        quants[slot] = quant;

                        p += 1 + size;
                    }
                    break;
                }

                case 0xC0: // baseline frame header
                case 0xC1:
                {
                    if (body.Length < 6 || body[0] != 8) return null; // only 8-bit samples
                    height = BinaryPrimitives.ReadUInt16BigEndian(body[1..]);
                    width = BinaryPrimitives.ReadUInt16BigEndian(body[3..]);
                    int count = body[5];
                    // One to four components, each taking three bytes, and both dimensions must be
                    // non-zero.
                    if (count is < 1 or > 4 || body.Length < 6 + count * 3 || width == 0 || height == 0) return null;

                    specs = new (int, int, int, int)[count];
                    for (int i = 0; i < count; i++)
                    {
                        var spec = body.Slice(6 + i * 3, 3);
                        // Id, horizontal factor in the high nibble, vertical in the low, and the
                        // quantisation slot masked to 0–3.
                        specs[i] = (spec[0], spec[1] >> 4, spec[1] & 0x0F, spec[2] & 0x03);
                        if (specs[i].H is < 1 or > 4 || specs[i].V is < 1 or > 4) return null;
                    }
                    break;
                }

                case 0xC2: // progressive, lossless and arithmetic-coded frames are not handled
                case 0xC3:
                case >= 0xC5 and <= 0xCF and not 0xC8 and not 0xCC:
                    return null;

                case 0xDD: // restart interval: 0 means there are none; anything else means the scan is sliced into independent pieces
                {
                    // A body shorter than two bytes is ignored and parsing continues.
                    if (body.Length >= 2 && BinaryPrimitives.ReadUInt16BigEndian(body) != 0) return null;
                    break;
                }

                case 0xDA: // scan header
                {
                    // A frame header must come before the scan header.
                    if (specs is null || body.Length < 1) return null;
                    int scanCount = body[0];
                    // Only scans that carry every frame component are accepted.
                    if (scanCount != specs.Length || body.Length < 1 + scanCount * 2 + 3) return null;
                    // Requires spectral selection 0–63 and no successive approximation, that is, a
                    // full sequential scan.
                    if (body[1 + scanCount * 2] != 0 || body[2 + scanCount * 2] != 63 || body[3 + scanCount * 2] != 0) return null;

                    int maxH = specs.Max(s => s.H), maxV = specs.Max(s => s.V);
                    // For example, width 100 with maxH 2 gives 16-pixel units and (100 + 15) / 16
                    // = 7 across.
                    int mcusWide = (width + 8 * maxH - 1) / (8 * maxH);
                    int mcusHigh = (height + 8 * maxV - 1) / (8 * maxV);

                    var components = new JpegComponent[scanCount];
                    int slot = 0;
                    for (int i = 0; i < scanCount; i++)
                    {
                        int id = body[1 + i * 2];
                        int dcSlot = body[2 + i * 2] >> 4, acSlot = body[2 + i * 2] & 0x0F;
                        // Components are matched by id, so scan order may differ from frame order.
                        int s = Array.FindIndex(specs, x => x.Id == id);
                        if (s < 0 || dcSlot > 3 || acSlot > 3 || dcTables[dcSlot] is null || acTables[acSlot] is null || quants[specs[s].Quant] is null) return null;
                        if (scanCount == 1 && (specs[s].H != 1 || specs[s].V != 1)) return null; // interleaving has no meaning on a single component

                        components[i] = new JpegComponent
                        {
                            H = specs[s].H, V = specs[s].V, Slot = slot,
                            Dc = dcTables[dcSlot]!, Ac = acTables[acSlot]!,
                            Quant = quants[specs[s].Quant]!,
                            BlocksWide = mcusWide * specs[s].H,
                        };
                        // Slot is the count of blocks before this component in each unit; Y at 2×2
                        // with Cb and Cr at 1×1 gives slots 0, 4 and 5 and six blocks per unit.
                        slot += specs[s].H * specs[s].V;
                    }
                    if (slot > 10) return null; // the standard allows at most ten blocks per coded unit

                    // ScanStart is the first byte after the scan header segment.
                    return new JpegFrame
                    {
                        Width = width, Height = height, McusWide = mcusWide, McusHigh = mcusHigh,
                        ScanStart = at + 2 + length, Components = components, BlocksPerMcu = slot,
                    };
                }
            }

            at += 2 + length;
        }

        // The data ended before any scan header.
        return null;
    }
}

internal sealed class JpegComponent
{
    public required int H { get; init; }
    public required int V { get; init; }
    /// <summary>
    /// Index of this component's first block within a coded unit.
    /// </summary>
    public required int Slot { get; init; }
    /// <summary>
    /// Blocks across the whole image for this component, including the padding of a partial last
    /// unit.
    /// </summary>
    public required int BlocksWide { get; init; }
    public required HuffmanTable Dc { get; init; }
    public required HuffmanTable Ac { get; init; }
    public required float[] Quant { get; init; }
}
