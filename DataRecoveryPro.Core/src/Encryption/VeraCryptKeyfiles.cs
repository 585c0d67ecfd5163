using System.Collections;
using System.Security.Cryptography;

namespace DataRecoveryPro.Core.Encryption;

/// Keyfiles as VeraCrypt applies them: the CRC-32 of each file's bytes is added into one shared
/// pool, and the pool is then added onto the password. The pool is 64 bytes when the password fits
/// in it and 128 bytes otherwise.
public static class VeraCryptKeyfiles
{
    /// VeraCrypt reads at most this much of each file.
    public const int MaxRead = 1024 * 1024;
    /// <summary>
    /// Used when the password is at most 64 bytes. Both sizes are multiples of 4, so the four-byte
    /// write below ends exactly on the pool's end.
    /// </summary>
    private const int LegacyPool = 64;
    private const int Pool = 128;

    private static readonly uint[] CrcTable = BuildCrcTable();

    private static uint[] BuildCrcTable()
    {
        var table = new uint[256];
        for (uint i = 0; i < 256; i++)
        {
            var value = i;
            for (var step = 0; step < 8; step++)
                value = (value & 1) != 0 ? 0xEDB88320u ^ (value >> 1) : value >> 1;
            table[i] = value;
        }
        return table;
    }

    /// The password the volume must be opened with.
    public static byte[] Apply(ReadOnlySpan<byte> password, IReadOnlyList<byte[]> keyfiles)
    {
        // With no keyfiles the password comes back unchanged, never padded to a pool size.
        if (keyfiles.Count == 0)
            return password.ToArray();
        // A 64-byte password uses the 64-byte pool; a 65-byte one uses 128.
        var poolSize = password.Length <= LegacyPool ? LegacyPool : Pool;
        var pool = new byte[poolSize];
        try
        {
            foreach (var file in keyfiles)
            {
                // The CRC starts at all ones and is never finally inverted. Each byte's running
                // value is added to the pool, not just the file's final CRC.
                var crc = uint.MaxValue;
                var at = 0;
                // Bytes past MaxRead are ignored, so two files differing only after 1 MiB give the
                // same pool.
                var count = Math.Min(file.Length, MaxRead);
                for (var index = 0; index < count; index++)
                {
                    crc = CrcTable[(crc ^ file[index]) & 0xFF] ^ (crc >> 8);
                    // The running CRC's four bytes are added most significant first. Byte addition
                    // wraps modulo 256, and every file adds from pool position 0 again.
                    pool[at++] += (byte)(crc >> 24);
                    pool[at++] += (byte)(crc >> 16);
                    pool[at++] += (byte)(crc >> 8);
                    pool[at++] += (byte)crc;
                    if (at >= poolSize)
                        at = 0;
                }
            }
            // The result is at least the pool size: a 10-byte password becomes 64 bytes whose tail
            // is pool bytes only. Password bytes beyond the pool pass through unchanged.
            var mixed = new byte[Math.Max(poolSize, password.Length)];
            password.CopyTo(mixed);
            for (var index = 0; index < poolSize; index++)
                mixed[index] += pool[index];
            return mixed;
        }
        finally
        {
            // The pool is cleared even when a keyfile throws.
            CryptographicOperations.ZeroMemory(pool);
        }
    }

    /// The keyfiles chosen on the command line: each a file, or each file in a folder.
    public static List<byte[]> Load(IEnumerable<string> paths)
    {
        var files = new List<byte[]>();
        try
        {
            foreach (var path in paths)
                if (Directory.Exists(path))
                {
                    // Only a folder's top-level files are used, and hidden ones are skipped. A
                    // folder with only hidden files counts as empty.
                    var entries = new DirectoryInfo(path).EnumerateFiles()
                        .Where(f => (f.Attributes & FileAttributes.Hidden) == 0).ToList();
                    if (entries.Count == 0)
                        throw new KeyfileException(KeyfileProblem.EmptyFolder, path);
                    foreach (var entry in entries)
                        files.Add(ReadOne(entry.FullName));
                }
                else
                    files.Add(ReadOne(path));
            return files;
        }
        catch
        {
            // On any failure, the keyfiles already read are zeroed before the exception
            // propagates.
            foreach (var file in files)
                CryptographicOperations.ZeroMemory(file);
            throw;
        }
    }

    private static byte[] ReadOne(string path)
    {
        try
        {
            // ReadWrite sharing lets a keyfile be read while another program has it open for
            // writing.
            using var input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            // The cast cannot overflow because size is capped at MaxRead, so only the first 1 MiB
            // is read.
            var size = (int)Math.Min(input.Length, MaxRead);
            // An empty keyfile is rejected rather than silently adding nothing to the pool.
            if (size == 0)
                throw new KeyfileException(KeyfileProblem.Empty, path);
            var file = new byte[size];
            // A file that shrinks during the read makes this throw, which surfaces as Unreadable.
            input.ReadExactly(file);
            return file;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            throw new KeyfileException(KeyfileProblem.Unreadable, path, ex);
        }
    }
}

/// <summary>
/// The exception message is the path, so the problem kind must be read from Problem.
/// </summary>
public sealed class KeyfileException(KeyfileProblem problem, string path, Exception? inner = null)
    : Exception(path, inner)
{
    public KeyfileProblem Problem { get; } = problem;
    public string Path { get; } = path;
}

/// What a VeraCrypt volume needs beyond the password: the keyfiles, the PIM and the hash.
public sealed record VeraCryptOptions
{
    /// Negative: the default iteration count with the password as given.
    public int Pim { get; init; } = -1;
    /// null: the default hashes.
    public string? Hash { get; init; }
    public bool TrueCrypt { get; init; } = true;
    public IReadOnlyList<byte[]> Keyfiles { get; init; } = [];
}
