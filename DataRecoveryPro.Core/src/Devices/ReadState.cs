namespace DataRecoveryPro.Core.Devices;

/// <summary>How far reading a drive got while it was listed.</summary>
public enum ReadState
{
    /// <summary>Not tried yet.</summary>
    Unknown,
    /// <summary>The drive opened for reading.</summary>
    Readable,
    /// <summary>The drive opened, but reads from it fail in places.</summary>
    Errors,
    /// <summary>The drive could not be opened at all.</summary>
    Unreadable,
}
