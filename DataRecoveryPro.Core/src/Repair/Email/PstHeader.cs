using System;
using System.Buffers.Binary;

namespace DataRecoveryPro.Core.Repair.Email;

/// <summary>파싱된 PST 헤더(파일 오프셋 0) — BREF(미분할 방식) 추상화. [MS-PST] §2.2.2.6, §5.1.</summary>
/// <remarks>wCryptMethod(§5.1)가 정의하지 않은 값이면 <c>None</c>으로 정규화하고,
/// 이를 <see cref="CryptKnown"/>=false로 표시 — 복호화 경로는 이 플래그를 fail-closed로
/// 처리해야 한다(§5.2.1은 xbCRYPTXXX만 명시하므로 미정의 값에 해제를 적용하지 않음).</remarks>
internal sealed record PstHeader
{
    /// <summary>"!BDN" 매직 바이트열이 offset 0~3에, "SM"이 offset 8~9에 일치하는가.</summary>
    public bool MagicOk { get; init; }

    /// <summary>ANSI/Unicode 방식별 CRC(dwCRCPartial) 일치 여부.</summary>
    public bool CrcOk { get; init; }

    public int Version { get; init; }

    public PstFormat Format { get; init; }

    /// <summary>[MS-PST] §5.1 — xbCRYPT 값(0~2). 미정의 값은 None.</summary>
    public PstCrypt Crypt { get; init; }

    /// <summary>wCryptMethod/bCryptMethod가 xbCRYPT* 정의 범위(0~2)인가. false면 Crypt=None은 폴백.</summary>
    public bool CryptKnown { get; init; }

    public long FileEof { get; init; }

    public PstBref Nbt { get; init; }

    public PstBref Bbt { get; init; }

    /// <summary>헤더 버퍼를 파싱한다. 버퍼 부족 시 <c>Format=Unknown</c> 반환.</summary>
    public static PstHeader Parse(byte[] h)
    {
        // The magic check also demands the full 564-byte header, so a short buffer never reports
        // MagicOk even when its first ten bytes match.
        bool magic = h.Length >= 564
            && h[0] == 0x21
            && h[1] == 0x42
            && h[2] == 0x44
            && h[3] == 0x4E
            && h[8] == 0x53
            && h[9] == 0x4D;
        int ver = h.Length >= 0x0C ? BinaryPrimitives.ReadUInt16LittleEndian(h.AsSpan(0x0A)) : 0;
        // Version 36 is tested before the 21–35 range so the 4K variant is not taken for plain
        // Unicode; 37 counts as Unicode.
        PstFormat fmt = ver switch
        {
            14 or 15 => PstFormat.Ansi,
            36 => PstFormat.Unicode4K,
            (>= 21 and < 36) or 37 => PstFormat.Unicode,
            _ => PstFormat.Unknown,
        };

        // A short buffer keeps the version read above but returns Unknown, leaving every other
        // field at its default.
        if (h.Length < 564)
        {
            return new PstHeader { Version = ver, Format = PstFormat.Unknown };
        }

        uint crcStored = BinaryPrimitives.ReadUInt32LittleEndian(h.AsSpan(0x04));
        // The partial CRC covers the 471 bytes starting after the stored value at offset 4; the 4K
        // variant adds a second check below.
        bool crc = PstCrc.Compute(h.AsSpan(0x08, 471), 0) == crcStored;

        // The ANSI layout uses 32-bit offsets and places the crypt byte at 0x1CD; every other
        // format, Unknown included, is read with the 64-bit layout.
        if (fmt == PstFormat.Ansi)
        {
            byte cm = h[0x1CD];
            return new PstHeader
            {
                MagicOk = magic,
                CrcOk = crc,
                Version = ver,
                Format = fmt,
                // 0x3 이상은 xbCRYPT 정의 외 — None으로 두고 CryptKnown=false로 표시.
                Crypt = cm <= 2 ? (PstCrypt)cm : PstCrypt.None,
                CryptKnown = cm <= 2,
                FileEof = BinaryPrimitives.ReadUInt32LittleEndian(h.AsSpan(0xA8)),
                Nbt = new PstBref(
                    BinaryPrimitives.ReadUInt32LittleEndian(h.AsSpan(0xB8)),
                    BinaryPrimitives.ReadUInt32LittleEndian(h.AsSpan(0xBC))),
                Bbt = new PstBref(
                    BinaryPrimitives.ReadUInt32LittleEndian(h.AsSpan(0xC0)),
                    BinaryPrimitives.ReadUInt32LittleEndian(h.AsSpan(0xC4))),
            };
        }

        // The 4K header also carries a second CRC over 516 bytes stored at 0x20C, so CrcOk
        // requires both it and the partial CRC to match.
        bool crc4k = PstCrc.Compute(h.AsSpan(0x08, 516), 0)
            == BinaryPrimitives.ReadUInt32LittleEndian(h.AsSpan(0x20C));
        // In the 64-bit layout the crypt method byte sits at 0x201.
        byte cm4 = h[0x201];
        return new PstHeader
        {
            MagicOk = magic,
            CrcOk = crc && crc4k,
            Version = ver,
            Format = fmt,
            Crypt = cm4 <= 2 ? (PstCrypt)cm4 : PstCrypt.None,
            CryptKnown = cm4 <= 2,
            // ulong→long 단순 캐스팅 금지 — 상위비트가 서면 음수가 된다.
            FileEof = (long)Math.Min(BinaryPrimitives.ReadUInt64LittleEndian(h.AsSpan(0xB8)), long.MaxValue),
            Nbt = new PstBref(
                BinaryPrimitives.ReadUInt64LittleEndian(h.AsSpan(0xD8)),
                (long)Math.Min(BinaryPrimitives.ReadUInt64LittleEndian(h.AsSpan(0xE0)), long.MaxValue)),
            Bbt = new PstBref(
                BinaryPrimitives.ReadUInt64LittleEndian(h.AsSpan(0xE8)),
                (long)Math.Min(BinaryPrimitives.ReadUInt64LittleEndian(h.AsSpan(0xF0)), long.MaxValue)),
        };
    }
}
