/*
 * Keeps an owner security anchor in the macOS login Keychain as a generic-password item, keyed by
 * a hash of the workspace directory and paired with an on-disk enrollment marker, and builds an
 * owner gate on top of it. MacOwnerService wires the anchor store, root credential provider and
 * repository into a security coordinator, session and administration service. Its unlock flow
 * either enrolls a new anchor or requires an already configured one, then authenticates the
 * password. Sessions end after fifteen minutes or once the assessment stops reporting Configured,
 * and failed attempts add a short, growing retry delay. License evaluation folds in customer
 * entitlement sync and scheduled restores before output is allowed.
 */
using System.IO;
using System.Runtime.InteropServices;
using MelteFen.Application;
using MelteFen.Domain;
using MelteFen.Infrastructure;
using MelteFen.Licensing;

namespace MelteFen.Mac;

/// <summary>macOS Keychain authority. The login Keychain itself protects the anchor; no extra Mac password exists.</summary>
public sealed class MacKeychainAnchorStore : IOwnerSecurityAnchorStore
{
    /// <summary>
    /// Service together with the per-directory account identifies the Keychain item, so changing
    /// either value means later queries no longer match existing enrollments and ReadBytes returns
    /// null.
    /// </summary>
    private const string Service = "com.obtatia.meltefen.mac.owner-v1";
    private readonly string _account;
    private readonly string _marker;
    /// <summary>
    /// While false, every query built by Query asks the Keychain to fail rather than prompt;
    /// callers in this document set it true only around an explicit check or enrollment and reset
    /// it in a finally block.
    /// </summary>
    public bool AllowInteraction { get; set; } = false;

    public MacKeychainAnchorStore(string directory)
    {
        // Trimming the trailing separator makes "/data/" and "/data" hash to the same account,
        // which is the uppercase hex SHA-256 of the UTF-8 path, 64 characters long.
        string normalized = Path.TrimEndingDirectorySeparator(Path.GetFullPath(directory));
        _account = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(normalized)));
        _marker = Path.Combine(normalized, "owner-security.enrolled");
    }
    public bool EnrollmentMarkerExists => File.Exists(_marker);
    /// <summary>
    /// Each read of this property runs a Keychain query, so it can throw on any status other than
    /// success or not-found.
    /// </summary>
    public bool ProtectedPayloadExists => ReadBytes() is not null;
    /// <summary>
    /// A missing item and a JSON literal null both become InvalidOperationException here; malformed
    /// JSON is left to the serializer's own exception.
    /// </summary>
    public OwnerSecurityAnchor Read() => System.Text.Json.JsonSerializer.Deserialize<OwnerSecurityAnchor>(ReadBytes() ?? throw new InvalidOperationException("The Mac owner Keychain record is missing.")) ?? throw new InvalidOperationException("The Mac owner Keychain record is unreadable.");

    /// <summary>
    /// Enrollment-only: either the marker or the Keychain item on its own is enough to refuse, so a
    /// half-present state also blocks a second setup.
    /// </summary>
    public void Write(OwnerSecurityAnchor anchor)
    {
        if (!OperatingSystem.IsMacOS()) throw new PlatformNotSupportedException("Mac owner security requires macOS.");
        if (EnrollmentMarkerExists || ProtectedPayloadExists) throw new InvalidOperationException("Mac owner security already exists. It cannot be replaced through setup.");
        byte[] payload = System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(anchor);
        // CreateNew fails if the marker appeared after the check above, and Flush(true) forces the
        // bytes to disk before the Keychain item is added.
        using (FileStream marker = new(_marker, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { marker.Write(System.Text.Encoding.UTF8.GetBytes("PELDELIN Mac owner enrollment v1\n")); marker.Flush(true); }
        // Limits the marker to owner read and write.
        File.SetUnixFileMode(_marker, UnixFileMode.UserRead | UnixFileMode.UserWrite);
        using Native.Query query = Query();
        query.Data("kSecValueData", payload);
        // A zero result pointer means SecItemAdd only reports a status; any nonzero status,
        // including an existing duplicate item, surfaces through Check.
        Check(Native.SecItemAdd(query.Handle, 0));
    }

    private byte[]? ReadBytes()
    {
        using Native.Query query = Query();
        // Requesting returned data with a match limit of one makes SecItemCopyMatching hand back a
        // single CFData, which this method must release.
        query.Constant("kSecReturnData", Native.BooleanTrue); query.Constant("kSecMatchLimit", Native.Constant("kSecMatchLimitOne"));
        int status = Native.SecItemCopyMatching(query.Handle, out IntPtr value);
        if (status == -25300) return null; // errSecItemNotFound
        Check(status);
        // The length is bounded to 1 through 65536 before the int cast, so an empty or oversized
        // item is rejected instead of being copied and deserialized.
        try { long length = Native.CFDataGetLength(value); if (length is < 1 or > 65536) throw new InvalidOperationException("The Mac owner Keychain record has an invalid size."); byte[] bytes = new byte[(int)length]; Marshal.Copy(Native.CFDataGetBytePtr(value), bytes, 0, bytes.Length); return bytes; }
        finally { if (value != 0) Native.CFRelease(value); }
    }

    /// <summary>
    /// Every Keychain access goes through here, so Read, Write and ProtectedPayloadExists throw
    /// PlatformNotSupportedException off macOS; EnrollmentMarkerExists only touches the file
    /// system. The caller owns the returned dictionary and disposes it.
    /// </summary>
    private Native.Query Query()
    {
        if (!OperatingSystem.IsMacOS()) throw new PlatformNotSupportedException("Mac owner security requires macOS Keychain.");
        Native.Query query = new(); query.Constant("kSecClass", Native.Constant("kSecClassGenericPassword")); query.String("kSecAttrService", Service); query.String("kSecAttrAccount", _account);
        // With authentication UI set to fail, a locked Keychain returns an error status instead of
        // prompting, and Check turns that into the unlock-your-Keychain message.
        if (!AllowInteraction) query.Constant("kSecUseAuthenticationUI", Native.Constant("kSecUseAuthenticationUIFail"));
        return query;
    }
    /// <summary>
    /// Zero is the only success status.
    /// </summary>
    private static void Check(int status) { if (status != 0) throw new InvalidOperationException($"Mac Keychain access failed ({status}). Unlock your login Keychain, then choose Check Keychain access in Owner controls. Contact support if this continues."); }

    private static class Native
    {
        private const string Security = "/System/Library/Frameworks/Security.framework/Security";
        private const string CF = "/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation";
        /// <summary>
        /// The loaded library handles are used only to look up exported constants by name; the
        /// DllImport functions resolve through the same framework paths.
        /// </summary>
        private static readonly nint S = NativeLibrary.Load(Security), C = NativeLibrary.Load(CF);
        [DllImport(Security)] public static extern int SecItemCopyMatching(IntPtr query, out IntPtr result);
        [DllImport(Security)] public static extern int SecItemAdd(IntPtr attributes, IntPtr result);
        [DllImport(CF)] public static extern void CFRelease(IntPtr value);
        [DllImport(CF)] private static extern IntPtr CFDictionaryCreateMutable(IntPtr a, IntPtr count, IntPtr k, IntPtr v);
        [DllImport(CF)] private static extern void CFDictionarySetValue(IntPtr dict, IntPtr key, IntPtr value);
        [DllImport(CF)] private static extern IntPtr CFStringCreateWithCString(IntPtr a, [MarshalAs(UnmanagedType.LPUTF8Str)] string bytes, uint encoding);
        [DllImport(CF)] private static extern IntPtr CFDataCreate(IntPtr a, byte[] bytes, IntPtr length);
        [DllImport(CF)] public static extern IntPtr CFDataGetLength(IntPtr data);
        [DllImport(CF)] public static extern IntPtr CFDataGetBytePtr(IntPtr data);
        /// <summary>
        /// Exported constants are pointer-sized globals, so the export address is read once more to
        /// get the object pointer itself.
        /// </summary>
        public static IntPtr Constant(string name) => Marshal.ReadIntPtr(NativeLibrary.GetExport(S, name));
        public static IntPtr BooleanTrue => Marshal.ReadIntPtr(NativeLibrary.GetExport(C, "kCFBooleanTrue"));
        public sealed class Query : IDisposable
        {
            /// <summary>
            /// The CFType key and value callbacks make the dictionary retain what it stores, which
            /// is why String and Data release their own reference right after inserting.
            /// </summary>
            public IntPtr Handle { get; } = CFDictionaryCreateMutable(0, 0, NativeLibrary.GetExport(C, "kCFTypeDictionaryKeyCallBacks"), NativeLibrary.GetExport(C, "kCFTypeDictionaryValueCallBacks"));
            public void Constant(string key, IntPtr value) => CFDictionarySetValue(Handle, Native.Constant(key), value);
            public void String(string key, string value) { IntPtr v = CFStringCreateWithCString(0, value, 0x08000100); try { Constant(key, v); } finally { CFRelease(v); } }
            public void Data(string key, byte[] value) { IntPtr v = CFDataCreate(0, value, value.Length); try { Constant(key, v); } finally { CFRelease(v); } }
            public void Dispose() => CFRelease(Handle);
        }
    }
}

/// <summary>
/// Implements both the license gate and the owner security policy for a Mac workspace; session
/// expiry, retry delay and failure count live only in this instance.
/// </summary>
public sealed class MacOwnerService : ILicenseGate, IOwnerSecurityPolicy
{
    private readonly DevelopmentWorkspace _workspace; private readonly IOwnerSecurityAnchorStore _store; private readonly IOwnerRootCredentialProvider _root;
    private readonly OwnerSecurityCoordinator _security; private readonly OwnerSessionService _session; private readonly OwnerAdministrationService _admin;
    private readonly Func<DateTime> _utcNow; private DateTime _unlockedUntil; private DateTime _retryAfter; private int _failures;
    public MacOwnerService(DevelopmentWorkspace workspace, IOwnerSecurityAnchorStore store, IOwnerRootCredentialProvider root, Func<DateTime>? utcNow = null)
    { _workspace = workspace; _store = store; _root = root; _utcNow = utcNow ?? (() => DateTime.UtcNow); _security = new OwnerSecurityCoordinator(workspace.Repository, store, root); _session = new OwnerSessionService(new OwnerCredentialService(workspace.Repository, _security)); _admin = new OwnerAdministrationService(workspace.Repository, _session); }
    /// <summary>
    /// Only the message is replaced per state; any state other than the three listed gets the
    /// unavailable-or-damaged text.
    /// </summary>
    public OwnerSecurityAssessment Assess() { OwnerSecurityAssessment assessment = _security.Assess(); assessment.Message = assessment.State switch { OwnerSecurityState.Configured => "Owner security is configured for this Mac workspace. Credentials are managed by HD Produce Group.", OwnerSecurityState.BootstrapRequired => "Set up this Mac with your existing HD Produce Group Owner password. This does not activate or extend the license.", OwnerSecurityState.InstallationIdentityMismatch => "The database and Mac Keychain belong to different installations. New output and owner changes are blocked. Restore matching Mac data or contact HD Produce Group support.", _ => "Mac owner security is unavailable or damaged. Unlock your login Keychain and choose Check Keychain access. If this continues, restore matching Mac security and data or contact HD Produce Group support." }; return assessment; }
    public OwnerSecurityAssessment CheckKeychainAccess()
    {
        // Only the Keychain store can prompt, so other stores are simply assessed; resetting in
        // finally keeps later background assessments non-interactive.
        if (_store is not MacKeychainAnchorStore mac) return Assess(); mac.AllowInteraction = true;
        try { return Assess(); } finally { mac.AllowInteraction = false; }
    }
    /// <summary>
    /// Reading this has side effects: while authenticated it re-assesses, which queries the
    /// Keychain, and locks on expiry or any state other than Configured.
    /// </summary>
    public bool IsUnlocked { get { if (_session.IsAuthenticated && (_utcNow() >= _unlockedUntil || Assess().State != OwnerSecurityState.Configured)) Lock(); return _session.IsAuthenticated; } }
    /// <summary>
    /// MinValue makes every later clock reading count as expired.
    /// </summary>
    public void Lock() { _session.Lock(); _unlockedUntil = DateTime.MinValue; }
    public void Unlock(string password, bool enroll = false)
    {
        // Lock runs before the retry check, so even a throttled or failed attempt ends the current
        // session.
        if (_workspace.PublicDemo) throw new UnauthorizedAccessException("A demo cannot change licenses. Add your private customer setup to use licensed company data."); Lock();
        if (_utcNow() < _retryAfter) throw new UnauthorizedAccessException("Please wait a moment before trying the Owner password again.");
        using IDisposable _ = EditLease();
        OwnerSecurityAssessment before = Assess();
        if (enroll)
        {
            // Setup proceeds only when bootstrap is allowed and no anchor is stored, so an
            // existing anchor can never be overwritten here.
            if (!before.BootstrapAllowed || before.Anchor is not null) throw new InvalidOperationException("Existing Mac owner security cannot be replaced through setup. Contact HD Produce Group support.");
            if (!_root.Provisioned) throw new InvalidOperationException("The HD Produce Group Owner verifier is unavailable.");
            // Failed always throws, so the return is never reached.
            if (!OwnerCredentialService.VerifyCredential(password, _root.GetCredential())) { Failed(); return; }
            LicenseRecord? installation = _workspace.Repository.GetLicenseRecord(); if (string.IsNullOrWhiteSpace(installation?.InstallationId)) throw new InvalidOperationException("This database has no installation identity.");
            // The anchor starts at revision 1 with identical creation and enrollment times,
            // copying the root credential, verifier version and fingerprint.
            DateTime now = _utcNow(); OwnerSecurityAnchor anchor = new() { FormatVersion = 3, SecurityAnchorId = Guid.NewGuid().ToString("D"), EnrollmentState = "Configured", InstallationId = installation.InstallationId, Credential = _root.GetCredential(), Revision = 1, CreatedUtc = now, EnrolledUtc = now, RootVerifierVersion = _root.VerifierVersion, RootVerifierSha256 = _root.GetFingerprint() };
            // Enrollment is the one step in this class that lets the Keychain prompt.
            if (_store is MacKeychainAnchorStore mac) { mac.AllowInteraction = true; try { _store.Write(anchor); } finally { mac.AllowInteraction = false; }} else _store.Write(anchor);
            // Re-assessing confirms the stored anchor reads back as Configured before the
            // credential is saved to the repository.
            if (Assess().State != OwnerSecurityState.Configured) throw new InvalidOperationException("Mac owner security could not be verified after setup. Contact support.");
            _workspace.Repository.SaveOwnerCredential(_root.GetCredential(), "MacOwnerSecurityEnrolled", "Mac Keychain owner security enrolled after verification of the existing HD Produce Group Owner credential.");
        }
        else
        {
            // A normal unlock requires a configured anchor and reuses the assessment's state
            // message as the error.
            if (before.State != OwnerSecurityState.Configured) throw new InvalidOperationException(before.Message);
        }
        // After enrollment the same password is checked again, this time through the session.
        if (!_session.Authenticate(password).Success) { Failed(); return; }
        _failures = 0; _retryAfter = DateTime.MinValue; _unlockedUntil = _utcNow().AddMinutes(15);
    }
    /// <summary>
    /// Failures cap at 5 and the delay is 250 ms per failure up to 1000 ms: first failure 250 ms,
    /// second 500, third 750, fourth onward 1000. It always throws.
    /// </summary>
    private void Failed() { _failures = Math.Min(_failures + 1, 5); _retryAfter = _utcNow().AddMilliseconds(Math.Min(250 * _failures, 1000)); throw new UnauthorizedAccessException("Owner password is incorrect."); }
    /// <summary>
    /// Customer workspaces are refused even with an unlocked session.
    /// </summary>
    public void RequireOwner() { if (_workspace.IsCustomer) throw new UnauthorizedAccessException("Customer company limits and assignments are managed in private licensing administration."); if (!IsUnlocked) throw new UnauthorizedAccessException("Unlock Owner controls before changing companies or licensing. Sessions lock after 15 minutes."); }
    private IDisposable EditLease() => new FileApplicationOperationCoordinator(Path.Combine(_workspace.Paths.DataDirectory, "mac-print.lock")).Acquire("change Mac owner settings", TimeSpan.Zero);

    /// <summary>
    /// Demo mode returns before anything else; otherwise the customer license is used when present
    /// and the local LicensingService when not, then sync and restore checks can only turn printing
    /// off, with a pending restore overriding status and message last.
    /// </summary>
    public LicenseEvaluation Evaluate(DateTime utcNow)
    {
        if (_workspace.PublicDemo) return new() { PrintingAllowed = true, Status = "Sample demo", Message = "All sample output is marked DEMO — NOT FOR PRODUCT USE." };
        CustomerLicenseStatus? actual = _workspace.CustomerLicense?.Evaluate(); LicenseEvaluation result = actual is not null ? new() { PrintingAllowed = actual.Allowed, Status = actual.Entitlement?.Status ?? "Activation required", Message = actual.Message, Expired = actual.Entitlement?.Status == "Expired" } : new LicensingService(_workspace.Repository, this).Evaluate(utcNow);
        // An allowed entitlement whose sequence differs from the last synced one blocks output
        // while keeping the entitlement's status.
        if (actual?.Allowed == true && _workspace.SyncedCustomerSequence != actual.Entitlement!.Sequence) { result.PrintingAllowed = false; result.Message = "Updating licensed companies. Check the license again before output."; }
        if (Directory.Exists(MacBackupRestoreService.PendingDirectory(_workspace.Paths))) { result.PrintingAllowed = false; result.Status = "Restore scheduled"; result.Message = "A restore is scheduled. Reopen the app or cancel it under Support → Advanced recovery options → Restore from backup before new output."; }
        return result;
    }
    public LicenseEvaluation CurrentLicense => Evaluate(_utcNow());
    /// <summary>
    /// Both the combined evaluation and, when present, the customer license's own output check must
    /// pass.
    /// </summary>
    public void RequireNewOutput() { LicenseEvaluation license = CurrentLicense; if (!license.PrintingAllowed) throw new InvalidOperationException(license.Message); _workspace.CustomerLicense?.RequireOutput(null); }
    /// <summary>
    /// Checks run in order: lease, owner, no pending restore, null, unchanged ModifiedUtc when one
    /// is expected, defined enum values, then a company limit no greater than 999.
    /// </summary>
    public void SaveLicense(LicenseRecord license, bool confirmed, DateTime? expectedModifiedUtc = null) { using IDisposable _ = EditLease(); RequireOwner(); _workspace.RequireNoPendingRestore(); ArgumentNullException.ThrowIfNull(license); if (expectedModifiedUtc is not null && _workspace.Repository.GetLicenseRecord()?.ModifiedUtc != expectedModifiedUtc.Value) throw new InvalidOperationException("The license changed while you were editing. Reload the saved license before trying again."); if (!Enum.IsDefined(license.LicenseType) || !Enum.IsDefined(license.TermType)) throw new ArgumentException("Choose a valid license type and term."); if (license.MaximumCompanyCount > 999) throw new ArgumentException("The company limit must be between 1 and 999."); _admin.SaveLicense(license, confirmed); }
    /// <summary>
    /// Read-only, so no lease is taken; at most 200 entries are returned.
    /// </summary>
    public IList<LicensingAuditEntry> Audit() { RequireOwner(); return _admin.GetAudit(200); }
    /// <summary>
    /// Company edits all follow the same order as SaveLicense: lease, owner check, no pending
    /// restore, then the admin service.
    /// </summary>
    public LicensedCompany AddCompany(string name) { using IDisposable _ = EditLease(); RequireOwner(); _workspace.RequireNoPendingRestore(); return _admin.AddCompany(name); }     public void RenameCompany(string id, string name) { using IDisposable _ = EditLease(); RequireOwner(); _workspace.RequireNoPendingRestore(); _admin.RenameCompany(id, name); }
    public void SetCompanyActive(string id, bool active) { using IDisposable _ = EditLease(); RequireOwner(); _workspace.RequireNoPendingRestore(); _admin.SetCompanyActive(id, active); }    public void ReleaseCompanySlot(string id, bool confirmed) { using IDisposable _ = EditLease(); RequireOwner(); _workspace.RequireNoPendingRestore(); _admin.ReleaseCompanySlot(id, confirmed); }
}

/// <summary>
/// Result of a print attempt, set only through init: job id, whether it was accepted, and a
/// message.
/// </summary>
public sealed class MacPrintOutcome
{
    public long JobId { get; init; }
    public bool Accepted { get; init; }
    public string Message { get; init; }
}
