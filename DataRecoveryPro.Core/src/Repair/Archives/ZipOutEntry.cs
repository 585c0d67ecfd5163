namespace DataRecoveryPro.Core.Repair.Archives;

/// <summary>A member to put in a rebuilt archive: either an entry found
/// in the source or new content supplied by the caller.</summary>
internal sealed class ZipOutEntry
{
    /// <summary>
    /// Null when the member is new content supplied by the caller rather than one found in the
    /// source.
    /// </summary>
    public ZipFound? Source { get; init; }

    /// <summary>Set when the caller supplied the content of this member.</summary>
    public byte[]? Content { get; init; }

    /// <summary>Keep the supplied content stored rather than deflated.</summary>
    public bool Store { get; init; }

    public required string Name { get; init; }

    public static ZipOutEntry From(ZipFound found) => new() { Source = found, Name = found.Name };

    /// <summary>
    /// By default new content is deflated; pass store to keep it uncompressed.
    /// </summary>
    public static ZipOutEntry New(string name, byte[] content, bool store = false) =>
        new() { Name = name, Content = content, Store = store };
}
