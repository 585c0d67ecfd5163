namespace DataRecoveryPro.Core.Repair.Email;

/// <summary>
/// Which member of the PST layout family a store file belongs to.
///
/// The two compound-file generations differ exactly in what the 512-sector holds - the
/// ANSI format packs sixty-four small pages to a sector, Unicode one - and that single
/// difference ripples through every offset everywhere, so the format has to be known
/// before any of them is read.
/// </summary>
internal enum PstFormat
{
    /// <summary>
    /// Unknown is the zero value: page size and pages per sector differ by format, so no offset can
    /// be read while this is set.
    /// </summary>
    Unknown,

    /// <summary>PST 97-2002 / OST: 512-byte pages, 64 to a block sector.</summary>
    Ansi,

    /// <summary>PST 2003-2013: 512-byte pages, one to a block sector.</summary>
    Unicode,

    /// <summary>PST 2013+: 4096-byte pages, and three of those make a sector.</summary>
    Unicode4K,
}
