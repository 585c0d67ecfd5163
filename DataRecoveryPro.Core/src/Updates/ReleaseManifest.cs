using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using DataRecoveryPro.Core.Integrity;
using DataRecoveryPro.Core.Licensing;

namespace DataRecoveryPro.Core.Updates;

/// <summary>The signed description of a release.</summary>
/// <remarks>
/// This is what stops an update being a way in rather than a way onward. A plain download address can be altered between
/// the server and the customer, and if that changed the file that remains would be one the publisher never released.
/// The manifest names a file, a size and a hash, and the whole of it is signed with the same key that signs the file
/// itself, so the manifest and the file stand or fall together. The signature covers every field that matters rather
/// than the serialised bytes, so the wire format can be reordered without inviting a violation.
/// </remarks>
public sealed record ReleaseManifest
{
    private static readonly JsonSerializerOptions Indented = new() { WriteIndented = true };

    [JsonPropertyName("product")]
    public string Product { get; init; } = "DRE Pro Data Recovery";

    [JsonPropertyName("version")]
    public string Version { get; init; } = "";

    [JsonPropertyName("file_name")]
    public string FileName { get; init; } = "";

    [JsonPropertyName("file_url")]
    public string FileUrl { get; init; } = "";

    [JsonPropertyName("file_size_bytes")]
    public long FileSizeBytes { get; init; }

    [JsonPropertyName("sha256_hash")]
    public string Sha256Hash { get; init; } = "";

    [JsonPropertyName("release_notes")]
    public string ReleaseNotes { get; init; } = "";

    [JsonPropertyName("is_beta")]
    public bool IsBeta { get; init; }

    [JsonPropertyName("published_utc")]
    public DateTime PublishedUtc { get; init; }

    [JsonPropertyName("signer")]
    public string Signer { get; init; } = "";

    [JsonPropertyName("manifest_signature")]
    public string Signature { get; init; } = "";

    /// <summary>Describes <paramref name="installerPath" />, ready for signing.</summary>
    public static ReleaseManifest Create(
        string installerPath,
        string version,
        string fileUrl,
        string notes,
        ECDsa key,
        string signer,
        bool isBeta = false,
        DateTime? publishedUtc = null)
    {
        // Only a parsable version can be signed, so the manifest and the installer signature check
        // name the same version.
        if (!System.Version.TryParse(version, out _))
        {
            throw new ArgumentException($"'{version}' is not a version number.", nameof(version));
        }

        // Anything but an absolute HTTPS address is refused before the file is read or hashed.
        if (!Uri.TryCreate(fileUrl, UriKind.Absolute, out Uri? uri) || uri.Scheme != Uri.UriSchemeHttps)
        {
            throw new ArgumentException("The download address must be an HTTPS address.", nameof(fileUrl));
        }

        // The last path segment of the address has to match the local file name, ignoring case, so
        // the manifest cannot name one file and point at another.
        if (!string.Equals(Path.GetFileName(uri.AbsolutePath), Path.GetFileName(installerPath), StringComparison.OrdinalIgnoreCase))
        {
            throw new ArgumentException($"The download address does not end in {Path.GetFileName(installerPath)}.", nameof(fileUrl));
        }

        // The file in hand has to be the one being described, signed with the key that signs this manifest.
        using (ECDsa publicKey = PublicOf(key))
        {
            // This runs before the hash is taken, so the manifest is never signed over an
            // installer that fails the release signature check.
            SignatureCheck check = ReleaseSignature.VerifyRelease(installerPath, publicKey, version);
            if (check.State != SignatureState.Valid)
            {
                throw new InvalidDataException($"The installer is not signed for version {version}: {check.Detail} Sign it first.");
            }
        }

        var fileInfo = new FileInfo(installerPath);
        string hash;
        using (FileStream source = fileInfo.OpenRead())
        {
            // Stored in lower case. Describes compares ignoring case and Message lower-cases
            // again, so either case verifies.
            hash = Convert.ToHexString(SHA256.HashData(source)).ToLowerInvariant();
        }

        var prepared = new ReleaseManifest
        {
            Version = version,
            FileName = fileInfo.Name,
            FileUrl = fileUrl,
            FileSizeBytes = fileInfo.Length,
            Sha256Hash = hash,
            ReleaseNotes = notes.Replace("\r\n", "\n").Trim(),
            IsBeta = isBeta,
            PublishedUtc = (publishedUtc ?? DateTime.UtcNow).ToUniversalTime(),
            Signer = signer,
        };

        // The signature is made over a copy whose Signature is still empty, and Message never
        // includes Signature, so verification rebuilds the same bytes.
        byte[] signature = key.SignData(prepared.Message(), HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        return prepared with { Signature = Convert.ToBase64String(signature) };
    }

    /// <summary>True when <paramref name="publicKey" /> made this manifest and no signed field has been changed since.</summary>
    public bool IsSignedBy(ECDsa publicKey)
    {
        byte[] signature;
        try
        {
            signature = Convert.FromBase64String(Signature);
        }
        catch (FormatException)
        {
            return false;
        }

        // An empty or non-Base64 signature is a plain false, never an exception.
        return signature.Length != 0
            && publicKey.VerifyData(Message(), signature, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
    }

    /// <summary>True when <paramref name="path" /> is the file this manifest describes.</summary>
    public bool Describes(string path)
    {
        var fileInfo = new FileInfo(path);
        // Size is checked first, so a file of the wrong length is rejected without being hashed.
        if (!fileInfo.Exists || fileInfo.Length != FileSizeBytes)
        {
            return false;
        }

        using FileStream stream = fileInfo.OpenRead();
        string hash = Convert.ToHexString(SHA256.HashData(stream));

        return string.Equals(hash, Sha256Hash, StringComparison.OrdinalIgnoreCase);
    }

    public string ToJson() => JsonSerializer.Serialize(this, Indented);

    public static ReleaseManifest FromJson(string json) =>
        JsonSerializer.Deserialize<ReleaseManifest>(json)
        ?? throw new InvalidDataException("The manifest is empty.");

    /// <summary>
    /// Each signed field goes on its own line after a fixed version tag. Changing the order, the
    /// tag or any formatting breaks every manifest already issued.
    /// </summary>
    private byte[] Message()
    {
        UTF8Encoding utf8 = new(encoderShouldEmitUTF8Identifier: false);
        return utf8.GetBytes(string.Join(
            '\n',
            "DRE-RELEASE-MANIFEST-v1",
            Product,
            Version,
            FileName,
            FileUrl,
            FileSizeBytes.ToString(CultureInfo.InvariantCulture),
            Sha256Hash.ToLowerInvariant(),
            IsBeta ? "beta" : "stable",
            PublishedUtc.ToString("O"),
            Signer,
            Convert.ToBase64String(Encoding.UTF8.GetBytes(ReleaseNotes))));
    }

    /// <summary>
    /// Only the public half is passed to the signature check, so it verifies with exactly what a
    /// customer would hold.
    /// </summary>
    private static ECDsa PublicOf(ECDsa key)
    {
        var publicSpki = key.ExportSubjectPublicKeyInfo();
        var publicKey = ECDsa.Create();
        publicKey.ImportSubjectPublicKeyInfo(publicSpki, out _);
        return publicKey;
    }
}
