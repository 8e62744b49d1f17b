/*
 * Manages a customer copy's licensing in one of two modes. In online mode it fetches signed
 * entitlements from an HTTPS service and rechecks them; in offline mode it imports signed license
 * files and verifies them locally. Both modes persist a LicenseClientState through the store. Both
 * judge time by a clock that is the later of the system time and the last trusted time plus
 * stopwatch time, so rolling the clock back does not extend validity. Evaluate and
 * CheckWorkspaceAccess decide whether output is allowed, and RequireOutput enforces that decision
 * and records trusted time. Network operations are serialized by a semaphore, state changes go
 * through a lock, and an offline admin passcode gates manual license imports.
 */
using System.Diagnostics;
using System.Net.Http.Json;
using System.IO;
using System.Text.Json;

namespace MelteFen.Licensing;

/// <summary>Trusted-clock local state and protected activation client used by customer copies only.</summary>
public sealed class CustomerLicenseClient : IDisposable
{
    /// <summary>
    /// Moment until which license administration stays unlocked, compared against Now; the default
    /// value means locked.
    /// </summary>
    private DateTimeOffset _adminUnlockedUntil;

    private readonly ClientConfiguration _configuration;
    private readonly ILicenseClientStore _store;
    private readonly HttpClient _http;
    private readonly Func<DateTimeOffset> _now;
    /// <summary>
    /// Admits one network operation at a time. ActivateAsync waits for it, while CheckAsync skips
    /// its check when the semaphore is busy.
    /// </summary>
    private readonly SemaphoreSlim _operation = new(1, 1);
    /// <summary>
    /// Guards _state and the admin fields. Monitor locks are reentrant, so nested calls such as
    /// CheckWorkspaceAccess into Evaluate, or ImportOfflineLicenseCore into LockAdmin, do not
    /// deadlock.
    /// </summary>
    private readonly object _sync = new();
    private LicenseClientState? _state;
    /// <summary>
    /// _started plus this stopwatch forms the trusted baseline used by Now. _started is raised to
    /// the stored TrustedUtc on load and reset to the issue time of each accepted online grant.
    /// </summary>
    private readonly Stopwatch _elapsed = Stopwatch.StartNew();
    private DateTimeOffset _started;
    /// <summary>
    /// Earliest wall-clock time for the next non-forced CheckAsync: 12 hours after a completed
    /// check, 30 minutes after a failed one.
    /// </summary>
    private DateTimeOffset _nextAttempt = DateTimeOffset.MinValue;
    /// <summary>
    /// Until an activation or status check has finished, online Evaluate refuses output even when a
    /// valid grant is saved.
    /// </summary>
    private bool _startupChecked;
    /// <summary>
    /// Re-verifies the saved offline license, or the bundled one when none is saved, on every
    /// access; it is null in online mode.
    /// </summary>
    private OfflineAdminCredential? AdminCredential =>
        IsOffline ? OfflineLicenses.Verify(_state?.OfflineLicense ?? _configuration.BundledLicense!, _configuration).AdminCredential : null;
    public bool HasAdminPasscode
    {
        get { lock (_sync) return IsOffline && (_state?.OfflineLicense is not null || _configuration.BundledLicense is not null) && AdminCredential is not null; }
    }
    public bool AdminUnlocked { get { lock (_sync) return HasAdminPasscode && Now < _adminUnlockedUntil; } }
    public void LockAdmin() { lock (_sync) _adminUnlockedUntil = default; }
    /// <summary>
    /// Failures count up to five. The fifth sets a 15-minute retry time and resets the count to 0,
    /// so each lockout is followed by another five attempts; for example, 4 failures plus 1 more
    /// gives a retry time of Now + 15 minutes and a count of 0. A success clears both values and
    /// opens a 5-minute unlock window.
    /// </summary>
    public void UnlockAdmin(string passcode)
    {
        lock (_sync)
        {
            // Clears any current unlock first, so a rejected or failing attempt always leaves
            // administration locked.
            _adminUnlockedUntil = default;
            if (!HasAdminPasscode) throw new InvalidOperationException("This customer copy has no admin passcode. Ask the provider for a protected license.");
            if (_state?.AdminRetryAfterUtc is { } retry && retry > Now)
                throw new UnauthorizedAccessException("Too many attempts. Try again after " + retry.ToLocalTime().ToString("t") + ".");
            bool match = AdminCredential!.Matches(passcode);
            // A JSON round trip copies the state, so _state changes only after the store has saved
            // the update.
            var updated = _state is not null
                ? JsonSerializer.Deserialize<LicenseClientState>(JsonSerializer.Serialize(_state))!
                // HasAdminPasscode above proves that this fresh installation carries a protected admin credential.
                : new LicenseClientState { Authority = Authority, InstallationId = Guid.NewGuid().ToString(), DeviceSecret = LicenseSignatures.RandomToken(), TrustedUtc = Now };
            updated.AdminFailedAttempts = match ? 0 : Math.Min(5, updated.AdminFailedAttempts + 1);
            updated.AdminRetryAfterUtc = match ? default : updated.AdminFailedAttempts >= 5 ? Now.AddMinutes(15) : default;
            if (updated.AdminFailedAttempts >= 5) updated.AdminFailedAttempts = 0;
            updated.TrustedUtc = Now;
            // Saving comes before replacing _state, so a failed save throws with the in-memory
            // state untouched and no unlock granted.
            _store.Save(updated);
            _state = updated;
            if (!match) throw new UnauthorizedAccessException("Admin passcode was not accepted.");
            _adminUnlockedUntil = Now.AddMinutes(5);
        }
    }
    /// <summary>
    /// Enforced only when a passcode exists; copies whose license has no admin credential import
    /// without unlocking.
    /// </summary>
    private void RequireAdminForLicenseChange()
    {
        if (HasAdminPasscode && !AdminUnlocked)
            throw new UnauthorizedAccessException("Unlock license administration with your admin passcode before importing a license.");
    }
    public string LastCheckMessage { get; private set; } = "Activate this Mac using the code supplied with your license.";
    public bool Activated { get { lock (_sync) return IsOffline ? _state?.OfflineLicense is not null : _state?.Entitlement is not null; } }
    public string? InstallationId { get { lock (_sync) return _state?.InstallationId; } }
    public bool LocalTesting => _configuration.LocalTesting;
    public string ServiceAuthority => Authority;
    /// <summary>
    /// Forces a status check and then requires a grant whose sequence is strictly higher than
    /// before, which proves the service answered just now. For example, with stored sequence 7, a
    /// reply carrying 8 passes, but a network failure leaves 7 and throws.
    /// </summary>
    public async Task<Entitlement> RequireOnlineRecoveryAsync()
    {
        long previous = Evaluate().Entitlement?.Sequence ?? 0;
        await CheckAsync(force: true);
        var status = Evaluate();
        if (!status.Allowed || status.Entitlement is null || status.Entitlement.Sequence <= previous)
            throw new InvalidOperationException("Recovery requires a successful online check of this Mac's active customer license. " + LastCheckMessage);
        RequireOutput();
        return status.Entitlement;
    }
    /// <summary>
    /// Identifies which licensing source the saved state belongs to. Online, it is a hash of the
    /// service URL and issuer joined by a newline.
    /// </summary>
    private string Authority => IsOffline
        ? OfflineLicenses.Authority(_configuration)
        : LicenseSignatures.Hash(_configuration.ServiceUrl + "\n" + _configuration.Issuer);
    /// <summary>
    /// Offline mode branches off early. Online mode accepts only a root HTTPS URL with no user
    /// info, query or fragment, allowing loopback HTTP only in local testing. The client disables
    /// redirects, times out after 10 seconds and caps responses at 1.5 MB. A loaded state must
    /// match the authority, hold a GUID installation ID and a 64-character device secret, and any
    /// saved grant must verify.
    /// </summary>
    public CustomerLicenseClient(ClientConfiguration configuration, ILicenseClientStore store, HttpMessageHandler? handler = null, Func<DateTimeOffset>? now = null)
    {
        _configuration = configuration;
        _store = store;
        _now = now ?? (static () => DateTimeOffset.UtcNow);
        _started = _now();
        if (configuration.Mode == "Offline")
        {
            InitializeOffline();
            return;
        }
        if (configuration.Mode != "Online") throw new InvalidDataException("Unknown licensing mode.");
        var uri = new Uri(configuration.ServiceUrl);
        if (uri.UserInfo.Length != 0 || uri.Query.Length != 0 || uri.Fragment.Length != 0 || uri.AbsolutePath != "/" ||
            (uri.Scheme != Uri.UriSchemeHttps && !(configuration.LocalTesting && uri.Scheme == Uri.UriSchemeHttp && uri.IsLoopback)))
            throw new ArgumentException("Licensing requires HTTPS; local test builds may use loopback HTTP.");
        if (configuration.PublicKeys.Count == 0) throw new InvalidDataException("The customer app has no trusted licensing key.");
        _http = new HttpClient(handler ?? new HttpClientHandler { AllowAutoRedirect = false })
        { BaseAddress = uri, Timeout = TimeSpan.FromSeconds(10), MaxResponseContentBufferSize = 1_500_000 };
        _state = _store.Load();
        if (_state is not null)
        {
            if (_state.Authority != Authority || !Guid.TryParse(_state.InstallationId, out _) || _state.DeviceSecret?.Length != 64)
                throw new InvalidDataException("This Mac activation belongs to a different licensing service or is damaged.");
            if (_state.Entitlement is not null)
            {
                var grant = LicenseSignatures.Verify(_state.Entitlement, _configuration);
                ValidateStored(grant);
            }
            // Raises the baseline to the last trusted time, so Now never starts below a time
            // already recorded.
            if (_state.TrustedUtc > _started) _started = _state.TrustedUtc;
        }
    }

    /// <summary>
    /// The later of the system time and baseline plus elapsed time. For example, with a baseline of
    /// 10:00, a system clock set to 9:00 and 30 minutes elapsed, Now is 10:30.
    /// </summary>
    private DateTimeOffset Now
    {
        get
        {
            var current = _now();
            var trusted = _started + _elapsed.Elapsed;
            return current > trusted ? current : trusted;
        }
    }

    /// <summary>
    /// A stored grant must name this installation and carry exactly the sequence recorded as
    /// highest; any other sequence means the saved state was altered or mixed.
    /// </summary>
    private void ValidateStored(Entitlement grant)
    {
        if (grant.InstallationId != _state!.InstallationId || grant.Sequence != _state.HighestSequence)
            throw new InvalidDataException("Stored activation does not match this Mac.");
    }

    /// <summary>
    /// Checks run in order: presence, signature, blocked reason, completed startup check, clock,
    /// status, ValidUntilUtc and then license expiry. The first failure decides the message.
    /// </summary>
    public CustomerLicenseStatus Evaluate()
    {
        lock (_sync)
        {
            if (IsOffline) return EvaluateOffline();
            if (_state?.Entitlement is not { } signed)
                return new CustomerLicenseStatus(false, "Activate this Mac in Customer license before creating output.", null);
            Entitlement grant;
            try { grant = LicenseSignatures.Verify(signed, _configuration); ValidateStored(grant); }
            catch { return new CustomerLicenseStatus(false, "The saved license cannot be verified. Check online or contact support.", null); }
            if (!string.IsNullOrEmpty(_state.BlockedReason)) return new CustomerLicenseStatus(false, _state.BlockedReason, grant);
            if (!_startupChecked) return new CustomerLicenseStatus(false, "Checking this Mac’s license before new output…", grant);
            // Uses the raw system clock, because Now never drops below the trusted time and could
            // not reveal a backwards move. Five minutes of drift is tolerated.
            var realNow = _now();
            if (realNow < _state.TrustedUtc.AddMinutes(-5))
                return new CustomerLicenseStatus(false, "The Mac clock moved backwards. Correct the date and check the license online.", grant);
            if (grant.Status != "Active") return new CustomerLicenseStatus(false, "License status: " + grant.Status + ". Contact your provider. History and backups remain available.", grant);
            // ValidUntilUtc is the hard deadline for reaching the service. Between RecheckUtc and
            // this deadline, output is still allowed but the message warns.
            if (Now >= grant.ValidUntilUtc) return new CustomerLicenseStatus(false, "An online license check is required. Connect to the service and choose Check license now.", grant);
            if (grant.LicenseExpiresUtc is { } licenseExpiry && Now >= licenseExpiry)
                return new CustomerLicenseStatus(false, "This customer license has expired. Contact your provider.", grant);
            return new CustomerLicenseStatus(true, Now < grant.RecheckUtc
                ? "License verified. Next check: " + grant.RecheckUtc.ToLocalTime().ToString("g") + "."
                : "Using the last verified license. Reconnect before " + grant.ValidUntilUtc.ToLocalTime().ToString("g") + ".", grant);
        }
    }
    /// <summary>
    /// When a company ID is given, it must be listed as active and not released. Moves the stored
    /// TrustedUtc forward to Now and saves it, so a later clock rollback is measured against a
    /// recent time.
    /// </summary>
    public void RequireOutput(string? companyId = null)
    {
        lock (_sync)
        {
            var status = CheckWorkspaceAccess();
            if (!status.Allowed) throw new InvalidOperationException(status.Message);
            if (companyId is not null && !status.Entitlement!.Companies.Any(c => c.Id == companyId && c.Active && !c.Released))
                throw new InvalidOperationException("This company is not authorized by the current customer license.");
            _state!.TrustedUtc = Now > _state.TrustedUtc ? Now : _state.TrustedUtc;
            _store.Save(_state);
        }
    }
    /// <summary>
    /// Saves the installation ID and device secret before calling the service, so a retried
    /// activation presents the same identity. The random nonce must come back inside the signed
    /// grant.
    /// </summary>
    public async Task ActivateAsync(string code, string deviceName)
    {
        if (IsOffline) throw new InvalidOperationException("Choose Import license file for this offline customer app.");
        await _operation.WaitAsync();
        try
        {
            lock (_sync)
            {
                if (Activated) throw new InvalidOperationException("This Mac is already activated. Use Check license now or contact support to transfer it.");
                _state ??= new LicenseClientState { Authority = Authority, InstallationId = Guid.NewGuid().ToString(), DeviceSecret = LicenseSignatures.RandomToken(), TrustedUtc = Now };
                _store.Save(_state);
            }
            var nonce = LicenseSignatures.RandomToken();
            using var response = await _http.PostAsJsonAsync("v1/activate", new ActivationRequest(code.Trim(), _state.InstallationId, _state.DeviceSecret, deviceName, nonce));
            if (!response.IsSuccessStatusCode) throw new InvalidOperationException("Activation was not accepted. Check the code, its expiry and the customer’s license status.");
            await Accept(response, nonce);
            _startupChecked = true;
            LastCheckMessage = "This Mac is activated. No Mac activation slot was consumed.";
        }
        finally { _operation.Release(); }
    }

    /// <summary>
    /// A non-forced call returns early before the next allowed time, or when the clock is more than
    /// 5 minutes behind trusted time. A successful response goes to Accept, a rejected one is
    /// persisted through Block, and any exception, including Accept's own rejections, schedules a
    /// retry in 30 minutes.
    /// </summary>
    public async Task CheckAsync(bool force = false)
    {
        if (!force && (_now() < _nextAttempt || Now < _state!.TrustedUtc.AddMinutes(-5))) return;
        // A zero timeout makes this a try-acquire, so a concurrent call returns at once instead of
        // queuing.
        if (!await _operation.WaitAsync(0)) return;
        try
        {
            var nonce = LicenseSignatures.RandomToken();
            using var request = new HttpRequestMessage(HttpMethod.Post, "v1/status");
            request.Content = JsonContent.Create(new StatusRequest(_state!.InstallationId!, _state.DeviceSecret!, nonce));
            using var response = await _http.SendAsync(request);
            if (response.IsSuccessStatusCode) await Accept(response, nonce);
            else Block("The license service rejected this Mac.");
            _nextAttempt = _now().AddHours(12);
        }
        catch
        {
            // Changes the message only when the current date differs from the date of _started;
            // otherwise the earlier message stays.
            if (_started.Date != _now().Date) LastCheckMessage = "Internet or service unavailable. Check the internet connection and try again; saved history and backups remain available.";
            _nextAttempt = _now().AddMinutes(30);
        }
        finally
        {
            // Marks the startup check done even after a failure, so Evaluate can fall back to the
            // saved grant until ValidUntilUtc.
            _startupChecked = true;
            _operation.Release();
        }
    }

    /// <summary>
    /// After verifying the signature, the grant must echo this request's nonce, name this
    /// installation, raise the sequence, and keep the same customer. Its issue time must be within
    /// 5 minutes of the system clock. The new state is built fresh, which drops BlockedReason and
    /// the admin fields, and the trusted baseline restarts at the grant's issue time.
    /// </summary>
    private async Task Accept(HttpResponseMessage response, string nonce)
    {
        var signed = await response.Content.ReadFromJsonAsync<SignedEntitlement>();
        var grant = LicenseSignatures.Verify(signed!, _configuration);
        lock (_sync)
        {
            if (grant.Nonce != nonce || grant.InstallationId != _state!.InstallationId || grant.Sequence <= _state.HighestSequence ||
                (_state.Entitlement is not null && grant.CustomerId != LicenseSignatures.Verify(_state.Entitlement, _configuration).CustomerId))
                throw new InvalidDataException("The license response is stale or belongs to another Mac.");
            // Duration makes the difference absolute, so clocks that run fast and clocks that run
            // slow are both rejected.
            if ((_now() - grant.IssuedUtc).Duration() > TimeSpan.FromMinutes(5))
                throw new InvalidDataException("Check the Mac date and time, then retry.");
            var updated = new LicenseClientState
            { Authority = _state.Authority, InstallationId = _state.InstallationId, DeviceSecret = _state.DeviceSecret,
              Entitlement = signed, HighestSequence = grant.Sequence, TrustedUtc = grant.IssuedUtc };
            _store.Save(updated);
            _state = updated;
            _started = grant.IssuedUtc;
            _elapsed.Restart();
        }
    }
    /// <summary>
    /// The persisted reason makes Evaluate refuse output until Accept replaces the state with a new
    /// grant.
    /// </summary>
    private void Block(string reason)
    {
        lock (_sync) { _state!.BlockedReason = reason; _store.Save(_state); LastCheckMessage = reason; }
    }
    public void Dispose() { _http?.Dispose(); _operation.Dispose(); }

    public bool IsOffline => _configuration.Mode == "Offline";

    /// <summary>
    /// A saved offline state must hold no online entitlement, and its license revision must equal
    /// HighestSequence. The bundled license is applied when nothing is saved, or when it is newer
    /// and no passcode protects the copy. With a passcode, a newer bundled license must go through
    /// an admin import.
    /// </summary>
    private void InitializeOffline()
    {
        OfflineLicenses.ValidateConfiguration(_configuration);
        _state = _store.Load();
        if (_state is not null)
        {
            if (_state.Authority != Authority || !Guid.TryParse(_state.InstallationId, out _) ||
                _state.Entitlement is not null || _state.DeviceSecret?.Length != 64)
                throw new InvalidDataException("This offline activation is damaged or belongs to another customer.");
            if (_state.OfflineLicense is not null)
            {
                var saved = OfflineLicenses.Verify(_state.OfflineLicense, _configuration);
                if (saved.Revision != _state.HighestSequence)
                    throw new InvalidDataException("The saved offline license revision does not match this Mac.");
            }
            if (_state.TrustedUtc > _started) _started = _state.TrustedUtc;
        }
        if (_configuration.BundledLicense is not null)
        {
            var bundled = OfflineLicenses.Verify(_configuration.BundledLicense, _configuration);
            if (_state?.OfflineLicense is null ||
                    (bundled.Revision > _state.HighestSequence && !HasAdminPasscode))
            {
                // An expired bundled license is skipped; a bundled license with no expiry is
                // always applied.
                if (bundled.ExpiresUtc is not { } bundledExpiry || Now < bundledExpiry)
                    ImportOfflineLicenseCore(_configuration.BundledLicense, bundledActivation: true);
            }
        }
        LastCheckMessage = "Offline license · No internet connection required.";
    }

    public void ImportOfflineLicenseFile(string path)
    {
        // Rejects files over 750,000 bytes before reading them into memory.
        if (new FileInfo(path).Length > 750_000) throw new InvalidDataException("License file is too large.");
        ImportOfflineLicense(JsonSerializer.Deserialize<SignedOfflineLicense>(File.ReadAllText(path))!);
    }

    public void ImportOfflineLicense(SignedOfflineLicense signed) => ImportOfflineLicenseCore(signed, bundledActivation: false);

    public void ApplySignedRenewalFile(string path)
    {
        if (new FileInfo(path).Length > 750_000) throw new InvalidDataException("License file is too large.");
        ApplySignedRenewal(JsonSerializer.Deserialize<SignedOfflineLicense>(File.ReadAllText(path))!);
    }

    public void ApplySignedRenewal(SignedOfflineLicense signed) => ImportOfflineLicenseCore(signed, bundledActivation: false, signedRenewal: true);

    /// <summary>
    /// Manual imports need an admin unlock, while bundled activation and signed renewals skip it. A
    /// renewal's revision must exceed both the stored highest revision and the current license's
    /// revision, so with current revision 3, a renewal at 3 is rejected and one at 4 proceeds. It
    /// must also keep the recovery authority and every existing company, and must not un-release a
    /// released company.
    /// </summary>
    private void ImportOfflineLicenseCore(SignedOfflineLicense signed, bool bundledActivation, bool signedRenewal = false)
    {
        if (!IsOffline) throw new InvalidOperationException("Use this license with the offline customer app.");
        lock (_sync)
        {
            if (!bundledActivation && !signedRenewal) RequireAdminForLicenseChange();
            var license = OfflineLicenses.Verify(signed, _configuration);
            if (signedRenewal)
            {
                var current = _state?.OfflineLicense ?? _configuration.BundledLicense;
                var currentLicense = current is null ? null : OfflineLicenses.Verify(current, _configuration);
                long highest = Math.Max(_state?.HighestSequence ?? 0, currentLicense?.Revision ?? 0);
                if (license.Revision <= highest)
                    throw new InvalidDataException("This renewal is already applied or older than this Mac's license. Ask your provider for a newer renewal.");
                if (currentLicense is not null)
                {
                    if (license.RecoveryAuthority != currentLicense.RecoveryAuthority)
                        throw new InvalidDataException("The renewal does not preserve this customer's recovery identity.");
                    foreach (var company in currentLicense.Companies)
                    {
                        var replacement = license.Companies.SingleOrDefault(c => c.Id == company.Id);
                        if (replacement is null || company.Released && !replacement.Released)
                            throw new InvalidDataException("The renewal does not preserve this customer's company identities.");
                    }
                }
            }
            // Once a passcode protects this copy, no replacement license may drop the admin
            // credential.
            if (HasAdminPasscode && license.AdminCredential is null)
                throw new InvalidDataException("The renewed license must retain admin passcode protection.");
            // Compares with the raw clock with 5 minutes of tolerance, so a shifted trusted time
            // does not block a fresh license.
            if (license.IssuedUtc > _now().AddMinutes(5))
                throw new InvalidDataException("This license was issued in the future. Check this Mac's date and time.");
            if (license.ExpiresUtc is { } expiry && Now >= expiry)
                throw new InvalidDataException("This license has expired. Ask your provider for a renewal.");
            // For non-renewal imports, a lower revision is refused. The same revision is accepted
            // only with an identical payload, which makes re-importing the current file harmless.
            if (_state?.OfflineLicense is not null &&
                (license.Revision < _state.HighestSequence || (license.Revision == _state.HighestSequence && signed.Payload != _state.OfflineLicense.Payload)))
                throw new InvalidDataException("This Mac already has a newer or different license revision. Ask your provider for a new revision.");
            // Keeps the installation identity. Admin failure counters carry over only for
            // renewals, so applying a renewal cannot clear an active lockout.
            var updated = new LicenseClientState
            {
                Authority = Authority,
                InstallationId = _state?.InstallationId ?? Guid.NewGuid().ToString(),
                DeviceSecret = _state?.DeviceSecret ?? LicenseSignatures.RandomToken(),
                OfflineLicense = signed,
                HighestSequence = license.Revision,
                TrustedUtc = Now,
                AdminFailedAttempts = signedRenewal ? _state?.AdminFailedAttempts ?? 0 : 0,
                AdminRetryAfterUtc = signedRenewal ? _state?.AdminRetryAfterUtc ?? default : default
            };
            _store.Save(updated);
            _state = updated;
            // Relocks administration, so each unlock covers at most one manual import.
            LockAdmin();
            LastCheckMessage = "Offline license imported. Company settings are supplied by your provider.";
        }
    }

    /// <summary>
    /// Builds an Entitlement from the verified license, marked Expired or Active from Now, with
    /// open-ended values where the license has no expiry. The result feeds both status display and
    /// company checks.
    /// </summary>
    private CustomerLicenseStatus EvaluateOffline()
    {
        if (_state?.OfflineLicense is not { } signed)
            return new CustomerLicenseStatus(false, "Import your customer license file before creating output.", null);
        OfflineLicense license;
        try
        {
            license = OfflineLicenses.Verify(signed, _configuration);
            if (license.Revision != _state.HighestSequence) throw new InvalidDataException();
        }
        catch { return new CustomerLicenseStatus(false, "The offline license could not be verified. Import a valid license or contact your provider.", null); }
        bool licenseExpired = license.ExpiresUtc is { } licenseExpiry && Now >= licenseExpiry;
        var grant = new Entitlement(1, license.Issuer, license.KeyId,
            license.CustomerId, license.CustomerName, _state.InstallationId!, license.Revision, "offline",
            licenseExpired ? "Expired" : "Active", license.CompanyLimit, license.IssuedUtc, DateTimeOffset.MaxValue,
            license.ExpiresUtc ?? DateTimeOffset.MaxValue, license.ExpiresUtc, license.Companies);
        if (_now() < _state.TrustedUtc.AddMinutes(-5))
            return new CustomerLicenseStatus(false, "The Mac clock moved backwards. Correct the date and verify the license again.", grant);
        if (licenseExpired)
            return new CustomerLicenseStatus(false, "This offline license has expired. The workspace is locked. Ask your provider for a new license file. License renewal and backups remain available.", grant);
        return new CustomerLicenseStatus(true, "Offline license verified · No internet checks · Unlimited Macs.", grant);
    }

    /// <summary>
    /// When an offline license has expired and TrustedUtc is still below the expiry, the stored
    /// TrustedUtc is raised to the expiry. Setting the clock back before expiry then trips the
    /// backwards-clock check. If the save fails, the old value is restored, and the denial is
    /// returned either way.
    /// </summary>
    public CustomerLicenseStatus CheckWorkspaceAccess()
    {
        lock (_sync)
        {
            var status = Evaluate();
            if (IsOffline && status.Entitlement?.Status == "Expired" &&
                status.Entitlement.LicenseExpiresUtc is { } expiry && _state!.TrustedUtc < expiry)
            {
                var previousTrust = _state.TrustedUtc;
                _state.TrustedUtc = expiry;
                try { _store.Save(_state); }
                catch
                {
                    _state.TrustedUtc = previousTrust;
                    LastCheckMessage = "License expired. The protected license record could not be updated; the workspace remains locked.";
                }
            }
            return status;
        }
    }

    /// <summary>
    /// Online mode delegates to the forced online check. Offline mode requires that output is
    /// allowed and returns the synthesized entitlement.
    /// </summary>
    public async Task<Entitlement> RequireRecoveryAsync()
    {
        if (!IsOffline) return await RequireOnlineRecoveryAsync();
        lock (_sync)
        {
            RequireOutput();
            return EvaluateOffline().Entitlement!;
        }
    }

    /// <summary>
    /// Matches the current service authority, or in offline mode the recovery authority carried by
    /// the saved license.
    /// </summary>
    public bool AcceptsRecoveryAuthority(string authority)
    {
        lock (_sync)
            return authority == ServiceAuthority ||
                   (IsOffline && _state?.OfflineLicense is not null &&
                    OfflineLicenses.Verify(_state.OfflineLicense, _configuration).RecoveryAuthority == authority);
    }
}

/// <summary>
/// Persisted client record. HighestSequence holds the online grant sequence or the offline license
/// revision, and TrustedUtc is the latest time the client accepted as real.
/// </summary>
public sealed class LicenseClientState
{
    public string? Authority { get; set; }
    public string? InstallationId { get; set; }
    public string? DeviceSecret { get; set; }
    public SignedEntitlement? Entitlement { get; set; }
    public SignedOfflineLicense? OfflineLicense { get; set; }
    public long HighestSequence { get; set; }
    public DateTimeOffset TrustedUtc { get; set; }
    public string? BlockedReason { get; set; }
    public int AdminFailedAttempts { get; set; }
    public DateTimeOffset AdminRetryAfterUtc { get; set; }
}
