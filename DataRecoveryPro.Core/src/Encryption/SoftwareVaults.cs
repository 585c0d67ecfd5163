namespace DataRecoveryPro.Core.Encryption;

/// How an encrypted software vault is detected and how it is recovered. eCryptfs is the product's
/// own decryption path; everything else is recognised so the finding is explained, recovered as it
/// is, and left openable by the software that made it.
public sealed record VaultMatch(string Product, VaultPart Kind, bool DrePro = false);

/// <summary>
/// Encrypted software vaults, named by what their encrypted names give away. A Cryptomator vault
/// holds files named <c>*.c9r</c> and folders named <c>*.c9s</c>; gocryptfs keeps its key file as
/// <c>gocryptfs.conf</c>. Their bytes are ciphertext, but the shape of the storage is not secret, so
/// the recovery report can say what a found file is and how to open it once it is back.
/// </summary>
public static class SoftwareVaults
{
    /// <summary>
    /// Note compares Product to this by exact ordinal equality, so every eCryptfs match must use
    /// this constant and not a literal.
    /// </summary>
    public const string EcryptfsProduct = "eCryptfs";

    /// The wording per kind of finding: a <c>{0}</c> is the product name. Exposed so the recovery
    /// summary can show the sentence for a finding read back from disk.
    public static IReadOnlyList<string> NoteTemplates { get; } =
    [
        "A file encrypted by {0} (a Synology encrypted shared folder or a Linux encrypted folder). DRE Pro can decrypt it: choose Unlock eCryptfs Files above the results and enter the folder's passphrase.",
        "An encrypted {0} container. DRE Pro recovers it exactly as it is, and can open it too: recover it, add it as a disk image, then unlock it with its password.",
        "The key file of a {0} vault. Recover it with the vault's other files: without it, none of them can be opened.",
        "Encrypted with a password ({0}). DRE Pro recovers it exactly as it is; open it with its password after recovery.",
        "A file of a {0} vault, encrypted. DRE Pro recovers it exactly as it is; it opens with the vault's key file and password, so recover the whole vault folder.",
    ];
    public const string EcryptfsNote = "A file encrypted by {0} (a Synology encrypted shared folder or a Linux encrypted folder). DRE Pro can decrypt it: choose Unlock eCryptfs Files above the results and enter the folder's passphrase.";
    public const string OpenableNote = "An encrypted {0} container. DRE Pro recovers it exactly as it is, and can open it too: recover it, add it as a disk image, then unlock it with its password.";
    public const string KeyFileNote = "The key file of a {0} vault. Recover it with the vault's other files: without it, none of them can be opened.";
    public const string ContainerNote = "Encrypted with a password ({0}). DRE Pro recovers it exactly as it is; open it with its password after recovery.";
    public const string VaultFileNote = "A file of a {0} vault, encrypted. DRE Pro recovers it exactly as it is; it opens with the vault's key file and password, so recover the whole vault folder.";

    /// <summary>
    /// Keys compare case-insensitively, so "Gocryptfs.CONF" matches. Only the bare file name is
    /// looked up, never a path.
    /// </summary>
    private static readonly Dictionary<string, VaultMatch> ByFileName = new(StringComparer.OrdinalIgnoreCase)
    {
        ["masterkey.cryptomator"] = new("Cryptomator", VaultPart.KeyFile),
        ["vault.cryptomator"] = new("Cryptomator", VaultPart.KeyFile),
        ["gocryptfs.conf"] = new("gocryptfs", VaultPart.KeyFile),
        ["gocryptfs.diriv"] = new("gocryptfs", VaultPart.KeyFile),
        [".encfs6.xml"] = new("EncFS", VaultPart.KeyFile),
        [".encfs5"] = new("EncFS", VaultPart.KeyFile),
        ["cryfs.config"] = new("CryFS", VaultPart.KeyFile),
    };

    private static readonly Dictionary<string, VaultMatch> ByExtension = new(StringComparer.OrdinalIgnoreCase)
    {
        [".c9r"] = new("Cryptomator", VaultPart.EncryptedFile),
        [".c9s"] = new("Cryptomator", VaultPart.EncryptedFile),
        [".axx"] = new("AxCrypt", VaultPart.EncryptedFile),
        [".hc"] = new("VeraCrypt", VaultPart.Container, DrePro: true),
        [".tc"] = new("TrueCrypt", VaultPart.Container, DrePro: true),
        [".kdbx"] = new("KeePass", VaultPart.Container),
        [".kdb"] = new("KeePass", VaultPart.Container),
    };

    /// Vault folders, so that every file found inside one is recognised as part of the vault.
    private static readonly (string Folder, string Product)[] Folders =
    [
        ("SanDiskSecureAccess Vault", "SanDisk SecureAccess"),
        ("SanDisk SecureAccess Vault", "SanDisk SecureAccess"),
    ];

    private static readonly byte[] KeePass2 = [0x03, 0xD9, 0xA2, 0x9A, 0x67, 0xFB, 0x4B, 0xB5];
    private static readonly byte[] KeePass1 = [0x03, 0xD9, 0xA2, 0x9A, 0x65, 0xFB, 0x4B, 0xB5];
    private static readonly byte[] AxCryptGuid =
    [
        0xC0, 0xB9, 0x07, 0x2E, 0x4F, 0x93, 0xF1, 0x46,
        0xA0, 0x15, 0x79, 0x2C, 0xA1, 0xD9, 0xE8, 0x21,
    ];

    /// By the file's name, directly; and by its folder, so a vault's content-named files are
    /// recognised as part of it too.
    public static VaultMatch? ByName(string name, string? path)
    {
        // An empty or null name returns null before the folder test, even when the path lies
        // inside a vault folder.
        if (string.IsNullOrEmpty(name))
            return null;
        // eCryptfs writes its encrypted file names behind this fixed prefix.
        if (name.StartsWith("ECRYPTFS_FNEK_ENCRYPTED.", StringComparison.Ordinal))
            return new(EcryptfsProduct, VaultPart.EncryptedFile, DrePro: true);
        // An exact name wins over the folder test, so a key file found inside a vault folder still
        // reports KeyFile and not EncryptedFile.
        if (ByFileName.TryGetValue(name, out var exact))
            return exact;
        // The folder test runs before the extension, so any file under a listed folder counts as a
        // vault file whatever its extension. The path is matched as a substring, so a longer
        // folder name containing it also matches.
        if (path is not null)
            foreach (var (folder, product) in Folders)
                if (path.Contains(folder, StringComparison.OrdinalIgnoreCase))
                    return new(product, VaultPart.EncryptedFile);
        // Only the last extension counts: "a.tar.hc" gives ".hc". A name with no listed extension
        // returns null.
        return ByExtension.GetValueOrDefault(Path.GetExtension(name));
    }

    /// By the file's own bytes, for a file whose name has been lost. Returns null when nothing
    /// identifies it.
    public static VaultMatch? ByContent(ReadOnlySpan<byte> head)
    {
        // eCryptfs is tested first, so a head its parser accepts is reported as eCryptfs even if
        // it would also match a signature below.
        if (Ecryptfs.ParseHeader(head) is not null)
            return new(EcryptfsProduct, VaultPart.EncryptedFile, DrePro: true);
        // A head shorter than a signature fails StartsWith, so a truncated read gives null rather
        // than a partial match.
        if (head.StartsWith(KeePass2) || head.StartsWith(KeePass1))
            return new("KeePass", VaultPart.Container);
        if (head.StartsWith(AxCryptGuid))
            return new("AxCrypt", VaultPart.EncryptedFile);
        if (head.StartsWith("encrcdsa"u8))
            return new("macOS encrypted disk image", VaultPart.Container);
        // An encrypted Office file keeps its container and stores its "EncryptionInfo" stream in
        // plain text: no password can match it, but it is not a corrupt Word file either.
        if (head.StartsWith((ReadOnlySpan<byte>)[0xD0, 0xCF, 0x11, 0xE0, 0xA1, 0xB1, 0x1A, 0xE1])
            && head.IndexOf("E\0n\0c\0r\0y\0p\0t\0i\0o\0n\0I\0n\0f\0o\0"u8) >= 0)
            return new("Microsoft Office (password to open)", VaultPart.Container);
        return null;
    }

    /// The explanation for a finding, with a <c>{0}</c> for the product.
    public static string Note(VaultMatch? match) =>
        match is not null && match.Product == EcryptfsProduct
            ? EcryptfsNote
            : match is not null && match.DrePro
                ? OpenableNote
                : match is not null && match.Kind == VaultPart.KeyFile
                    ? KeyFileNote
                    : match is not null && match.Kind == VaultPart.Container
                        ? ContainerNote
                        : VaultFileNote;
    /// Same, with the product named in the text.
    public static string NoteFor(VaultMatch match) =>
        string.Format(System.Globalization.CultureInfo.InvariantCulture, Note(match), match.Product);
}
