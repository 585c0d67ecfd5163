namespace DataRecoveryPro.Core.Formats;

/// <summary>The viewer that opens a recovered file of a format on the review page.</summary>
public enum PreviewViewer
{
    /// <summary>No viewer claims the format.</summary>
    None,
    Image,
    CameraRaw,
    Pdf,
    Office,
    LegacyOffice,
    OutlookMessage,
    Access,
    IWork,
    Email,
    Mailbox,
    Csv,
    Sqlite,
    Rar,
    SevenZip,
    OutlookStore,
    Media,
    Text,
    Zip,
}
