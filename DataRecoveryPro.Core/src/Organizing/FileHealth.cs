namespace DataRecoveryPro.Core.Organizing;

/// <summary>The condition a file was found in.</summary>
public enum FileHealth
{
    /// <summary>
    /// Healthy is the zero value, so a default FileHealth claims health; set it explicitly.
    /// </summary>
    Healthy,
    Empty,
    HeaderWiped,
    Damaged,
    Incomplete,
    WrongExtension,
    Unrecognised,

    NotChecked,
    Unreadable,
}
