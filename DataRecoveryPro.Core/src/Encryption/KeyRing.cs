namespace DataRecoveryPro.Core.Encryption;

using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Security.Cryptography;

/// <summary>
/// Keys this process has unlocked, so the scan can be reopened on a volume
/// that is already unlocked.  Keys are held in memory only and zeroed when
/// replaced or forgotten.
/// </summary>
public static class KeyRing
{
    private static readonly ConcurrentDictionary<string, Entry> Keys =
        new(StringComparer.Ordinal);

    /// <param name="detail">
    /// Non-empty when capturing a key did not fully work, so a later failure
    /// can say why.
    /// </param>
    public static void Put(string volumeId, uint method, ReadOnlySpan<byte> key, UnlockedWith how,
        string detail = "")
    {
        // The key is copied, so the caller may zero or reuse its own span once Put returns.
        var captured = new Entry(method, key.ToArray(), how, detail);
        // A replaced entry has its old key zeroed before the new entry takes its place, so a
        // superseded key is not left readable.
        Keys.AddOrUpdate(volumeId, captured, (_, old) =>
        {
            CryptographicOperations.ZeroMemory(old.Key);
            return captured;
        });
    }

    internal static bool TryGet(string volumeId, out uint method, out byte[] key, out UnlockedWith how) =>
        TryGet(volumeId, out method, out key, out how, out _);

    internal static bool TryGet(string volumeId, out uint method, out byte[] key, out UnlockedWith how,
        out string detail)
    {
        if (Keys.TryGetValue(volumeId, out var e))
        {
            method = e.Method;
            // Callers get a clone. Zeroing or changing it never touches the stored key, and Forget
            // zeroing the stored key never clears a copy already handed out.
            key = (byte[])e.Key.Clone();
            how = e.How;
            detail = e.Detail;
            return true;
        }
        // On a miss the out values are placeholders. How reads as Password, so callers must check
        // the return value rather than trust how.
        method = 0;
        key = [];
        how = UnlockedWith.Password;
        detail = "";
        return false;
    }

    /// <summary>
    /// Whether any captured key is for a volume under <paramref name="prefix"/>.
    /// </summary>
    public static bool HasAny(string prefix) => Keys.Keys.Any(k => k.StartsWith(prefix, StringComparison.Ordinal));

    /// <summary>Whether <see cref="Put"/> has recorded a key for this volume in this process.</summary>
    public static bool Contains(string volumeId) => Keys.ContainsKey(volumeId);

    /// <summary>
    /// How the volume was unlocked in this session — by a password, by a
    /// key file, or with a key the drive itself provided — or <c>null</c>
    /// if nothing was captured.  Lets a caught failure say something more
    /// specific than "the password is wrong".
    /// </summary>
    public static UnlockedWith? HowUnlocked(string volumeId) =>
        Keys.TryGetValue(volumeId, out var e) ? e.How : null;

    public static void Forget(string volumeId)
    {
        // The key is zeroed only if this call removed the entry. A concurrent Forget of the same
        // id cannot zero it twice or miss it.
        if (Keys.TryRemove(volumeId, out var e)) CryptographicOperations.ZeroMemory(e.Key);
    }

    public static void Clear()
    {
        // The keys are snapshotted first, so entries can be removed while iterating. An entry
        // added after the snapshot survives Clear.
        foreach (var id in Keys.Keys.ToList()) Forget(id);
    }

    /// <summary>The key ring identity for a BitLocker volume.</summary>
    public static string BitLockerId(Guid volumeId) => $"bitlocker:{volumeId:D}";

    private sealed record Entry(uint Method, byte[] Key, UnlockedWith How, string Detail);
}
