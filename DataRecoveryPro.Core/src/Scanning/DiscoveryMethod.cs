/*
 * Two ways a find is recorded: file-system record or signature.
 */
namespace DataRecoveryPro.Core.Scanning;

public enum DiscoveryMethod
{
    FileSystemRecord,
    Signature,
}
