using System.Collections.Generic;

namespace DataRecoveryPro.Core.Preview;

/// <summary>
/// What the detail panel can show of a recovered file without opening it in its own
/// program — an image, a document's text, a database as a table, or failing those its
/// bytes and a note saying why.
/// </summary>
public sealed record FilePreview
{
    /// <summary>
    /// Decides which of the other members the panel reads; the rest may be null.
    /// </summary>
    public required PreviewKind Kind { get; init; }

    /// <summary>An image's or PDF's own bytes, shown as they are.</summary>
    public byte[]? Bytes { get; init; }

    /// <summary>Document text, already decoded.</summary>
    public string? Text { get; init; }

    /// <summary>Why there is nothing to show — always a sentence, never a code.</summary>
    public string? Note { get; init; }

    /// <summary>Facts shown under a thumbnail, such as a camera and shot.</summary>
    public string? Caption { get; init; }

    /// <summary>Whether the text was cut at a limit rather than ended.</summary>
    public bool IsTruncated { get; init; }

    /// <summary>JPEG bytes of a poster frame, shown under its own header.</summary>
    public byte[]? Thumbnail { get; init; }

    /// <summary>The first few opening bytes, binary files only — for identifying a file
    /// by its signature.</summary>
    public byte[]? Head { get; init; }

    /// <summary>
    /// A database's own records, one row each as already-decoded column texts.
    /// </summary>
    public IReadOnlyList<IReadOnlyList<string>>? Table { get; init; }

    /// <summary>Further facts about the file, as text.</summary>
    public string? Facts { get; init; }

    /// <summary>What the media's container was read as.</summary>
    public string? MediaType { get; init; }

    /// <summary>Whether the file has to be converted before it can be played.</summary>
    public bool ConvertToPlay { get; init; }

    /// <summary>The forced demuxer for the converter, where there is one.</summary>
    public string? ConverterInputFormat { get; init; }

    /// <summary>An encrypted PDF the reader could still open with a password.</summary>
    public bool OpensWithPassword { get; init; }

    /// <summary>The password the caller should use to open the PDF.</summary>
    public string? PdfPassword { get; init; }

    /// <summary>
    /// A preview with only a reason; every other content member is left empty.
    /// </summary>
    public static FilePreview NotAvailable(string note) => new() { Kind = PreviewKind.Unavailable, Note = note };
}
