/*
 * Opens one Mac data folder for the label app and builds its services around a single SQLite
 * database. The DevelopmentWorkspace constructor first checks the requested mode (public demo,
 * customer license, production output). It then locks the folder, applies any pending restore, and
 * opens or creates the database. After that it builds the repository, owner, printing and backup
 * services in a fixed order, and releases everything if a step fails. For customer installs, the
 * signed entitlement is copied into the company, license and settings tables inside one
 * transaction. The remaining members gate previews, output, restores and edits.
 * DevelopmentCompanyService allows company edits only in a marked development workspace, and
 * MacLotContext holds the Lot Printing form values.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Data.Sqlite;
using MelteFen.Application;
using MelteFen.Data;
using MelteFen.Domain;
using MelteFen.Infrastructure;
using MelteFen.Licensing;
using MelteFen.Printing;

namespace MelteFen.Mac;

public sealed class DevelopmentWorkspace : IDisposable
{
    /// <summary>
    /// Holds the lock on mac-workspace.lock for the workspace's lifetime; it is disposed in Dispose
    /// or when construction fails, and only then can another instance open the folder.
    /// </summary>
    private IDisposable? _workspaceLease;
    /// <summary>
    /// Passed to CustomerProductCatalog.Apply on every sync; on first run it also causes a pending
    /// catalog setting to be written.
    /// </summary>
    private readonly string? _customerCatalogPath;

    /// <summary>
    /// On first run, resets the customer tables and writes the workspace marker in one transaction,
    /// so a failure leaves no marker behind. It then refuses any database without that marker.
    /// Called from the constructor only for customer builds, after Repository exists.
    /// </summary>
    private void InitializeCustomerStore(bool firstRun)
    {
        if (firstRun)
        {
            using var c = new SqliteConnection(Initializer.ConnectionString);
            c.Open();
            using var tx = c.BeginTransaction();
            using var cmd = c.CreateCommand();
            cmd.Transaction = tx;
            // Clears all companies and leaves the license record inactive until activation; the
            // marker row inserted here is the one checked below.
            cmd.CommandText = "DELETE FROM LicensedCompanies; UPDATE LicenseRecords SET Active=0,LicenseType='Commercial',TermType='Perpetual',ExpirationDateUtc=NULL,Notes='Customer activation required'; INSERT INTO Settings(SettingKey,SettingValue,UpdatedUtc) VALUES('MacCustomer.Workspace','1',@now);";
            cmd.Parameters.AddWithValue("@now", DateTime.UtcNow.ToString("o"));
            cmd.ExecuteNonQuery();
            if (_customerCatalogPath != null)
            {
                cmd.CommandText = "INSERT INTO Settings(SettingKey,SettingValue,UpdatedUtc) VALUES('MacCustomer.Catalog','pending',@now)";
                cmd.ExecuteNonQuery();
            }
            tx.Commit();
        }
        // Runs on every launch, so a database created by a development or Windows build is
        // rejected even when it is not a first run.
        if (Repository.GetSetting("MacCustomer.Workspace", "") != "1")
            throw new InvalidOperationException("The customer app requires its own customer data folder. Development and Windows databases cannot be opened here.");
        // Skipped while a restore is pending, because SyncCustomerLicense calls
        // RequireNoPendingRestore and would throw during startup.
        if (CustomerLicense!.Activated && !Directory.Exists(MacBackupRestoreService.PendingDirectory(Paths))) SyncCustomerLicense();
    }

    /// <summary>
    /// Returns for non-customers or when the evaluation has no entitlement. The lock on
    /// mac-print.lock uses a zero timeout, so the sync fails instead of waiting while printing or
    /// editing holds it. An already-synced sequence only reapplies the catalog; otherwise the
    /// tables are rewritten in one transaction.
    /// </summary>
    public void SyncCustomerLicense()
    {
        if (!IsCustomer) return;
        RequireNoPendingRestore();
        using var lease = new FileApplicationOperationCoordinator(Path.Combine(Paths.DataDirectory, "mac-print.lock")).Acquire("update customer licensing", TimeSpan.Zero);
        var evaluation = CustomerLicense!.Evaluate();
        var e = evaluation.Entitlement;
        if (e is null) return;
        // The property starts at 0 in each process, so the first sync after launch rewrites the
        // tables unless the entitlement's Sequence is 0.
        if (SyncedCustomerSequence == e.Sequence)
        {
            CustomerProductCatalog.Apply(this, _customerCatalogPath!, e);
            return;
        }
        // An empty MacCustomer.Id means no earlier sync. A stored id must match both the
        // entitlement's customer and the license record's installation, and the check throws
        // before anything is written.
        var customerId = Repository.GetSetting("MacCustomer.Id", "");
        if (customerId.Length > 0 && (customerId != e.CustomerId || Repository.GetLicenseRecord()?.InstallationId != e.InstallationId))
            throw new InvalidOperationException("The customer database does not match this Mac activation. Use Support → Advanced recovery options → Move to another Mac to bring over the backup.");
        using var c = new SqliteConnection(Initializer.ConnectionString);
        c.Open();
        using var tx = c.BeginTransaction();
        var now = DateTime.UtcNow.ToString("o");
        // Binds values positionally as @p0, @p1 and so on, with null sent as DBNull.Value; every
        // statement joins the same transaction.
        void Exec(string sql, params object?[] values)
        { using var cmd = c.CreateCommand(); cmd.Transaction = tx; cmd.CommandText = sql; for (var i = 0; i < values.Length; i++) cmd.Parameters.AddWithValue("@p" + i, values[i] ?? DBNull.Value); cmd.ExecuteNonQuery(); }
        // Every company is released first, and the upsert below restores only the companies named
        // in the entitlement, so companies missing from it stay inactive and released.
        Exec("UPDATE LicensedCompanies SET Active=0,SlotReleased=1");
        // CreatedUtc is set only on insert because the conflict update leaves it untouched;
        // SlotReleasedUtc is now for released grants and NULL otherwise.
        foreach (var grant in e.Companies)
            Exec("INSERT INTO LicensedCompanies(CompanyId,CompanyName,Active,SlotReleased,CreatedUtc,ModifiedUtc,SlotReleasedUtc) VALUES(@p0,@p1,@p2,@p3,@p4,@p4,@p5) ON CONFLICT(CompanyId) DO UPDATE SET CompanyName=excluded.CompanyName,Active=excluded.Active,SlotReleased=excluded.SlotReleased,ModifiedUtc=excluded.ModifiedUtc,SlotReleasedUtc=excluded.SlotReleasedUtc", grant.Id, grant.Name, grant.Active, grant.Released, now, grant.Released ? now : null);
        // Active only when Status is exactly "Active". The stored expiry is one day before
        // LicenseExpiresUtc, so an expiry at midnight UTC on day N is stored as midnight on day
        // N-1. With no expiry, TermType is Perpetual and the date is NULL.
        Exec("UPDATE LicenseRecords SET Active=@p0,LicenseType='Commercial',TermType=@p1,ExpirationDateUtc=@p2,MaximumCompanyCount=@p3,InstallationId=@p4,ModifiedUtc=@p5,Notes='Signed customer license; this database is not the license authority' WHERE Id=1",
            e.Status == "Active", e.LicenseExpiresUtc is null ? "Perpetual" : "Expiring", e.LicenseExpiresUtc == null ? null : e.LicenseExpiresUtc.Value.AddDays(-1).UtcDateTime.ToString("o"), e.CompanyLimit, e.InstallationId, now);
        Exec("INSERT OR REPLACE INTO Settings(SettingKey,SettingValue,UpdatedUtc) VALUES('MacCustomer.Id',@p0,@p1)", e.CustomerId, now);
        Exec("INSERT OR REPLACE INTO Settings(SettingKey,SettingValue,UpdatedUtc) VALUES('MacCustomer.Authority',@p0,@p1)", CustomerLicense.ServiceAuthority, now);
        tx.Commit();
        // Runs after the commit; the sequence is recorded last, so if Apply throws, the next call
        // repeats the full table sync.
        CustomerProductCatalog.Apply(this, _customerCatalogPath!, e);
        SyncedCustomerSequence = e.Sequence;
    }

    public AppPaths Paths { get; }
    public DatabaseInitializer Initializer { get; }
    public SQLiteApplicationRepository Repository { get; }
    public PrintWorkflowService Workflow { get; }
    public ZplPdfRenderer PdfRenderer { get; }
    public DevelopmentLotService LotPrinting { get; }
    public MacPrintingService Printing { get; }
    public DevelopmentCompanyService Companies { get; }
    public MacOwnerService Owner { get; }
    public MacBackupRestoreService Backups { get; }
    public MacDiagnosticLog Diagnostics { get; }
    public CustomerLicenseClient? CustomerLicense { get; }
    public bool IsCustomer => CustomerLicense is not null;
    public bool ProductionOutput { get; }
    // Demo capability is fixed at construction, never re-read from the
    // data folder at action time.
    public bool PublicDemo { get; }
    public long SyncedCustomerSequence { get; private set; }

    // A pending restore is applied before the database opens (next launch);
    // when one was applied, this carries the message for the user.
    public string? StartupRestoreMessage { get; private set; }

    /// <summary>
    /// The checks run before any file is touched. A demo excludes a license, production output and
    /// a catalog; production needs an offline license with an admin passcode; a non-demo build
    /// needs a license. After that come diagnostics, the folder lock, the recovery check, the
    /// restore, the database and then the services, in dependency order.
    /// </summary>
    public DevelopmentWorkspace(string dataDirectory,
        IOwnerSecurityAnchorStore? ownerStore = null,
        IOwnerRootCredentialProvider? ownerRoot = null, Func<DateTime>? utcNow = null,
        CustomerLicenseClient? customerLicense = null, bool productionOutput = false,
        string? customerCatalogPath = null,
        IMacPrinterBackend? printerBackend = null,
        string? applicationVersion = null,
        bool publicDemo = false)
    {
        PublicDemo = publicDemo;
        if (publicDemo && (customerLicense is not null || productionOutput
            || customerCatalogPath is not null))
        {
            throw new InvalidOperationException(
                "The public demo cannot open customer licenses or production output.");
        }
        if (publicDemo) PublicDemoWorkspace.ValidateDirectory(dataDirectory);
        CustomerLicense = customerLicense;
        _customerCatalogPath = customerCatalogPath;
        // && binds tighter than ||, so this means production output combined with a missing
        // offline flag or missing passcode; a null license fails both tests because ?. yields
        // null, which is not true.
        if (productionOutput && customerLicense?.IsOffline != true
            || productionOutput && customerLicense?.HasAdminPasscode != true)
            throw new InvalidOperationException("A customer release requires a signed offline license with an admin passcode assigned by the provider.");
        ProductionOutput = productionOutput;
        if (CustomerLicense is null && !publicDemo) throw new InvalidOperationException("The customer build requires a customer licensing configuration.");
        Paths = new AppPaths(dataDirectory);
        // Diagnostics from the first moment: startup, persistence,
        // restore and recovery all record through this instance.
        Diagnostics = new MacDiagnosticLog(Paths.LogDirectory);
        // A static slot, so the most recently constructed workspace's log replaces any earlier
        // one.
        MacDiagnosticLog.Current = Diagnostics;
        Paths.EnsureDirectories();
        Diagnostics.Info("Application", "Workspace startup", "Opening local workspace.");
        // A second instance opening the same data folder is refused by locking
        // the workspace itself.
        try
        {
            // TimeSpan.Zero makes a second opener fail at once instead of waiting for the lock.
            _workspaceLease = new FileApplicationOperationCoordinator(
                    Path.Combine(Paths.DataDirectory, "mac-workspace.lock"))
                .Acquire("open Mac workspace", TimeSpan.Zero);
        }
        catch (Exception exception)
        {
            throw new InvalidOperationException(
                "This Mac workspace is already open or cannot be locked. Close the other PELDELIN Tag Print window before reopening.",
                exception);
        }
        try
        {
            // An interrupted recovery must be resolved by its own recovery UI
            // before anything else touches the workspace.
            if (MacCustomerRecoveryService.HasPending(Paths))
                throw new InvalidOperationException(
                    "A data recovery was interrupted. Finish the recovery before using this workspace.");
            // A protective backup is taken around an application version change
            // and completed once the workspace has opened.
            var appVersionBackup = applicationVersion is null ? null :
                new MacAppUpdateBackup(Paths, applicationVersion);
            // A pending restore is applied before the database opens.
            var credentialStore = publicDemo
                ? (IOwnerSecurityAnchorStore)new PublicDemoWorkspace.NoOwnerStore()
                : ownerStore ?? new MacKeychainAnchorStore(Paths.DataDirectory);
            var securityStore = credentialStore;
            var rootProvider = ownerRoot ?? new ProductionOwnerRootCredentialProvider();
            // Runs before the first-run test, so a restored database file already counts as
            // existing.
            StartupRestoreMessage = MacBackupRestoreService.ApplyPending(Paths, securityStore, rootProvider, CustomerLicense);
            bool firstRun = !File.Exists(Paths.DatabasePath);
            if (publicDemo && firstRun) PublicDemoWorkspace.InitializeDatabase(Paths);
            Initializer = new DatabaseInitializer(Paths.DatabasePath);
            // Development sample data is seeded only on the first run of a
            // development workspace.
            if (firstRun && CustomerLicense is null && !publicDemo) Initializer.InitializeWithDevelopmentDemoData();
            else Initializer.Initialize();
            Repository = new SQLiteApplicationRepository(Initializer.ConnectionString);
            // Needs Repository for its marker check, and runs before Owner and the printing
            // services are built on top of the database.
            if (IsCustomer) InitializeCustomerStore(firstRun);
            // Built before Workflow because the workflow's license gate wraps Owner.
            Owner = new MacOwnerService(this, securityStore, rootProvider, utcNow);
            PdfRenderer = new ZplPdfRenderer();
            Workflow = new PrintWorkflowService(
                Repository, new LabelTemplateCatalog(), new UnavailableRawPrintService(), new ValidationService(),
                new FileAuditLogger(Paths.LogDirectory), new InProcessApplicationOperationCoordinator(),
                printerInspector: null, licenseGate: new MacDevelopmentLicenseGate(Owner), pdfRenderer: PdfRenderer,
                graphicalPrintService: new UnavailableGraphicalPrintService());
            LotPrinting = new DevelopmentLotService(this);
            Printing = new MacPrintingService(this, printerBackend);
            // Only the original Mac sample data may be marked as editable development
            // data.
            Companies = new DevelopmentCompanyService(this, firstRun);
            Backups = new MacBackupRestoreService(this);
            appVersionBackup?.Complete();
        }
        catch (Exception exception)
        {
            // Any failure is logged, data access is released and the lock is dropped so the folder
            // can be opened again; throw keeps the original stack.
            Diagnostics.Error("Database", "Workspace initialization", exception);
            ReleaseDataAccess();
            _workspaceLease?.Dispose();
            _workspaceLease = null;
            throw;
        }
    }

    /// <summary>
    /// Templates allowed for new prints; the harmonized template sorts first and standard_peldelin
    /// second, and the rest keep repository order because OrderBy is stable.
    /// </summary>
    public IList<LabelTemplate> ActiveTemplates => Repository.GetLabelTemplates(false)
        .Where(t => TemplateLaunchPolicy.IsAvailableForNewPrint(t.TemplateId))
        .OrderBy(t => t.TemplateId == "peldelin_harmonized_2024_us" ? 0 : t.TemplateId == "standard_peldelin" ? 1 : 2).ToList();

    /// <summary>
    /// Throws when the pack is missing; quantity is always 1 and the time of day is dropped from
    /// the pack date.
    /// </summary>
    public PrintRequest CreateRequest(long packId, string templateId, string lot, DateTime date,
        string? facility = null, string? customer = null, string? reference = null)
    {
        var pack = Repository.GetProductConfiguration(packId) ?? throw new InvalidOperationException("Select a saved Pack.");
        return new PrintRequest { ProductConfiguration = pack, TemplateId = templateId, LotNumber = lot,
            PackDate = date.Date, Quantity = 1,
            FacilityLocationOverride = facility, CustomerDestinationOverride = customer,
            AdditionalCustomerReferenceOverride = reference };
    }

    public PdfLabelDocument PreviewProof(PrintRequest request)
    {
        // A customer entitlement is required before rendering.
        CustomerLicense?.RequireOutput();
        var zpl = Workflow.Preview(request);
        // The resolved template supplies the DPI and label size for either renderer.
        var template = Workflow.ResolveTemplate(request.TemplateId);
        // A demo PDF always carries the DEMO watermark, whatever else it shows.
        if (PublicDemo) zpl = PublicDemoWorkspace.Mark(zpl);
        // A customer copy may go to the printer, so it must carry the real
        // decodable QR codes.
        return ProductionOutput || PublicDemo
            ? PdfRenderer.Render(zpl, template.Dpi, template.WidthDots, template.HeightDots)
            : PdfRenderer.RenderProof(zpl, template.Dpi, template.WidthDots, template.HeightDots);
    }

    // Print and proof-save share a lease; it is released again when the
    // owner refuses new output.
    public IDisposable AcquireOutputLease()
    {
        // Uses the same lock file as license sync and company edits, so output, sync and edits
        // exclude each other; the zero timeout makes a busy lock throw immediately.
        var lease = new FileApplicationOperationCoordinator(Path.Combine(Paths.DataDirectory, "mac-print.lock"))
            .Acquire("save Mac development output", TimeSpan.Zero);
        try
        {
            Owner.RequireNewOutput();
            // On success the caller owns the lease and must dispose it to let the other operations
            // run.
            return lease;
        }
        catch
        {
            lease.Dispose();
            throw;
        }
    }

    public string Backup() => Backups.CreateBackup();
    /// <summary>
    /// The pending restore directory existing on disk is the only signal checked.
    /// </summary>
    public void RequireNoPendingRestore()
    {
        if (Directory.Exists(MacBackupRestoreService.PendingDirectory(Paths)))
            throw new InvalidOperationException("A database restore is scheduled. Close and reopen the app, or cancel it under Support → Advanced recovery options → Restore from backup before making changes or new output.");
    }

    /// <summary>
    /// Customers need an allowed, activated license whose installation id matches the database's
    /// license record; other workspaces need Owner unlocked. The license is evaluated again on
    /// every read.
    /// </summary>
    public bool CanRestore => IsCustomer ? CustomerLicense!.Evaluate().Allowed && CustomerLicense.Activated
        && CustomerLicense.InstallationId == Repository.GetLicenseRecord()?.InstallationId : Owner.IsUnlocked;

    public void RequireRestoreAuthority()
    {
        if (!CanRestore) throw new UnauthorizedAccessException(IsCustomer ? "Activate this Mac with matching Keychain credentials before restoring." : "Unlock Owner controls before restoring.");
    }

    public void RequireCustomerCompany(string? companyId)
    {
        // A licensed customer always operates on exactly one licensed company.
        if (IsCustomer && string.IsNullOrWhiteSpace(companyId)) throw new InvalidOperationException("Choose a licensed company.");
        // For non-customers a blank id passes, and this call does nothing because there is no
        // license.
        CustomerLicense?.RequireOutput(companyId);
    }

    public void RequireCustomerPack(long packId)
    {
        if (!IsCustomer) return;
        // Both lookups throw when missing: the pack lookup with the message shown, and the product
        // lookup through First.
        var pack = Repository.GetProductConfiguration(packId) ?? throw new InvalidOperationException("Pack not found.");
        var product = Repository.GetProducts(true).First(p => p.Id == pack.ProductId);
        RequireCustomerCompany(product.LicensedCompanyId);
    }

    /// <summary>
    /// Null-tolerant because the constructor's failure path calls it before Repository or
    /// Initializer may be assigned. Clearing the pool closes pooled connections that would
    /// otherwise keep the database file open.
    /// </summary>
    private void ReleaseDataAccess()
    {
        Repository?.Dispose();
        if (Initializer != null)
        {
            using var connection = new SqliteConnection(Initializer.ConnectionString);
            SqliteConnection.ClearPool(connection);
        }
    }

    /// <summary>
    /// The folder lock is released last, so another instance cannot open the folder while
    /// connections are still closing.
    /// </summary>
    public void Dispose()
    {
        CustomerLicense?.Dispose();
        ReleaseDataAccess();
        _workspaceLease?.Dispose();
        _workspaceLease = null;
    }
}

public sealed class DevelopmentCompanyService
{
    /// <summary>
    /// A setting value of "1" marks the database as a development workspace; only this service
    /// writes it.
    /// </summary>
    private const string Marker = "MacDevelopment.CompanySetup";
    private readonly DevelopmentWorkspace _workspace;

    /// <summary>
    /// Marks a non-customer workspace on its first run, or an existing install that matches the
    /// original Mac sample exactly.
    /// </summary>
    public DevelopmentCompanyService(DevelopmentWorkspace workspace, bool firstRun)
    {
        _workspace = workspace;
        if (!_workspace.IsCustomer && (firstRun || IsOriginalMacSample()))
            _workspace.Repository.SetSetting(Marker, "1");
    }

    // Upgrade scope is deliberately narrow: an older Mac install must already
    // have the complete original sample and no local owner credential.
    // A marked development workspace is never reclassified here.
    private bool IsOriginalMacSample()
    {
        if (_workspace.Repository.GetSetting(Marker, "") == "1") return false;
        var companies = _workspace.Repository.GetLicensedCompanies(true);
        // Exactly one company, with the sample's id and name, is required; any extra company or
        // rename disqualifies the database.
        if (companies.Count != 1 || companies[0].CompanyId != "00000000-0000-0000-0000-000000000001"
            || companies[0].CompanyName != "DEMO Integrity Family Farms LLC") return false;
        var record = _workspace.Repository.GetLicenseRecord();
        if (record?.Notes != "Existing-install migration: active 90-day evaluation license."
            || _workspace.Repository.GetOwnerCredential() != null) return false;
        return HasOnlyDevelopmentData();
    }

    /// <summary>
    /// Counts print jobs whose method is NULL or outside the two development methods. IS NULL is
    /// checked explicitly because NOT IN yields unknown for NULL, so such rows would otherwise slip
    /// through. Any match means real output exists.
    /// </summary>
    private bool HasOnlyDevelopmentData()
    {
        using var c = new SqliteConnection(_workspace.Initializer.ConnectionString);
        c.Open();
        using var cmd = c.CreateCommand();
        cmd.CommandText = "SELECT (SELECT COUNT(*) FROM PrintJobs WHERE PrinterPrintMethod IS NULL OR PrinterPrintMethod NOT IN ('DevelopmentProof','MacCupsDevelopmentZpl'));";
        return Convert.ToInt64(cmd.ExecuteScalar()) == 0L;
    }

    /// <summary>
    /// Recomputed on each read, including a database query, so the result follows owner unlock,
    /// pending restores and new print jobs.
    /// </summary>
    public bool CanEdit => !_workspace.IsCustomer && _workspace.Owner.IsUnlocked
        && !Directory.Exists(MacBackupRestoreService.PendingDirectory(_workspace.Paths)) && IsDevelopment;

    private bool IsDevelopment => _workspace.Repository.GetSetting(Marker, "") == "1"
        && HasOnlyDevelopmentData();

    /// <summary>
    /// The pending-restore check comes first, so that message takes priority over the development
    /// check.
    /// </summary>
    private void RequireDevelopment()
    {
        _workspace.RequireNoPendingRestore();
        if (!IsDevelopment) throw new InvalidOperationException("Company changes are available only in the Mac development workspace. Production company administration requires Mac owner setup.");
    }

    /// <summary>
    /// Without includeInactive, only active companies whose slot is not released are returned.
    /// </summary>
    public IList<LicensedCompany> Companies(bool includeInactive = false) => _workspace.Repository.GetLicensedCompanies(includeInactive)
        .Where(c => includeInactive || (c.Active && !c.SlotReleased)).ToList();
    public IList<Product> Products(string companyId, bool includeInactive = false) => _workspace.Repository.GetProducts(includeInactive)
        .Where(p => p.LicensedCompanyId == companyId).ToList();
    /// <summary>
    /// A preferred id that matches wins. With no match, a single company is chosen, for example [A]
    /// with preferred X gives A; with two or more companies it returns null.
    /// </summary>
    public static LicensedCompany? SelectCompany(IList<LicensedCompany> companies, string? preferredId)
    {
        var selected = companies.FirstOrDefault(c => c.CompanyId == preferredId);
        if (selected is null && companies.Count == 1) selected = companies[0];
        return selected;
    }

    private IDisposable EditLease() => new FileApplicationOperationCoordinator(Path.Combine(_workspace.Paths.DataDirectory, "mac-print.lock"))
        .Acquire("edit Mac company", TimeSpan.Zero);

    public LicensedCompany Add(string name)
    {
        RequireDevelopment();
        return _workspace.Owner.AddCompany(name);
    }

    public void Rename(string id, string name)
    {
        RequireDevelopment();
        _workspace.Owner.RenameCompany(id, name);
    }

    public void SetActive(string id, bool active)
    {
        RequireDevelopment();
        _workspace.Owner.SetCompanyActive(id, active);
    }

    /// <summary>
    /// The edit lease is held through the checks and the save. The duplicate test trims both names,
    /// ignores case and skips the product itself, so " Apples" conflicts with "apples" in the same
    /// company.
    /// </summary>
    public long SaveProduct(Product product)
    {
        using var _ = EditLease();
        if (_workspace.IsCustomer) { _workspace.RequireNoPendingRestore(); _workspace.RequireCustomerCompany(product.LicensedCompanyId); }
        else RequireDevelopment();
        if (_workspace.Repository.GetProducts(true).Any(p => p.Id != product.Id && p.LicensedCompanyId == product.LicensedCompanyId && string.Equals(p.Name?.Trim(), product.Name?.Trim(), StringComparison.OrdinalIgnoreCase)))
            throw new InvalidOperationException("This company already has a product with that name. Select and edit the existing product.");
        return _workspace.Repository.SaveProduct(product);
    }
}

public sealed class MacLotContext
{
    public string? CompanyId { get; set; }
    // The product the drop-down is showing, chosen explicitly on the Lot Printing
    // page.
    public string? Commodity { get; set; }
    public string? LotNumber { get; set; }
    public string? Facility { get; set; }
    public string? Customer { get; set; }
    public string? Reference { get; set; }
    public DateTime PackDate { get; set; } = DateTime.Today;
    public JobQrMode QrMode { get; set; } = JobQrMode.ProductDefault;
    public string? QrContent { get; set; }
    public string? UpcOverride { get; set; }

    /// <summary>
    /// Text fields become empty strings rather than null, and CompanyId is left as is, so the
    /// chosen company survives a clear.
    /// </summary>
    public void Clear()
    {
        Commodity = LotNumber = Facility = Customer = Reference = UpcOverride = string.Empty;
        PackDate = DateTime.Today;
        QrMode = JobQrMode.ProductDefault;
        QrContent = string.Empty;
    }
}
