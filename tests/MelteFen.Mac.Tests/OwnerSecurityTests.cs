using MelteFen.Application;
using MelteFen.Domain;
using Xunit;

namespace MelteFen.Mac.Tests;

public class OwnerSecurityTests
{
    private sealed class Store : IOwnerSecurityAnchorStore
    {
        public OwnerSecurityAnchor? Anchor;
        public bool EnrollmentMarkerExists { get; set; }
        public bool ProtectedPayloadExists { get; set; }
        public OwnerSecurityAnchor Read() => Anchor ?? throw new InvalidOperationException("No anchor.");
        /// <summary>
        /// Writing an anchor sets both presence flags, so a fact can clear one afterwards to
        /// simulate a damaged store.
        /// </summary>
        public void Write(OwnerSecurityAnchor anchor) { Anchor = anchor; EnrollmentMarkerExists = ProtectedPayloadExists = true; }
    }

    private sealed class Root : IOwnerRootCredentialProvider
    {
        /// <summary>
        /// A fixed credential, so the fingerprint computed from it is the same on every call.
        /// GetCredential returns a Clone rather than the held instance.
        /// </summary>
        private readonly OwnerCredential _credential = new() { AlgorithmVersion = "PBKDF2-HMAC-SHA1-v1", Iterations = 210000, Salt = new byte[32], PasswordHash = Enumerable.Repeat((byte)7, 32).ToArray() };
        public bool Provisioned => true;
        public string VerifierVersion => OwnerRootCredentialPolicy.VerifierVersion;
        public OwnerCredential GetCredential() => _credential.Clone();
        public string GetFingerprint() => OwnerRootCredentialFingerprint.Calculate(VerifierVersion, _credential);
    }

    // Only the installation identity and the credential mirror are used by the coordinator.
    private sealed class Licensing : ILicensingRepository
    {
        public LicenseRecord License = new() { InstallationId = "install-1" };
        public OwnerCredential? Mirror;
        public LicenseRecord GetLicenseRecord() => License;
        public OwnerCredential GetOwnerCredential() => Mirror!;
        /// <summary>
        /// Saving replaces the mirror; the event type and description are ignored here.
        /// </summary>
        public void SaveOwnerCredential(OwnerCredential credential, string eventType, string safeDescription) => Mirror = credential;
        public void SaveLicenseRecord(LicenseRecord license, bool highImpactConfirmed) => throw new NotSupportedException();
        public IList<LicensedCompany> GetLicensedCompanies(bool includeReleased) => throw new NotSupportedException();
        public int GetConsumedLicensedCompanyCount() => throw new NotSupportedException();
        public LicensedCompany AddLicensedCompany(string companyName) => throw new NotSupportedException();
        public void RenameLicensedCompany(string companyId, string companyName) => throw new NotSupportedException();
        public void SetLicensedCompanyActive(string companyId, bool active) => throw new NotSupportedException();
        public void ReleaseLicensedCompanySlot(string companyId, bool releaseConfirmed) => throw new NotSupportedException();
        public IList<LicensingAuditEntry> GetLicensingAudit(int maximumRows) => throw new NotSupportedException();
    }

    [Fact]
    public void OnlyAConfiguredAnchorBoundToThisInstallationAllowsPrinting()
    {
        var store = new Store(); var licensing = new Licensing();
        var coordinator = new OwnerSecurityCoordinator(licensing, store, new Root());

        // With no anchor written yet, bootstrap is offered and printing is blocked.
        var fresh = coordinator.Assess();
        Assert.Equal((OwnerSecurityState.BootstrapRequired, true, false), (fresh.State, fresh.BootstrapAllowed, fresh.PrintingAllowed));

        coordinator.Bootstrap(elevationConfirmed: true);
        var configured = coordinator.Assess();
        Assert.Equal((OwnerSecurityState.Configured, false, true), (configured.State, configured.BootstrapAllowed, configured.PrintingAllowed));
        // The anchor captures the installation id from the licensing record at bootstrap time.
        Assert.Equal("install-1", configured.Anchor!.InstallationId);

        // Changing the record's installation id leaves the anchor bound to the old one. This
        // blocks printing without offering a new bootstrap.
        licensing.License = new LicenseRecord { InstallationId = "other" };
        var mismatch = coordinator.Assess();
        Assert.Equal((OwnerSecurityState.InstallationIdentityMismatch, false, false), (mismatch.State, mismatch.BootstrapAllowed, mismatch.PrintingAllowed));

        // The anchor is still present but its protected payload is gone. This is reported as
        // needing repair, and Bootstrap refuses to overwrite it.
        store.ProtectedPayloadExists = false;
        var damaged = coordinator.Assess();
        Assert.Equal((OwnerSecurityState.RepairRequired, false, false), (damaged.State, damaged.BootstrapAllowed, damaged.PrintingAllowed));
        Assert.Throws<InvalidOperationException>(() => coordinator.Bootstrap(elevationConfirmed: true));
    }

    [Fact]
    public void ShippedUnprovisionedVerifierNeverReachesConfigured()
    {
        // The production provider here is not provisioned, so Assess never allows printing and
        // Bootstrap throws.
        var coordinator = new OwnerSecurityCoordinator(new Licensing(), new Store(), new ProductionOwnerRootCredentialProvider());
        Assert.False(coordinator.Assess().PrintingAllowed);
        Assert.Throws<InvalidOperationException>(() => coordinator.Bootstrap(elevationConfirmed: true));
    }
}
