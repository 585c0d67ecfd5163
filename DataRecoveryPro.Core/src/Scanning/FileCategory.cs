/*
 * Seven broad file categories, with Other last at ordinal six.
 */
namespace DataRecoveryPro.Core.Scanning;

public enum FileCategory
{
    Photo,
    Video,
    Audio,
    Document,
    Archive,
    Email,
    Other,
}
