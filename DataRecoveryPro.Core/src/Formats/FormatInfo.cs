using DataRecoveryPro.Core.Integrity;
using DataRecoveryPro.Core.Scanning;
using DataRecoveryPro.Core.Signatures;

namespace DataRecoveryPro.Core.Formats;

/// <summary>
/// The single description of one file format: what it is, whether it was actually verified, and
/// what the product can do with it afterwards. Every surface that names or treats a format reads it
/// from here — the scan step, review buttons, repair, convert, the open-with flows and the helper
/// text — so none of them can drift apart or promise something the format framework will refuse.
/// </summary>
public sealed record FormatInfo
{
    /// <summary>Always lower case, no leading dot.</summary>
    public required string Extension { get; init; }

    /// <summary>Short name for messages and the status line. "JPEG image", "ZIP archive", "WAV audio".</summary>
    public required string Description { get; init; }

    /// <summary>
    /// Required at construction, like every member below without an initializer, so no format can
    /// be described without a category.
    /// </summary>
    public required FileCategory Category { get; init; }

    /// <summary>Found by the raw signature scan rather than read out of the disk's file system.</summary>
    public required bool FoundByContent { get; init; }

    /// <summary>Its header, footer and internal structure are verified, not just its extension.</summary>
    public required bool StructureChecked { get; init; }

    /// <summary>Has a repairer — the product can rebuild it when its structure is damaged.</summary>
    public required bool Repairable { get; init; }

    /// <summary>
    /// Required as well, so the review page never has to guess whether a recovered file can be
    /// shown in place.
    /// </summary>
    public required PreviewSupport Preview { get; init; }

    /// <summary>Opens as a drive or a disc on the review page.</summary>
    public bool OpensAsDiskImage { get; init; }

    /// <summary>Wants a media codec the Media Foundation player may not have for this file.</summary>
    public bool NeedsCodec { get; init; }

    /// <summary>Has a proper converter behind Convert.</summary>
    public bool ConvertedToPlay { get; init; }

    /// <summary>The type Media Foundation reports, where it is more precise than the extension.</summary>
    public string? MediaType { get; init; }

    /// <summary>Which page gives this content a stable scroll position.</summary>
    internal PreviewViewer Viewer { get; init; }

    /// <summary>"a JPEG image" — the article follows the sound, not the letter.</summary>
    public string DescriptionWithArticle =>
        (FileSignature.TakesAn(Description) ? "an" : "a") + " " + Description;
}
