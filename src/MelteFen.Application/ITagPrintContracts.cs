/*
 * Declares the application-layer contracts that the services depend on: persistence, maintenance,
 * backup and restore, licensing, printing, diagnostics, owner security, standards and
 * buyer-profile lookup. Only interfaces and one enum are declared here, so no shared state or call
 * order is enforced in this file, and behavior comes from the implementations. Several members use
 * a nullable DateTime or string to signal an absent value. The Save and Add methods return a long
 * identifier.
 */
using MelteFen.Domain;

namespace MelteFen.Application
{
    /// <summary>
    /// The three values have no explicit numbers, so they take 0, 1 and 2 in declaration order;
    /// reordering them changes any integer that is stored or cast from them.
    /// </summary>
    public enum DuplicateDecision
    {
        Cancel,
        ReviewExisting,
        CreateAnyway
    }

    public interface IApplicationOperationCoordinator
    {
        /// <summary>
        /// Returns an IDisposable, so a caller can hold the acquisition for the length of a using
        /// block; the operation name and timeout go to the implementation.
        /// </summary>
        IDisposable Acquire(string operationName, TimeSpan timeout);
    }

    /// <summary>
    /// Extends IDisposable, so whoever creates a repository owns it and should dispose it after
    /// use. The list getters take an includeInactive flag that widens the result beyond active
    /// rows.
    /// </summary>
    public interface IApplicationRepository : IDisposable
    {
        IList<Product> GetProducts(bool includeInactive);
        IList<ProductConfiguration> GetProductConfigurations(bool includeInactive);
        ProductConfiguration GetProductConfiguration(long id);
        long SaveProduct(Product product);
        long SaveProductConfiguration(ProductConfiguration configuration);
        void SetProductActive(long id, bool active);
        void SetProductConfigurationActive(long id, bool active);
        void DeleteProduct(long id);
        void DeleteProductConfiguration(long id);
        IList<PrinterConfiguration> GetPrinters(bool includeInactive);
        PrinterConfiguration GetPrinter(long id);
        long SavePrinter(PrinterConfiguration printer);
        void DeletePrinter(long id);
        IList<LabelTemplate> GetLabelTemplates(bool includeInactive);
        LabelTemplate GetLabelTemplate(string templateId);
        /// <summary>
        /// The nullable result fits TemplateSelectionPolicy.Select, which treats a null or blank
        /// customer default as absent and falls through to the global default.
        /// </summary>
        string? GetCustomerDefaultTemplateId(string customerKey);
        void SetCustomerDefaultTemplate(string customerKey, string templateId, bool active);
        long AddPrintJob(PrintJob job);
        void UpdatePrintJobStatus(long id, string status, string? errorMessage);
        PrintJob GetPrintJob(long id);
        IList<PrintJob> GetRecentPrintJobs(int maximumRows);
        /// <summary>
        /// The caller supplies the fallback value, and SetSetting accepts null as a value.
        /// </summary>
        string GetSetting(string key, string defaultValue);
        void SetSetting(string key, string? value);
    }

    public interface IMaintenanceRepository
    {
        /// <summary>
        /// Both methods take the same nullable cutoff, so a caller can show the impact first and
        /// then pass that cutoff and the reported count to PurgePrintHistory together with a backup
        /// path.
        /// </summary>
        HistoryCleanupImpact GetHistoryCleanupImpact(DateTime? cutoffUtc);
        int PurgePrintHistory(DateTime? cutoffUtc, int expectedCount, string backupPath);
        IList<UnusedPrinterProfileInfo> GetUnusedPrinterProfiles();
        int DeleteUnusedPrinterProfiles(IList<long> printerIds);
        void ReclaimDatabaseSpace();
    }

    public interface IDataSourceProcessLauncher
    {
        DataSourceLaunchResult LaunchAlternate(string dataDirectory);
        DataSourceLaunchResult LaunchProduction();
    }

    public interface IDataSourceTargetValidator
    {
        DataSourceValidationResult ValidateDirectory(string dataDirectory);
    }

    public interface IOwnerSecurityAnchorStore
    {
        bool EnrollmentMarkerExists { get; }
        bool ProtectedPayloadExists { get; }
        OwnerSecurityAnchor Read();
        void Write(OwnerSecurityAnchor anchor);
    }

    public interface IOwnerSecurityPolicy
    {
        OwnerSecurityAssessment Assess();
    }

    public interface IPhysicalValidationEvidenceRepository
    {
        /// <summary>
        /// The flag lets one call both store the evidence and mark a matching validation event as
        /// passed; the overloads below fetch by id, by renderer and sample, or all evidence for one
        /// renderer.
        /// </summary>
        long RecordPhysicalValidationEvidence(HarmonizedPhysicalValidationEvidence evidence, bool markMatchedValidationEventPassed);
        HarmonizedPhysicalValidationEvidence GetPhysicalValidationEvidence(long id);
        HarmonizedPhysicalValidationEvidence GetPhysicalValidationEvidence(string rendererId, string sampleId);
        IList<HarmonizedPhysicalValidationEvidence> GetPhysicalValidationEvidence(string rendererId);
    }

    /// <summary>Abstraction for the platform print subsystem.</summary>
    public interface IPrintService
    {
        /// <summary>Submits a raw ZPL payload to the selected Windows queue.</summary>
        PrintSubmissionResult PrintRaw(string windowsPrinterName, string documentName, string zpl);
    }

    public interface IPrinterInspector
    {
        /// <summary>Builds a diagnostics snapshot for the selected configured printer.</summary>
        PrinterDiagnosticInfo Inspect(string windowsPrinterName);
    }

    public interface ISystemHealthService
    {
        SystemHealthSnapshot Evaluate();
    }

    public interface ISupportPackageService
    {
        string CreateSupportPackage(SystemHealthSnapshot health);
    }

    public interface IDatabaseBackupService
    {
        string CreateBackup();
    }

    /// <summary>
    /// Adds an overload that takes a context string while still satisfying IDatabaseBackupService,
    /// so it can be used wherever only the parameterless CreateBackup is expected.
    /// </summary>
    public interface IContextualDatabaseBackupService : IDatabaseBackupService
    {
        string CreateBackup(string context);
    }

    /// <summary>
    /// Validating, staging and applying are separate calls, so a backup path can be checked before
    /// it is staged and applied at a later point.
    /// </summary>
    public interface IDatabaseRestoreService
    {
        RestoreValidationResult ValidateBackup(string backupPath);
        string StageRestore(string backupPath);
        RestoreApplyResult ApplyPendingRestore();
        bool HasPendingRestore { get; }
    }

    public interface IAuditLogger
    {
        void Information(string message);
        void Error(string message, Exception exception);
    }

    public interface IMaintenanceAccessPolicy
    {
        void RequireAccess();
        string ActorName { get; }
    }

    public interface IOwnerRootCredentialProvider
    {
        bool Provisioned { get; }
        string VerifierVersion { get; }
        OwnerCredential GetCredential();
        string GetFingerprint();
    }

    public interface ILicensingRepository
    {
        OwnerCredential GetOwnerCredential();
        /// <summary>
        /// Saving the owner credential also takes an event type and a description, while
        /// SaveLicenseRecord and ReleaseLicensedCompanySlot each take an explicit confirmation
        /// flag.
        /// </summary>
        void SaveOwnerCredential(OwnerCredential credential, string eventType, string safeDescription);
        LicenseRecord GetLicenseRecord();
        void SaveLicenseRecord(LicenseRecord license, bool highImpactConfirmed);
        IList<LicensedCompany> GetLicensedCompanies(bool includeReleased);
        int GetConsumedLicensedCompanyCount();
        LicensedCompany AddLicensedCompany(string companyName);
        void RenameLicensedCompany(string companyId, string companyName);
        void SetLicensedCompanyActive(string companyId, bool active);
        void ReleaseLicensedCompanySlot(string companyId, bool releaseConfirmed);
        IList<LicensingAuditEntry> GetLicensingAudit(int maximumRows);
    }

    public interface ILicenseGate
    {
        /// <summary>
        /// Takes the current UTC time as an argument instead of reading a clock, so an evaluation
        /// can be run against any chosen instant.
        /// </summary>
        LicenseEvaluation Evaluate(DateTime utcNow);
    }

    public interface IProductDataProvider
    {
        IList<ProductConfiguration> GetActiveProductConfigurations();
    }

    public interface IGraphicalPrintService
    {
        /// <summary>
        /// Unlike IPrintService.PrintRaw, this takes rendered PDF bytes, plus a quantity and a flag
        /// for showing a dialog.
        /// </summary>
        PrintSubmissionResult PrintPdf(string windowsPrinterName, string documentName, byte[] pdfBytes, int quantity, bool showDialog);
    }

    public interface IStandardsRepository
    {
        IList<TemplateProfile> GetTemplateProfiles();
        TemplateProfile GetTemplateProfileForTemplate(string templateId);
        IList<BuyerProfile> GetBuyerProfiles();
        BuyerProfile GetBuyerProfile(string profileId);

        string GetCustomerBuyerProfileId(string customerKey);
        void SetCustomerBuyerProfile(string customerKey, string buyerProfileId, bool active);
    }

    public interface IBuyerProfileCatalog
    {
        IList<TemplateProfile> TemplateProfiles { get; }
        IList<BuyerProfile> BuyerProfiles { get; }

        TemplateProfile ResolveTemplateProfile(string profileId);
        TemplateProfile ResolveTemplateProfileForTemplate(string templateId);
        BuyerProfile ResolveBuyerProfile(string profileId);
        BuyerProfile ResolveBuyerProfileForCustomer(string customerKey);
        /// <summary>
        /// The template catalog argument is nullable, so renderer resolution can run with or
        /// without one.
        /// </summary>
        BuyerProfileResolution ResolveRenderer(string profileId, ILabelTemplateCatalog? templateCatalog);
    }

    public interface IOriginValidationHook
    {
        /// <summary>
        /// Yields issues instead of a pass or fail flag, so one origin can produce several problems
        /// or none.
        /// </summary>
        IEnumerable<PreflightIssue> Validate(StructuredOrigin origin);
    }
}
