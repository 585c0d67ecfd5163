namespace DataRecoveryPro.Core.Preview;

public enum PreviewKind
{
    /// <summary>
    /// Details, Unavailable and Hex carry no decoded content; the other kinds render the file
    /// itself.
    /// </summary>
    Image,
    Text,

    /// <summary>
    /// No in-app renderer for the file, but the classifier named what it is -
    /// the preview shows that instead of leaving the pane bare.
    /// </summary>
    Details,

    /// <summary>Nothing readable - missing file, unreadable drive, or truncated tail.</summary>
    Unavailable,

    /// <summary>
    /// A Word-family document (DOC/DOCX/RTF): styled paragraphs, headings,
    /// lists, bold/italic/underline and colours, rendered as a native FlowDocument
    /// without WebView2.
    /// </summary>
    Document,

    /// <summary>PDF rendered through the system PDF.js viewer.</summary>
    Pdf,

    /// <summary>Audio/video clip played through the system media viewer.</summary>
    Media,

    /// <summary>Hex + ASCII dump of the file's leading bytes (no decode).</summary>
    Hex,
}
