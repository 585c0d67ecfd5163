using System.Security.Cryptography;
using DataRecoveryPro.Core.Integrity;
using DataRecoveryPro.Core.Updates;

namespace DataRecoveryPro.Core.Tests.Licensing;

/// <summary>
/// The update service's safeguards: the signed release manifest, the journal that keeps the
/// customer's files across an install, and going back to the version an update replaced. The
/// signing key is made by the test, as a publisher's would be; the program's own key is untouched.
/// </summary>
public sealed class UpdateTests : IDisposable
{
    private readonly ScratchFolder _folder = new();
    private readonly ECDsa _publisher = ECDsa.Create(ECCurve.NamedCurves.nistP256);

    public void Dispose()
    {
        _publisher.Dispose();
        _folder.Dispose();
    }

    private string SignedInstaller(string version)
    {
        var path = _folder.Combine("DREPro-" + version + ".exe");
        File.WriteAllBytes(path, Enumerable.Range(0, 4096).Select(i => (byte)(i * 7)).ToArray());
        ReleaseSignature.Sign(path, _publisher, ReleaseSignature.ProductName, version, "Test Publisher");
        return path;
    }

    [Fact]
    public void A_manifest_with_a_bad_signature_is_refused()
    {
        var installer = SignedInstaller("2.1.0");
        var manifest = ReleaseManifest.Create(installer, "2.1.0", "https://updates.example/DREPro-2.1.0.exe",
            "Fixes.", _publisher, "Test Publisher");

        using var publicKey = ECDsa.Create();
        publicKey.ImportSubjectPublicKeyInfo(_publisher.ExportSubjectPublicKeyInfo(), out _);
        using var stranger = ECDsa.Create(ECCurve.NamedCurves.nistP256);

        // As published, and after the trip through JSON, it verifies and describes its file.
        var received = ReleaseManifest.FromJson(manifest.ToJson());
        Assert.True(received.IsSignedBy(publicKey));
        Assert.True(received.Describes(installer));

        // Any signed field changed, a signature from another key, or none at all: refused.
        Assert.False((received with { FileUrl = "https://elsewhere.example/DREPro-2.1.0.exe" }).IsSignedBy(publicKey));
        Assert.False((received with { Sha256Hash = new string('0', 64) }).IsSignedBy(publicKey));
        Assert.False(received.IsSignedBy(stranger));
        Assert.False((received with { Signature = "" }).IsSignedBy(publicKey));
        Assert.False((received with { Signature = "not base64!" }).IsSignedBy(publicKey));

        // A file that is not the one described, even of the same size, is not it.
        var altered = File.ReadAllBytes(installer);
        altered[100] ^= 0xFF;
        var copy = _folder.Combine("altered.exe");
        File.WriteAllBytes(copy, altered);
        Assert.False(received.Describes(copy));
    }

    [Fact]
    public void A_manifest_is_only_made_for_a_signed_installer_on_an_https_address()
    {
        var installer = SignedInstaller("2.1.0");
        Assert.Throws<ArgumentException>(() => ReleaseManifest.Create(installer, "2.1.0",
            "http://updates.example/DREPro-2.1.0.exe", "", _publisher, "Test Publisher"));
        Assert.Throws<ArgumentException>(() => ReleaseManifest.Create(installer, "2.1.0",
            "https://updates.example/Other.exe", "", _publisher, "Test Publisher"));
        // Signed for 2.1.0, so not a 2.2.0 release.
        Assert.Throws<InvalidDataException>(() => ReleaseManifest.Create(installer, "2.2.0",
            "https://updates.example/DREPro-2.1.0.exe", "", _publisher, "Test Publisher"));

        var unsigned = _folder.Combine("DREPro-3.0.0.exe");
        File.WriteAllBytes(unsigned, new byte[512]);
        Assert.Throws<InvalidDataException>(() => ReleaseManifest.Create(unsigned, "3.0.0",
            "https://updates.example/DREPro-3.0.0.exe", "", _publisher, "Test Publisher"));
    }

    [Fact]
    public void The_journal_puts_back_what_an_install_lost_and_tells_a_finished_update_from_one_that_did_not_take()
    {
        var data = _folder.Combine("data");
        Directory.CreateDirectory(data);
        File.WriteAllText(Path.Combine(data, "settings.json"), "{\"theme\":\"dark\"}");
        File.WriteAllBytes(Path.Combine(data, "license.dat"), [1, 2, 3]);
        File.WriteAllText(Path.Combine(data, "sessions.json"), "[]");

        var journal = new UpdateJournal(data);
        var pending = journal.Begin(new Version(2, 0, 0), new Version(2, 1, 0));
        Assert.Equal(new[] { "settings.json", "license.dat", "sessions.json" }, pending.Files);

        // The installer emptied the licence and removed the settings; the sessions it left alone
        // but changed.
        File.WriteAllBytes(Path.Combine(data, "license.dat"), []);
        File.Delete(Path.Combine(data, "settings.json"));
        File.WriteAllText(Path.Combine(data, "sessions.json"), "[1]");

        var result = journal.Reconcile(new Version(2, 1));
        Assert.Equal(UpdateReconcileOutcome.Installed, result.Outcome);
        Assert.Equal(new[] { "settings.json", "license.dat" }, result.Restored);
        Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(Path.Combine(data, "license.dat")));
        Assert.Equal("[1]", File.ReadAllText(Path.Combine(data, "sessions.json")));
        // Acted on once only.
        Assert.Equal(UpdateReconcileOutcome.NothingPending, journal.Reconcile(new Version(2, 1, 0)).Outcome);

        // Cancelled before the installer ran: nothing pending.
        journal.Begin(new Version(2, 0, 0), new Version(2, 1, 0), new DateTime(2030, 1, 1, 0, 0, 0, DateTimeKind.Utc));
        journal.Cancel();
        Assert.Equal(UpdateReconcileOutcome.NothingPending, journal.Reconcile(new Version(2, 0, 0)).Outcome);

        // Still the old version on the next start: the update did not take.
        journal.Begin(new Version(2, 0, 0), new Version(2, 1, 0), new DateTime(2030, 1, 2, 0, 0, 0, DateTimeKind.Utc));
        Assert.Equal(UpdateReconcileOutcome.NotInstalled, journal.Reconcile(new Version(2, 0, 0)).Outcome);

        // Only the newest two backups are kept.
        Assert.Equal(2, Directory.GetDirectories(Path.Combine(data, "UpdateBackup")).Length);
    }

    [Fact]
    public void The_journal_restores_only_its_own_files_inside_the_data_folder()
    {
        var data = _folder.Combine("data");
        var backup = _folder.Combine("backup");
        Directory.CreateDirectory(data);
        Directory.CreateDirectory(backup);
        File.WriteAllText(Path.Combine(backup, "settings.json"), "kept");
        File.WriteAllText(Path.Combine(backup, "evil.json"), "x");
        // A record on disk that names a file outside the kept set and a path out of the folder.
        File.WriteAllText(Path.Combine(data, "pending-update.json"), System.Text.Json.JsonSerializer.Serialize(
            new PendingUpdate("2.0.0", "2.1.0", DateTime.UtcNow, backup, ["settings.json", "evil.json", "../settings.json"])));

        var result = new UpdateJournal(data).Reconcile(new Version(2, 1, 0));

        Assert.Equal(new[] { "settings.json" }, result.Restored);
        Assert.False(File.Exists(Path.Combine(data, "evil.json")));
        Assert.False(File.Exists(Path.Combine(_folder.Path, "settings.json")));
    }

    [Fact]
    public void Going_back_swaps_in_the_previous_program_and_keeps_the_replaced_one()
    {
        var program = _folder.Combine("DREPro.exe");
        var previousFolder = _folder.Combine(ProgramRollback.FolderName);
        Directory.CreateDirectory(previousFolder);
        File.WriteAllText(program, "version 2.0.0");
        File.WriteAllText(Path.Combine(previousFolder, "DREPro.exe"), "version 1.9.0");
        File.WriteAllText(Path.Combine(previousFolder, ProgramRollback.VersionFileName), "1.9");

        var previous = ProgramRollback.Find(program);
        Assert.NotNull(previous);
        Assert.Equal("1.9.0", previous!.VersionText);
        Assert.True(ProgramRollback.CanGoBack(previous, new Version(2, 0, 0)));
        // Never "back" to the build already installed, or forward.
        Assert.False(ProgramRollback.CanGoBack(previous, new Version(1, 9, 0, 0)));
        Assert.False(ProgramRollback.CanGoBack(previous, new Version(1, 8)));

        ProgramRollback.SwapIn(program, previous, new Version(2, 0, 0));

        Assert.Equal("version 1.9.0", File.ReadAllText(program));
        var kept = ProgramRollback.Find(program);
        Assert.Equal("2.0.0", kept!.VersionText);
        Assert.Equal("version 2.0.0", File.ReadAllText(kept.ExePath));
        Assert.False(File.Exists(program + ".incoming"));
    }
}
