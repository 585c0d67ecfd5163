using System.Collections.Generic;

namespace DataRecoveryPro.Core.DeviceFeedback;

/// <summary>
/// One magic byte-string a file format can be told apart by.
/// </summary>
/// <param name="Offset">The byte offset, from the start of the file, the signature is checked at (0 for most).</param>
/// <param name="Bytes">The signature's bytes, as they read in the file.</param>
/// <param name="Mask">An optional per-byte mask applied before comparing (a zero bit is a do-not-care), or <c>null</c> for an exact comparison of every byte.</param>
public sealed record CompatSignature(long Offset, byte[] Bytes, byte[]? Mask);

/// <summary>
/// One file format the support matrix lists.
/// </summary>
/// <param name="Id">The stable identifier (e.g. <c>zip_pk34</c>).</param>
/// <param name="Name">The human name shown to the user.</param>
/// <param name="Category">The matrix's grouping.</param>
/// <param name="Support">The matrix's support level.</param>
/// <param name="Parser">The parser module that reads the format, or "" when there is no parser.</param>
/// <param name="Signatures">Every magic byte-string this format can be told apart by.</param>
/// <param name="Notes">A plain-language note about the format (optional), or "".</param>
public sealed record CompatFormat(
    string Id,
    string Name,
    string Category,
    string Support,
    string Parser,
    IReadOnlyList<CompatSignature> Signatures,
    string Notes);

/// <summary>
/// A downloaded compatibility-definitions update -- the support matrix's file formats and the byte patterns
/// they are told apart by.
/// </summary>
/// <param name="Version">The definitions' version.</param>
/// <param name="IssuedAt">The date the definitions were written.</param>
/// <param name="MinAppVersion">The minimum app version the definitions were written for, or "" for any.</param>
/// <param name="Formats">The file formats and their detection signatures.</param>
public sealed record CompatDefinitions(
    int Version,
    DateTime IssuedAt,
    string MinAppVersion,
    IReadOnlyList<CompatFormat> Formats)
{
    /// <summary>
    /// An empty definitions file, with no formats.
    /// </summary>
    public static CompatDefinitions Empty { get; } = new(0, DateTime.MinValue, "", []);
}
