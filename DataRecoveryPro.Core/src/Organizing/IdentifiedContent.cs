/*
 * Immutable record pairing an extension and description with a file signature.
 */
using DataRecoveryPro.Core.Signatures;

namespace DataRecoveryPro.Core.Organizing;

public sealed record IdentifiedContent(string Extension, string Description, FileSignature Signature);
