using System.IO.Compression;
using System.Security;
using DataRecoveryPro.Core.Diagnostics;
using DataRecoveryPro.Core.Repair.Documents;

namespace DataRecoveryPro.Core.Repair.Archives;

/// <summary>
/// What makes a ZIP container one kind of thing: the e-book EPUB, the Open
/// XML/OpenDocument office formats, engineering 3D files, phone and mod packages.
/// The ZIP machinery — salvage, directory, streaming — is shared; a rule supplies
/// the parts the format requires and mends its words.
/// </summary>
internal abstract class PackageRules
{
    public virtual string Note => "Document Rebuilt";

    /// <summary>
    /// Adds what the format needs to the salvaged parts of <paramref name="package"/>,
    /// and mends words. Returns true when something needed work beyond rehanging the
    /// directory.
    /// </summary>
    public abstract bool Fix(PackageContext package);
}

/// <summary>
/// The live state of one package repair: the placed parts, what the notes say,
/// and how to read the archive's entries back.
/// </summary>
internal sealed class PackageContext
{
    /// <summary>Most bytes one part is unpacked to.</summary>
    public const int MaxPart = 48 << 20;

    public PackageContext(SourceBytes source, ZipScan scan, List<ZipOutEntry> plan, string extension,
        CancellationToken cancellation)
    {
        Source = source;
        Scan = scan;
        Plan = plan;
        Extension = extension;
        Cancellation = cancellation;
        Notes = [];
        Mended = [];
    }

    public SourceBytes Source { get; }
    public ZipScan Scan { get; }
    public List<ZipOutEntry> Plan { get; }
    public string Extension { get; }
    public CancellationToken Cancellation { get; }
    public List<string> Notes { get; }
    public HashSet<ZipFound> Mended { get; }

    /// <summary>Set when the format cannot be complete whatever is done.</summary>
    public bool Partial { get; set; }

    public ZipOutEntry? Find(string name)
        => Plan.FirstOrDefault(e => string.Equals(e.Name, name, StringComparison.OrdinalIgnoreCase));

    public bool Has(string name) => Find(name) is not null;

    public IEnumerable<ZipFound> Broken
        => Scan.Entries.Where(e => e.State is ZipEntryState.Damaged or ZipEntryState.Cut);

    /// <summary>The part's text, unpacked if it is packed; null if it cannot be read.</summary>
    public byte[]? Read(string name)
    {
        var entry = Find(name);
        if (entry is null) return null;
        if (entry.Content is not null) return entry.Content;
        var found = entry.Source!;
        // A cut part has no trustworthy size, so it is read past its declared end by salvage.
        if (found.State == ZipEntryState.Cut) return Salvage(found);
        if (found.Encrypted) return null;
        if (found.Method == 0)
        {
            // Stored data is taken as is, at most MaxPart bytes.
            return Source.ReadArray(found.DataStart,
                (int)Math.Min(MaxPart, found.CompressedSize));
        }
        // Only store (0) and deflate (8) are read; any other method gives null.
        if (found.Method != 8) return null;
        try
        {
            using var raw = Source.Slice(found.DataStart, found.DataStart + found.CompressedSize);
            using var inflate = new DeflateStream(raw, CompressionMode.Decompress);
            using var output = new MemoryStream();
            var chunk = new byte[81920];
            int read;
            // Stops once MaxPart bytes are out, so a part that inflates without end cannot exhaust
            // memory.
            while ((read = inflate.Read(chunk)) > 0 && output.Length < MaxPart)
            {
                // The last chunk is cut so the output is never longer than MaxPart.
                output.Write(chunk, 0, (int)Math.Min(read, MaxPart - output.Length));
            }
            return output.ToArray();
        }
        catch (InvalidDataException) { return null; }
    }

    /// <summary>
    /// What a part's data still holds past where its check failed, unpacked — for a
    /// damaged part or one left cut.
    /// </summary>
    public byte[]? Salvage(ZipFound found)
    {
        if (found.Encrypted) return null;
        if (found.Method == 0)
        {
            // A store part has no stream to mislead it: what precedes the next part
            // header is its content, however oddly a damaged check left it.
            var length = found.DeclaredEnd > 0
                ? found.DeclaredEnd - found.DataStart - found.DescriptorLength
                : Source.Length - found.DataStart;
            // A negative length from a damaged header becomes zero, giving an empty part rather
            // than an error.
            return Source.ReadArray(found.DataStart, (int)Math.Clamp(length, 0, MaxPart));
        }
        if (found.Method != 8) return null;
        using var output = new MemoryStream();
        // Inflates from the data start to the source end, since a broken part's real end is
        // unknown.
        Inflater.Run(Source, found.DataStart, Source.Length, MaxPart, output,
            MaxPart, Cancellation);
        // Nothing inflated means no content, reported as null like the other unreadable cases.
        return output.Length == 0 ? null : output.ToArray();
    }

    /// <summary>Stands new content in for a part's own place in the package.</summary>
    public void Replace(ZipFound found, byte[] content, bool store = false)
    {
        // Recorded so the report counts this part as mended rather than lost or cut.
        Mended.Add(found);
        var entry = ZipOutEntry.New(found.Name, content, store);
        var at = Plan.FindIndex(e => ReferenceEquals(e.Source, found));
        if (at >= 0)
        {
            Plan[at] = entry;
            return;
        }
        // A part the scan did not keep goes where its header stood among the others.
        var before = Plan.FindIndex(e => e.Source is not null &&
            e.Source.HeaderOffset > found.HeaderOffset);
        // With no later header it goes at the end, keeping parts in the order found on the drive.
        Plan.Insert(before < 0 ? Plan.Count : before, entry);
    }

    /// <summary>Adds a part the package requires, or replaces one it already has.</summary>
    public void Put(string name, byte[] content, bool first = false, bool store = false)
    {
        var at = Plan.FindIndex(e => string.Equals(e.Name, name, StringComparison.OrdinalIgnoreCase));
        // Reinserted at the same place so a replaced part keeps its position unless first is asked
        // for.
        if (at >= 0) Plan.RemoveAt(at);
        var entry = ZipOutEntry.New(name, content, store);
        if (first) Plan.Insert(0, entry);
        else if (at >= 0) Plan.Insert(at, entry);
        else Plan.Add(entry);
    }

    /// <summary>
    /// Mends the XML words of every part whose content is damaged or cut —
    /// <paramref name="grainOf"/> names the element grain each part is built of,
    /// or null for a part that is left as found — and stands each mended part in
    /// for its own damaged content in the package.
    /// </summary>
    public bool MendXmlParts(Func<string, IReadOnlySet<string>?> grainOf,
        Func<string, XmlCloser.Closing, string?>? tail = null)
    {
        var mended = false;
        // Copied to a list because Replace changes Plan while the loop runs.
        foreach (var found in Broken.ToList())
        {
            Cancellation.ThrowIfCancellationRequested();
            var grain = grainOf(found.Name);
            if (grain is null) continue;
            var content = Salvage(found);
            if (content is null) continue;
            var closed = XmlCloser.Close(content, grain,
                out var how, tail is null ? null : c => tail(found.Name, c) ?? c.Closers);
            if (closed is null || how is null) continue;
            Replace(found, closed);
            mended = true;
            // A damaged part that still reads whole counts as partial, since its text may differ
            // from the original.
            Partial |= !how.Whole || found.State == ZipEntryState.Damaged;
            Notes.Add(how.Whole
                ? $"The part '{found.Name}' failed its check but reads as whole XML; it is kept as it decodes, though some of its text may differ from the original."
                : $"The part '{found.Name}' was damaged {Percent(how.Keep, content.Length)}; it now ends after its last whole element{(how.Elements > 0 ? $" ({how.Elements:N0} kept)" : "")}, so it opens with everything before the damage.");
        }
        return mended;

        static string Percent(int kept, int total)
            => total > 0 ? $"{(double)kept / total:P0} of the way through" : "";
    }
}
