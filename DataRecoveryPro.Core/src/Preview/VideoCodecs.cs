using System;
using System.Collections.Generic;

namespace DataRecoveryPro.Core.Preview;

/// <summary>
/// Video compression standards the preview pipeline distinguishes, recognised
/// from the start codes found in a block of stream data.
/// </summary>
public static class VideoCodecs
{
    // Scans every 00 00 01 start code and looks at the two bytes that follow it.
    public static VideoCoding Identify(ReadOnlySpan<byte> data)
    {
        // Flags only record what was seen, so the order of start codes in the block does not
        // affect the result.
        bool mpeg12 = false, mpeg4 = false, h264 = false;

        // The bound keeps data[i + 4] in range for every start code examined.
        for (int i = 0; i + 5 < data.Length; i++)
        {
            if (data[i] != 0 || data[i + 1] != 0 || data[i + 2] != 1) continue;

            byte start = data[i + 3];

            // HEVC VPS, SPS or PPS header with layer 0 and temporal id 1.
            if (start is 0x40 or 0x42 or 0x44 && data[i + 4] is 1) return VideoCoding.H265;

            if (start == 0xB3)                                       mpeg12 = true;
            else if (start == 0xB0 || start is >= 0x20 and <= 0x2F && Mpeg4Layer(data, i)) mpeg4 = true;
            // An H.264 sequence parameter set with a nonzero reference idc,
            // followed by a known profile.
            else if ((start & 0x9F) == 7 && (start & 0x60) != 0
                                         && H264Profiles.Contains(data[i + 4])) h264 = true;
        }

        // When several kinds are found, H.264 wins over MPEG-1/2, and MPEG-1/2 wins over MPEG-4
        // Part 2.
        if (h264) return VideoCoding.H264;
        if (mpeg12) return VideoCoding.Mpeg1Or2;
        return mpeg4 ? VideoCoding.Mpeg4Part2 : VideoCoding.Unknown;
    }

    // A video object layer start code directly follows a video object start code (00 00 01 00).
    private static bool Mpeg4Layer(ReadOnlySpan<byte> data, int at)
        => at >= 4 && data[at - 4] == 0 && data[at - 3] == 0 && data[at - 2] == 1 && data[at - 1] == 0;

    /// <summary>
    /// Unknown and any other value give an empty string.
    /// </summary>
    public static string NameOf(VideoCoding codec) => codec switch
    {
        VideoCoding.Mpeg1Or2 => "MPEG-1/2",
        VideoCoding.Mpeg4Part2 => "MPEG-4 Part 2",
        VideoCoding.H264 => "H.264",
        VideoCoding.H265 => "H.265 (HEVC)",
        _ => ""
    };

    // Whether the data begins with an Annex B start code followed by a plausible
    // H.264 or HEVC NAL unit header.
    public static bool IsRawStream(ReadOnlySpan<byte> head)
    {
        int shift  = head.Length >= 4 && head[0] == 0 && head[1] == 0 && head[2] == 0 && head[3] == 1 ? 4
                   : head.Length >= 3 && head[0] == 0 && head[1] == 0 && head[2] == 1 ? 3 : -1;
        // At least two header bytes must follow the start code.
        if (shift < 0 || shift + 1 >= head.Length) return false;

        byte first = head[shift], second = head[shift + 1];
        // A set top bit in the first header byte rules out both H.264 and HEVC.
        if ((first & 0x80) != 0) return false;

        // The HEVC NAL type is bits 1-6 of the first byte, so 0x40 0x01 gives type 32.
        bool h265 = second is >= 1 and <= 7
                 && (first >> 1 & 0x3F) is (>= 32 and <= 40 or <= 21);
        // The H.264 NAL type is the low five bits, so 0x67 gives type 7.
        bool h264 = (first & 0x1F) is >= 1 and <= 12;
        return h265 || h264;
    }

    // The profile_idc values a recognised H.264 stream opens with - baseline,
    // main, extended, high and its extensions.
    private static readonly HashSet<byte> H264Profiles =
        [66, 77, 88, 100, 110, 122, 244, 44, 83, 86, 118, 128, 138, 139, 134, 135];
}
