namespace DataRecoveryPro.Core.Repair.Email;

/// <summary>
/// How a PST page's content bytes are stored on the page image.
/// </summary>
internal enum PstCrypt : byte
{
    /// <summary>Stored as written - nothing done to the bytes.</summary>
    None,

    /// <summary>
    /// Obfuscated with the fixed permutation table (SAR-CRYPT-PERMUTE):
    /// some stores of a fragment that did not start out compressed, and a
    /// subset of Outlook 97-2002 top-level stores.
    /// </summary>
    Permute,

    /// <summary>
    /// Obfuscated with the cyclic byte substitution (SAR-CRYPT-CYCLIC):
    /// the same stores, at higher compression strengths - and every
    /// compressed store.
    /// </summary>
    Cyclic,
}
