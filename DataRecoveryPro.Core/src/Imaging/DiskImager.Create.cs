using System.Diagnostics;
using DataRecoveryPro.Core.Devices;
using DataRecoveryPro.Core.Diagnostics;
using DataRecoveryPro.Core.Integrity;

namespace DataRecoveryPro.Core.Imaging;

public sealed partial class DiskImager
{
    /// <summary>
    /// Images <paramref name="length"/> bytes of <paramref name="source"/> into
    /// <paramref name="imagePath"/>, in the layout the options name.
    /// </summary>
    /// <remarks>
    /// The first pass reads forward in large chunks. A chunk that fails is read again in
    /// 64 KiB pieces; a piece that still fails is marked bad and the pass skips ahead, further
    /// each time reads keep failing, so a damaged stretch is not ground over sector by sector
    /// while the good rest of the disk waits. The second pass goes back to what was skipped and
    /// reads it from both ends a piece at a time, then a sector at a time, down to the sectors
    /// that truly will not read. Those are written as zeros and kept in the map.
    /// </remarks>
    public ImagingResult Create(ISectorReader source, long length, string sourceLabel, int sourceDiskNumber,
        string imagePath, ImagingOptions options, IProgress<ImagingProgress>? progress,
        CancellationToken cancellation)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(options);
        if (length <= 0)
            throw new Recovery.RecoveryRefusedException("The drive's size is not known.",
                "An image is taken to the drive's last sector, so its size must be known. Choose another source.");

        var layout = options.Layout;
        var mapPath = MapPathFor(imagePath);
        var map = options.Resume ? OpenForResume(layout, imagePath, mapPath, length) : new ImageMap(length);
        var sector = Math.Max(512, source.SectorSize);
        var reader = options.Stability is { } stability ? new MonitoredSectorReader(source, stability) : source;
        var folder = Path.GetDirectoryName(Path.GetFullPath(imagePath));
        if (!string.IsNullOrEmpty(folder)) Directory.CreateDirectory(folder);

        AuditLog.Info("imaging", $"{(options.Resume ? "Carrying on" : "Starting")} an image of {sourceLabel} " +
                                 $"({length:N0} bytes) to '{imagePath}' ({layout.Describe()}).");

        var clock = Stopwatch.StartNew();
        var sinceReport = Stopwatch.StartNew();
        var sinceSave = Stopwatch.StartNew();
        var paused = TimeSpan.Zero;
        var pass = 1;
        string? failure = null;
        var cancelled = false;
        IReadOnlyList<HashValue>? hashes = null;
        IReadOnlyList<string> files;
        var zeros = new byte[FallbackChunk];

        var writer = ImageWriters.Create(layout, imagePath, length, sector, options.Resume, options.Description);
        try
        {
            try
            {
                // Pass one: forward, skipping past trouble.
                var skip = FirstSkip;
                foreach (var region in map.With(ImageMapStatus.NotTried))
                {
                    for (var at = region.Start; at < region.End;)
                    {
                        Checkpoint(at);
                        var count = (int)Math.Min(ChunkSize, region.End - at);
                        var data = reader.Read(at, count);
                        if (data.Length >= count)
                        {
                            writer.Write(at, data.Length == count ? data : data[..count]);
                            map.Set(at, count, ImageMapStatus.Finished);
                            skip = FirstSkip;
                            at += count;
                            continue;
                        }

                        // The chunk is read again in pieces; the first piece that fails is marked
                        // bad and the pass jumps ahead of it.
                        var failedAt = -1L;
                        for (var piece = at; piece < at + count; piece += FallbackChunk)
                        {
                            var size = (int)Math.Min(FallbackChunk, at + count - piece);
                            var bytes = reader.Read(piece, size);
                            if (bytes.Length < size) { failedAt = piece; break; }
                            writer.Write(piece, bytes);
                            map.Set(piece, size, ImageMapStatus.Finished);
                        }
                        if (failedAt < 0) { at += count; continue; }

                        var bad = (int)Math.Min(FallbackChunk, region.End - failedAt);
                        map.Set(failedAt, bad, ImageMapStatus.Skipped);
                        var passOver = Math.Min(skip, region.End - failedAt - bad);
                        map.Set(failedAt + bad, passOver, ImageMapStatus.Skipped);
                        at = failedAt + bad + passOver;
                        skip = Math.Min(LongestSkip, skip * 2);
                    }
                }

                // Pass two: what was skipped, from both ends inwards.
                pass = 2;
                foreach (var region in map.With(ImageMapStatus.Skipped))
                {
                    long front = region.Start, back = region.End;
                    var fromFront = true;
                    while (front < back)
                    {
                        var size = (int)Math.Min(FallbackChunk, back - front);
                        var at = fromFront ? front : back - size;
                        Checkpoint(at);
                        ReadCarefully(at, size);
                        if (fromFront) front += size;
                        else back -= size;
                        fromFront = !fromFront;
                    }
                }
            }
            catch (OperationCanceledException)
            {
                cancelled = true;
            }
            catch (IOException ex)
            {
                failure = "Writing the image stopped: " + PlainError.For(ex);
                AuditLog.Error("imaging", failure);
            }

            var complete = !cancelled && failure is null;
            try
            {
                if (complete && options.ComputeHash)
                {
                    var kinds = options.Hashes | (layout.Format == ImageFormat.Ewf ? HashKinds.Md5 | HashKinds.Sha1 : 0);
                    if (kinds != HashKinds.None)
                    {
                        hashes = HashWritten(writer, kinds, length, progress, clock, cancellation);
                        if (hashes is null) { cancelled = true; complete = false; }
                    }
                }
                writer.Flush();
                writer.Finish(complete ? hashes : null,
                    [.. map.With(ImageMapStatus.Bad).Select(r => (r.Start, r.Length))],
                    file => complete ? file : IncompletePathFor(file));
                writer.Flush();
            }
            catch (IOException ex)
            {
                failure ??= "The image could not be finished: " + PlainError.For(ex);
                complete = false;
            }
            files = writer.Files;
        }
        finally
        {
            writer.Dispose();
        }

        var finished = !cancelled && failure is null;
        var names = files.Select(f => finished ? f : IncompletePathFor(f)).ToList();
        for (var i = 0; i < files.Count; i++)
        {
            if (!File.Exists(ImageWriters.Working(files[i]))) continue;
            try { File.Move(ImageWriters.Working(files[i]), names[i], overwrite: true); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                failure ??= "The image was written but could not be given its name: " + PlainError.For(ex);
                names[i] = ImageWriters.Working(files[i]);
            }
        }

        // Numbered files of an older, longer image of this name would be read as more of this one,
        // so once the new image is whole they go with the image they belonged to.
        if (finished && !options.Resume)
        {
            foreach (var leftover in layout.LeftoverFiles(imagePath, names))
            {
                try { File.Delete(leftover); }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    AuditLog.Warning("imaging", $"{Path.GetFileName(leftover)} of an older image could not be removed: {ex.Message}");
                }
            }
        }

        // The map stays beside the image whenever the format can be carried on, so a stopped
        // image can be, and a finished one keeps the record of what would not read.
        string? savedMap = null;
        if (layout.CanResume)
        {
            try { map.Save(mapPath, sourceLabel); savedMap = mapPath; }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                AuditLog.Warning("imaging", "The error map could not be saved: " + ex.Message);
            }
        }

        var mainFile = names[0];
        bool? verified = null;
        if (finished && options.VerifyAfter && hashes is { Count: > 0 })
            verified = VerifyImage(layout, mainFile, hashes, length, progress, clock, cancellation);

        clock.Stop();
        var result = new ImagingResult(
            mainFile,
            map.BytesWith(ImageMapStatus.Finished) + map.BytesWith(ImageMapStatus.Bad),
            map.CountOf(ImageMapStatus.Bad),
            map.BytesWith(ImageMapStatus.Bad),
            hashes?.FirstOrDefault(h => h.Kind == HashKinds.Sha256)?.Hex ?? "",
            cancelled,
            verified,
            clock.Elapsed - paused,
            failure,
            savedMap,
            options.Resume,
            hashes,
            names);
        if (options.WriteInfoFile)
            WriteInfo(result, sourceLabel, source.DevicePath, length, map, options.Description, layout);
        AuditLog.Info("imaging", $"Image of {sourceLabel} {(finished ? "finished" : cancelled ? "stopped" : "failed")}: " +
                                 $"{result.UnreadableRegions:N0} unreadable region(s), {result.UnreadableBytes:N0} bytes.");
        return result;

        // Reads a piece of a skipped stretch, then its sectors one by one when the piece fails.
        void ReadCarefully(long at, int size)
        {
            var bytes = reader.Read(at, size);
            if (bytes.Length >= size)
            {
                writer.Write(at, bytes.Length == size ? bytes : bytes[..size]);
                map.Set(at, size, ImageMapStatus.Finished);
                return;
            }
            for (var one = at; one < at + size; one += sector)
            {
                cancellation.ThrowIfCancellationRequested();
                var part = (int)Math.Min(sector, at + size - one);
                var got = reader.Read(one, part);
                if (got.Length >= part)
                {
                    writer.Write(one, got.Length == part ? got : got[..part]);
                    map.Set(one, part, ImageMapStatus.Finished);
                }
                else
                {
                    writer.Write(one, zeros[..part]);
                    map.Set(one, part, ImageMapStatus.Bad);
                }
            }
        }

        // Between reads: stop, pause, save the map now and then, and report.
        void Checkpoint(long position)
        {
            cancellation.ThrowIfCancellationRequested();
            if (options.Pause is { IsPaused: true } gate)
            {
                Report(position, isPaused: true);
                var held = Stopwatch.StartNew();
                gate.WaitWhilePaused(cancellation);
                paused += held.Elapsed;
            }
            if (layout.CanResume && sinceSave.Elapsed >= options.MapInterval)
            {
                writer.Flush();
                map.Save(mapPath, sourceLabel, position);
                sinceSave.Restart();
            }
            if (sinceReport.Elapsed >= ReportInterval) Report(position, isPaused: false);
        }

        void Report(long position, bool isPaused)
        {
            sinceReport.Restart();
            if (progress is null) return;
            var done = map.BytesWith(ImageMapStatus.Finished) + map.BytesWith(ImageMapStatus.Bad);
            var seconds = (clock.Elapsed - paused).TotalSeconds;
            progress.Report(new ImagingProgress(done, length, map.CountOf(ImageMapStatus.Bad),
                seconds > 0.5 ? done / seconds : 0, clock.Elapsed - paused, false, isPaused, pass));
        }
    }
}
