using System.Security.Cryptography;
using DataRecoveryPro.Core.Integrity;

namespace DataRecoveryPro.Core.Tests.Imaging;

public sealed class HashTests
{
    /// <summary>
    /// The Hash screen: a file is hashed with two algorithms in one pass and checked against
    /// values as people paste them; the wrong one is reported as not matching.
    /// </summary>
    [Fact]
    public void A_file_is_hashed_and_a_wrong_value_is_reported_as_a_mismatch()
    {
        using var folder = new TempFolder();
        var bytes = TestDisks.Pattern(5 << 20, 3);
        var path = folder.File("evidence.bin");
        File.WriteAllBytes(path, bytes);

        var result = Hasher.HashFile(path, HashKinds.Sha256 | HashKinds.Md5);

        var sha = Convert.ToHexString(SHA256.HashData(bytes));
        Assert.Equal(bytes.Length, result.Length);
        Assert.Equal(sha.ToLowerInvariant(), result.ValueOf(HashKinds.Sha256));
        // Upper case, byte pairs split by colons, a scheme in front: still the same value.
        var given = "SHA-256: " + string.Join(":", Enumerable.Range(0, 32).Select(i => sha.Substring(i * 2, 2)));
        Assert.Equal(HashMatch.Match, HashVerifier.Check(result, given)!.Result);

        var wrongMd5 = Convert.ToHexStringLower(MD5.HashData(bytes.AsSpan(1)));
        var mismatch = HashVerifier.Check(result, wrongMd5)!;
        Assert.Equal(HashKinds.Md5, mismatch.Kind);
        Assert.Equal(HashMatch.Mismatch, mismatch.Result);
        Assert.Equal(HashMatch.NotComputed, HashVerifier.Check(result, new string('a', 40))!.Result);
        Assert.Null(HashVerifier.Check(result, "not a hash"));

        var report = HashReport.Text(result, [mismatch]);
        Assert.Contains("MD5 (given): DOES NOT MATCH", report);
    }

    /// <summary>
    /// A drive is hashed through its reader; sectors that will not read are hashed as zeros and
    /// listed, so the value is never taken for one over the whole drive.
    /// </summary>
    [Fact]
    public void A_drive_with_unreadable_sectors_is_hashed_as_its_image_would_be()
    {
        var disk = new MemoryDisk(TestDisks.Pattern(6 << 20, 4), 9000, 9001, 12000);

        var result = Hasher.HashReader(disk, HashKinds.Sha1);

        Assert.Equal(Convert.ToHexStringLower(SHA1.HashData(disk.AsImaged())), result.ValueOf(HashKinds.Sha1));
        Assert.Equal(new[] { new ByteRegion(9000 * 512, 1024), new ByteRegion(12000 * 512, 512) }, result.Unreadable);
        Assert.Equal(1536, result.UnreadableBytes);
    }

    /// <summary>A stopped hash has no values: a hash of part of a source is not a hash of it.</summary>
    [Fact]
    public void A_stopped_hash_gives_no_value()
    {
        using var stop = new CancellationTokenSource();
        stop.Cancel();
        var result = Hasher.HashReader(new MemoryDisk(new byte[1 << 20]), HashKinds.Sha256, cancellation: stop.Token);
        Assert.True(result.Cancelled);
        Assert.Empty(result.Values);
        Assert.Contains("No hash is given", HashReport.Text(result, []));
    }
}
