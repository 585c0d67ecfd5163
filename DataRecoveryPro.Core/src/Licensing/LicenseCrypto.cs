using System.Security.Cryptography;

namespace DataRecoveryPro.Core.Licensing;

/// <summary>
/// The licensing server's public key, under which activation keys are signed (ECDSA P-256,
/// IEEE-P1363 signatures, 64 bytes).
/// </summary>
/// <remarks>
/// Only the public half is ever held here, so this code cannot sign a key. The key itself belongs
/// to the licensing server and is not part of these sources: <see cref="PublicKeyBase64"/> is
/// empty in them, and while it is, <see cref="ServerPublicKey"/> refuses, so no activation key
/// verifies.
/// </remarks>
public static class LicenseCrypto
{
    /// <summary>SubjectPublicKeyInfo in DER, Base64-encoded; set when the product is built for release.</summary>
    public const string PublicKeyBase64 = "";

    /// <summary>The server's public key. The caller owns it and must dispose it.</summary>
    /// <exception cref="LicenseCryptoException">This build holds no server key.</exception>
    public static ECDsa ServerPublicKey()
    {
        if (PublicKeyBase64.Length == 0)
            throw new LicenseCryptoException(
                "This copy of DRE Pro holds no licensing server key, so it cannot verify an activation key.",
                LicenseFailure.SignatureInvalid);
        var key = ECDsa.Create();
        key.ImportSubjectPublicKeyInfo(Convert.FromBase64String(PublicKeyBase64), out _);
        return key;
    }
}
