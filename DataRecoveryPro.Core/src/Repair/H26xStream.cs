namespace DataRecoveryPro.Core.Repair;

/// <summary>
/// The part of H.264/HEVC that decides where a frame starts. It reads the slice header's leading
/// fields, just far enough to know a slice starts a new picture, and turns the parameter sets'
/// resolution and frame rate back into numbers.
/// </summary>
internal static class H26xStream
{
    /// <summary>A NAL larger than this is taken as a damaged length rather than handled.</summary>
    public const int MaxNal = 32 * 1024 * 1024;

    /// <summary>How many bytes of a slice NAL are read when its header is checked.</summary>
    public const int SliceHeaderBytes = 320;

    /// <summary>
    /// Whether two bytes hold a valid NAL header for the stream's codec - zero forbidden bit, a NAL
    /// type the codec defines, and the fields a stream encoder always sends zero.
    /// </summary>
    public static bool ValidHeader(ReadOnlySpan<byte> data, int at, VideoCodec codec)
    {
        if (at >= data.Length) return false;
        byte first = data[at];
        // forbidden_zero_bit must be 0 in both codecs.
        if ((first & 0x80) != 0) return false;
        if (codec == VideoCodec.H264)
        {
            int type = first & 0x1F;
            return type >= 1 && type <= 12;
        }
        if (at + 1 >= data.Length) return false;
        int hevcType = (first >> 1) & 0x3F;
        // nuh_layer_id spans the two header bytes: 1 bit from the first and 5 from the second.
        int layer = ((first & 1) << 5) | (data[at + 1] >> 3);
        int tid = data[at + 1] & 0x07;
        // The third field is nuh_temporal_id_plus1, which a valid stream never sends as 0.
        return hevcType <= 40 && layer == 0 && tid >= 1;
    }

    /// <summary>The NAL type of the unit whose header is at <paramref name="at"/>.</summary>
    public static int TypeOf(ReadOnlySpan<byte> data, int at, VideoCodec codec)
        => codec == VideoCodec.H264 ? data[at] & 0x1F : (data[at] >> 1) & 0x3F;

    /// <summary>Whether a NAL type carries a picture, i.e. could open the current access unit.</summary>
    public static bool IsVcl(int type, VideoCodec codec)
        => codec == VideoCodec.H264 ? type is >= 1 and <= 5 : type <= 31;

    /// <summary>Whether a NAL type is random-access: a recovered stream has to begin at one.</summary>
    public static bool IsKey(int type, VideoCodec codec)
        => codec == VideoCodec.H264 ? type == 5 : type is >= 16 and <= 21;

    /// <summary>
    /// Whether a NAL of this type and shape starts an access unit. H.264 SEI, SPS, PPS and AUD
    /// units (6-9) and HEVC VPS, SPS, PPS, AUD and prefix SEI units (32-35, 39) always do; a
    /// picture unit does when it is its picture's first slice.
    /// </summary>
    public static bool OpensFrame(ReadOnlySpan<byte> data, int at, int type, VideoCodec codec)
    {
        if (codec == VideoCodec.H264)
        {
            // 6-9 open their own access unit; 1 and 5 open one when the first bit after the
            // header is set, i.e. first_mb_in_slice is zero.
            if (type is >= 6 and <= 9) return true;
            return (type == 1 || type == 5) && at + 1 < data.Length && (data[at + 1] & 0x80) != 0;
        }
        if (type is >= 32 and <= 35 or 39) return true;
        // In HEVC the first bit after the 2-byte header is first_slice_segment_in_pic_flag.
        return type <= 31 && at + 2 < data.Length && (data[at + 2] & 0x80) != 0;
    }

    /// <summary>
    /// Whether what stood at <paramref name="at"/> can be some <paramref name="codec"/> slice
    /// header: for H.264 a <c>slice_type</c> of at most 9 and a <c>pic_parameter_set_id</c> below
    /// 32, for HEVC a <c>slice_pic_parameter_set_id</c> below 64. Too few bytes to tell counts as
    /// plausible.
    /// </summary>
    public static bool PlausibleSlice(ReadOnlySpan<byte> data, int at, VideoCodec codec)
    {
        int start = codec == VideoCodec.H264 ? 1 : 2;
        // Three bytes after the NAL header are needed to decode the fields. A shorter tail counts
        // as plausible rather than rejected.
        if (at + start + 3 > data.Length) return true;
        int avail = 8 * Math.Min(8, data.Length - at - start);
        ulong bits = 0;
        for (int i = 0; i < 8; i++) bits = (bits << 8) | (i * 8 < avail ? data[at + start + i] : 0u);
        int used = 0;
        uint Ue()
        {
            int zeros = 0;
            while (used < avail && ((bits >> (63 - used)) & 1) == 0) { zeros++; used++; }
            used++;
            // A code longer than 31 zeros, or one that runs past the loaded bits, returns
            // uint.MaxValue, which fails every `<` check below. A stray run of zeros therefore
            // never passes as a small value.
            if (zeros > 31 || used + zeros > avail) return uint.MaxValue;
            // Takes the `zeros` bits that follow the marker 1. For example, the bits 00101… give
            // zeros=2 and used=3, so rest is 01, and the result is 3 + 1 = 4.
            uint rest = zeros == 0 ? 0 : (uint)(bits << used >> (64 - zeros));
            used += zeros;
            return (uint)((1ul << zeros) - 1 + rest);
        }
        if (codec == VideoCodec.H264)
        {
            // first_mb_in_slice · slice_type · pic_parameter_set_id
            Ue();
            uint type = Ue();
            uint ppsId = Ue();
            return type <= 9 && ppsId < 32;
        }
        // first_slice_segment_in_pic_flag · no_output_of_prior_pics_flag
        int nalType = (data[at] >> 1) & 0x3F;
        // Skips first_slice_segment_in_pic_flag, plus no_output_of_prior_pics_flag for types
        // 16-23, which carry that extra bit.
        used = 1 + (nalType is >= 16 and <= 23 ? 1 : 0);
        return Ue() < 64;
    }

    /// <summary>
    /// The payload with emulation prevention removed - the RBSP.
    /// </summary>
    public static byte[] Unescape(ReadOnlySpan<byte> nal)
    {
        var rbsp = new List<byte>(nal.Length);
        int zeros = 0;
        foreach (byte b in nal)
        {
            // In 00 00 03 the 03 is emulation prevention and is dropped. The zero count restarts,
            // so 00 00 03 00 00 03 loses both 03 bytes.
            if (zeros >= 2 && b == 3) { zeros = 0; continue; }
            rbsp.Add(b);
            zeros = b == 0 ? zeros + 1 : 0;
        }
        return rbsp.ToArray();
    }

    /// <summary>The leading fields of an H.264 slice header, or null when too little is there.</summary>
    public static SliceStart? ReadSliceStart(ReadOnlySpan<byte> nal, SpsInfo sps, bool whole = false)
        => ReadSliceStart(nal, sps, whole, out _);

    /// <summary>
    /// The leading fields of an H.264 slice header. With a PPS known, the rest of the header is
    /// checked against it and <paramref name="headerBits"/> gets the header's length in bits.
    /// A header running past the bytes read is only invalid when <paramref name="whole"/> says
    /// the NAL is complete.
    /// </summary>
    public static SliceStart? ReadSliceStart(ReadOnlySpan<byte> nal, SpsInfo sps, bool whole, out int headerBits)
    {
        headerBits = -1;
        if (nal.Length < 2) return null;
        byte[] rbsp;
        BitReader bits;
        SliceStart start;
        uint sliceType, ppsId;
        bool field = false;
        try
        {
            // Only the first SliceHeaderBytes are unescaped. A header longer than that runs off
            // the array and lands in the catch.
            rbsp = Unescape(nal[..Math.Min(nal.Length, SliceHeaderBytes)]);
            int type = rbsp[0] & 0x1F;
            bool reference = (rbsp[0] & 0x60) != 0;
            bits = new BitReader(rbsp, 1);
            uint firstMb = bits.Ue();
            sliceType = bits.Ue();
            ppsId = bits.Ue();
            if (sps.SeparateColourPlane) bits.Skip(2); // colour_plane_id
            uint frameNum = bits.Read(sps.Log2MaxFrameNum);
            if (!sps.FrameMbsOnly && (field = bits.Bit())) bits.Skip(1); // field_pic_flag · bottom_field_flag
            long idrPicId = type == 5 ? bits.Ue() : -1;
            // pic_order_cnt_lsb is read only for POC type 0 with a length in 4..16. Otherwise it
            // stays -1 and nothing further is parsed by position.
            long pocLsb = sps.PocType == 0 && sps.Log2MaxPocLsb is >= 4 and <= 16 ? bits.Read(sps.Log2MaxPocLsb) : -1;
            start = new SliceStart(firstMb, frameNum, idrPicId, reference, pocLsb);
        }
        catch (IndexOutOfRangeException) { return null; }

        // Without a PPS the rest of the header cannot be located, so only the leading fields are
        // returned, marked Valid.
        if (sps.Pps is not { } pps) return start;
        try
        {
            bool valid = RestOfHeaderValid(ref bits, rbsp[0], start, sliceType, ppsId, field, sps, pps);
            // headerBits stays -1 unless the whole header checked out.
            if (valid) headerBits = bits.Position;
            return start with { Valid = valid };
        }
        catch (IndexOutOfRangeException)
        {
            // A truncated read of a possibly longer NAL is not evidence against it, so Valid stays
            // as it was.
            return whole ? start with { Valid = false } : start;
        }
    }

    /// <summary>Whether the slice header after <c>pic_order_cnt_lsb</c> parses within its bounds.</summary>
    private static bool RestOfHeaderValid(ref BitReader bits, byte header, SliceStart start, uint sliceType,
        uint ppsId, bool field, SpsInfo sps, PpsInfo pps)
    {
        int nalType = header & 0x1F;
        if (sliceType > 9 || ppsId != pps.Id) return false;
        // slice_type 5-9 mean the same as 0-4, with the added promise that all slices in the
        // picture share the type.
        uint kind = sliceType % 5; // P, B, I, SP, SI
        bool intra = kind is 2 or 4;
        if (nalType == 5 && !intra) return false;
        // The first macroblock index must lie inside the picture. The check is only exact for
        // frame-only coding.
        if (sps.PicSizeInMbs > 0 && sps.FrameMbsOnly && start.FirstMb >= sps.PicSizeInMbs) return false;
        if (start.IdrPicId > 65535) return false;
        if (pps.BottomFieldPicOrder && !field && sps.PocType == 0) bits.Se(); // delta_pic_order_cnt_bottom
        if (sps.PocType == 1 && !sps.DeltaPicOrderAlwaysZero)
        {
            bits.Se();
            if (pps.BottomFieldPicOrder && !field) bits.Se();
        }
        if (pps.RedundantPicCount && bits.Ue() > 127) return false;
        if (kind == 1) bits.Skip(1); // direct_spatial_mv_pred_flag
        uint l0 = pps.RefL0Default, l1 = pps.RefL1Default;
        // Field pictures allow up to 32 active references, frames up to 16 (minus-1 values 31 and
        // 15).
        uint maxRef = field ? 31u : 15u;
        if ((kind is 0 or 1 or 3) && bits.Bit()) // num_ref_idx_active_override_flag
        {
            l0 = bits.Ue();
            if (kind == 1) l1 = bits.Ue();
        }
        if (l0 > maxRef || (kind == 1 && l1 > maxRef)) return false;
        if (!intra && !ListModification(ref bits, l0)) return false;
        if (kind == 1 && !ListModification(ref bits, l1)) return false;
        if ((pps.WeightedPred && kind is 0 or 3) || (pps.WeightedBipred == 1 && kind == 1))
        {
            if (bits.Ue() > 7) return false; // luma_log2_weight_denom
            if (sps.ChromaArrayType != 0 && bits.Ue() > 7) return false; // chroma_log2_weight_denom
            if (!WeightTable(ref bits, l0, sps.ChromaArrayType)) return false;
            if (kind == 1 && !WeightTable(ref bits, l1, sps.ChromaArrayType)) return false;
        }
        // nal_ref_idc non-zero: only reference pictures carry dec_ref_pic_marking.
        if ((header & 0x60) != 0)
        {
            // dec_ref_pic_marking
            if (nalType == 5) bits.Skip(2);
            else if (bits.Bit())
            {
                for (int i = 0; ; i++)
                {
                    // Caps the operation list so garbage bits cannot loop indefinitely.
                    if (i > 66) return false;
                    uint op = bits.Ue();
                    if (op == 0) break;
                    if (op > 6) return false;
                    if (op is 1 or 3) bits.Ue();
                    if (op == 2) bits.Ue();
                    if (op is 3 or 6) bits.Ue();
                    if (op == 4) bits.Ue();
                }
            }
        }
        if (pps.Cabac && !intra && bits.Ue() > 2) return false; // cabac_init_idc
        int qp = pps.PicInitQp + bits.Se();
        // The valid QP range is -QpBdOffset..51: 0..51 at 8 bits, -12..51 at 10 bits.
        if (qp < -6 * (sps.BitDepthLuma - 8) || qp > 51) return false;
        if (kind is 3 or 4)
        {
            if (kind == 3) bits.Skip(1); // sp_for_switch_flag
            int qs = pps.PicInitQs + bits.Se();
            if (qs < 0 || qs > 51) return false;
        }
        if (pps.DeblockingControl)
        {
            uint idc = bits.Ue();
            if (idc > 2) return false;
            if (idc != 1)
            {
                int alpha = bits.Se(), beta = bits.Se();
                if (alpha < -6 || alpha > 6 || beta < -6 || beta > 6) return false;
            }
        }
        // CABAC slice data starts byte-aligned behind cabac_alignment_one_bit ones.
        if (pps.Cabac)
            while (bits.Position % 8 != 0)
                if (!bits.Bit()) return false;
        return true;
    }

    private static bool ListModification(ref BitReader bits, uint refs)
    {
        if (!bits.Bit()) return true;
        for (int i = 0; ; i++)
        {
            // Bounds the entries to about the reference count, so random data ends quickly.
            if (i > refs + 1) return false;
            uint op = bits.Ue();
            if (op == 3) return true;
            if (op > 3) return false;
            bits.Ue();
        }
    }

    private static bool WeightTable(ref BitReader bits, uint refs, int chromaArrayType)
    {
        for (uint i = 0; i <= refs; i++)
        {
            if (bits.Bit())
            {
                int weight = bits.Se(), offset = bits.Se();
                if (weight < -128 || weight > 127 || offset < -128 || offset > 127) return false;
            }
            if (chromaArrayType != 0 && bits.Bit())
            {
                for (int j = 0; j < 2; j++)
                {
                    int weight = bits.Se(), offset = bits.Se();
                    if (weight < -128 || weight > 127 || offset < -512 || offset > 511) return false;
                }
            }
        }
        return true;
    }

    public sealed record SpsInfo(
        int Width, int Height, double? FrameRate,
        byte Profile, byte Compatibility, byte Level,
        int Log2MaxFrameNum = 4, bool FrameMbsOnly = true, bool SeparateColourPlane = false,
        bool FrameNumGapsAllowed = false, int PocType = -1, int Log2MaxPocLsb = 0,
        int ChromaArrayType = 1, int BitDepthLuma = 8, bool DeltaPicOrderAlwaysZero = false,
        int PicSizeInMbs = 0, PpsInfo? Pps = null);

    public sealed record PpsInfo(
        uint Id, bool Cabac, bool BottomFieldPicOrder,
        uint RefL0Default, uint RefL1Default, bool WeightedPred, uint WeightedBipred,
        int PicInitQp, int PicInitQs, bool DeblockingControl, bool RedundantPicCount);

    /// <summary>
    /// What the part of a slice header read here amounts to.
    /// </summary>
    public readonly record struct SliceStart(
        uint FirstMb, uint FrameNum, long IdrPicId, bool Reference,
        long PocLsb = -1, bool Valid = true);

    /// <summary>
    /// The fields a recovery writes back as an H.264 <c>SPS</c>/<c>PPS</c> pair.
    /// </summary>
    internal sealed record ParameterSets(
        int Width, int Height, int Log2MaxFrameNum,
        int PocType, int Log2MaxPocLsb, bool FrameMbsOnly, bool Cabac,
        uint RefL0Default, uint RefL1Default, bool WeightedPred, uint WeightedBipred,
        bool DeblockingControl, bool Transform8x8,
        int PicInitQp = 26, int MaxRefFrames = 4, double FrameRate = 30, int ChromaQpOffset = 0)
    {
        /// <summary>
        /// An SPS for High profile at level 5.1, 8-bit 4:2:0. The crop rectangle cancels the
        /// macroblock rounding of the coded size.
        /// </summary>
        public byte[] Sps()
        {
            var w = new BitWriter();
            // NAL header, profile_idc 100, constraint flags 0, level_idc 51.
            w.Bits(8, 103); w.Bits(8, 100); w.Bits(8, 0); w.Bits(8, 51);
            // seq_parameter_set_id 0, chroma_format_idc 1 (4:2:0), and both bit-depth minus-8
            // values 0.
            w.Ue(0); w.Ue(1); w.Ue(0); w.Ue(0);
            w.Bit(false); w.Bit(false); // qpprime_y_zero_transform_bypass_flag · seq_scaling_matrix_present_flag
            w.Ue((uint)(Log2MaxFrameNum - 4));
            w.Ue((uint)PocType);
            if (PocType == 0) w.Ue((uint)(Log2MaxPocLsb - 4));
            w.Ue((uint)MaxRefFrames);
            // gaps_in_frame_num_value_allowed_flag.
            w.Bit(false);
            int mbsW = (Width + 15) / 16, mbsH = FrameMbsOnly ? (Height + 15) / 16 : (Height + 31) / 32;
            w.Ue((uint)(mbsW - 1));
            w.Ue((uint)(mbsH - 1));
            w.Bit(FrameMbsOnly);
            // mb_adaptive_frame_field_flag, only present when fields are allowed.
            if (!FrameMbsOnly) w.Bit(false);
            w.Bit(true); // direct_8x8_inference_flag
            // Crop offsets count 4:2:0 chroma units: 2 luma columns, and 2 rows (4 in field
            // coding). For example, 1080 lines code as 68 MBs = 1088, so the bottom crop is 8/2 =
            // 4.
            int cropX = (mbsW * 16 - Width) / 2, cropY = (mbsH * (FrameMbsOnly ? 16 : 32) - Height) / (FrameMbsOnly ? 2 : 4);
            w.Bit(cropX > 0 || cropY > 0);
            if (cropX > 0 || cropY > 0)
            {
                // All cropping goes to the right and bottom edges; left and top stay 0.
                w.Ue(0); w.Ue((uint)cropX); w.Ue(0); w.Ue((uint)cropY);
            }
            // Timing: the rate as an integer rational, the only place the recovery's guess at a
            // frame rate means anything.
            uint den, units;
            // The rate is written as time_scale / (2 · num_units_in_tick). For 30 fps that is
            // 60000 / (2·1000); for 29.97 it rounds to 30, giving 60000 / (2·1001) ≈ 29.97.
            if (Math.Abs(FrameRate - Math.Round(FrameRate)) < 0.001) { units = (uint)Math.Round(FrameRate * 2000.0); den = 1000; }
            else { units = (uint)Math.Round(FrameRate * 1001.0 / 1000.0) * 2000; den = 1001; }
            w.Bit(true); // vui_parameters_present_flag
            w.Bit(false); // aspect_ratio_info_present_flag
            w.Bit(false); // overscan_info_present_flag
            w.Bit(false); // video_signal_type_present_flag
            w.Bit(false); // chroma_loc_info_present_flag
            w.Bit(true); // timing_info_present_flag
            // num_units_in_tick comes first, then time_scale. ParseSps reads them in this order as
            // `units` and `den`.
            w.Bits(32, den);
            w.Bits(32, units);
            w.Bit(true); // fixed_frame_rate_flag
            w.Bit(false); // nal_hrd_parameters_present_flag
            w.Bit(false); // vcl_hrd_parameters_present_flag
            w.Bit(false); // pic_struct_present_flag
            w.Bit(false); // bitstream_restriction_flag
            return w.Rbsp();
        }

        public byte[] Pps()
        {
            var w = new BitWriter();
            w.Bits(8, 104);
            // pic_parameter_set_id 0 and seq_parameter_set_id 0, matching the SPS above and the Id
            // 0 in Info().
            w.Ue(0); w.Ue(0);
            w.Bit(Cabac); w.Bit(false); // entropy_coding_mode_flag · bottom_field_pic_order_in_frame_present_flag
            w.Ue(0); // num_slice_groups_minus1
            w.Ue(RefL0Default);
            w.Ue(RefL1Default);
            w.Bit(WeightedPred);
            w.Bits(2, WeightedBipred);
            // pic_init_qp_minus26, pic_init_qs_minus26 (so QS is 26) and chroma_qp_index_offset.
            w.Se(PicInitQp - 26); w.Se(0); w.Se(ChromaQpOffset);
            w.Bit(DeblockingControl);
            w.Bit(false); // constrained_intra_pred_flag
            w.Bit(false); // redundant_pic_cnt_present_flag
            w.Bit(Transform8x8);
            w.Bit(false); // pic_scaling_matrix_present_flag
            // second_chroma_qp_index_offset, equal to the first.
            w.Se(ChromaQpOffset);
            return w.Rbsp();
        }

        /// <summary>
        /// Mirrors what Sps()/Pps() write, so slices can be checked against the replacement sets
        /// before they are serialized. PicSizeInMbs uses 16-row rounding; it is only checked when
        /// FrameMbsOnly holds.
        /// </summary>
        public SpsInfo Info() => new(
            Width, Height, FrameRate, 100, 0, 51,
            Log2MaxFrameNum, FrameMbsOnly, false, false, PocType, Log2MaxPocLsb,
            1, 8, false, (Width + 15) / 16 * ((Height + 15) / 16),
            new PpsInfo(0, Cabac, false, RefL0Default, RefL1Default, WeightedPred, WeightedBipred,
                PicInitQp, 26, DeblockingControl, false));
    }

    /// <summary>MSB-first bit writer with Exp-Golomb codes and emulation prevention applied at the end.</summary>
    private sealed class BitWriter
    {
        private readonly List<bool> _bits = new();

        public void Bit(bool b) => _bits.Add(b);

        public void Bits(int n, uint v)
        {
            for (int i = n - 1; i >= 0; i--) _bits.Add(((v >> i) & 1) == 1);
        }

        public void Ue(uint v)
        {
            // Widened so v = uint.MaxValue does not wrap to 0.
            ulong c = v + 1;
            int len = 64 - System.Numerics.BitOperations.LeadingZeroCount(c);
            for (int i = 0; i < len - 1; i++) _bits.Add(false);
            for (int i = len - 1; i >= 0; i--) _bits.Add(((c >> i) & 1) == 1);
        }

        /// <summary>
        /// Inverse of the reader's mapping: 1 → 1, -1 → 2, 0 → 0.
        /// </summary>
        public void Se(int v) => Ue((uint)(v > 0 ? 2 * v - 1 : -2 * v));

        /// <summary>rbsp_stop_bit, alignment, then emulation prevention.</summary>
        public byte[] Rbsp()
        {
            _bits.Add(true);
            while (_bits.Count % 8 != 0) _bits.Add(false);
            var raw = new byte[_bits.Count / 8];
            for (int i = 0; i < _bits.Count; i++) if (_bits[i]) raw[i / 8] |= (byte)(0x80 >> (i % 8));
            var outp = new List<byte>(raw.Length + 4);
            int zeros = 0;
            foreach (byte b in raw)
            {
                // The inverse of Unescape: after two zero bytes, any byte 0-3 gets a 03 in front,
                // so no start code can appear inside the NAL.
                if (zeros >= 2 && b <= 3) { outp.Add(3); zeros = 0; }
                outp.Add(b);
                zeros = b == 0 ? zeros + 1 : 0;
            }
            return outp.ToArray();
        }
    }

    /// <summary>MSB-first bit reader with Exp-Golomb codes, over one NAL's RBSP.</summary>
    private ref struct BitReader(byte[] data, int startByte)
    {
        private int _bit = startByte * 8;

        public bool Bit()
        {
            int b = (data[_bit >> 3] >> (7 - (_bit & 7))) & 1;
            _bit++;
            return b == 1;
        }

        public uint Read(int n)
        {
            uint v = 0;
            for (int i = 0; i < n; i++) v = (v << 1) | (Bit() ? 1u : 0);
            return v;
        }

        public void Skip(int n) => _bit += n;
        public readonly int Position => _bit;

        public uint Ue()
        {
            int zeros = 0;
            while (!Bit()) if (++zeros > 31) throw new IndexOutOfRangeException();
            return (uint)((1L << zeros) - 1 + Read(zeros));
        }

        public int Se()
        {
            uint k = Ue();
            // The signed mapping is k = 1, 2, 3, 4 → 1, -1, 2, -2.
            return (k & 1) == 1 ? (int)((k + 1) / 2) : -(int)(k / 2);
        }
    }

    /// <summary>
    /// The SPS from the <c>avcC</c> box inside a sample description, with its PPS attached when the
    /// record holds exactly one SPS followed by a PPS that parses.
    /// </summary>
    public static SpsInfo? SpsFromSampleDescription(byte[] stsd)
    {
        // The "avcC" tag is compared as four literal bytes inside the description.
        int h = stsd.AsSpan().IndexOf("avcC"u8);
        // h + 4 is the record start. Byte 5's low 5 bits count the SPSs, and bytes 6-7 give the
        // first SPS length.
        if (h < 0 || h + 4 + 8 > stsd.Length || (stsd[h + 4 + 5] & 0x1F) == 0) return null;
        int spsLen = (stsd[h + 4 + 6] << 8) | stsd[h + 4 + 7];
        int at = h + 4 + 8;
        if (at + spsLen > stsd.Length) return null;
        var info = ParseSps(stsd.AsSpan(at, spsLen));
        if (info is null) return null;
        int ppsAt = at + spsLen;
        // The PPS is attached only for exactly one SPS followed by a PPS count of 1. Otherwise the
        // SPS alone is returned.
        if ((stsd[h + 4 + 5] & 0x1F) != 1 || ppsAt + 3 > stsd.Length || stsd[ppsAt] != 1) return info;
        int ppsLen = (stsd[ppsAt + 1] << 8) | stsd[ppsAt + 2];
        if (ppsAt + 3 + ppsLen > stsd.Length) return info;
        var pps = ParsePps(stsd.AsSpan(ppsAt + 3, ppsLen), info);
        return pps is null ? info : info with { Pps = pps };
    }

    public static PpsInfo? ParsePps(ReadOnlySpan<byte> nal, SpsInfo sps)
    {
        try
        {
            var rbsp = Unescape(nal);
            if (rbsp.Length < 2 || (rbsp[0] & 0x1F) != 8) return null;
            var bits = new BitReader(rbsp, 1);
            uint id = bits.Ue();
            bits.Ue();
            bool cabac = bits.Bit();
            bool bottomPoc = bits.Bit();
            if (bits.Ue() != 0) return null; // num_slice_groups_minus1
            uint l0 = bits.Ue(), l1 = bits.Ue();
            bool weighted = bits.Bit();
            uint bipred = bits.Read(2);
            int qp = 26 + bits.Se();
            int qs = 26 + bits.Se();
            bits.Se(); // chroma_qp_index_offset
            bool deblock = bits.Bit();
            bits.Skip(1);
            bool redundant = bits.Bit();
            // The optional transform_8x8 extension after this holds nothing a slice header is
            // checked against.
            if (id > 255 || l0 > 31 || l1 > 31 || bipred > 2 || qp < -6 * (sps.BitDepthLuma - 8) ||
                qp > 51 || qs < 0 || qs > 51) return null;
            return new PpsInfo(id, cabac, bottomPoc, l0, l1, weighted, bipred, qp, qs, deblock, redundant);
        }
        catch (IndexOutOfRangeException) { return null; }
    }

    /// <summary>
    /// The geometry an SPS declares, with its frame cropping applied, and the frame rate its VUI
    /// timing gives.
    /// </summary>
    public static SpsInfo? ParseSps(ReadOnlySpan<byte> nal)
    {
        try
        {
            var rbsp = Unescape(nal);
            if (rbsp.Length < 4) return null;
            var bits = new BitReader(rbsp, 1);
            byte profile = rbsp[1];
            byte compat = rbsp[2];
            byte level = rbsp[3];
            // Profile, constraint and level were already taken from rbsp[1..3].
            bits.Skip(24);
            bits.Ue(); // seq_parameter_set_id
            int chromaFormat = 1, bitDepth = 8;
            bool separateColourPlane = false;
            // Only these profiles carry chroma format, bit depths and scaling matrices. Others
            // keep 4:2:0 at 8 bits.
            if (profile is 44 or 83 or 86 or 100 or 110 or 118 or 122 or 128 or 134 or 135 or 138 or 139 or 244)
            {
                chromaFormat = (int)bits.Ue();
                if (chromaFormat == 3) separateColourPlane = bits.Bit();
                bitDepth = 8 + (int)bits.Ue();
                bits.Ue(); // bit_depth_chroma_minus8
                // qpprime_y_zero_transform_bypass_flag.
                bits.Skip(1);
                if (bits.Bit()) // seq_scaling_matrix_present_flag
                    for (int i = 0; i < (chromaFormat != 3 ? 8 : 12); i++)
                        if (bits.Bit()) SkipScalingList(ref bits, i < 6 ? 16 : 64);
            }
            int log2MaxFrameNum = (int)bits.Ue() + 4;
            uint pocType = bits.Ue();
            int log2MaxPocLsb = 0;
            bool deltaZero = false;
            switch (pocType)
            {
                case 0: log2MaxPocLsb = (int)bits.Ue() + 4; break;
                case 1:
                    deltaZero = bits.Bit();
                    bits.Se();
                    bits.Se();
                    for (uint n = bits.Ue(); n-- > 0;) bits.Se();
                    break;
            }
            bits.Ue(); // max_num_ref_frames
            bool frameNumGaps = bits.Bit();
            uint mbsW = bits.Ue() + 1, mbsH = bits.Ue() + 1;
            bool mbsOnly = bits.Bit();
            // mb_adaptive_frame_field_flag.
            if (!mbsOnly) bits.Skip(1);
            // direct_8x8_inference_flag.
            bits.Skip(1);
            uint cropL = 0, cropR = 0, cropT = 0, cropB = 0;
            if (bits.Bit())
            {
                cropL = bits.Ue(); cropR = bits.Ue(); cropT = bits.Ue(); cropB = bits.Ue();
            }
            // Crop units follow chroma subsampling and double vertically for field coding. For
            // 4:2:0 frames, 1088 - 2·4 = 1080.
            int cropScaleX = chromaFormat is 1 or 2 ? 2 : 1;
            int cropScaleY = (chromaFormat == 1 ? 2 : 1) * (mbsOnly ? 1 : 2);
            int width = (int)(mbsW * 16 - (cropL + cropR) * cropScaleX);
            int height = (int)((mbsOnly ? 1 : 2) * mbsH * 16 - (cropT + cropB) * cropScaleY);
            double? fps = null;
            if (bits.Bit())
            {
                if (bits.Bit()) { uint ar = bits.Read(8); if (ar == 255) bits.Skip(32); }
                if (bits.Bit()) bits.Skip(1);
                if (bits.Bit()) { bits.Skip(4); if (bits.Bit()) bits.Skip(24); }
                if (bits.Bit()) { bits.Ue(); bits.Ue(); }
                if (bits.Bit())
                {
                    uint units = bits.Read(32), den = bits.Read(32);
                    // fps = time_scale / (2 · num_units_in_tick). For example, 60000 / (2·1001) ≈
                    // 29.97.
                    if (units > 0 && den > 0) fps = den / (units * 2.0);
                }
            }
            if (width <= 0 || height <= 0 || width > 16384 || height > 16384) return null;
            // Separate colour planes code as monochrome, so ChromaArrayType is 0.
            return new SpsInfo(width, height, fps is > 1 and < 1000 ? fps : null,
                profile, compat, level, log2MaxFrameNum, mbsOnly, separateColourPlane, frameNumGaps,
                (int)pocType, log2MaxPocLsb, separateColourPlane ? 0 : chromaFormat, bitDepth, deltaZero,
                (int)Math.Min(int.MaxValue, mbsW * mbsH * (mbsOnly ? 1u : 2u)));
        }
        catch (IndexOutOfRangeException) { return null; }
    }

    // Skipping only keeps the bit position right; the list itself is not used.
    private static void SkipScalingList(ref BitReader bits, int size)
    {
        int last = 8, next = 8;
        for (int i = 0; i < size; i++)
        {
            // Deltas are read only until a list entry becomes 0. After that the rest repeat the
            // last value and consume no bits.
            if (next != 0) next = (last + bits.Se() + 256) % 256;
            last = next == 0 ? last : next;
        }
    }

    /// <summary>Build the <c>avcC</c> configuration record around one SPS and one PPS.</summary>
    public static byte[] AvcC(byte[] sps, byte[] pps)
    {
        // Version 1, then profile, compatibility and level copied from SPS bytes 1-3 (byte 0 is
        // the NAL header). 0xFF sets 4-byte NAL lengths and 0xE1 declares one SPS.
        var rec = new List<byte> { 1, sps[1], sps[2], sps[3], 0xFF, 0xE1 };
        rec.AddRange(Mp4Boxes.U16((ushort)sps.Length));
        rec.AddRange(sps);
        // numOfPictureParameterSets = 1.
        rec.Add(1);
        rec.AddRange(Mp4Boxes.U16((ushort)pps.Length));
        rec.AddRange(pps);
        return Mp4Boxes.Make("avcC", new[] { rec.ToArray() });
    }
}
