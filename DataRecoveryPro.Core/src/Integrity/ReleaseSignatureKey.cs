using System.Security.Cryptography;

namespace DataRecoveryPro.Core.Integrity;

/// <summary>
/// The publisher's public key under which releases are signed.
///
/// Holding only the public half is the point: a copy of this code cannot sign anything. Keys are
/// ECDSA P-256 with IEEE-P1363 signatures.
/// </summary>
public static class ReleaseSignatureKey
{
    /// <summary>
    /// SubjectPublicKeyInfo in DER, Base64-encoded.
    /// </summary>
    public const string PublicKeyBase64 = "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEvo5oK5aSOAQcG1Y51LCwajmWrvpYaYVM5iexaxW7ZRE7t/tK141vurfHgxgp8s8WJI46ovKXrtL1kfbXJ+lpgA==";

    public static ECDsa PublicKey()
    {
        // The caller owns the returned key and must dispose it.
        var key = ECDsa.Create();
        key.ImportSubjectPublicKeyInfo(Convert.FromBase64String(PublicKeyBase64), out _);
        return key;
    }
}
