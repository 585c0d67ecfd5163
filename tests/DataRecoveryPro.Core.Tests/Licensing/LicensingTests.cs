using System.Net;
using DataRecoveryPro.Core.Licensing;
using DataRecoveryPro.Stubs.LicenseServer;

namespace DataRecoveryPro.Core.Tests.Licensing;

/// <summary>
/// The Licence screen's jobs against the licensing server's stand-in on this machine, which
/// refuses every licence. The licence check stays in force: nothing here makes or accepts a key.
/// </summary>
[Collection(LicenseServerCollection.Name)]
public sealed class LicensingTests : IDisposable
{
    /// <summary>A machine id as the manager uses one: 64 hex digits.</summary>
    private const string Fingerprint = "0123456789ABCDEF0123456789ABCDEF0123456789ABCDEF0123456789ABCDEF";

    private readonly ScratchFolder _folder = new();
    private readonly LicenseServerStandIn _server = new();
    private readonly string _savedUrl = LicenseManager.DefaultServerUrl;

    public LicensingTests()
    {
        LicenseManager.DefaultServerUrl = _server.BaseUrl;
    }

    public void Dispose()
    {
        LicenseManager.DefaultServerUrl = _savedUrl;
        _server.Dispose();
        _folder.Dispose();
    }

    private LicenseManager NewManager() => new(_folder.Combine("user"), _folder.Combine("shared"), fingerprint: Fingerprint);

    [Fact]
    public async Task Online_activation_is_refused_and_the_servers_refusal_is_shown()
    {
        var manager = NewManager();
        var changes = 0;
        manager.LicenseChanged += _ => changes++;

        Assert.True(await manager.CanReachServerAsync());
        var result = await manager.ActivateAsync(licenseKey: "DRE-TEST-KEY-9Z7Q");

        Assert.False(result.Success);
        Assert.Equal(LicenseFailure.InvalidKey, result.Failure);
        Assert.Contains("ending 9Z7Q is not accepted", result.Message);
        // The server was asked with this computer's id, and nothing changed here.
        var asked = Assert.Single(_server.Requests, r => r.Path == "/api/licensing/activate");
        Assert.Equal(Fingerprint, asked.Json!["hardware_id"]!.ToString());
        Assert.False(manager.Current.IsActivated);
        Assert.Equal("", manager.Current.LicenseKey);
        Assert.Equal(0, changes);

        // A new manager on the same folders finds no licence either.
        Assert.False(NewManager().Current.IsActivated);
    }

    [Fact]
    public async Task Check_in_and_deactivation_without_a_licence_ask_no_server()
    {
        var manager = NewManager();

        var checkIn = await manager.ValidateAsync();
        var release = await manager.DeactivateAsync();

        Assert.False(checkIn.Success);
        Assert.Equal(LicenseFailure.MissingKey, checkIn.Failure);
        Assert.True(release.Success);
        Assert.Null(manager.DeactivateOffline());
        Assert.Empty(manager.RecentDeactivations);
        Assert.DoesNotContain(_server.Requests, r => r.Path.StartsWith("/api/licensing/"));
    }

    [Fact]
    public void Offline_activation_gives_a_machine_code_and_refuses_keys_that_do_not_answer_it()
    {
        var manager = NewManager();

        var code = manager.GetMachineCode();
        // Asking again gives the same code until a fresh one is asked for.
        Assert.Equal(code, manager.GetMachineCode());
        var fresh = manager.GetMachineCode(fresh: true);
        Assert.NotEqual(code, fresh);

        var decoded = LicenseCodes.DecodeMachineCode(fresh);
        Assert.Equal(Fingerprint, decoded.FingerprintHex);
        Assert.Equal(16, decoded.RequestId.Length);

        Assert.Equal(LicenseFailure.MissingKey, manager.ActivateWithKey("  ").Failure);
        // A machine code pasted where the key goes is not a key.
        Assert.Equal(LicenseFailure.InvalidResponseFile, manager.ActivateWithKey(code).Failure);
        Assert.Equal(LicenseFailure.InvalidResponseFile, manager.ActivateWithKey("not a key at all!").Failure);
        Assert.False(manager.Current.IsActivated);
    }

    [Fact]
    public void Without_a_licence_the_gate_locks_what_needs_one()
    {
        var manager = NewManager();
        var gate = new FeatureGate(() => manager.Current);

        Assert.False(gate.IsLicensed);
        Assert.True(gate.IsDemo);
        Assert.True(gate.WatermarksPreview);
        Assert.Null(gate.Edition);

        // Scanning, looking and previewing are free; saving recovered files and everything of the
        // paid editions is locked.
        Assert.True(gate.Allows(ProductFeature.Scan));
        Assert.True(gate.Allows(ProductFeature.Preview));
        Assert.False(gate.Allows(ProductFeature.RecoverFiles));
        Assert.False(gate.Allows(ProductFeature.SaveScanFile));
        Assert.False(gate.Allows(ProductFeature.DiskImaging));
        Assert.False(gate.Allows(ProductFeature.Raid));
        Assert.False(gate.Allows(ProductFeature.DeviceFeedback));

        var recover = gate.Locked(ProductFeature.RecoverFiles);
        Assert.Equal("Recovering Files Needs A Licence", recover.Title);
        Assert.True(recover.InEvaluation);
        Assert.Equal(FeatureGate.LockedAdvice, recover.Advice);
        Assert.Equal(Edition.Enterprise, gate.Locked(ProductFeature.DiskClone).Needed);
        Assert.Equal(Edition.Professional, gate.Locked(ProductFeature.DriveHealth).Needed);

        // A licence lookup that fails counts as no licence.
        var broken = new FeatureGate(() => throw new IOException("store unreadable"));
        Assert.False(broken.Allows(ProductFeature.RecoverFiles));
    }

    [Theory]
    // The seat-limit wording wins even when the message also says "invalid" or "not found".
    [InlineData(HttpStatusCode.BadRequest, "Invalid request: activation limit reached", LicenseFailure.ActivationLimitReached)]
    [InlineData(HttpStatusCode.NotFound, "Licence already active on another computer", LicenseFailure.ActivationLimitReached)]
    [InlineData(HttpStatusCode.Forbidden, "A different licence is active on this machine", LicenseFailure.OtherLicenceOnMachine)]
    [InlineData(HttpStatusCode.Forbidden, "This licence has expired", LicenseFailure.Expired)]
    [InlineData(HttpStatusCode.Forbidden, "Licence revoked by the administrator", LicenseFailure.Suspended)]
    // The status decides only when no phrase matches.
    [InlineData(HttpStatusCode.Unauthorized, "No.", LicenseFailure.InvalidKey)]
    [InlineData(HttpStatusCode.InternalServerError, "Database down", LicenseFailure.ServerError)]
    public void A_refusal_is_classified_by_its_wording_first(HttpStatusCode status, string detail, LicenseFailure expected)
    {
        Assert.Equal(expected, LicenseManager.Classify(status, detail));
    }

    [Fact]
    public void A_mistyped_code_fails_locally_and_a_retyped_one_still_reads()
    {
        var code = LicenseCodes.EncodeMachineCode(Fingerprint, new byte[16], new DateTime(2025, 3, 1, 0, 0, 0, DateTimeKind.Utc), "PC-1");

        // Case, spaces and the easy look-alikes are forgiven.
        var retyped = code.ToLowerInvariant().Replace("-", " ").Replace('0', 'O').Replace('1', 'l');
        Assert.Equal("PC-1", LicenseCodes.DecodeMachineCode(retyped).MachineName);

        // One character changed is caught by the checksum, not read as another code.
        var chars = code.ToCharArray();
        var at = code.IndexOf('-') + 1;
        chars[at] = chars[at] == '2' ? '3' : '2';
        var typo = Assert.Throws<LicenseCryptoException>(() => LicenseCodes.DecodeMachineCode(new string(chars)));
        Assert.Equal(LicenseFailure.InvalidResponseFile, typo.Failure);
        Assert.Contains("mistyped", typo.Message);
    }

    [Fact]
    public void A_deactivation_code_proves_itself_only_with_the_activations_secret()
    {
        var secret = Enumerable.Range(1, 16).Select(i => (byte)i).ToArray();
        var at = new DateTime(2025, 6, 1, 12, 0, 0, DateTimeKind.Utc);
        var code = LicenseCodes.EncodeDeactivationCode(Fingerprint, "KEY-1234", at, secret);

        var opened = LicenseCodes.OpenDeactivationCode(code, (key, fingerprint) =>
        {
            Assert.Equal("KEY-1234", key);
            Assert.Equal(Fingerprint, fingerprint);
            return secret;
        });
        Assert.Equal(at, opened.DeactivatedAtUtc);

        var other = Assert.Throws<LicenseCryptoException>(() => LicenseCodes.OpenDeactivationCode(code, (_, _) => new byte[16]));
        Assert.Equal(LicenseFailure.SignatureInvalid, other.Failure);
    }
}

/// <summary>Tests that point the program's server setting at a stand-in run one at a time.</summary>
[CollectionDefinition(Name, DisableParallelization = true)]
public sealed class LicenseServerCollection
{
    public const string Name = "licensing server setting";
}
