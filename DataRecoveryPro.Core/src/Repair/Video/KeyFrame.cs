namespace DataRecoveryPro.Core.Repair.Video;

/// <summary>Keyframe detection from encoded payload.
/// Inspects bitstream headers so files that never declared KeyFrame
/// flags still decode from the first I.</summary>
internal static class KeyFrame
{
    // Every codec that ships only intra frames.
    private static readonly HashSet<string> IntraOnly = new()
    {
        "MJPG", "AVRN", "LJPG", "JPGL", "MJLS", "DVSD", "DVHD", "DVSL",
        "DV25", "DV50", "CDVC", "HFYU", "FFVH", "UTVD", "ULRG", "ULY0",
        "ULY2", "ULH0", "ULH2", "FFV1", "MLV0", "PNG ", "MPNG", "RLE ",
        "ICOD", "AP4H", "APCN", "APCH", "APCS", "APCO", "DXV ", "HAP1",
        "HAP5", "HAPY", "\0\0\0\0", "RGB ", "DIB "
    };

    /// <returns>true = I-frame, false = inter frame, null = unanalyzable.</returns>
    public static bool? Of(string codec, byte[] payload)
    {
        if (payload.Length == 0) return null;

        // JPEG (JFIF/MJPG): SOI marker.
        if (payload.Length > 2 && payload[0] == 0xFF && payload[1] == 0xD8)
            return true;

        if (IntraOnly.Contains(codec)) return true;

        // MPEG-4 Part 2: VOP start code 0x000001B6, then
        // vop_coding_type in the top two bits of the next byte.
        int vop = IndexOf(payload, 0xB6);
        // The byte at offset 4 is the first one after the start code, so it must lie within the
        // payload.
        if (vop >= 0 && vop + 4 < payload.Length)
            return (payload[vop + 4] >> 6) == 0;

        // MPEG-1/2: a sequence header (0x000001B3) or GOP header
        // (0x000001B8) marks a random access point. Otherwise decide
        // from picture_coding_type in the picture header (00 00 01 00).
        if (IndexOf(payload, 0xB3) >= 0 || IndexOf(payload, 0xB8) >= 0)
            return true;
        int picHdr = IndexOf(payload, 0x00);
        // The byte at offset 5 carries picture_coding_type in bits 5 to 3, after the 10-bit
        // temporal_reference; a value of 1 means intra.
        if (picHdr >= 0 && picHdr + 5 < payload.Length && (codec == "MPG1" || codec == "MPG2" || codec == "MPEG" || codec == "MPGV" || codec == "MX5P" || codec == "PIM1"))
            return ((payload[picHdr + 5] >> 3) & 0x07) == 1;

        // H.264 / H.265 NAL units (Annex B 00 00 01 start codes).
        bool hevc = codec == "HEVC" || codec == "H265" || codec == "X265"
                  || codec == "HVC1" || codec == "HEV1";
        if (codec == "H264" || codec == "X264" || codec == "AVC1"
            || codec == "AVC " || codec == "DAVC" || codec == "VSSH"
            || codec == "H.264" || hevc)
        {
            // First evidence wins: an IRAP slice or parameter set means
            // key frame, a non-IRAP slice means inter frame.
            for (int i = 0; i + 3 < payload.Length; i++)
            {
                if (payload[i] != 0 || payload[i + 1] != 0 || payload[i + 2] != 1)
                    continue;
                int nal = payload[i + 3];
                if (hevc)
                {
                    // The H.265 nal_unit_type sits in bits 1 to 6 of the first header byte, so
                    // 0x26 gives (0x26 >> 1) & 0x3F = 19, an IRAP slice.
                    int type = (nal >> 1) & 0x3F;
                    // Types 32 to 34 are the parameter sets and 16 to 21 the IRAP slices; either
                    // one counts as key frame evidence.
                    bool slice = (type >= 32 && type <= 34)
                              || (type >= 16 && type <= 21);
                    if (slice) return true;
                    if (type <= 9) return false; // slice without IRAP
                }
                else
                {
                    // The H.264 type is the low five bits: 5 is an IDR slice, 7 an SPS, and 1 a
                    // non-IDR slice. Any other type is skipped and the scan goes on.
                    int type = nal & 0x1F;
                    if (type == 5 || type == 7) return true;
                    if (type == 1) return false;
                }
            }
        }

        // Null means the codec is not recognised or no unit decided the frame type.
        return null;
    }

    private static int IndexOf(byte[] data, byte code)
    {
        // A start code needs four bytes, and the return value is the offset of its first zero
        // byte.
        for (int i = 0; i + 3 < data.Length; i++)
            if (data[i] == 0 && data[i + 1] == 0 && data[i + 2] == 1
                && data[i + 3] == code)
                return i;
        return -1;
    }
}
