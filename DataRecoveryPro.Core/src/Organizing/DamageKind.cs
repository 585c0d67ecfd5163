namespace DataRecoveryPro.Core.Organizing;

/// <summary>
/// What order, if any, the file's structure is in. <see cref="NotJudged"/> is
/// the absence of an answer, which is different from <see cref="None"/>:
/// this build carries no recognizer for the file's format.
/// </summary>
public enum DamageKind
{
    /// <summary>
    /// None means judged and found in order; only NotJudged means no judgement was made.
    /// </summary>
    None,

    Empty,
    StartDamaged,
    PartlyDamaged,

    EndMissing,
    WrongExtension,
    Unreadable,
    NotJudged,
}
