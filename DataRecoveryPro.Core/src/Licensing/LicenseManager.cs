/*
 * Keeps this computer's licence state by loading a signed activation grant from LicenseStore,
 * verifying it for the machine fingerprint and the request id saved with it, and exposing the
 * result as Current. Online activation and check-in post to the licensing server, and each hands
 * the signed key that comes back to Adopt, which verifies it, saves it and raises LicenseChanged.
 * Offline activation pairs a pasted key with a machine code remembered in machine-codes.json,
 * matching on a request-id prefix. Online and offline deactivation both tombstone the key through
 * Bury and then reset to the free licence through RemoveLocalLicence. A clock high-water mark,
 * kept both in the stored licence and in the store, holds time-limited grants while the clock is
 * set back.
 */
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using DataRecoveryPro.Core.Diagnostics;

namespace DataRecoveryPro.Core.Licensing;

public sealed class LicenseManager
{
    /// <summary>
    /// Lazy defers building the default manager, with its hardware read and integrity check, until
    /// Instance is first read. Lazy's default mode makes that first construction thread-safe, so
    /// concurrent first readers share one object.
    /// </summary>
    static readonly Lazy<LicenseManager> _instance = new(() => new LicenseManager());

    public static LicenseManager Instance => _instance.Value;

    /// <summary>The licensing server.</summary>
    public static string DefaultServerUrl { get; set; } = "https://licensing.example";

    /// <summary>
    /// Sent as app_version in activation and check-in bodies, and stays empty unless the host sets
    /// it before those calls.
    /// </summary>
    public static string ProductVersion { get; set; } = "";

    /// <summary>Status shown while the licence waits for an online check-in.</summary>
    public const string CheckInStatus = "checkin";

    /// <summary>
    /// A single client serves every server call. Its 20-second timeout surfaces as
    /// TaskCanceledException, which the activation and check-in handlers report as the server not
    /// answering in time.
    /// </summary>
    static readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(20) };

    /// <summary>
    /// How long a machine code stays valid. Long enough to email one in and wait for a reply;
    /// short enough that a leaked code cannot be hoarded and replayed months later.
    /// </summary>
    public static readonly TimeSpan RequestLifetime = TimeSpan.FromDays(30);

    /// <summary>How far a key's issue time may lie ahead of this computer's clock.</summary>
    static readonly TimeSpan ClockTolerance = TimeSpan.FromHours(12);

    /// <summary>If the clock has run backwards further than this since we last saw it, hold the licence until it is corrected.</summary>
    static readonly TimeSpan RollbackTolerance = TimeSpan.FromHours(48);

    /// <summary>
    /// _store and _fingerprint are not readonly because LoadWithOtherDisk swaps both while trying
    /// other hardware IDs during construction.
    /// </summary>
    LicenseStore _store;
    readonly string _folder;
    readonly string _pendingPath;
    readonly string _deactivationsPath;
    string _fingerprint;
    /// <summary>
    /// Optional, and passed unchanged to every LicenseCodes.OpenActivationKey call.
    /// </summary>
    readonly ECDsa? _verifier;

    /// <summary>
    /// Starts as a verified grant or LicenseInfo.DefaultFree, and every removal resets it to
    /// DefaultFree, so it is never null.
    /// </summary>
    LicenseInfo _current;
    /// <summary>
    /// _stored and _grant are set together whenever a grant verifies (LoadVerified or Adopt) and
    /// are cleared together by RemoveLocalLicence. DeactivateOffline and Bury depend on them.
    /// </summary>
    StoredLicence? _stored;
    LicenseCodes.ActivationGrant? _grant;

    /// <summary>
    /// Raised synchronously after Adopt installs a grant and after RemoveLocalLicence. It is not
    /// raised during construction, so a subscriber must read Current once itself.
    /// </summary>
    public event Action<LicenseInfo>? LicenseChanged;

    public LicenseInfo Current => _current;

    public LicenseManager()
        : this(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                            "DataRecoveryPro"),
               Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                            "DataRecoveryPro"),
               useRegistry: true)
    {
        // Runs only on the parameterless path, after the delegated constructor has already loaded
        // the licence.
        Integrity.ProgramIntegrity.StartCheck();
    }

    /// <param name="folder">Per-user state: pending machine codes and the deactivation record.</param>
    /// <param name="sharedFolder">A further folder the licence store keeps the grant in.</param>
    /// <param name="useRegistry">Also keep the grant in the Windows registry.</param>
    /// <param name="fingerprint">Overrides the machine ID.</param>
    public LicenseManager(string folder, string? sharedFolder = null,
                          bool useRegistry = false,
                          string? fingerprint = null,
                          ECDsa? verifier = null)
    {
        // CreateDirectory does nothing when the folder exists, so the pending-code and
        // deactivation files can later be written without a check.
        Directory.CreateDirectory(folder);
        _folder = folder;
        _pendingPath = Path.Combine(folder, "machine-codes.json");
        _deactivationsPath = Path.Combine(folder, "deactivations.json");
        // Upper-casing gives one form of the fingerprint whatever case the source used. That same
        // form goes into the store, the server requests and the encoded codes.
        _fingerprint = (fingerprint ?? HardwareId.Get()).ToUpperInvariant();
        _verifier = verifier;
        _store = new LicenseStore(folder, _fingerprint, sharedFolder, useRegistry);

        // The older install's file is only read here. ValidateAsync later activates its key online
        // and deletes the file once that succeeds.
        var legacyPath = Path.Combine(folder, "license.json");
        LegacyKey = ReadLegacyKey(legacyPath);
        // Fallback order: first the grant for the primary ID, then the other hardware IDs, but
        // only when no fingerprint override was given, and otherwise the free licence.
        _current = LoadVerified()
                   ?? (fingerprint is null ? LoadWithOtherDisk(folder, sharedFolder, useRegistry) : null)
                   ?? LicenseInfo.DefaultFree;
    }

    /// <summary>
    /// The grant is bound to one of this machine's several hardware IDs, and which one is listed
    /// first is not something that should decide it. The other readings get one chance each,
    /// and the first that matches is adopted instead.
    /// </summary>
    LicenseInfo? LoadWithOtherDisk(string folder, string? sharedFolder, bool useRegistry)
    {
        // The primary fingerprint and store are saved so they can be put back if no other ID
        // yields a verified grant.
        var original = _fingerprint;
        var store = _store;
        // Each remaining candidate gets a store of its own. One with nothing saved is passed over
        // before any verification is tried.
        foreach (var id in HardwareId.Candidates().Skip(1))
        {
            _fingerprint = id.ToUpperInvariant();
            _store = new LicenseStore(folder, _fingerprint, sharedFolder, useRegistry);
            if (_store.Load() is null) continue;
            // On success _fingerprint and _store stay on the adopted ID, so MachineFingerprint,
            // later requests and encoded codes all use it from then on.
            var adopted = LoadVerified();
            if (adopted is not null)
            {
                AuditLog.Info("licensing", "The licence matched this computer with another of its disks listed first.");
                return adopted;
            }
        }
        // No candidate produced a verified grant, so the constructor's own ID and store are
        // restored.
        _fingerprint = original;
        _store = store;
        return null;
    }

    /// <summary>The key this computer is running with.</summary>
    public string MachineFingerprint => _fingerprint;

    /// <summary>A shorter form of <see cref="MachineFingerprint"/> for display.</summary>
    public string HardwareIdText =>
        string.Join("-", Enumerable.Range(0, 4).Select(i => _fingerprint.Substring(i * 4, 4)));

    public string? LegacyKey { get; private set; }

    /// <summary>
    /// Returns the grant stored on this machine, or null when there is none or it does not verify
    /// for it. Making it verify for a different key means forging a signature, not editing a line.
    /// </summary>
    LicenseInfo? LoadVerified()
    {
        // The store reading returns null when nothing is saved. An empty activation key is treated
        // the same way.
        var stored = _store.Load();
        if (stored is null || stored.ActivationKey.Length == 0) return null;

        // A tombstone is written by Bury on both deactivation paths. Deleting the store here also
        // stops the same copy from being checked again on the next start.
        if (_store.IsBuried(stored.ActivationKey))
        {
            // Deactivation is the licence being returned: a key that comes back must not
            // quietly re-activate.
            AuditLog.Warning("licensing", "A licence that was deactivated on this computer was put back. It is not used.");
            _store.Delete();
            return null;
        }

        LicenseCodes.ActivationGrant grant;
        try
        {
            // RequestId is stored as hex. A malformed value raises FormatException, which is
            // caught below together with the signature and crypto failures, so a bad stored grant
            // is ignored instead of failing construction.
            grant = LicenseCodes.OpenActivationKey(stored.ActivationKey,
                _fingerprint, Convert.FromHexString(stored.RequestId), _verifier);
        }
        catch (Exception ex) when (ex is LicenseCryptoException or FormatException or CryptographicException)
        {
            AuditLog.Warning("licensing", "The stored licence did not verify for this computer and is not used: " + ex.Message);
            return null;
        }
        // A grant that is not active, such as the release kind that Adopt refuses, is dropped here
        // without a log entry.
        if (!grant.IsActive)
            return null;

        // These are assigned before the clock checks, so even a grant held for the clock or a
        // check-in still allows DeactivateOffline and Bury to work.
        _stored = stored;
        _grant = grant;
        var info = InfoFrom(grant, stored);

        var now = DateTime.UtcNow;
        // The later of the two marks is used. For example, if the mark is day 10 at noon and the
        // clock now reads day 8 at 11:00, now is 49 hours behind, past the 48-hour tolerance, so a
        // time-limited grant gets status "clock".
        var clockMark = stored.HighWaterUtc > _store.ClockMark() ? stored.HighWaterUtc : _store.ClockMark();

        // Only grants with an expiry or a sync deadline are held. A grant with neither depends on
        // no date. Returning here skips the check-in test.
        if ((grant.ExpiresAtUtc ?? grant.NextSyncDueUtc) is not null && now < clockMark - RollbackTolerance)
        {
            AuditLog.Warning("licensing", $"This computer's clock is behind the last time it showed ({clockMark:u}). The licence waits until it is corrected.");
            info.Status = "clock";
            return info;
        }

        // The high-water mark only ever moves forward, so an earlier reading within tolerance
        // leaves it as it is.
        if (now > stored.HighWaterUtc)
        {
            stored.HighWaterUtc = now;
            TrySave(stored);
        }
        // The store's separate mark is given the current time as well, which keeps both records in
        // step.
        _store.RaiseClockMark(now);

        // A missed sync deadline keeps the grant's details but replaces "active" with the check-in
        // status until ValidateAsync adopts a fresh key.
        if (grant.NextSyncDueUtc is { } due && now > due)
        {
            AuditLog.Warning("licensing", $"The licence was due to be confirmed online by {due:u}. It waits for a check-in.");
            info.Status = CheckInStatus;
        }
        return info;
    }

    /// <summary>
    /// Plan falls back to "Professional" when the grant leaves it blank, but PlanName falls back to
    /// the grant's raw Plan, so both come out empty when the grant carries neither. TotalUnits
    /// simply mirrors MaxActivations.
    /// </summary>
    static LicenseInfo InfoFrom(LicenseCodes.ActivationGrant grant, StoredLicence stored) => new()
    {
        LicenseKey = grant.LicenseKey,
        Plan = grant.Plan.Length > 0 ? grant.Plan : "Professional",
        PlanName = grant.PlanName.Length > 0 ? grant.PlanName : grant.Plan,
        Status = "active",
        LicensedTo = grant.LicensedTo,
        LicensedToEmail = stored.LicensedToEmail,
        ExpiresAt = grant.ExpiresAtUtc,
        ActivatedAt = stored.ActivatedAtUtc,
        CheckedAt = stored.CheckedAtUtc,
        MaxActivations = grant.MaxActivations,
        ActiveActivations = grant.ActiveActivations,
        TotalUnits = grant.MaxActivations,
        NextSyncDueAt = grant.NextSyncDueUtc,
        ServerUrl = stored.ServerUrl,
        ActivationMethod = stored.Method,
    };

    /// <summary>
    /// Save failures are only logged. The caller goes on with the in-memory high-water value, and
    /// the store keeps its previous copy.
    /// </summary>
    void TrySave(StoredLicence stored)
    {
        try { _store.Save(stored); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or CryptographicException)
        {
            AuditLog.Warning("licensing", "The licence could not be saved: " + ex.Message);
        }
    }

    /// <summary>
    /// Verifies a key the server sent back and, if it checks out for this machine and
    /// <paramref name="requestId"/>, keeps it.
    /// </summary>
    LicenseActivationResult Adopt(string activationKey, byte[] requestId,
                                  string method, string serverUrl, string email)
    {
        LicenseCodes.ActivationGrant grant;
        try
        {
            // Verification binds the key to this machine's fingerprint and to the request id that
            // was sent, so a key issued for another request or computer throws here.
            grant = LicenseCodes.OpenActivationKey(activationKey, _fingerprint, requestId, _verifier);
        }
        catch (LicenseCryptoException ex)
        {
            AuditLog.Warning("licensing", $"Activation key refused ({ex.Failure}): {ex.Message}");
            return LicenseActivationResult.Fail(ex.Failure, PlainError.For(ex));
        }

        if (!grant.IsActive)
            return LicenseActivationResult.Fail(LicenseFailure.WrongKindOfResponse,
                "This key releases a licence; it does not activate one.");

        // Allow the key to be stamped slightly ahead for clock skew between the server and
        // this machine, but not by more.
        if (grant.IssuedAtUtc > DateTime.UtcNow + ClockTolerance)
            return LicenseActivationResult.Fail(LicenseFailure.ClockAhead,
                "This key is dated in the future. Check this computer's date and time, then try again.");

        // An expiry exactly equal to now already counts as expired.
        if (grant.ExpiresAtUtc is { } expires && expires <= DateTime.UtcNow)
            return LicenseActivationResult.Fail(LicenseFailure.Expired,
                $"This licence expired on {expires.ToLocalTime():dd MMM yyyy}. Renew it in your account, then activate again.");

        // Taking the maximum of these four times means the new mark never falls below any time
        // already seen. The key's own issue time counts too: if it is 5 hours ahead, the mark
        // starts 5 hours ahead.
        var clockMark = new[] { DateTime.UtcNow, grant.IssuedAtUtc,
                                 _stored?.HighWaterUtc ?? DateTime.MinValue, _store.ClockMark() }.Max();

        var stored = new StoredLicence
        {
            ActivationKey = activationKey.Trim(),
            RequestId = Convert.ToHexString(requestId),
            Method = method,
            ServerUrl = serverUrl,
            LicensedToEmail = email,
            ActivatedAtUtc = _stored is not null
                             && string.Equals(_grant?.LicenseKey, grant.LicenseKey, StringComparison.OrdinalIgnoreCase)
                ? _stored.ActivatedAtUtc
                : DateTime.UtcNow,
            CheckedAtUtc = DateTime.UtcNow,
            HighWaterUtc = clockMark,
        };

        // The key is saved before memory is touched, so a failed save returns Fail with _current,
        // _stored and _grant unchanged.
        try { _store.Save(stored); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or CryptographicException)
        {
            return LicenseActivationResult.Fail(LicenseFailure.FileError,
                "The licence could not be saved on this computer: " + PlainError.For(ex));
        }
        _store.RaiseClockMark(clockMark);

        // hadThisOne tells the caller whether this adoption renewed the licence already active
        // rather than installing a new one.
        var hadLicence = _current.IsActivated;
        var hadThisOne = hadLicence
                         && string.Equals(_current.LicenseKey, grant.LicenseKey, StringComparison.OrdinalIgnoreCase);
        _stored = stored;
        _grant = grant;
        _current = InfoFrom(grant, stored);
        // This is the same rollback test as in LoadVerified. Because clockMark includes now, and
        // the issue time can be at most 12 hours ahead, only a stored mark more than 48 hours in
        // the future can trigger it.
        if ((grant.ExpiresAtUtc ?? grant.NextSyncDueUtc) is not null
            && DateTime.UtcNow < clockMark - RollbackTolerance)
        {
            _current.Status = "clock";
        }

        // Once any grant is adopted, the older install's key is no longer offered for migration.
        // Its file is left in place.
        LegacyKey = null;
        LicenseChanged?.Invoke(_current);

        AuditLog.Info("licensing", $"Activated {method}: {_current.PlanName}, key {_current.MaskedKey}.");
        return LicenseActivationResult.Ok(_current, "Activated as " + _current.PlanName + ".", hadThisOne);
    }

    // ------------------------------------------------------------- activating

    /// <summary>
    /// Whether the licensing server can be reached from this machine. Probes the build-time
    /// server, not the locally stored one.
    /// </summary>
    public async Task<bool> CanReachServerAsync(CancellationToken cancellation = default)
    {
        try
        {
            // The linked token ends the probe when the caller cancels or after 6 seconds,
            // whichever comes first, well inside the client's 20-second timeout.
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
            timeout.CancelAfter(TimeSpan.FromSeconds(6));
            using var response = await _http.GetAsync($"{DefaultServerUrl.TrimEnd('/')}/api/health", timeout.Token);
            return response.IsSuccessStatusCode;
        }
        catch { return false; }
    }

    /// <summary>
    /// Activates without an email address.
    /// </summary>
    public Task<LicenseActivationResult> ActivateAsync(string licenseKey, string? serverUrl = null)
        => ActivateAsync(licenseKey, null, serverUrl);

    public async Task<LicenseActivationResult> ActivateAsync(string licenseKey, string? email, string? serverUrl)
    {
        // A null key becomes empty and is refused below with MissingKey.
        licenseKey = licenseKey?.Trim() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(licenseKey))
            return LicenseActivationResult.Fail(LicenseFailure.MissingKey, "Paste your licence key to activate.");

        // An explicit server URL is kept as the stored licence's ServerUrl, so later check-ins and
        // deactivations go back to that server.
        var baseUri = string.IsNullOrWhiteSpace(serverUrl)
            ? DefaultServerUrl.TrimEnd('/') : serverUrl.TrimEnd('/');
        var masked = LicenseInfo.Mask(licenseKey);

        // Sixteen fresh random bytes identify this request. The returned key must be bound to
        // them, or Adopt refuses it.
        var requestId = RandomNumberGenerator.GetBytes(16);
        try
        {
            // Hardware details are collected on the thread pool so the caller's thread is not held
            // while they are read.
            var details = await Task.Run(SystemDetails.Collect);
            var response = await _http.PostAsJsonAsync($"{baseUri}/api/licensing/activate", new
            {
                license_key = licenseKey,
                hardware_id = _fingerprint,
                hardware_fingerprint = _fingerprint,
                request_id = Convert.ToHexString(requestId),
                machine_name = Environment.MachineName,
                os = details.OperatingSystem,
                app_version = ProductVersion,
                email = email?.Trim() ?? "",
                cpu = details.Cpu,
                ram_gb = details.RamGb,
                motherboard = details.Motherboard,
                gpu = details.Gpu,
                extra = details.ExtraNow(),
            });
            var content = await response.Content.ReadAsStringAsync();

            if (!response.IsSuccessStatusCode)
            {
                // The refusal text comes from the JSON "detail" or "message" field. When neither
                // exists the generic text is used, for example "(HTTP 403)" for a forbidden reply.
                var reason = ReadDetail(content) ?? $"The licence server refused the activation (HTTP {(int)response.StatusCode}).";
                var failure = Classify(response.StatusCode, reason);
                AuditLog.Warning("licensing", $"Activation of {masked} refused ({failure}): {reason}");
                return LicenseActivationResult.Fail(failure, reason, response.StatusCode.ToString());
            }

            var data = JsonNode.Parse(content);
            var key = data?["activationKey"]?.ToString();
            // A successful reply without a signed key is refused, because only a verified key is
            // ever stored.
            if (string.IsNullOrEmpty(key))
            {
                AuditLog.Warning("licensing", $"Activation of {masked}: the server answered without a signed key.");
                return LicenseActivationResult.Fail(LicenseFailure.ServerError,
                    "The licence server accepted the key but did not send a signed licence, so this computer cannot trust it. The server needs updating — contact support.");
            }
            // data cannot be null here, since the key was just read from it.
            var emailOut = data!["licensedToEmail"]?.ToString() ?? "";
            return Adopt(key, requestId, "online", baseUri, emailOut);
        }
        catch (HttpRequestException ex)
        {
            AuditLog.Warning("licensing", $"Licence server unreachable during activation: {ex.Message}");
            return LicenseActivationResult.Fail(LicenseFailure.InternetUnavailable,
                "The licence server could not be reached. Check this computer's internet connection, or use offline activation.");
        }
        catch (TaskCanceledException)
        {
            AuditLog.Warning("licensing", "Licence server did not answer in time during activation.");
            return LicenseActivationResult.Fail(LicenseFailure.InternetUnavailable,
                "The licence server did not answer in time. Check the internet connection and try again, or use offline activation.");
        }
        catch (JsonException)
        {
            return LicenseActivationResult.Fail(LicenseFailure.ServerError,
                "The licence server sent a reply this version cannot read.");
        }
    }

    /// <summary>
    /// Checks in: asks the server that granted the licence to confirm it, and keeps the fresh
    /// signed key it sends back (which moves the next check-in date on). A key from an older
    /// install is activated the same way and its file then removed. A refusal is reported and
    /// changes nothing here; an unreachable server leaves the stored licence as it is.
    /// </summary>
    public async Task<LicenseActivationResult> ValidateAsync()
    {
        // With no current key, the only thing left to confirm is an older install's key, which
        // goes through full online activation.
        if (string.IsNullOrWhiteSpace(_current.LicenseKey))
        {
            if (LegacyKey is null)
                return LicenseActivationResult.Fail(LicenseFailure.MissingKey, "There is no licence on this computer to confirm.");
            var migrated = await ActivateAsync(LegacyKey);
            // The legacy file is deleted only after a successful migration, so a failed attempt
            // can be retried on a later call.
            if (migrated.Success) TryDeleteLegacy();
            return migrated;
        }

        var masked = _current.MaskedKey;
        // A check-in goes to the server that granted the licence, falling back to the default
        // server.
        var base_ = (_stored?.ServerUrl ?? DefaultServerUrl).TrimEnd('/');
        // Each check-in uses a fresh request id, and the new key has to be bound to it just as on
        // first activation.
        var requestId = RandomNumberGenerator.GetBytes(16);
        try
        {
            var response = await _http.PostAsJsonAsync($"{base_}/api/licensing/validate", new
            {
                license_key = _current.LicenseKey,
                hardware_id = _fingerprint,
                hardware_fingerprint = _fingerprint,
                request_id = Convert.ToHexString(requestId),
                app_version = ProductVersion,
            });
            var content = await response.Content.ReadAsStringAsync();

            // A refusal only reports the reason. The stored licence and Current stay as they were.
            if (!response.IsSuccessStatusCode)
            {
                var reason = ReadDetail(content) ?? $"The licence server refused the check-in (HTTP {(int)response.StatusCode}).";
                var failure = Classify(response.StatusCode, reason);
                AuditLog.Warning("licensing", $"Check-in of {masked} refused ({failure}): {reason}");
                return LicenseActivationResult.Fail(failure, reason, response.StatusCode.ToString());
            }

            var data = JsonNode.Parse(content);
            var key = data?["activationKey"]?.ToString();
            if (string.IsNullOrEmpty(key))
                return StoredOrWaiting("The licence server answered the check-in without a signed licence.");
            var email = data!["licensedToEmail"]?.ToString() ?? _stored?.LicensedToEmail ?? "";
            // The stored activation method carries over, so a licence first activated offline
            // keeps that label after an online check-in.
            return Adopt(key, requestId, _stored?.Method ?? "online", base_, email);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            AuditLog.Info("licensing", $"Check-in of {masked} could not reach the server: {ex.Message}");
            return StoredOrWaiting("The licence server could not be reached to confirm the licence. Connect to the internet and try again.");
        }
        catch (JsonException)
        {
            return StoredOrWaiting("The licence server sent a reply this version cannot read.");
        }
    }

    /// <summary>
    /// While the server cannot confirm, an activated licence keeps working from the copy stored
    /// on this computer; otherwise the reason is reported.
    /// </summary>
    LicenseActivationResult StoredOrWaiting(string why) =>
        !_current.IsActivated
            ? LicenseActivationResult.Fail(LicenseFailure.InternetUnavailable, why)
            : LicenseActivationResult.Ok(_current, "Using the licence stored on this computer.", false);

    /// <summary>
    /// Releases this computer's licence and activation.
    /// </summary>
    public async Task<LicenseActivationResult> DeactivateAsync()
    {
        // With no key there is nothing to release on the server, but the local store is still
        // cleared and success is reported.
        if (string.IsNullOrWhiteSpace(_current.LicenseKey))
        {
            RemoveLocalLicence();
            return LicenseActivationResult.Ok(_current, "There was no licence on this computer.", false);
        }

        var masked = _current.MaskedKey;
        var base_ = (_stored?.ServerUrl ?? DefaultServerUrl).TrimEnd('/');
        try
        {
            var response = await _http.PostAsJsonAsync($"{base_}/api/licensing/deactivate", new
            {
                license_key = _current.LicenseKey,
                hardware_id = _fingerprint,
            });
            var content = await response.Content.ReadAsStringAsync();

            // On a refusal nothing local changes, so the licence stays active.
            if (!response.IsSuccessStatusCode)
            {
                var reason = ReadDetail(content) ?? $"The licence server refused the deactivation (HTTP {(int)response.StatusCode}).";
                AuditLog.Warning("licensing", $"Deactivation of {masked} refused: {reason}");
                return LicenseActivationResult.Fail(Classify(response.StatusCode, reason), reason);
            }

            var message = ReadMessage(content) ?? "This computer has been released and its activation is free to use elsewhere.";
            // Bury must run before RemoveLocalLicence, because it reads _stored.ActivationKey,
            // which RemoveLocalLicence clears to null.
            Bury();
            RemoveLocalLicence();
            AuditLog.Info("licensing", $"Licence {masked} deactivated online; seat released on the server.");
            return LicenseActivationResult.Ok(_current, message, false);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            AuditLog.Warning("licensing", $"Deactivation of {masked} could not reach the server: {ex.Message}");
            return LicenseActivationResult.Fail(LicenseFailure.InternetUnavailable,
                "The licence server could not be reached, so the activation could not be released online. Connect to the internet and try again, or deactivate offline.");
        }
    }

    /// <summary>A code to put in front of the server, remembered to pair with the key that comes back.</summary>
    public string GetMachineCode(bool fresh = false)
    {
        // Without fresh, the newest code younger than RequestLifetime is shown again. The user
        // then keeps seeing the same code, and any key made from it still finds its pending entry.
        var pending = LoadPending();
        if (!fresh)
        {
            var existing = pending
                .OrderByDescending(p => p.CreatedUtc)
                .FirstOrDefault(p => DateTime.UtcNow - p.CreatedUtc < RequestLifetime);
            if (existing is not null)
                return existing.Code;
        }

        // The request id is the only thing tying a key back to its code.
        var requestId = RandomNumberGenerator.GetBytes(16);
        var created = DateTime.UtcNow;
        // The code carries the fingerprint, the request id, the creation time and the machine
        // name.
        var code = LicenseCodes.EncodeMachineCode(_fingerprint, requestId, created, Environment.MachineName);

        pending.Add(new PendingCode
        {
            RequestId = Convert.ToHexString(requestId),
            Code = code,
            CreatedUtc = created,
        });
        // Entries are kept for twice the lifetime, 60 days. A key for a code between 30 and 60
        // days old therefore still matches and gets ExpiredResponse instead of NoMatchingRequest.
        SavePending(pending.Where(p => DateTime.UtcNow - p.CreatedUtc < RequestLifetime * 2).ToList());
        AuditLog.Info("licensing", $"Machine code {code[..11]}… created for offline activation.");
        return code;
    }

    public LicenseActivationResult ActivateWithKey(string activationKey)
    {
        activationKey = activationKey?.Trim() ?? "";
        if (activationKey.Length == 0)
            return LicenseActivationResult.Fail(LicenseFailure.MissingKey,
                "Paste the activation key your account gave for this computer.");

        // The key says which code it answers.
        byte[] prefix;
        // PeekRequestPrefix only reads which request the key answers. The signature is checked
        // later, by Adopt.
        try { prefix = LicenseCodes.PeekRequestPrefix(activationKey); }
        catch (LicenseCryptoException ex)
        {
            return LicenseActivationResult.Fail(LicenseFailure.InvalidResponseFile, PlainError.For(ex));
        }

        // Only the first four bytes of each pending request id are compared, and the first entry
        // in file order wins. Adopt then checks the full request id through the signature. Entries
        // with bad hex give null and never match.
        var match = LoadPending().FirstOrDefault(p =>
        {
            var requestId = RequestIdOf(p);
            return requestId is not null && requestId.Length >= 4
                   && requestId.AsSpan(0, 4).SequenceEqual(prefix);
        });
        if (match is null)
            return LicenseActivationResult.Fail(LicenseFailure.NoMatchingRequest,
                "This key does not match any machine code made on this computer. Copy this computer's machine code into your account again, and paste the new key.");

        // For example, a code made 31 days ago fails here, while one made 29 days ago goes on to
        // Adopt.
        if (DateTime.UtcNow - match.CreatedUtc > RequestLifetime)
            return LicenseActivationResult.Fail(LicenseFailure.ExpiredResponse,
                $"This key matches a machine code made on {match.CreatedUtc.ToLocalTime():dd MMM yyyy}, more than {RequestLifetime.TotalDays:0} days ago. "
                + "Use a new machine code.");

        // Offline activations record the default server for later check-ins and have no email
        // address.
        var result = Adopt(activationKey, RequestIdOf(match)!, "offline", DefaultServerUrl, "");
        if (result.Success)
            SavePending(LoadPending().Where(p => p.RequestId != match.RequestId).ToList());
        return result;
    }

    public OfflineDeactivation? DeactivateOffline()
    {
        // Returns null when no verified grant is loaded, because the code needs the grant's key
        // and activation secret.
        if (_stored is null || _grant is null || _current.LicenseKey.Length == 0)
            return null;

        var at = DateTime.UtcNow;
        // The code is built from the fingerprint, the licence key, the time and the grant's
        // activation secret. Entering it in the account is what frees the seat.
        var code = LicenseCodes.EncodeDeactivationCode(_fingerprint,
            _grant.LicenseKey, at, _grant.ActivationSecret, null);
        var record = new OfflineDeactivation(code, at, _current.MaskedKey);

        // The newest record goes first and only 10 are kept, so the oldest drop off.
        var list = RecentDeactivations.ToList();
        list.Insert(0, record);
        try
        {
            File.WriteAllText(_deactivationsPath,
                JsonSerializer.Serialize(list.Take(10).ToList()));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            AuditLog.Warning("licensing", "The deactivation code could not be kept on this computer: " + ex.Message);
        }

        Bury();
        RemoveLocalLicence();
        AuditLog.Info("licensing", $"Licence {record.LicenseKeyHint} deactivated offline at {at:u}. Its code must be entered in the account to free the seat.");
        return record;
    }

    /// <summary>
    /// The last few offline deactivation codes. Re-shown on demand so an accidental dismissal
    /// of the dialog does not lose the only proof this machine gave the seat back.
    /// </summary>
    public IReadOnlyList<OfflineDeactivation> RecentDeactivations
    {
        get
        {
            try
            {
                // A missing, unreadable or malformed file gives an empty list, not an error.
                return !File.Exists(_deactivationsPath)
                    ? new List<OfflineDeactivation>()
                    : JsonSerializer.Deserialize<List<OfflineDeactivation>>(File.ReadAllText(_deactivationsPath))
                      ?? new List<OfflineDeactivation>();
            }
            catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
            {
                return [];
            }
        }
    }

    /// <summary>Removes the licence from this computer only; the server is not contacted.</summary>
    public void Deactivate()
    {
        RemoveLocalLicence();
    }

    /// <summary>
    /// LegacyKey is left untouched, so an older install's key can still be migrated by
    /// ValidateAsync.
    /// </summary>
    public void RemoveLocalLicence()
    {
        _store.Delete();
        _stored = null;
        _grant = null;
        _current = LicenseInfo.DefaultFree;
        LicenseChanged?.Invoke(_current);
        AuditLog.Info("licensing", "Licence removed from this computer.");
    }

    void Bury()
    {
        // With no verified grant there is no key to tombstone.
        if (_stored is null) return;
        try { _store.Bury(_stored.ActivationKey); }
        catch (CryptographicException ex)
        {
            AuditLog.Warning("licensing", "Tombstone not written: " + ex.Message);
        }
    }

    List<PendingCode> LoadPending()
    {
        try
        {
            // An unreadable or malformed file gives an empty list, and the next SavePending
            // overwrites it.
            return !File.Exists(_pendingPath)
                ? new List<PendingCode>()
                : JsonSerializer.Deserialize<List<PendingCode>>(File.ReadAllText(_pendingPath))
                  ?? new List<PendingCode>();
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            return new List<PendingCode>();
        }
    }

    static byte[]? RequestIdOf(PendingCode code)
    {
        // A missing or malformed id gives null, which ActivateWithKey treats as no match.
        try { return Convert.FromHexString(code.RequestId ?? ""); }
        catch (FormatException) { return null; }
    }

    void SavePending(List<PendingCode> list)
    {
        try
        {
            // A write failure is only logged, and the previous file stays as it was.
            File.WriteAllText(_pendingPath, JsonSerializer.Serialize(list));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            AuditLog.Warning("licensing", "Machine codes could not be saved: " + ex.Message);
        }
    }

    /// <summary>Reads the licence key from an older install's license.json, if there is one.</summary>
    static string? ReadLegacyKey(string path)
    {
        try
        {
            // Only the "LicenseKey" property is read. An empty value counts as absent.
            if (!File.Exists(path)) return null;
            var node = JsonNode.Parse(File.ReadAllText(path));
            var key = node?["LicenseKey"]?.ToString();
            return string.IsNullOrEmpty(key) ? null : key;
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    void TryDeleteLegacy()
    {
        try { File.Delete(Path.Combine(_folder, "license.json")); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Maps a server's refusal onto a machine condition. Wording is what the server sends, but the
    /// case a user actually hits has a fixed reason, so the ones that matter are exact.
    /// </summary>
    internal static LicenseFailure Classify(HttpStatusCode status, string detail)
    {
        // The checks run in order and the first phrase found wins. For example, "expired and
        // suspended" gives Expired. The status code is consulted only by the invalid-key check.
        var text = detail.ToLowerInvariant();
        if (text.Contains("quota")
            || text.Contains("all of them are activated")
            || text.Contains("activation limit")
            || text.Contains("already active on another computer"))
        {
            return LicenseFailure.ActivationLimitReached;
        }
        if (text.Contains("different licence") || text.Contains("different license")) return LicenseFailure.OtherLicenceOnMachine;
        if (text.Contains("expired")) return LicenseFailure.Expired;
        if (text.Contains("suspended") || text.Contains("revoked")) return LicenseFailure.Suspended;
        // The fallback text built by the callers contains none of these phrases, so an empty 404
        // or 401 reply still gives InvalidKey through the status code, while an empty 500 reply
        // gives ServerError.
        if (text.Contains("not accepted") || text.Contains("invalid") || text.Contains("not found")
            || status is HttpStatusCode.Unauthorized or HttpStatusCode.NotFound)
        {
            return LicenseFailure.InvalidKey;
        }
        return LicenseFailure.ServerError;
    }

    static string? ReadDetail(string content)
    {
        try
        {
            // Non-JSON or empty content makes Parse throw JsonException, which gives null, so
            // callers use their own fallback text.
            var node = JsonNode.Parse(content);
            // "detail" is preferred over "message", and a blank value counts as missing.
            var value = node?["detail"]?.ToString() ?? node?["message"]?.ToString();
            return string.IsNullOrWhiteSpace(value) ? null : value;
        }
        catch (JsonException) { return null; }
    }

    static string? ReadMessage(string content)
    {
        // Only "message" is read here, so a "detail" field never becomes the deactivation message.
        try { return JsonNode.Parse(content)?["message"]?.ToString(); }
        catch (JsonException) { return null; }
    }

    /// <summary>
    /// One pending machine code as saved in machine-codes.json: the hex request id that pairs it
    /// with a returned key, the code as shown to the user, and its creation time, which drives both
    /// the lifetime check and pruning.
    /// </summary>
    sealed class PendingCode
    {
        public DateTime CreatedUtc { get; set; }
        public string RequestId { get; set; } = "";
        public string Code { get; set; } = "";
    }
}
