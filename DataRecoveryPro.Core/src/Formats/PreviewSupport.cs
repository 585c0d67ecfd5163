namespace DataRecoveryPro.Core.Formats;

/// <summary>How the review page can show a recovered file of a format in place.</summary>
public enum PreviewSupport
{
    /// <summary>Nothing renders it; its bytes are shown in hex.</summary>
    HexOnly,
    /// <summary>Shown as a picture.</summary>
    Image,
    Pdf,
    /// <summary>Shown as a document's text and layout.</summary>
    Document,
    Text,
    /// <summary>Played as audio or video.</summary>
    Media,
    /// <summary>Shown as the list of what it holds (an archive, a mailbox, a database).</summary>
    Listing,
}
