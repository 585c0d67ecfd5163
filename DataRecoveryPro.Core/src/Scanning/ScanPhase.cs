/*
 * Three scan phases; Finished has the highest ordinal, two.
 */
namespace DataRecoveryPro.Core.Scanning;

public enum ScanPhase
{
    FileSystem,
    Deep,
    Finished,
}
