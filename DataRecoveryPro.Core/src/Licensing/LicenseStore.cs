namespace DataRecoveryPro.Core.Licensing;

using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using DataRecoveryPro.Core.Diagnostics;
using Microsoft.Win32;
using static DataRecoveryPro.Core.Diagnostics.AuditLog;

/// <summary>
/// What a successful check looked like, held on this machine.
/// </summary>
public sealed class StoredLicence
{
    /// <summary>Which server this licence was issued by.</summary>
    public string ServerUrl { get; set; }

    /// <summary>The activation key this requested.</summary>
    public string ActivationKey { get; set; } = "";

    /// <summary>The request code this activation was approved against.</summary>
    public string RequestId { get; set; } = "";

    /// <summary>How the licence was activated; "online" by default.</summary>
    public string Method { get; set; } = "online";

    /// <summary>When the grant was received.</summary>
    public DateTime ActivatedAtUtc { get; set; }

    /// <summary>When the server last confirmed this licence.
    /// Null until the first check succeeds.</summary>
    public DateTime? CheckedAtUtc { get; set; }

    /// <summary>The clock high-water mark — the furthest forward this installation has ever seen
    /// time go.</summary>
    public DateTime HighWaterUtc { get; set; }

    /// <summary>The account the server recorded for this licence.</summary>
    public string LicensedToEmail { get; set; } = "";
}

/// <summary>
/// Keeps the licence sealed with DPAPI at machine scope plus fingerprint entropy, so a copy opens
/// only on a machine whose fingerprint hashes the same. Each sealed blob is held both in the data
/// folder and in the registry under both hives.
/// </summary>
public sealed class LicenseStore
{
    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = false
    };

    private const string RegistryPath = @"Software\DataRecoveryPro\Licensing";

    private readonly string _path;
    private readonly string _tombstoneFile;
    private readonly string _clockFile;
    private readonly bool _useRegistry;

    // Derived from the hardware fingerprint. Not a secret on its own; the protection is in the bind.
    private readonly byte[] _entropy;

    /// <summary>
    /// The shared folder holds tombstones and the clock mark. Unless one is passed they sit beside
    /// the licence file. Passing false for useRegistry turns every registry read and write into a
    /// no-op.
    /// </summary>
    public LicenseStore(string folder, string fingerprint, string? sharedFolder = null,
        bool useRegistry = true)
    {
        // The licence folder must be creatable; any failure here propagates, unlike the shared
        // folder below.
        Directory.CreateDirectory(folder);
        _path = Path.Combine(folder, "license.dat");

        var shared = sharedFolder ?? folder;
        try { Directory.CreateDirectory(shared); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            shared = folder; // no write access → fall back to per-user storage
        }
        _tombstoneFile = Path.Combine(shared, "licensing.t");
        _clockFile = Path.Combine(shared, "licensing.c");
        _useRegistry = useRegistry;
        // Upper-casing the fingerprint makes "ab12" and "AB12" give the same entropy. Any other
        // change to this prefix or the fingerprint makes every stored blob unreadable.
        _entropy = SHA256.HashData(Encoding.UTF8.GetBytes(
            "DRE Pro Licence v1|" + fingerprint.ToUpperInvariant()));
    }

    public string FilePath => _path;

    /// <summary>
    /// The stored licence, or <c>null</c> when there is none, when it was written for a different
    /// machine, or when it cannot be read.
    /// </summary>
    public StoredLicence? Load()
    {
        try
        {
            // A present but unreadable file is not replaced from the registry; only a missing file
            // triggers the fallback.
            var sealedBytes = File.Exists(_path) ? File.ReadAllBytes(_path) : null;
            if (sealedBytes is null)
            {
                // The file is gone; fall back to a registry copy that opens on this machine.
                sealedBytes = RegRead("L").FirstOrDefault(Opens);
                if (sealedBytes is null)
                {
                    return null;
                }
                try
                {
                    // Restoring the file is best effort; the licence still loads from the registry
                    // copy if the folder is not writable.
                    File.WriteAllBytes(_path, sealedBytes);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                }
                AuditLog.Info("licensing", "The licence file was missing; it was restored from the registry copy.");
            }

            // A blob sealed on another machine or under another fingerprint throws
            // CryptographicException here, which becomes null below.
            var data = ProtectedData.Unprotect(sealedBytes, _entropy, DataProtectionScope.LocalMachine);
            try
            {
                // Deserialize can return null for a JSON "null" payload, so callers must handle
                // null even when no exception was logged.
                return JsonSerializer.Deserialize<StoredLicence>(data, Json);
            }
            finally
            {
                // The plaintext JSON buffer is wiped whether or not parsing succeeded.
                CryptographicOperations.ZeroMemory(data);
            }
        }
        catch (CryptographicException)
        {
            AuditLog.Warning("licensing",
                "The stored licence could not be opened on this computer. " +
                "It was copied from another computer, or this one's hardware changed.");
            return null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            AuditLog.Warning("licensing", "The stored licence could not be read: " + ex.Message);
            return null;
        }
    }

    public void Save(StoredLicence licence)
    {
        var json = JsonSerializer.SerializeToUtf8Bytes(licence, Json);
        try
        {
            // Exceptions from sealing or writing propagate to the caller; only the plaintext
            // buffer is wiped on the way out.
            var sealedBytes = ProtectedData.Protect(json, _entropy, DataProtectionScope.LocalMachine);

            // Writing to a temp file and then moving it over the target means a failed write never
            // leaves a half-written licence.
            var tmp = _path + ".tmp";
            File.WriteAllBytes(tmp, sealedBytes);
            File.Move(tmp, _path, overwrite: true);
            // The registry copy is written after the file, so it is never newer than a
            // successfully written file.
            RegWrite("L", sealedBytes);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(json);
        }
    }

    public void Delete()
    {
        try
        {
            if (File.Exists(_path))
            {
                File.Delete(_path);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            AuditLog.Warning("licensing", "The stored licence could not be removed: " + ex.Message);
        }
        // Tombstones and the clock mark are left alone, so removing a licence does not forget
        // which keys were activated or how far the clock went.
        RegWrite("L", null);
    }

    // ---- tombstones: keys this installation once activated, kept across a data reset ----

    /// <summary>The tombstone value for a key — a one-way hash, so the store never
    /// holds the key itself.</summary>
    public static string TombstoneOf(string activationKey)
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(Normalise(activationKey))))[..32];

    /// <summary>Remember that this key was activated here. Written to the store
    /// and to the registry copy, so deleting the data folder does not clear it.</summary>
    public void Bury(string activationKey)
    {
        // Keys that differ only in case, dashes or spaces give the same mark, because Normalise
        // drops non-alphanumerics and upper-cases.
        var mark = TombstoneOf(activationKey);
        var marks = Tombstones();
        // A key already recorded returns without rewriting, so repeated calls cost only the read.
        if (!marks.Add(mark))
        {
            return;
        }
        // The full merged set from file and registry is rewritten, so marks found in only one
        // place are copied into both.
        var all = string.Join(';', marks);
        var sealedBytes = ProtectedData.Protect(Encoding.UTF8.GetBytes(all), _entropy, DataProtectionScope.LocalMachine);
        try { File.WriteAllBytes(_tombstoneFile, sealedBytes); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            AuditLog.Warning("licensing", "Tombstone not written: " + ex.Message);
        }
        RegWrite("T", sealedBytes);
    }

    /// <summary>True when this key was ever activated on this installation
    /// (in-file or registry copy).</summary>
    public bool IsBuried(string activationKey)
        => Tombstones().Contains(TombstoneOf(activationKey));

    /// <summary>
    /// The union of the file copy and every registry copy. A copy that cannot be read or unsealed
    /// adds nothing instead of failing, so the result can be empty.
    /// </summary>
    private HashSet<string> Tombstones()
    {
        var set = new HashSet<string>(StringComparer.Ordinal);
        void Merge(Func<byte[]?> source)
        {
            try
            {
                var raw = source();
                if (raw is null || raw.Length == 0)
                {
                    return;
                }
                var data = ProtectedData.Unprotect(raw, _entropy, DataProtectionScope.LocalMachine);
                foreach (var item in Encoding.UTF8.GetString(data).Split(';', StringSplitOptions.RemoveEmptyEntries))
                {
                    set.Add(item);
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or CryptographicException or System.Security.SecurityException)
            {
            }
        }
        Merge(() => File.Exists(_tombstoneFile) ? File.ReadAllBytes(_tombstoneFile) : null);
        foreach (var value in RegRead("T"))
        {
            Merge(() => value);
        }
        return set;
    }

    // ---- clock high-water mark: the furthest forward this installation has seen time go ----

    /// <summary>The highest clock value this installation holds — in its folder
    /// and in its registry copy, whichever is higher. Returns
    /// <see cref="DateTime.MinValue"/> when neither holds a readable mark.</summary>
    public DateTime ClockMark()
    {
        // Ticks stay at 0 until a valid mark is read, so 0 doubles as "no mark".
        var best = 0L;
        void Merge(byte[]? sealedBytes)
        {
            if (sealedBytes is not { Length: > 0 })
            {
                return;
            }
            try
            {
                var raw = ProtectedData.Unprotect(sealedBytes, _entropy, DataProtectionScope.LocalMachine);
                // Only an 8-byte payload counts; anything else is ignored rather than parsed.
                if (raw.Length != sizeof(long))
                {
                    return;
                }
                var t = BitConverter.ToInt64(raw);
                // The highest of all copies wins. A value beyond DateTime.MaxValue is skipped so
                // the constructor below cannot throw.
                if (t > best && t <= DateTime.MaxValue.Ticks)
                {
                    best = t;
                }
            }
            catch (CryptographicException)
            {
            }
        }
        Merge(File.Exists(_clockFile) ? SafeRead(_clockFile) : null);
        foreach (var value in RegRead("C"))
        {
            Merge(value);
        }
        return best > 0 ? new DateTime(best, DateTimeKind.Utc) : DateTime.MinValue;
    }

    /// <summary>Raises the store's clock high-water mark to <paramref name="utc"/>,
    /// if it is higher than what the store already holds.</summary>
    public void RaiseClockMark(DateTime utc)
    {
        // The mark only moves forward; a time at or below the stored mark writes nothing.
        if (utc <= ClockMark())
        {
            return;
        }
        try
        {
            // A Local or Unspecified value is converted before its ticks are stored, so the ticks
            // always mean UTC.
            var t = utc.ToUniversalTime();
            var sealedBytes = ProtectedData.Protect(BitConverter.GetBytes(t.Ticks), _entropy,
                DataProtectionScope.LocalMachine);
            // A failed file write is silent; the registry copies can still carry the mark.
            try { File.WriteAllBytes(_clockFile, sealedBytes); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
            }
            RegWrite("C", sealedBytes);
        }
        catch (CryptographicException ex)
        {
            AuditLog.Warning("licensing", "Clock mark not written: " + ex.Message);
        }
    }

    private static byte[]? SafeRead(string path)
    {
        try { return File.ReadAllBytes(path); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>
    /// Only tests that the blob unseals; the plaintext is wiped at once.
    /// </summary>
    private bool Opens(byte[] sealedBytes)
    {
        try
        {
            var data = ProtectedData.Unprotect(sealedBytes, _entropy, DataProtectionScope.LocalMachine);
            CryptographicOperations.ZeroMemory(data);
            return true;
        }
        catch (CryptographicException)
        {
            return false;
        }
    }

    /// <summary>
    /// Both hives are used so a copy survives in one if the other is cleared or not writable.
    /// Writes to the local-machine hive usually need elevated rights and fail silently otherwise.
    /// </summary>
    private RegistryKey[] Hives => _useRegistry
        ? [Registry.CurrentUser, Registry.LocalMachine]
        : [];

    private void RegWrite(string name, byte[]? value)
    {
        foreach (var hive in Hives)
        {
            try
            {
                if (value is null)
                {
                    using var existing = hive.OpenSubKey(RegistryPath, writable: true);
                    // Deleting a value that is not there is not an error.
                    existing?.DeleteValue(name, throwOnMissingValue: false);
                    continue;
                }
                using var key = hive.CreateSubKey(RegistryPath);
                key!.SetValue(name, value, RegistryValueKind.Binary);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException)
            {
            }
        }
    }

    private List<byte[]> RegRead(string name)
    {
        var found = new List<byte[]>();
        foreach (var hive in Hives)
        {
            try
            {
                using var key = hive.OpenSubKey(RegistryPath);
                // Values that are not binary or are empty are skipped, so callers never see a
                // zero-length blob.
                if (key?.GetValue(name) is byte[] value
                    && value.Length > 0)
                {
                    found.Add(value);
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException)
            {
            }
        }
        return found;
    }

    /// <summary>
    /// Keeps letters and digits only, upper-cased invariantly; for example "ab-12 cd" becomes
    /// "AB12CD".
    /// </summary>
    private static string Normalise(string code)
        => new([.. code.Where(char.IsLetterOrDigit).Select(char.ToUpperInvariant)]);
}
