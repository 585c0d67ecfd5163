/*
 * Three destination verdicts; a default-initialized verdict reads as Allowed.
 */
namespace DataRecoveryPro.Core.Safety;

public enum DestinationVerdict
{
    Allowed,
    Warn,
    Blocked,
}
