/*
 * Holds licensing data: the owner's password hash material, the license itself, the companies that
 * occupy license slots, audit entries, and the evaluation and summary objects given to callers.
 * The only logic is the copying and two derived company properties.
 */
using System;
using System.Collections.Generic;

namespace MelteFen.Domain;

public sealed class OwnerCredential
{
    public byte[] PasswordHash { get; set; }
    public byte[] Salt { get; set; }
    public int Iterations { get; set; }
    public string AlgorithmVersion { get; set; }
    public DateTime CreatedUtc { get; set; }
    public DateTime ModifiedUtc { get; set; }

    /// <summary>
    /// Copies the hash and salt arrays, so the clone and the original never share a byte buffer. A
    /// null array stays null.
    /// </summary>
    public OwnerCredential Clone()
    {
        return new OwnerCredential
        {
            PasswordHash = PasswordHash == null ? null : (byte[])PasswordHash.Clone(),
            Salt = Salt == null ? null : (byte[])Salt.Clone(),
            Iterations = Iterations,
            AlgorithmVersion = AlgorithmVersion,
            CreatedUtc = CreatedUtc,
            ModifiedUtc = ModifiedUtc
        };
    }
}

public sealed class LicenseRecord
{
    public bool Active { get; set; }
    public LicenseType LicenseType { get; set; }
    public LicenseTermType TermType { get; set; }
    public DateTime? ExpirationDateUtc { get; set; }
    public int MaximumCompanyCount { get; set; }
    public string InstallationId { get; set; }
    public DateTime CreatedUtc { get; set; }
    public DateTime ModifiedUtc { get; set; }
    public string Notes { get; set; }

    public LicenseRecord Clone()
    {
        // A memberwise copy is enough here because every member is a value type, an enum or an
        // immutable string, so the copy shares no mutable state with the original.
        return (LicenseRecord)MemberwiseClone();
    }
}

public sealed class LicensedCompany
{
    public string CompanyId { get; set; }
    public string CompanyName { get; set; }
    public bool Active { get; set; }
    public bool SlotReleased { get; set; }
    public DateTime CreatedUtc { get; set; }
    public DateTime ModifiedUtc { get; set; }
    public DateTime? SlotReleasedUtc { get; set; }

    /// <summary>
    /// Depends only on SlotReleased. An inactive company that has not been released still occupies
    /// a slot.
    /// </summary>
    public bool ConsumesLicenseSlot { get { return !SlotReleased; } }
    /// <summary>
    /// Released takes precedence over the Active flag, so a released company reads "Released" even
    /// if Active is still true.
    /// </summary>
    public string LicenseStatus
    {
        get
        {
            if (SlotReleased) return "Released";
            return Active ? "Active" : "Inactive";
        }
    }
}

public sealed class LicensingAuditEntry
{
    public long Id { get; set; }
    public DateTime TimestampUtc { get; set; }
    public string EventType { get; set; }
    public string Description { get; set; }
}

public sealed class LicenseEvaluation
{
    public bool PrintingAllowed { get; set; }
    public bool Expired { get; set; }
    public bool NearExpiration { get; set; }
    public int? DaysRemaining { get; set; }
    public string Status { get; set; }
    public string Message { get; set; }
}

public sealed class OwnerAuthenticationResult
{
    public bool Success { get; set; }
    public string Message { get; set; }
    public int RetryDelayMilliseconds { get; set; }
}

public sealed class LicensingSummary
{
    public LicenseRecord License { get; set; }
    public LicenseEvaluation Evaluation { get; set; }
    public int ConsumedCompanies { get; set; }
    public IList<LicensedCompany> Companies { get; set; }
    public bool OwnerPasswordConfigured { get; set; }
}
