using System.Buffers.Binary;
using DataRecoveryPro.Core.Devices;
using DataRecoveryPro.Core.Diagnostics;
using DataRecoveryPro.Core.Scanning;
using DataRecoveryPro.Core.Signatures;

namespace DataRecoveryPro.Core.Repair;

/// <summary>
/// Puts a Dahua DVR recording's pieces back together, when the disk holds a
/// recording as several separate runs separated by other recordings.
/// </summary>
/// <remarks>
/// The DVR writes a recording as one run, so carving and pieces-to-recording
/// already return it whole. What is left is a recording the DVR wrote in pieces
/// scattered across the disk: it begins a recording, deletes an old clip to make
/// room, carries on and writes the rest of the recording into those cleared
/// clusters, and comes back to the same recording later. Carving then finds the
/// recording in several runs, separated by other recordings, and none joins to
/// the one before it, because their stores stand between them or because a
/// format written later leaves the stores a little way apart.
///
/// Dahua's frames carry what this needs. Each picture carries the channel it
/// was shot on, the frame number the DVR gave it and the time on its own clock,
/// and the pictures within a recording run in step: the same channel, the next
/// frames in the count and a little later. Pieces are put in order by those
/// numbers and those clocks.
/// </remarks>
public static class DhavJoiner
{
   /// <summary>
   /// How many frame numbers a piece's first picture may be past the previous piece's last picture.
   /// </summary>
   internal const int MaxStep = 4;

   /// <summary>
   /// How many seconds a piece's first picture may be after the previous piece's last picture.
   /// </summary>
   internal const int MaxSeconds = 120;

   /// <summary>
   /// The length of a frame's header.
   /// </summary>
   private const int Header = 24;

   /// <summary>
   /// The mark a frame ends with: `dhav` and the frame's length.
   /// </summary>
   private const int Trailer = 8;

   /// <summary>
   /// The largest cluster a cut frame is looked for at.
   /// </summary>
   private const long MaxCluster = 8 << 20;

   /// <summary>
   /// The smallest cluster a cut frame is looked for at.
   /// </summary>
   private const long MinCluster = 64 << 10;

   /// <summary>
   /// The first window read at either end of a piece: 256 KiB.
   /// </summary>
   private const int FirstWindow = 256 << 10;

   /// <summary>
   /// The largest window read at either end of a piece: 4 MiB.
   /// </summary>
   private const int EndWindow = 4 << 20;

   /// <summary>
   /// Whether the <paramref name="file"/> is worth the read of its ends: a
   /// Dahua store that residency, recovery and repair did not already settle,
   /// that carving did not cut itself, and whose length the scan found.
   /// </summary>
   public static bool Applies(RecoverableFile file)
   {
      return file.Category == FileCategory.Video
         && file.Extension == "dav"
         && file.Method == DiscoveryMethod.Signature
         && !file.IsDamaged
         && file.Compression == null
         && file.ResidentData == null
         && file.DataOffset >= 0
         && file.Extents.Count == 0
         && file.Literals.Count == 0
         && file.SizeInBytes > 32;
   }

   /// <summary>
   /// The channel a <paramref name="recording"/>'s pictures were shot on and the
   /// times of its first and its last, or null when they are not in its data.
   /// </summary>
   public static (int Channel, DateTime Start, DateTime End)? Times(ISectorReader reader, RecoverableFile recording)
   {
      ArgumentNullException.ThrowIfNull(reader);
      ArgumentNullException.ThrowIfNull(recording);

      var start = recording.Extents.Count > 0 ? recording.Extents[0].Offset : recording.DataOffset;
      var lastStart = recording.Extents.Count > 0 ? recording.Extents[^1].Offset : recording.DataOffset;
      var end = recording.Extents.Count > 0
         ? recording.Extents[^1].Offset + recording.Extents[^1].Length
         : recording.DataOffset + recording.SizeInBytes;
      if (recording.SizeInBytes <= 32 || end <= lastStart)
         return null;

      var first = AtEnd(recording, window => FirstPicture(reader.Read(start, window)));
      // The last window is clamped so it never starts before the last piece's first byte.
      var last = AtEnd(recording, window => LastPicture(reader.Read(Math.Max(lastStart, end - window), (int)Math.Min(window, end - lastStart))));
      // A recording whose last picture is earlier than its first gives no times.
      return first is { } Start && last is { } End && End.Time >= Start.Time
         ? (Start.Channel, Start.Time, End.Time)
         : null;
   }

   /// <summary>
   /// The picture <paramref name="find"/> sees in a window at one end of
   /// <paramref name="piece"/>, the window growing from 256 KiB by doubling up
   /// to 4 MiB or the piece's length.
   /// </summary>
   private static Picture? AtEnd(RecoverableFile piece, Func<int, Picture?> find)
   {
      var all = Math.Min(piece.SizeInBytes, EndWindow);
      var window = Math.Min(FirstWindow, all);
      while (true)
      {
         if (find((int)window) is { } picture)
            return picture;
         // Once the window covers the whole piece, or 4 MiB, nothing more can be found and the
         // search stops.
         if (window == all)
            return null;
         window = Math.Min(window * 2, all);
      }
   }

   /// <summary>
   /// Puts every run of a Dahua <paramref name="pieces"/> chain back together,
   /// one recording per chain and the pieces on their own where nothing fits.
   /// </summary>
   /// <remarks>
   /// A piece follows another when its first picture is on the same channel,
   /// within <see cref="MaxStep"/> frame numbers and <see cref="MaxSeconds"/>
   /// seconds after the other's last, and no other piece fits there; a piece
   /// that more than one other would lead to is left on its own. Where the frame
   /// cut at a join can be read whole from both sides of a cluster boundary, it
   /// is kept.
   /// </remarks>
   public static List<(IReadOnlyList<RecoverableFile> Pieces, RecoverableFile Recording)> JoinAll(ISectorReader reader, IReadOnlyList<RecoverableFile> pieces, Func<int> nextId, Action<double>? progress, CancellationToken cancellation)
   {
      var joined = new List<(IReadOnlyList<RecoverableFile> Pieces, RecoverableFile Recording)>();
      var start = new Picture?[pieces.Count];
      var end = new Picture?[pieces.Count];
      var starts = new Dictionary<(int Channel, uint Number), List<int>>();
      var done = 0;
      foreach (var n in Enumerable.Range(0, pieces.Count).OrderBy(n => pieces[n].DataOffset))
      {
         cancellation.ThrowIfCancellationRequested();
         // Reading the ends takes the first 90% of the progress; the final 10% covers the joining.
         progress?.Invoke(0.9 * done++ / pieces.Count);

         var piece = pieces[n];
         // Pieces no larger than 512 KiB are read once and both ends are searched in the same
         // bytes.
         if (piece.SizeInBytes <= 2 * FirstWindow)
         {
            var bytes = reader.Read(piece.DataOffset, (int)piece.SizeInBytes);
            start[n] = FirstPicture(bytes);
            end[n] = LastPicture(bytes);
         }
         else
         {
            start[n] = AtEnd(piece, window => FirstPicture(reader.Read(piece.DataOffset, window)));
            end[n] = AtEnd(piece, window => LastPicture(reader.Read(piece.DataOffset + piece.SizeInBytes - window, window)));
         }

         // Only pieces with a picture at both ends can be followed; they are indexed by the
         // channel and frame number of their first picture.
         if (start[n] is { } s && end[n] != null)
         {
            if (!starts.TryGetValue((s.Channel, s.Number), out var at))
               starts[(s.Channel, s.Number)] = at = [];
            at.Add(n);
         }
      }

      var next = new int[pieces.Count];
      var into = new int[pieces.Count];
      Array.Fill(next, -1);
      for (var n = 0; n < pieces.Count; n++)
      {
         if (end[n] is not { } e || start[n] is not { } s)
            continue;
         var candidate = -1;
         var found = 0;
         // Frame numbers are unsigned, so a counter near its top wraps round to small numbers and
         // still matches.
         for (var step = 1u; step <= MaxStep; step++)
         {
            if (!starts.TryGetValue((e.Channel, e.Number + step), out var at))
               continue;
            foreach (var m in at)
            {
               // The gap must not be negative, so a piece never follows one recorded after it.
               var gap = (start[m]!.Value.Time - e.Time).TotalSeconds;
               if (m == n || gap < 0 || gap > MaxSeconds)
                  continue;
               candidate = m;
               found++;
            }
         }

         // Only a single fitting successor is taken; with two or more, or none, the piece ends its
         // chain.
         if (found == 1)
         {
            next[n] = candidate;
            into[candidate]++;
         }
      }

      for (var n = 0; n < pieces.Count; n++)
      {
         // A piece that two or more others would lead to is joined to none of them, so every chain
         // stays a single line.
         if (next[n] >= 0 && into[next[n]] > 1)
            next[n] = -1;
      }

      var preceding = new bool[pieces.Count];
      for (var n = 0; n < pieces.Count; n++)
      {
         if (next[n] >= 0)
            preceding[next[n]] = true;
      }

      for (var n = 0; n < pieces.Count; n++)
      {
         cancellation.ThrowIfCancellationRequested();
         // A chain is built only from its head: a piece nothing leads to that leads somewhere.
         // Pieces joined to nothing yield no recording.
         if (preceding[n] || next[n] < 0)
            continue;

         var chain = new List<int>();
         var seen = new HashSet<int>();
         // The seen set stops a loop of pieces that lead back to one another from running forever.
         for (var m = n; m >= 0 && seen.Add(m); m = next[m])
            chain.Add(m);

         var extents = chain
            .Select((at, i) => pieces[at].DataOffset + (i == 0 ? 0 : start[at]!.Value.From))
            .ToArray();
         var ends = chain.Select(at => pieces[at].DataOffset + pieces[at].SizeInBytes).ToArray();
         var half = 0;
         for (var i = 0; i + 1 < chain.Count; i++)
         {
            if (LastFrameEnd(reader, pieces[chain[i]]) is not { } lastEnd)
               continue;
            // Where the cut frame can be rebuilt, the earlier piece runs on to its cluster
            // boundary and the next begins where the frame's second half begins.
            if (CutFrame(reader, lastEnd, extents[i + 1], end[chain[i]]!.Value, start[chain[i + 1]]!.Value) is not (var joinEnd, var joinStart))
               continue;
            ends[i] = joinEnd;
            extents[i + 1] = joinStart;
            half++;
         }

         var recording = extents.Select((s, i) => new DataExtent(s, ends[i] - s)).ToList();
         var members = chain.Select(at => pieces[at]).ToList();
         joined.Add((members, Joined(members, recording, end[n]!.Value.Channel, half, nextId())));
      }

      progress?.Invoke(1);
      AuditLog.Info("repair", $"{joined.Sum(r => r.Pieces.Count):N0} of {pieces.Count:N0} Dahua recording pieces joined into {joined.Count:N0} recordings by their frame numbers and times.");
      return joined;
   }

   private static RecoverableFile Joined(List<RecoverableFile> chain, List<DataExtent> extents, int channel, int kept, int id)
   {
      var first = chain[0];
      var joins = chain.Count - 1;
      // The count of joins whose frame was left out picks which of the three notes is used.
      var cut = joins - kept;
      var drive = kept == 0
         ? $"The frame cut at each of the {joins} join{(joins == 1 ? "" : "s")} is not on the drive whole and is left out, so the picture may break up for a moment there until the next key picture."
         : cut == 0
            ? $"The frame cut at each of the {joins} join{(joins == 1 ? "" : "s")} is made whole again from its two halves on the drive, the end of one cluster and the start of the next."
            : $"The frame cut at {kept:N0} of the {joins:N0} joins is made whole again from its two halves on the drive; at the other {cut:N0} it is left out, so the picture may break up for a moment there until the next key picture.";
      // The joined recording keeps the first piece's other fields, with new extents, size and id.
      return first with
      {
         Id = id,
         SizeInBytes = extents.Sum(e => e.Length),
         Extents = extents,
         IsDamaged = false,
         Condition = FileCondition.Recoverable,
         Confidence = RecoveryConfidence.Partial,
         RepairNote = "Joined From Its Pieces",
         ConfidenceReasons = [
            $"Joined: this recording of channel {channel} was on the recorder's disk in {chain.Count} pieces, with other recordings between them. " +
            $"Each piece starts within {MaxStep} frame numbers of where the one before it stopped, from the same camera, " +
            $"recorded at most {MaxSeconds} s later, and no other piece fits there; they are put in that order.",
            drive,
            $"Its first piece was found at byte {first.DataOffset:N0} (0x{first.DataOffset:X}) of the drive."]
      };
   }

   /// <summary>
   /// The first key picture in <paramref name="data"/>, walked frame by frame
   /// from the first whole frame, with <see cref="Picture.From"/> set to where
   /// that first whole frame starts.
   /// </summary>
   private static Picture? FirstPicture(byte[] data)
   {
      var at = -1;
      // The first header that opens a whole frame is taken as the frame walk's start; bytes before
      // it may be the tail of a cut frame.
      for (var i = data.AsSpan().IndexOf("DHAV"u8); i >= 0; i = data.AsSpan(i + 1).IndexOf("DHAV"u8) is var more && more >= 0 ? i + 1 + more : -1)
      {
         if (Frame(data, i) is null)
            continue;
         at = i;
         break;
      }

      if (at < 0)
         return null;

      // The walk stops at the first spot that does not open a whole frame, so a key picture past a
      // gap is not seen.
      for (var i = at; Frame(data, i) is { } length; i += length)
      {
         if (PictureAt(data, i) is { } repaired)
            return repaired with { From = at };
      }

      return null;
   }

   /// <summary>
   /// The drive offset where the last whole frame at the end of
   /// <paramref name="piece"/> ends, looked for in its last 256 KiB and then in
   /// its last 4 MiB.
   /// </summary>
   private static long? LastFrameEnd(ISectorReader reader, RecoverableFile piece)
   {
      foreach (var window in new long[] { FirstWindow, EndWindow })
      {
         var at = (int)Math.Min(piece.SizeInBytes, window);
         var offset = piece.DataOffset + piece.SizeInBytes - at;
         var data = reader.Read(offset, at);
         for (var i = data.AsSpan().LastIndexOf("DHAV"u8); i >= 0; i = i == 0 ? -1 : data.AsSpan(0, i).LastIndexOf("DHAV"u8))
         {
            if (Frame(data, i) is not { } length)
               continue;
            return offset + i + length;
         }

         // A piece that fits inside the first window has been read in full, so the larger window
         // would find nothing new.
         if (at == piece.SizeInBytes)
            break;
      }

      return null;
   }

   /// <summary>
   /// Where the frame cut at a join ends in the next piece and where its first
   /// half's cluster ends, when it was split at a cluster boundary between 64 KiB
   /// and 8 MiB and its header, put together from both halves, fits the pictures
   /// on either side of the join.
   /// </summary>
   private static (long LastEnd, long FirstStart)? CutFrame(ISectorReader reader, long lastEnd, long firstStart, Picture end, Picture start)
   {
      // A join can only be mended where a frame header begins right after the last whole frame and
      // a closing mark sits right before the next piece's first whole frame.
      if (firstStart < Trailer || !reader.Read(lastEnd, 4).AsSpan().SequenceEqual("DHAV"u8))
         return null;

      var mark = reader.Read(firstStart - Trailer, Trailer);
      if (mark.Length < Trailer || !mark.AsSpan().StartsWith("dhav"u8))
         return null;
      // The closing mark repeats the cut frame's length, which gives its full size without reading
      // its header.
      var length = BinaryPrimitives.ReadUInt32LittleEndian(mark.AsSpan(4));
      // A length of 32 or under, or over 4 MiB, is not treated as a frame.
      if (length is <= 32 or > EndWindow)
         return null;

      // Cluster sizes are tried from 8 MiB down, halving, to 64 KiB; the first one whose boundary
      // lines up both halves and whose rebuilt header fits wins.
      for (var cluster = MaxCluster; cluster >= MinCluster; cluster /= 2)
      {
         var next = (lastEnd / cluster + 1) * cluster;
         var cut = next - lastEnd;
         // Where the second half would begin: the cut frame is length bytes long, cut of them sit
         // before the boundary, and the rest end just before firstStart. With a 64 KiB cluster,
         // lastEnd 65,000 and length 10,000, cut is 536, and before is firstStart minus 9,464,
         // which must itself lie on a cluster boundary.
         var before = firstStart - (length - cut);
         // At least four bytes of "DHAV" must fall before the boundary, which the check at the top
         // of the method has read; the cut must also leave some of the frame for the second half.
         if (cut < 4 || cut >= length || before % cluster != 0)
            continue;

         // The header may itself be split: up to 24 bytes are taken from the first half, and
         // whatever is short is taken from the start of the second half.
         var header = reader.Read(lastEnd, (int)Math.Min(cut, Header))
            .Concat(reader.Read(before, Header - (int)Math.Min(cut, Header)))
            .ToArray();
         if (header.Length == Header && HeaderFits(header, length, end, start))
            return (next, before);
      }

      return null;
   }

   private static bool HeaderFits(byte[] header, long length, Picture end, Picture start)
   {
      if (!FormatWalkers.DhavHeaderHolds(header) || header[6] != end.Channel)
         return false;
      if (BinaryPrimitives.ReadUInt32LittleEndian(header.AsSpan(12)) != length)
         return false;
      if (FormatWalkers.DhavTime(BinaryPrimitives.ReadUInt32LittleEndian(header.AsSpan(16))) is not { } time || time < end.Time || time > start.Time)
         return false;
      // Outside a key picture (types 252 and 253) any header passes; a key picture must carry a
      // frame number past the end picture's and short of the start picture's.
      return header[4] is not (252 or 253) || BinaryPrimitives.ReadUInt32LittleEndian(header.AsSpan(8)) - end.Number is var step && step != 0 && step < start.Number - end.Number;
   }

   /// <summary>
   /// The last key picture in <paramref name="data"/> that opens a whole frame.
   /// </summary>
   private static Picture? LastPicture(byte[] data)
   {
      for (var i = data.AsSpan().LastIndexOf("DHAV"u8); i >= 0; i = i == 0 ? -1 : data.AsSpan(0, i).LastIndexOf("DHAV"u8))
      {
         if (Frame(data, i) is not null && PictureAt(data, i) is { } picture)
            return picture;
      }

      return null;
   }

   /// <summary>
   /// The length of the frame the header at <paramref name="at"/> opens, when
   /// the header holds, the frame lies whole in <paramref name="data"/> and its
   /// closing mark repeats its length; <c>null</c> otherwise.
   /// </summary>
   private static int? Frame(byte[] data, int at)
   {
      if (at < 0 || at + Header > data.Length || !FormatWalkers.DhavHeaderHolds(data.AsSpan(at, Header)))
         return null;
      var length = BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(at + 12));
      // A length that runs past the data means the frame is not whole here.
      if (at + length > data.Length)
         return null;
      var mark = data.AsSpan((int)(at + length - 8), 8);
      return mark.StartsWith("dhav"u8) && BinaryPrimitives.ReadUInt32LittleEndian(mark[4..]) == length ? (int)length : null;
   }

   /// <summary>
   /// The counter, time and channel of the picture the header at
   /// <paramref name="at"/> opens.
   /// </summary>
   private static Picture? PictureAt(byte[] data, int at)
   {
      var type = data[at + 4];
      if (type is not (252 or 253))
         return null;
      if (FormatWalkers.DhavTime(BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(at + 16))) is not { } time)
         return null;
      return new(data[at + 6], BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(at + 8)), time);
   }

   private readonly record struct Picture(int Channel, uint Number, DateTime Time, int From = 0);
}
