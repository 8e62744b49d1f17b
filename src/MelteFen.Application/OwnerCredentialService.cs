/*
 * Handles the Owner Password, the Owner's unlocked state for one running process, the license
 * decision for printing and the one-line license text shown to operators. OwnerCredentialService
 * salts and derives password hashes and checks candidates against them. It reads the stored
 * credential from the repository, or from an OwnerSecurityCoordinator when one is supplied, and in
 * that case it refuses to initialize or change the password. OwnerSessionService adds an in-memory
 * unlocked flag and a failed-attempt counter that sets the retry delay. LicensingService combines
 * an optional owner security check with the stored license record into one LicenseEvaluation, and
 * LicenseStatusFormatter turns that result into display text without changing it.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using MelteFen.Domain;
using MelteFen.Infrastructure;
using MelteFen.Printing;

namespace MelteFen.Application;

/// <summary>
/// Owner Password credential management using PBKDF2-HMAC-SHA1 with a unique 32-byte salt.
/// New records use 210,000 iterations and store the explicit algorithm version
/// PBKDF2-HMAC-SHA1-v1. Plaintext is never persisted.
/// </summary>
public sealed class OwnerCredentialService
{
    /// <summary>
    /// Length is counted in UTF-16 code units through string.Length.
    /// </summary>
    public const int MinimumPasswordLength = 10;
    /// <summary>
    /// Applied to every new credential. Derive rejects any stored count below 100000, so records
    /// under that floor cannot be verified.
    /// </summary>
    public const int DefaultIterations = 210000;
    /// <summary>
    /// Written into AlgorithmVersion on new records. Derive does not read this value; it uses the
    /// stored salt and iteration count.
    /// </summary>
    public const string Algorithm = "PBKDF2-HMAC-SHA1-v1";
    /// <summary>
    /// Also the minimum salt length that Derive accepts from a stored credential.
    /// </summary>
    private const int SaltBytes = 32;
    private const int HashBytes = 32;
    private readonly ILicensingRepository _repository;
    /// <summary>
    /// Optional. When it is set, it decides IsConfigured and supplies the credential used by
    /// Verify, and Initialize and Change both throw.
    /// </summary>
    private readonly OwnerSecurityCoordinator _security;

    public OwnerCredentialService(ILicensingRepository repository)
        : this(repository, null)
    {
    }

    public OwnerCredentialService(ILicensingRepository repository, OwnerSecurityCoordinator security)
    {
        if (repository == null) throw new ArgumentNullException(nameof(repository));
        _repository = repository;
        _security = security;
    }

    /// <summary>
    /// With a coordinator, only the Configured state counts as configured. Without one, any stored
    /// credential record counts.
    /// </summary>
    public bool IsConfigured
    {
        get
        {
            if (_security != null)
                return _security.Assess().State == OwnerSecurityState.Configured;
            return _repository.GetOwnerCredential() != null;
        }
    }

    /// <summary>
    /// The checks run in a fixed order: refuse under a coordinator, refuse a second setup, validate
    /// the input, then save. A rejected call leaves nothing stored.
    /// </summary>
    public void Initialize(string password, string confirmation)
    {
        if (_security != null)
            throw new InvalidOperationException("Initial Owner security enrollment requires the elevated machine enrollment workflow.");
        if (IsConfigured) throw new InvalidOperationException("The Owner Password has already been configured.");
        ValidateNewPassword(password, confirmation);
        _repository.SaveOwnerCredential(CreateCredential(password, null), "OwnerPasswordInitialized", "Owner password initialized.");
    }

    /// <summary>
    /// Only failures while fetching the credential become false. Exceptions from Derive, such as a
    /// short salt or a low iteration count, still propagate to the caller.
    /// </summary>
    public bool Verify(string password)
    {
        OwnerCredential credential;
        try
        {
            credential = _security == null
                ? _repository.GetOwnerCredential()
                : _security.GetAuthoritativeCredential();
        }
        catch { return false; }
        return VerifyCredential(password, credential);
    }

    public void Change(string currentPassword, string newPassword, string confirmation)
    {
        if (_security != null)
            throw new InvalidOperationException("Changing the Owner password requires the elevated machine security workflow.");
        // The current password is checked before the new one is validated, so a wrong current
        // password is reported first.
        if (!Verify(currentPassword)) throw new UnauthorizedAccessException("Owner password is incorrect.");
        ValidateNewPassword(newPassword, confirmation);
        // Read so that CreateCredential can carry the original CreatedUtc into the replacement
        // record.
        var existing = _repository.GetOwnerCredential();
        _repository.SaveOwnerCredential(CreateCredential(newPassword, existing), "OwnerPasswordChanged", "Owner password changed.");
    }

    public static void ValidateNewPassword(string password, string confirmation)
    {
        // The length check runs first, so a short password is reported even when it also fails to
        // match. A null confirmation never matches a valid password under ordinal comparison.
        if (string.IsNullOrEmpty(password) || password.Length < MinimumPasswordLength)
            throw new ArgumentException("Owner Password must be at least " + MinimumPasswordLength + " characters.");
        if (!string.Equals(password, confirmation, StringComparison.Ordinal))
            throw new ArgumentException("Owner Password and confirmation do not match.");
    }

    /// <summary>
    /// Each call draws a fresh 32-byte salt, so the same password gives a different hash every
    /// time. The existing record supplies only CreatedUtc, and ModifiedUtc is always the current
    /// time.
    /// </summary>
    public static OwnerCredential CreateCredential(string password, OwnerCredential existing)
    {
        var salt = new byte[SaltBytes];
        using (var random = RandomNumberGenerator.Create()) random.GetBytes(salt);
        var now = DateTime.UtcNow;
        return new OwnerCredential
        {
            Salt = salt,
            PasswordHash = Derive(password, salt, DefaultIterations),
            Iterations = DefaultIterations,
            AlgorithmVersion = Algorithm,
            CreatedUtc = existing == null ? now : existing.CreatedUtc,
            ModifiedUtc = now
        };
    }

    /// <summary>
    /// Rfc2898DeriveBytes with this constructor uses HMAC-SHA1 and returns the first 32 bytes. A
    /// null or short salt, or fewer than 100000 iterations, throws before any derivation.
    /// </summary>
    private static byte[] Derive(string password, byte[] salt, int iterations)
    {
        if (salt == null || salt.Length < SaltBytes)
            throw new InvalidOperationException("The stored Owner credential is invalid.");
        if (iterations < 100000)
            throw new InvalidOperationException("The stored Owner credential iteration count is invalid.");
        using (var derive = new Rfc2898DeriveBytes(password, salt, iterations))
            return derive.GetBytes(HashBytes);
    }

    /// <summary>
    /// The length difference is XORed into the accumulator, so arrays of different lengths never
    /// compare equal. The loop visits every shared index with no early exit. Example: [1,2] against
    /// [1,3] gives 0 | (2^3) = 1, which returns false.
    /// </summary>
    private static bool ConstantTimeEquals(byte[] left, byte[] right)
    {
        if (left == null || right == null) return false;
        int difference = left.Length ^ right.Length;
        for (int i = 0; i < Math.Min(left.Length, right.Length); i++) difference |= left[i] ^ right[i];
        return difference == 0;
    }

    /// <summary>
    /// A null credential or password returns false without deriving. Otherwise the candidate is
    /// derived with the stored salt and iteration count and compared to the stored hash.
    /// </summary>
    public static bool VerifyCredential(string password, OwnerCredential credential)
    {
        if (credential == null || password == null) return false;
        var candidate = Derive(password, credential.Salt, credential.Iterations);
        return ConstantTimeEquals(candidate, credential.PasswordHash);
    }
}

/// <summary>In-memory Owner authentication state for one running application instance.</summary>
public sealed class OwnerSessionService
{
    private readonly OwnerCredentialService _credentials;
    /// <summary>
    /// Capped at 5. It is reset on a successful login, on InitializeAndUnlock and on Lock.
    /// </summary>
    private int _failedAttempts;
    public OwnerSessionService(OwnerCredentialService credentials)
    {
        if (credentials == null)
            throw new ArgumentNullException("credentials");
        _credentials = credentials;
    }

    public bool IsAuthenticated { get; private set; }

    public bool IsPasswordConfigured { get { return _credentials.IsConfigured; } }

    /// <summary>
    /// Establishes the Owner Password and immediately unlocks only the current process
    /// session. The persisted per-machine credential remains the reusable authority.
    /// </summary>
    public void InitializeAndUnlock(string password, string confirmation)
    {
        // If Initialize throws, the lines below do not run and the session state stays as it was.
        _credentials.Initialize(password, confirmation);
        _failedAttempts = 0;
        IsAuthenticated = true;
    }

    public OwnerAuthenticationResult Authenticate(string password)
    {
        if (_credentials.Verify(password))
        {
            _failedAttempts = 0;
            IsAuthenticated = true;
            return new OwnerAuthenticationResult { Success = true, Message = "Owner Controls unlocked." };
        }

        IsAuthenticated = false;
        // The delay is returned to the caller, not waited here. Worked values: the first failure
        // gives 250 ms, the third gives 750 ms, and the fourth and later give 1000 ms, because 250
        // × 4 already reaches the cap.
        _failedAttempts = Math.Min(_failedAttempts + 1, 5);
        return new OwnerAuthenticationResult
        {
            Success = false,
            Message = "Owner password is incorrect.",
            RetryDelayMilliseconds = Math.Min(250 * _failedAttempts, 1000)
        };
    }

    /// <summary>
    /// Needs an unlocked session and the current password. Change throws whenever a security
    /// coordinator is present.
    /// </summary>
    public void ChangePassword(string currentPassword, string newPassword, string confirmation)
    {
        RequireAuthenticated();
        _credentials.Change(currentPassword, newPassword, confirmation);
    }

    public void Lock()
    {
        IsAuthenticated = false;
        _failedAttempts = 0;
    }

    public void RequireAuthenticated()
    {
        if (!IsAuthenticated) throw new UnauthorizedAccessException("Owner authentication is required.");
    }
}

/// <summary>
/// Single authoritative printing-permission evaluation. Expiration is measured by UTC calendar
/// days.
/// </summary>
public sealed class LicensingService : ILicenseGate
{
    public const int ExpirationWarningDays = 30;
    private readonly ILicensingRepository _repository;
    private readonly IOwnerSecurityPolicy _ownerSecurity;

    public LicensingService(ILicensingRepository repository)
        : this(repository, null)
    {
    }

    public LicensingService(ILicensingRepository repository, IOwnerSecurityPolicy ownerSecurity)
    {
        if (repository == null) throw new ArgumentNullException(nameof(repository));
        _repository = repository;
        _ownerSecurity = ownerSecurity;
    }

    /// <summary>
    /// Owner security is checked first, then the license record: missing, inactive, perpetual, no
    /// expiration date, past the date, and finally allowed.
    /// </summary>
    public LicenseEvaluation Evaluate(DateTime utcNow)
    {
        var license = _repository.GetLicenseRecord();
        // Computed before the security gate so that a security block can still report expiry. Only
        // the UTC dates are compared, so a license that expires today is not yet expired.
        bool expired = license != null
            && license.TermType == LicenseTermType.Expiring
            && license.ExpirationDateUtc.HasValue
            && license.ExpirationDateUtc.Value.Date < utcNow.Date;

        // Owner Security is the outermost gate. License validity cannot bypass a
        // failing security assessment.
        if (_ownerSecurity != null)
        {
            var security = _ownerSecurity.Assess();
            if (!security.PrintingAllowed)
            {
                return Blocked("Owner Security: " + OwnerSecurityCoordinator.DisplayState(security.State),
                    security.Message, expired);
            }
        }

        if (license == null)
            return Blocked("License Not Configured", "New printing is blocked because the installation license record is unavailable.", false);
        if (!license.Active)
            return Blocked("License Inactive", "New printing is blocked because the license is inactive.", expired);
        if (license.TermType == LicenseTermType.Perpetual)
            return new LicenseEvaluation { PrintingAllowed = true, Status = "Active / Perpetual", Message = "License is active and perpetual." };
        if (!license.ExpirationDateUtc.HasValue)
            return Blocked("License Configuration Error", "New printing is blocked because an expiring license has no expiration date.", false);

        // Whole UTC days remaining. Example: an expiration date one day after today gives 1, which
        // is allowed, near expiration and reported as "expires in 1 day". A date 31 days ahead is
        // outside the 30-day warning window. Today gives 0, which is allowed and near.
        var days = (license.ExpirationDateUtc.Value.Date - utcNow.Date).Days;
        if (days < 0)
            return Blocked("License Expired", "New printing is blocked because the license expired on " + OperatorDisplayFormatting.Date(license.ExpirationDateUtc.Value) + ".", true);

        return new LicenseEvaluation
        {
            PrintingAllowed = true,
            Expired = false,
            NearExpiration = days <= ExpirationWarningDays,
            DaysRemaining = days,
            Status = "Active / Expires " + OperatorDisplayFormatting.Date(license.ExpirationDateUtc.Value),
            Message = days <= ExpirationWarningDays
                ? "License expires in " + days + " day" + (days == 1 ? string.Empty : "s") + "."
                : "License is active."
        };
    }

    private static LicenseEvaluation Blocked(string status, string message, bool expired)
    {
        return new LicenseEvaluation { PrintingAllowed = false, Expired = expired, Status = status, Message = message };
    }
}

/// <summary>Pure operator-facing licensing text without altering permission evaluation.</summary>
public static class LicenseStatusFormatter
{
    public static string Format(LicenseRecord license, LicenseEvaluation evaluation)
    {
        // Checks run in this order. An Expired evaluation is reported before the perpetual and
        // days checks.
        if (license == null || evaluation == null)
            return "License: Not configured — Printing disabled";
        if (!license.Active)
            return "License: Inactive — Printing disabled";

        var type = DisplayType(license.LicenseType);
        if (evaluation.Expired)
            return "License: " + type + " — Expired · Printing disabled";
        if (!evaluation.PrintingAllowed)
            return "License: " + type + " — Printing disabled";
        if (license.TermType == LicenseTermType.Perpetual)
            return "License: " + type + " — Perpetual";
        // DaysRemaining is filled in by LicensingService only in its allowed, expiring branch, so
        // a missing value here shows as disabled.
        if (!license.ExpirationDateUtc.HasValue || !evaluation.DaysRemaining.HasValue)
            return "License: " + type + " — Printing disabled";

        var days = evaluation.DaysRemaining.Value;
        if (days < 0)
            return "License: " + type + " — Expired · Printing disabled";
        if (days == 0)
            return "License: " + type + " — Expires today";

        var remaining = days == 1
            ? "1 day remaining"
            : days.ToString(System.Globalization.CultureInfo.InvariantCulture) + " days remaining";
        return "License: " + type + " — " + remaining + " · Expires "
            + OperatorDisplayFormatting.Date(license.ExpirationDateUtc.Value);
    }

    /// <summary>
    /// Any value other than Commercial or Trial is shown as "Evaluation".
    /// </summary>
    private static string DisplayType(LicenseType type)
    {
        switch (type)
        {
            case LicenseType.Commercial:
                return "Commercial";
            case LicenseType.Trial:
                return "Trial";
            default:
                return "Evaluation";
        }
    }
}
