/*
 * Gives the owner access to licensing data: each method first requires an authenticated owner
 * session, then passes the call to the licensing repository. A LicensingService built over the
 * same repository evaluates the license for the summary. Checks on the values passed in, apart
 * from a null license, are left to the repository.
 */
using MelteFen.Domain;

namespace MelteFen.Application
{
    public sealed class OwnerAdministrationService
    {
        private readonly ILicensingRepository _repository;
        private readonly OwnerSessionService _session;
        private readonly LicensingService _licensing;

        public OwnerAdministrationService(ILicensingRepository repository, OwnerSessionService session)
        {
            if (repository == null) throw new System.ArgumentNullException("repository");
            if (session == null) throw new System.ArgumentNullException("session");

            _repository = repository;
            _session = session;
            // The evaluator shares this repository, so its evaluation reads the same license data
            // the summary returns.
            _licensing = new LicensingService(repository);
        }

        public LicensingSummary GetSummary(System.DateTime utcNow)
        {
            _session.RequireAuthenticated();
            // The summary puts together the stored license, its evaluation at the given UTC time,
            // the consumed-company count and the company list passed a true flag.
            return new LicensingSummary
            {
                License = _repository.GetLicenseRecord(),
                Evaluation = _licensing.Evaluate(utcNow),
                ConsumedCompanies = _repository.GetConsumedLicensedCompanyCount(),
                Companies = _repository.GetLicensedCompanies(true),
                OwnerPasswordConfigured = _session.IsPasswordConfigured
            };
        }

        public System.Collections.Generic.IList<LicensingAuditEntry> GetAudit(int maximumRows)
        {
            _session.RequireAuthenticated();
            return _repository.GetLicensingAudit(maximumRows);
        }

        public void SaveLicense(LicenseRecord license, bool highImpactConfirmed)
        {
            _session.RequireAuthenticated();
            // The session is checked before the null check, so an unauthenticated caller fails on
            // access even with a null license.
            if (license == null) throw new System.ArgumentNullException("license");
            // The high-impact confirmation flag goes to the repository unchanged.
            _repository.SaveLicenseRecord(license, highImpactConfirmed);
        }

        public LicensedCompany AddCompany(string companyName)
        {
            _session.RequireAuthenticated();
            return _repository.AddLicensedCompany(companyName);
        }

        public void RenameCompany(string companyId, string companyName)
        {
            _session.RequireAuthenticated();
            _repository.RenameLicensedCompany(companyId, companyName);
        }

        public void SetCompanyActive(string companyId, bool active)
        {
            _session.RequireAuthenticated();
            _repository.SetLicensedCompanyActive(companyId, active);
        }

        public void ReleaseCompanySlot(string companyId, bool confirmed)
        {
            _session.RequireAuthenticated();
            // The release confirmation flag goes to the repository unchanged.
            _repository.ReleaseLicensedCompanySlot(companyId, confirmed);
        }
    }
}
