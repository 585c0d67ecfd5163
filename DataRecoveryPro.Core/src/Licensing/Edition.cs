/*
 * Three editions numbered from 1, so a zero default names none.
 */
namespace DataRecoveryPro.Core.Licensing;

public enum Edition
{
    Basic = 1,
    Professional = 2,
    Enterprise = 3,
}
