/*
 * Ways a file's end is located; Footer is zero, the default.
 */
namespace DataRecoveryPro.Core.Signatures;

public enum EndStrategy
{
    Footer,
    LengthInHeader,
    FixedSpan,
}
