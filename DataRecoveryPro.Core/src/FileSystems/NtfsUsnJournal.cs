using System;
using System.Text;

namespace DataRecoveryPro.Core.FileSystems;

/// <summary>
/// One parsed change-journal record, reduced to what a carver needs: which file changed, which
/// directory it changed in, the name (or old name) and the moment. The journal is the only NTFS
/// structure of this generation with moment-of-death resolution, so it earns a carver of its
/// own rather than a footnote in the existing one.
/// </summary>
internal readonly record struct NtfsUsnEntry(
    uint FileRecord,
    ushort FileSequence,
    uint ParentRecord,
    ushort ParentSequence,
    string Name,
    uint Reason,
    uint Attributes,
    DateTime? Time)
{
    public const uint FileDelete = 0x00000200;
    public const uint RenameOldName = 0x00001000;

    /// <summary>
    /// Several reason bits can be set together; each property tests one flag independently.
    /// </summary>
    public bool IsDelete => (Reason & FileDelete) != 0;
    public bool IsOldName => (Reason & RenameOldName) != 0;
    /// <summary>
    /// 0x10 is the directory flag of the file attribute word.
    /// </summary>
    public bool IsDirectory => (Attributes & 0x10) != 0;
}

/// <summary>
/// Parses the NTFS change journal ($Extend\$UsnJrnl:$J)'s sparse region. Unlike MFT slack,
/// nothing here references cluster numbers; names are extracted by plausibility rather than
/// position.<p/>
/// The journal is raw USN_RECORDs back to back, each 8-byte aligned, preceded by a zero-filled
/// preamble. A parse failure advances one quadword instead of abandoning the rest of the
/// buffer, because fragment boundaries land anywhere.
/// </summary>
internal static class NtfsUsnJournal
{
    private const int MinRecordV2 = 0x3E;   // 62 : smallest record worth emitting
    private const int MaxRecord = 0x252;    // 594: comfortably above a real V2's ~80

    /// <param name="buffer">Sparse-region bytes.</param>
    /// <param name="length">Valid bytes in <paramref name="buffer"/>.</param>
    /// <param name="recordLimit">MFT record count; rejects references past it.</param>
    /// <param name="onEntry">Invoked once per decoded record, in file order.</param>
    /// <returns>The offset in <paramref name="buffer"/> where parsing stopped: the start of a
    /// record split across the fragment boundary, or else the end of the valid bytes. The bytes
    /// from there on are the caller's to carry into the next fragment.</returns>
    public static int Parse(byte[] buffer, int length, uint recordLimit, Action<NtfsUsnEntry> onEntry)
    {
        // Clamping keeps every later bounds check against the real array even if the caller
        // overstates the length.
        length = Math.Min(length, buffer.Length);

        // Find the start. The journal is sparse, so an unlinked region decodes as long zero
        // runs between the records. Never step by less than a quadword: at 4 a zero field in
        // the middle of a record still reads as a preamble, the decoder returns 0, and the
        // scan would spin for the rest of the run.
        int position = 0;

        while (position + 8 <= length)
        {
            uint head = BitConverter.ToUInt32(buffer, position);

            if (head == 0)
            {
                position += 8;
                continue;
            }

            // A plausible V2/V3 header whose length runs past the end of the buffer is a record
            // split across the fragment boundary; stop here and leave the tail to the caller.
            if (head is >= MinRecordV2 and <= MaxRecord && (head & 7u) == 0 &&
                position + head > length)
            {
                ushort splitVersion = BitConverter.ToUInt16(buffer, position + 4);
                if (splitVersion is 2 or 3)
                {
                    // A V2/V3 header whose length runs past the valid bytes is left unparsed; the
                    // returned offset marks where the caller's unattributed tail begins.
                    return position;
                }
            }

            int at = TryParse(buffer, position, length, recordLimit, out NtfsUsnEntry? entry);

            if (at > 0)
            {
                if (entry is NtfsUsnEntry e)
                {
                    onEntry(e);
                }

                position += at;
                // A decoder that succeeds having advanced zero bytes would spin here forever.
                continue;
            }

            // A failed decode moves one quadword, keeping the 8-byte alignment that records
            // follow.
            position += 8;
        }

        // Position can step past the valid length by a quadword advance, so it is clamped before
        // being reported.
        return Math.Min(position, length);
    }

    private static int TryParse(byte[] b, int at, int end, uint recordLimit, out NtfsUsnEntry? entry)
    {
        entry = null;

        if (at < 0 || at + MinRecordV2 > end)
        {
            return 0;
        }

        // A head above int.MaxValue casts to a negative value and is rejected by the range check
        // below.
        int effectiveLength = (int)BitConverter.ToUInt32(b, at);
        ushort version = BitConverter.ToUInt16(b, at + 4);

        if (effectiveLength is < MinRecordV2 or > MaxRecord ||
            (effectiveLength & 7) != 0 ||
            effectiveLength > end - at)
        {
            return 0;
        }

        // V2 and V3 share the prefix; they diverge where the 64-bit references begin.
        ulong fileRef, parentRef;
        long time;
        uint reason, attributes;
        int nameLength, nameOffset, nameStart;

        if (version == 2)
        {
            fileRef = BitConverter.ToUInt64(b, at + 8);
            parentRef = BitConverter.ToUInt64(b, at + 16);
            time = BitConverter.ToInt64(b, at + 32);
            reason = BitConverter.ToUInt32(b, at + 40);
            attributes = BitConverter.ToUInt32(b, at + 52);
            nameLength = BitConverter.ToUInt16(b, at + 56);
            nameOffset = BitConverter.ToUInt16(b, at + 58);
            nameStart = 60;
        }
        else if (version == 3)
        {
            // V3 fixed fields reach offset 76, so anything shorter cannot hold a header plus a
            // name; the V2 floor of 62 is too low here.
            if (effectiveLength < 78)
            {
                return 0;
            }

            fileRef = BitConverter.ToUInt64(b, at + 8);
            parentRef = BitConverter.ToUInt64(b, at + 24);
            time = BitConverter.ToInt64(b, at + 48);
            reason = BitConverter.ToUInt32(b, at + 56);
            attributes = BitConverter.ToUInt32(b, at + 68);
            nameLength = BitConverter.ToUInt16(b, at + 72);
            nameOffset = BitConverter.ToUInt16(b, at + 74);
            nameStart = 76;
        }
        else
        {
            return 0;
        }

        // Names are UTF-16, so the byte count must be even and nonzero; 255 << 1 is 510 bytes, at
        // most 255 code units.
        if (nameLength is > 255 << 1 or 0 || (nameLength & 1) != 0)
        {
            return 0;
        }

        // The name must start after the fixed fields and end inside the record; a V2 name at
        // offset 60 with 20 bytes needs a length of at least 80.
        if (nameOffset < nameStart || nameOffset + nameLength > effectiveLength)
        {
            return 0;
        }

        // A record with no reason bits says nothing changed, so it is treated as noise.
        if (reason == 0)
        {
            return 0;
        }

        // A null conversion means the timestamp is implausible, so the header is taken as a false
        // match.
        DateTime? moment = NtfsRecord.ToDateTime(time);

        if (moment is null)
        {
            return 0;
        }

        string name = Encoding.Unicode.GetString(b, at + nameOffset, nameLength);

        uint fileRecord = NtfsRecord.RecordNumberOf(fileRef);
        uint parentRecord = NtfsRecord.RecordNumberOf(parentRef);

        // A record whose own reference points at itself is a header match on noise.
        if (NtfsIndex.IsPlausibleName(name) &&
            fileRecord < recordLimit &&
            parentRecord < recordLimit &&
            fileRecord != parentRecord)
        {
            entry = new NtfsUsnEntry(
                FileRecord: fileRecord,
                FileSequence: NtfsRecord.SequenceOf(fileRef),
                ParentRecord: parentRecord,
                ParentSequence: NtfsRecord.SequenceOf(parentRef),
                Name: name,
                Reason: reason,
                Attributes: attributes,
                Time: moment);
        }

        // The full record length is returned even when no entry was built, so a well-formed record
        // that fails the name or reference checks is skipped whole instead of rescanned at the
        // next quadword.
        return effectiveLength;
    }
}
