/*
 * Conditions of a found file; Recoverable is zero, the default.
 */
namespace DataRecoveryPro.Core.Scanning;

public enum FileCondition
{
    Recoverable,
    ZeroedByDrive,
    Overwritten,
    DamagedRecord,
    Fragment,
    PartlyMissing,
}
