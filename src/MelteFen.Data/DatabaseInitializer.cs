using Microsoft.Data.Sqlite;
using System.Data.Common;
using System.Globalization;
using MelteFen.Domain;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace MelteFen.Data;

/// <summary>
/// Creates and migrates the local SQLite database to the schema required by this build.
/// Migrations always run forward. Applying an older program against a newer database is blocked
/// rather than guessing how to downgrade data that this build may not understand.
/// </summary>
public sealed class DatabaseInitializer
{
    /// <summary>
    /// Highest user_version this build migrates to. InitializeUnprotected throws on any larger
    /// stored value, and UpgradeDisposableCopy skips migration when the file already reads exactly
    /// this number.
    /// </summary>
    public const int CurrentSchemaVersion = 18;
    private readonly string _databasePath;
    /// <summary>
    /// Forwarded only to DatabaseUpgradeSafety.Upgrade, and passed along as null when the caller
    /// supplies none.
    /// </summary>
    private readonly DatabaseUpgradeOptions? _upgradeOptions;

    /// <summary>
    /// Construction only stores the path and options. No file is opened or created until one of the
    /// initialize, read or upgrade methods is called.
    /// </summary>
    public DatabaseInitializer(string databasePath, DatabaseUpgradeOptions? upgradeOptions = null)
    {
        _databasePath = databasePath;
        _upgradeOptions = upgradeOptions;
    }

    /// <summary>
    /// Built fresh on every read. Foreign keys are switched on for each connection through this
    /// string, pooling lets the many short-lived connections reuse handles, and DefaultTimeout is
    /// the command timeout in seconds. InitializeUnprotected and ReadSchemaVersion open through
    /// this string, while UpgradeDisposableCopy builds its own unpooled strings.
    /// </summary>
    public string ConnectionString => new SqliteConnectionStringBuilder
    {
        DataSource = _databasePath,
        ForeignKeys = true,
        Pooling = true,
        DefaultTimeout = 5
    }.ConnectionString;

    /// <summary>
    /// Production path: migrates and seeds without the demo company, product and configuration.
    /// </summary>
    public void Initialize() => InitializeCore(false);

    /// <summary>
    /// Same migration and seeding as Initialize, but also ensures the demo rows inside the seeding
    /// transaction.
    /// </summary>
    public void InitializeWithDevelopmentDemoData() => InitializeCore(true);

    /// <summary>
    /// Runs the protected upgrade first. When Upgrade reports that it did the work against a
    /// staging copy, the live file is not initialized a second time here.
    /// </summary>
    private void InitializeCore(bool includeDevelopmentDemoData)
    {
        try
        {
            // The callback builds a second initializer bound to the staging path, with no upgrade
            // options, and runs the unprotected migration there with the same demo flag. The
            // staging copy therefore goes through the same steps and seeding the live file would.
            var performedUpgrade = DatabaseUpgradeSafety.Upgrade(_databasePath, stagingPath =>
                new DatabaseInitializer(stagingPath).InitializeUnprotected(includeDevelopmentDemoData), _upgradeOptions);
            // A false result means Upgrade did not migrate through the callback, so the live file
            // is migrated and seeded directly.
            if (!performedUpgrade)
                InitializeUnprotected(includeDevelopmentDemoData);
        }
        catch (Exception ex)
        {
            // Failures from either path are logged to a logs folder beside the database file and
            // then rethrown. GetFullPath resolves a relative path against the current directory,
            // so GetDirectoryName always has a folder to combine with. For a database at
            // /data/app.db the log folder is /data/logs.
            new MelteFen.Mac.MacDiagnosticLog(Path.Combine(Path.GetDirectoryName(Path.GetFullPath(_databasePath))!, "logs")).Error("Database", "Initialize/migrate", ex);
            // A bare throw keeps the original exception and its stack trace for the caller.
            throw;
        }
    }

    /// <summary>
    /// Migrates the file at _databasePath in place and leaves it as one self-contained file. After
    /// migration the write-ahead log is folded into the main file and the journal mode is set back
    /// to rollback, so no -wal or -shm side files are needed to read it.
    /// </summary>
    internal void UpgradeDisposableCopy()
    {
        int version;
        // The version is read through a read-only, unpooled connection. That connection is closed
        // before any migration starts, so it holds no handle on the file.
        using (var versionConnection = new SqliteConnection(new SqliteConnectionStringBuilder
        { DataSource = _databasePath, Pooling = false, Mode = SqliteOpenMode.ReadOnly }.ConnectionString))
        {
            versionConnection.Open();
            using var command = versionConnection.CreateCommand();
            command.CommandText = "PRAGMA user_version";
            version = Convert.ToInt32(command.ExecuteScalar());
        }
        // Only a file below the current version is migrated, and never with demo data. A file
        // already at CurrentSchemaVersion is neither migrated nor reseeded and goes straight to
        // the checkpoint. For example, a file at 12 runs steps 13 onward, and a file at 18 runs
        // none.
        if (version < CurrentSchemaVersion) InitializeUnprotected(false);
        // InitializeUnprotected opened its connection with pooling on, so its handle can stay open
        // in the pool after disposal. Clearing every pool in the process closes those handles,
        // because SQLite changes a file out of WAL mode only when no other connection has it open.
        SqliteConnection.ClearAllPools();
        using var connection = new SqliteConnection(new SqliteConnectionStringBuilder
        { DataSource = _databasePath, Pooling = false, Mode = SqliteOpenMode.ReadWrite }.ConnectionString);
        connection.Open();
        using var checkpoint = connection.CreateCommand();
        // TRUNCATE copies every committed frame from the write-ahead log into the main file and
        // then resets the log to zero bytes.
        checkpoint.CommandText = "PRAGMA wal_checkpoint(TRUNCATE)";
        checkpoint.ExecuteNonQuery();
        checkpoint.CommandText = "PRAGMA journal_mode=DELETE";
        checkpoint.ExecuteScalar();
    }

    private void InitializeUnprotected(bool includeDevelopmentDemoData)
    {
        var folder = Path.GetDirectoryName(_databasePath);
        // A bare file name has no directory part. In that case no folder is created and the file
        // opens relative to the current directory.
        if (!string.IsNullOrWhiteSpace(folder))
            Directory.CreateDirectory(folder);
        // Opened with pooling on, so disposing it at the end of the method returns the handle to
        // the pool instead of closing it, which is what UpgradeDisposableCopy has to clear
        // afterwards.
        using var connection = new SqliteConnection(ConnectionString);
        connection.Open();
        using (var pragmas = connection.CreateCommand())
        {
            // busy_timeout waits up to 5000 ms for locks held by other connections, and
            // foreign_keys repeats the connection-string setting. journal_mode=WAL is stored in
            // the file itself and persists for later connections. synchronous=FULL syncs on every
            // commit.
            pragmas.CommandText = "PRAGMA busy_timeout=5000; PRAGMA foreign_keys=ON; PRAGMA journal_mode=WAL; PRAGMA synchronous=FULL;";
            pragmas.ExecuteNonQuery();
        }
        int currentVersion;
        using (var command = connection.CreateCommand())
        {
            command.CommandText = "PRAGMA user_version;";
            // user_version reads 0 for a new, empty file, so a fresh database runs every step
            // below.
            currentVersion = Convert.ToInt32(command.ExecuteScalar(), CultureInfo.InvariantCulture);
        }

        // Blocks a newer file. A file stamped 19 read by this build throws before any step or
        // seeding runs, and the file is left untouched.
        if (currentVersion > CurrentSchemaVersion)
            throw new InvalidOperationException($"The database schema is version {currentVersion}, but this application supports only through version {CurrentSchemaVersion}. Startup was blocked to prevent a downgrade.");

        if (currentVersion < 1) { ApplyVersionOne(connection); currentVersion = 1; }
        if (currentVersion < 2) { ApplyVersionTwo(connection); currentVersion = 2; }
        if (currentVersion < 3) { ApplyVersionThree(connection); currentVersion = 3; }
        if (currentVersion < 4) { ApplyVersionFour(connection); currentVersion = 4; }
        if (currentVersion < 5) { ApplyVersionFive(connection); currentVersion = 5; }
        if (currentVersion < 6) { ApplyVersionSix(connection); currentVersion = 6; }
        if (currentVersion < 7) { ApplyVersionSeven(connection); currentVersion = 7; }
        if (currentVersion < 8) { ApplyVersionEight(connection); currentVersion = 8; }
        if (currentVersion < 9) { ApplyVersionNine(connection); currentVersion = 9; }
        if (currentVersion < 10) { ApplyVersionTen(connection); currentVersion = 10; }
        if (currentVersion < 11) { ApplyVersionEleven(connection); currentVersion = 11; }
        if (currentVersion < 12) { ApplyVersionTwelve(connection); currentVersion = 12; }
        if (currentVersion < 13) { ApplyVersionThirteen(connection); currentVersion = 13; }
        if (currentVersion < 14) { ApplyVersionFourteen(connection); currentVersion = 14; }
        if (currentVersion < 15) { ApplyVersionFifteen(connection); currentVersion = 15; }
        // currentVersion is not advanced after this step, so the next two comparisons see either
        // the version read at the start or 15. Starting at 16 runs both MacSupportSchema calls,
        // starting at 17 runs only ApplyRecoveryCounts, and starting at 18 runs neither.
        if (currentVersion < 16) { ApplyVersionSixteen(connection); }
        if (currentVersion < 17) MelteFen.Mac.MacSupportSchema.Apply(connection);
        if (currentVersion < CurrentSchemaVersion) MelteFen.Mac.MacSupportSchema.ApplyRecoveryCounts(connection);

        // Seeding runs on every initialization, not only after a migration. Changes made here to
        // seeded templates or profiles reach existing databases on their next start, while
        // settings are only added when their key is missing.
        SeedBaseline(connection, includeDevelopmentDemoData);
    }

    /// <summary>
    /// Returns 0 for a missing file without creating it; opening a connection to a nonexistent path
    /// would otherwise create an empty database. For an existing file it returns the stored stamp,
    /// which may exceed CurrentSchemaVersion.
    /// </summary>
    public int ReadSchemaVersion()
    {
        if (!File.Exists(_databasePath)) return 0;
        using var connection = new SqliteConnection(ConnectionString);
        connection.Open();
        using var command = new SqliteCommand("PRAGMA user_version;", connection);
        return Convert.ToInt32(command.ExecuteScalar(), CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Creates the base tables in one transaction together with the version 1 stamp. A failure
    /// partway leaves the file at 0, and the whole script reruns on the next start. PrintJobs
    /// stores product, printer and template text alongside the optional ids, and OriginalPrintJobId
    /// points back into PrintJobs to link a reprint to an earlier job.
    /// </summary>
    private static void ApplyVersionOne(SqliteConnection connection)
    {
        using var transaction = connection.BeginTransaction();
        using var command = new SqliteCommand("""
CREATE TABLE Products (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    Name TEXT NOT NULL,
    Commodity TEXT NOT NULL,
    Variety TEXT,
    Brand TEXT NOT NULL,
    Active INTEGER NOT NULL DEFAULT 1,
    CreatedUtc TEXT NOT NULL,
    UpdatedUtc TEXT NOT NULL
);
CREATE TABLE ProductConfigurations (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    ProductId INTEGER NOT NULL REFERENCES Products(Id),
    PackSize TEXT NOT NULL,
    Gtin TEXT NOT NULL UNIQUE,
    CountryOfOrigin TEXT NOT NULL,
    GrowerPacker TEXT,
    VoicePickCode TEXT,
    Active INTEGER NOT NULL DEFAULT 1,
    CreatedUtc TEXT NOT NULL,
    UpdatedUtc TEXT NOT NULL
);
CREATE INDEX IX_ProductConfigurations_ProductId ON ProductConfigurations(ProductId);
CREATE TABLE Printers (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    FriendlyName TEXT NOT NULL,
    WindowsPrinterName TEXT NOT NULL,
    PrinterType TEXT NOT NULL,
    Dpi INTEGER NOT NULL,
    LabelWidthInches REAL NOT NULL,
    LabelHeightInches REAL NOT NULL,
    Active INTEGER NOT NULL DEFAULT 1,
    IsDefault INTEGER NOT NULL DEFAULT 0,
    IpAddress TEXT,
    Port INTEGER NOT NULL DEFAULT 9100,
    CreatedUtc TEXT NOT NULL,
    UpdatedUtc TEXT NOT NULL
);
CREATE TABLE LabelTemplates (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    Name TEXT NOT NULL UNIQUE,
    RendererKey TEXT NOT NULL,
    Dpi INTEGER NOT NULL,
    WidthDots INTEGER NOT NULL,
    HeightDots INTEGER NOT NULL,
    Active INTEGER NOT NULL DEFAULT 1
);
CREATE TABLE PrintJobs (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    TimestampUtc TEXT NOT NULL,
    WindowsUser TEXT NOT NULL,
    ProductConfigurationId INTEGER,
    ProductName TEXT NOT NULL,
    Commodity TEXT,
    Variety TEXT,
    Brand TEXT,
    PackSize TEXT,
    CountryOfOrigin TEXT,
    Gtin TEXT NOT NULL,
    LotNumber TEXT NOT NULL,
    PackDate TEXT NOT NULL,
    GrowerPacker TEXT,
    VoicePickCode TEXT,
    Quantity INTEGER NOT NULL,
    PrinterId INTEGER,
    PrinterName TEXT NOT NULL,
    TemplateName TEXT NOT NULL,
    Status TEXT NOT NULL,
    IsReprint INTEGER NOT NULL DEFAULT 0,
    OriginalPrintJobId INTEGER REFERENCES PrintJobs(Id),
    ReprintReason TEXT,
    ZplPayload TEXT NOT NULL,
    ErrorMessage TEXT
);
CREATE INDEX IX_PrintJobs_TimestampUtc ON PrintJobs(TimestampUtc DESC);
CREATE INDEX IX_PrintJobs_OriginalPrintJobId ON PrintJobs(OriginalPrintJobId);
CREATE TABLE Settings (
    SettingKey TEXT PRIMARY KEY,
    SettingValue TEXT NOT NULL,
    UpdatedUtc TEXT NOT NULL
);
PRAGMA user_version=1;
""", connection, transaction);
        command.ExecuteNonQuery();
        transaction.Commit();
    }

    /// <summary>
    /// Adds template metadata columns and the customer-to-template table. The UPDATE gives the
    /// lowest-Id existing template the standard_peldelin identity before the unique TemplateId
    /// index is built. Rows still lacking a TemplateId stay NULL, which a SQLite unique index
    /// allows more than once, and on a fresh file the table is empty so nothing is renamed.
    /// Existing print jobs take the column defaults, because SQLite needs a default to add a NOT
    /// NULL column.
    /// </summary>
    private static void ApplyVersionTwo(SqliteConnection connection)
    {
        using var transaction = connection.BeginTransaction();
        using var command = new SqliteCommand("""
ALTER TABLE ProductConfigurations ADD COLUMN OrganicDesignation TEXT;
ALTER TABLE ProductConfigurations ADD COLUMN CompanyName TEXT;
ALTER TABLE ProductConfigurations ADD COLUMN LocationText TEXT;
ALTER TABLE ProductConfigurations ADD COLUMN Customer TEXT;
ALTER TABLE ProductConfigurations ADD COLUMN FirstSourceText TEXT;
ALTER TABLE ProductConfigurations ADD COLUMN Upc TEXT;
ALTER TABLE ProductConfigurations ADD COLUMN Plu TEXT;
ALTER TABLE ProductConfigurations ADD COLUMN PackWeek TEXT;
ALTER TABLE ProductConfigurations ADD COLUMN TwoDimensionalCodeType TEXT;
ALTER TABLE ProductConfigurations ADD COLUMN TwoDimensionalCodeData TEXT;
ALTER TABLE ProductConfigurations ADD COLUMN AdditionalCustomerData TEXT;
ALTER TABLE ProductConfigurations ADD COLUMN DefaultTemplateId TEXT;
ALTER TABLE LabelTemplates ADD COLUMN TemplateId TEXT;
ALTER TABLE LabelTemplates ADD COLUMN TemplateVersion TEXT;
ALTER TABLE LabelTemplates ADD COLUMN Description TEXT;
ALTER TABLE LabelTemplates ADD COLUMN IntendedUse TEXT;
ALTER TABLE LabelTemplates ADD COLUMN RequiresUpc INTEGER NOT NULL DEFAULT 0;
ALTER TABLE LabelTemplates ADD COLUMN SupportsQr INTEGER NOT NULL DEFAULT 0;
ALTER TABLE LabelTemplates ADD COLUMN SupportsVoicePick INTEGER NOT NULL DEFAULT 1;
ALTER TABLE LabelTemplates ADD COLUMN ValidationStatus TEXT;
UPDATE LabelTemplates SET TemplateId='standard_peldelin',Name='Standard PELDELIN',TemplateVersion='1',
 Description='Validated standard PELDELIN case-label layout.',IntendedUse='General PELDELIN case labeling',
 RequiresUpc=0,SupportsQr=0,SupportsVoicePick=1,ValidationStatus='Physical Print Passed; Barcode Scan Passed'
WHERE Id=(SELECT Id FROM LabelTemplates ORDER BY Id LIMIT 1);
CREATE UNIQUE INDEX IX_LabelTemplates_TemplateId ON LabelTemplates(TemplateId);
CREATE TABLE CustomerTemplateDefaults (
 CustomerKey TEXT PRIMARY KEY,
 TemplateId TEXT NOT NULL,
 Active INTEGER NOT NULL DEFAULT 1,
 UpdatedUtc TEXT NOT NULL
);
ALTER TABLE PrintJobs ADD COLUMN TemplateId TEXT NOT NULL DEFAULT 'standard_peldelin';
ALTER TABLE PrintJobs ADD COLUMN TemplateVersion TEXT NOT NULL DEFAULT '1';
PRAGMA user_version=2;
""", connection, transaction);
        command.ExecuteNonQuery();
        transaction.Commit();
    }

    /// <summary>
    /// Marks five template ids with a failed status. On a fresh file the templates are seeded only
    /// after every step, so this and the later status-only steps match no rows. On any file,
    /// SeedTemplates afterwards overwrites ValidationStatus for these ids.
    /// </summary>
    private static void ApplyVersionThree(SqliteConnection connection)
    {
        using var transaction = connection.BeginTransaction();
        using var command = new SqliteCommand("""
UPDATE LabelTemplates SET ValidationStatus='Physical Print Failed - Layout Mismatch'
WHERE TemplateId IN ('carton_pallet','walmart_peldelin','sams_club_peldelin','sams_club_2023','sams_club_peldelin_v2');
PRAGMA user_version=3;
""", connection, transaction);
        command.ExecuteNonQuery();
        transaction.Commit();
    }

    /// <summary>
    /// Looks the column up first because ALTER TABLE ADD COLUMN fails when the column already
    /// exists. When it is present, only the updates and the stamp run. The lookup runs before the
    /// transaction opens, so its reader needs no transaction attached.
    /// </summary>
    private static void ApplyVersionFour(SqliteConnection connection)
    {
        var hasSoftwareQaColumn = false;
        using (var columns = new SqliteCommand("PRAGMA table_info(LabelTemplates);", connection))
        using (var reader = columns.ExecuteReader())
        while (reader.Read())
            if (string.Equals(Convert.ToString(reader["name"],CultureInfo.InvariantCulture),"SoftwareLayoutQaStatus",StringComparison.OrdinalIgnoreCase)) { hasSoftwareQaColumn=true; break; }
        // The optional ALTER is prepended to the fixed script, so the schema change, the updates
        // and the stamp execute as one command in one transaction. Every template row is then set
        // to Passed, whatever it held before.
        var schemaSql = (hasSoftwareQaColumn ? string.Empty : "ALTER TABLE LabelTemplates ADD COLUMN SoftwareLayoutQaStatus TEXT NOT NULL DEFAULT 'Not Run';") + """
UPDATE LabelTemplates SET SoftwareLayoutQaStatus='Passed';
UPDATE LabelTemplates SET ValidationStatus='Physical Validation Pending; Previous Layout Failed'
WHERE TemplateId IN ('carton_pallet','walmart_peldelin','sams_club_peldelin','sams_club_2023','sams_club_peldelin_v2');
PRAGMA user_version=4;
""";
        using var transaction=connection.BeginTransaction(); using var command=new SqliteCommand(schemaSql,connection,transaction); command.ExecuteNonQuery(); transaction.Commit();
    }

    /// <summary>
    /// Replaces the single failed status with per-template text. These same ids are rewritten again
    /// by step six and by seeding.
    /// </summary>
    private static void ApplyVersionFive(SqliteConnection connection)
    {
        using var transaction = connection.BeginTransaction();
        using var command = new SqliteCommand("""
UPDATE LabelTemplates SET ValidationStatus='Physical Validation Pending Retest; Previous Layout Failed - QR/Pack Date overlap'
WHERE TemplateId='carton_pallet';
UPDATE LabelTemplates SET ValidationStatus='Physical Validation Pending Retest; Previous Layout Failed - QR/UPC overlap'
WHERE TemplateId IN ('walmart_peldelin','sams_club_peldelin','sams_club_peldelin_v2');
UPDATE LabelTemplates SET ValidationStatus='Physical Layout Passed Visually; Barcode Scan Pending'
WHERE TemplateId='sams_club_2023';
PRAGMA user_version=5;
""", connection, transaction);
        command.ExecuteNonQuery();
        transaction.Commit();
    }

    /// <summary>
    /// Sets both status columns for the five ids in the same transaction as the version 6 stamp.
    /// </summary>
    private static void ApplyVersionSix(SqliteConnection connection)
    {
        using var transaction=connection.BeginTransaction(); using var command=new SqliteCommand("""
UPDATE LabelTemplates
SET ValidationStatus='Physical/Scan Passed on 0.4.4 Geometry; 0.4.5 Fidelity Revision Pending Physical Confirmation',
    SoftwareLayoutQaStatus='Passed'
WHERE TemplateId IN ('carton_pallet','walmart_peldelin','sams_club_peldelin','sams_club_2023','sams_club_peldelin_v2');
PRAGMA user_version=6;
""", connection, transaction); command.ExecuteNonQuery(); transaction.Commit(); }

    /// <summary>
    /// Creates the profile tables with IF NOT EXISTS, so rerunning against a file that already has
    /// them only stamps version 7. The TemplateId index is partial: many profiles may have no
    /// template, but two cannot share one. ProfileEvidence is keyed by kind, id and sequence, which
    /// matches the rows ReplaceEvidence writes. BuyerProfileDefaults and CustomerBuyerProfiles
    /// reference BuyerProfiles, so a buyer row must exist before its defaults.
    /// </summary>
    private static void ApplyVersionSeven(SqliteConnection connection)
    {
        using var transaction=connection.BeginTransaction(); using var command=new SqliteCommand("""
CREATE TABLE IF NOT EXISTS TemplateProfiles (
 Id TEXT PRIMARY KEY,
 DisplayName TEXT NOT NULL,
 TemplateId TEXT,
 RendererId TEXT NOT NULL,
 RendererVersion TEXT NOT NULL,
 ProductionAvailability TEXT NOT NULL,
 Authority TEXT NOT NULL,
 SourceDate TEXT,
 EvidenceType TEXT NOT NULL,
 EvidenceDescription TEXT,
 SpecStatus TEXT NOT NULL,
 VisualReferenceStatus TEXT NOT NULL,
 ComplianceAuthorityStatus TEXT NOT NULL,
 LastSoftwareValidatedVersion TEXT,
 LastPhysicallyValidatedVersion TEXT,
 Notes TEXT,
 ValidationPolicyId TEXT NOT NULL,
 RequiredDataFields TEXT NOT NULL,
 AllowedDateAis TEXT NOT NULL,
 UpcRequirement TEXT NOT NULL,
 PluRequirement TEXT NOT NULL,
 QrRequirement TEXT NOT NULL,
 SsccRequirement TEXT NOT NULL,
 VoicePickRequirement TEXT NOT NULL,
 StructuredOriginRequirement TEXT NOT NULL,
 MinimumOfficialEvidenceStatus TEXT NOT NULL,
 ValidationPolicyNotes TEXT,
 UpdatedUtc TEXT NOT NULL
);
CREATE UNIQUE INDEX IF NOT EXISTS IX_TemplateProfiles_TemplateId ON TemplateProfiles(TemplateId) WHERE TemplateId IS NOT NULL;
CREATE TABLE IF NOT EXISTS BuyerProfiles (
 Id TEXT PRIMARY KEY,
 DisplayName TEXT NOT NULL,
 CustomerKey TEXT,
 TemplateProfileId TEXT NOT NULL REFERENCES TemplateProfiles(Id),
 RendererId TEXT,
 ProductionAvailability TEXT NOT NULL,
 LockTemplateSelection INTEGER NOT NULL,
 LockedTemplateId TEXT,
 AllowSupervisorOverride INTEGER NOT NULL,
 DefaultTemplateId TEXT,
 DefaultDateAi INTEGER,
 Authority TEXT NOT NULL,
 SourceDate TEXT,
 EvidenceType TEXT NOT NULL,
 EvidenceDescription TEXT,
 SpecStatus TEXT NOT NULL,
 VisualReferenceStatus TEXT NOT NULL,
 ComplianceAuthorityStatus TEXT NOT NULL,
 LastSoftwareValidatedVersion TEXT,
 LastPhysicallyValidatedVersion TEXT,
 Notes TEXT,
 ValidationPolicyId TEXT NOT NULL,
 RequiredDataFields TEXT NOT NULL,
 AllowedDateAis TEXT NOT NULL,
 UpcRequirement TEXT NOT NULL,
 PluRequirement TEXT NOT NULL,
 QrRequirement TEXT NOT NULL,
 SsccRequirement TEXT NOT NULL,
 VoicePickRequirement TEXT NOT NULL,
 StructuredOriginRequirement TEXT NOT NULL,
 MinimumOfficialEvidenceStatus TEXT NOT NULL,
 ValidationPolicyNotes TEXT,
 UpdatedUtc TEXT NOT NULL
);
CREATE INDEX IF NOT EXISTS IX_BuyerProfiles_CustomerKey ON BuyerProfiles(CustomerKey);
CREATE INDEX IF NOT EXISTS IX_BuyerProfiles_RendererId ON BuyerProfiles(RendererId);
CREATE TABLE IF NOT EXISTS ProfileEvidence (
 ProfileKind TEXT NOT NULL,
 ProfileId TEXT NOT NULL,
 Sequence INTEGER NOT NULL,
 Authority TEXT NOT NULL,
 SourceDate TEXT,
 EvidenceType TEXT NOT NULL,
 Description TEXT,
 PRIMARY KEY(ProfileKind,ProfileId,Sequence)
);
CREATE TABLE IF NOT EXISTS BuyerProfileDefaults (
 ProfileId TEXT NOT NULL REFERENCES BuyerProfiles(Id),
 FieldKey TEXT NOT NULL,
 FieldValue TEXT,
 PRIMARY KEY(ProfileId,FieldKey)
);
CREATE TABLE IF NOT EXISTS CustomerBuyerProfiles (
 CustomerKey TEXT PRIMARY KEY,
 BuyerProfileId TEXT NOT NULL REFERENCES BuyerProfiles(Id),
 Active INTEGER NOT NULL DEFAULT 1,
 UpdatedUtc TEXT NOT NULL
);
PRAGMA user_version=7;
""", connection, transaction); command.ExecuteNonQuery(); transaction.Commit(); }

    /// <summary>
    /// The CHECK constraints make the database reject any validation print event whose Quantity is
    /// not 1 or whose ProductionStatus is anything other than ValidationOnly. The hash index serves
    /// lookups by payload digest.
    /// </summary>
    private static void ApplyVersionEight(SqliteConnection connection)
    {
        using var transaction=connection.BeginTransaction(); using var command=new SqliteCommand("""
CREATE TABLE IF NOT EXISTS ValidationPrintEvents (
 Id INTEGER PRIMARY KEY AUTOINCREMENT,
 TimestampUtc TEXT NOT NULL,
 WindowsUser TEXT NOT NULL,
 RendererId TEXT NOT NULL,
 RendererVersion TEXT NOT NULL,
 ValidationSampleId TEXT NOT NULL,
 ValidationSampleName TEXT NOT NULL,
 Quantity INTEGER NOT NULL CHECK(Quantity=1),
 PrinterId INTEGER,
 WindowsPrinterName TEXT NOT NULL,
 Dpi INTEGER NOT NULL,
 LabelWidthInches REAL NOT NULL,
 LabelHeightInches REAL NOT NULL,
 ZplPayload TEXT NOT NULL,
 ZplSha256 TEXT NOT NULL,
 PreflightResult TEXT NOT NULL,
 VoicePickAuthorityStatus TEXT NOT NULL,
 ProductionStatus TEXT NOT NULL CHECK(ProductionStatus='ValidationOnly'),
 WindowsSpoolJobId INTEGER,
 SubmissionStatus TEXT NOT NULL,
 ErrorMessage TEXT,
 PhysicalConfirmationStatus TEXT NOT NULL,
 Notes TEXT
);
CREATE INDEX IF NOT EXISTS IX_ValidationPrintEvents_TimestampUtc ON ValidationPrintEvents(TimestampUtc DESC);
CREATE INDEX IF NOT EXISTS IX_ValidationPrintEvents_ZplSha256 ON ValidationPrintEvents(ZplSha256);
PRAGMA user_version=8;
""", connection, transaction); command.ExecuteNonQuery(); transaction.Commit(); }

    /// <summary>
    /// EvidenceKey is unique across all rows. The partial index lets each print event be linked to
    /// at most one evidence row, while any number of rows stay unlinked with a NULL event id.
    /// </summary>
    private static void ApplyVersionNine(SqliteConnection connection)
    {
        using var transaction=connection.BeginTransaction(); using var command=new SqliteCommand("""
CREATE TABLE IF NOT EXISTS PhysicalValidationEvidence (
 Id INTEGER PRIMARY KEY AUTOINCREMENT,
 EvidenceKey TEXT NOT NULL UNIQUE,
 ValidationDateUtc TEXT NOT NULL,
 ValidationPrintEventId INTEGER REFERENCES ValidationPrintEvents(Id),
 EventMatchStatus TEXT NOT NULL,
 RendererId TEXT NOT NULL,
 RendererVersion TEXT NOT NULL,
 ValidationSampleId TEXT NOT NULL,
 ValidationSampleName TEXT NOT NULL,
 ZplSha256 TEXT NOT NULL,
 SubmittedUtc TEXT,
 PrinterId INTEGER,
 WindowsPrinterName TEXT,
 Dpi INTEGER NOT NULL,
 LabelWidthInches REAL NOT NULL,
 LabelHeightInches REAL NOT NULL,
 WindowsSpoolJobId INTEGER,
 LayoutStatus TEXT NOT NULL,
 Gs1DecodeStatus TEXT NOT NULL,
 ExpectedGs1Value TEXT NOT NULL,
 ScannedGs1Value TEXT,
 UpcExpected INTEGER NOT NULL,
 UpcDecodeStatus TEXT NOT NULL,
 ExpectedUpcValue TEXT,
 ScannedUpcValue TEXT,
 PluExpected INTEGER NOT NULL,
 ExpectedPluValue TEXT,
 PluVisualStatus TEXT NOT NULL,
 QrExpected INTEGER NOT NULL,
 QrObservationStatus TEXT NOT NULL,
 UpcDimensionalStatus TEXT NOT NULL,
 PhysicalVerifierStatus TEXT NOT NULL,
 VoicePickAuthorityStatus TEXT NOT NULL,
 OverallSampleStatus TEXT NOT NULL,
 ProductionStatus TEXT NOT NULL CHECK(ProductionStatus='ValidationOnly'),
 Notes TEXT
);
CREATE UNIQUE INDEX IF NOT EXISTS IX_PhysicalValidationEvidence_Event ON PhysicalValidationEvidence(ValidationPrintEventId) WHERE ValidationPrintEventId IS NOT NULL;
CREATE INDEX IF NOT EXISTS IX_PhysicalValidationEvidence_RendererSample ON PhysicalValidationEvidence(RendererId,ValidationSampleId);
PRAGMA user_version=9;
""", connection, transaction); command.ExecuteNonQuery(); transaction.Commit(); }

    /// <summary>
    /// The new columns start out NULL, so the backfill copies CountryOfOrigin into
    /// OriginCountryCode for every existing print job. The TRIM check also catches empty or
    /// space-only values. Subdivision codes are not backfilled.
    /// </summary>
    private static void ApplyVersionTen(SqliteConnection connection)
    {
        using var transaction=connection.BeginTransaction(); using var command=new SqliteCommand("""
ALTER TABLE ProductConfigurations ADD COLUMN DefaultOriginSubdivisionCode TEXT;
ALTER TABLE PrintJobs ADD COLUMN OriginCountryCode TEXT;
ALTER TABLE PrintJobs ADD COLUMN OriginSubdivisionCode TEXT;
UPDATE PrintJobs SET OriginCountryCode=CountryOfOrigin
WHERE OriginCountryCode IS NULL OR TRIM(OriginCountryCode)='';
PRAGMA user_version=10;
""", connection, transaction); command.ExecuteNonQuery(); transaction.Commit(); }

    /// <summary>
    /// Adds two nullable configuration columns, and existing rows read NULL for both.
    /// </summary>
    private static void ApplyVersionEleven(SqliteConnection connection)
    {
        using var transaction=connection.BeginTransaction(); using var command=new SqliteCommand("""
ALTER TABLE ProductConfigurations ADD COLUMN Grade TEXT;
ALTER TABLE ProductConfigurations ADD COLUMN BasicCaseIdentifierMode TEXT;
PRAGMA user_version=11;
""", connection, transaction); command.ExecuteNonQuery(); transaction.Commit(); }

    /// <summary>
    /// Creates the owner-credential and licensing tables. CHECK(Id=1) limits OwnerCredentials and
    /// LicenseRecords to one row each, and COLLATE NOCASE makes company names that differ only in
    /// ASCII letter case collide on the unique constraint.
    /// </summary>
    private static void ApplyVersionTwelve(SqliteConnection connection)
    {
        // One timestamp is taken and reused for every @Now, so the license row and both audit rows
        // carry the identical value.
        var now = DateTime.UtcNow;
        // The D format is the hyphenated 36-character form of the new random GUID.
        var installationId = Guid.NewGuid().ToString("D");
        // INSERT OR IGNORE keeps any license row that is already present. Each audit insert is
        // guarded by NOT EXISTS on its event type. Rerunning the script therefore adds neither a
        // second license nor duplicate audit entries.
        using var transaction=connection.BeginTransaction(); using var command=new SqliteCommand("""
CREATE TABLE IF NOT EXISTS OwnerCredentials (
    Id INTEGER PRIMARY KEY CHECK(Id=1),
    PasswordHash BLOB NOT NULL,
    Salt BLOB NOT NULL,
    Iterations INTEGER NOT NULL,
    AlgorithmVersion TEXT NOT NULL,
    CreatedUtc TEXT NOT NULL,
    ModifiedUtc TEXT NOT NULL
);
CREATE TABLE IF NOT EXISTS LicenseRecords (
    Id INTEGER PRIMARY KEY CHECK(Id=1),
    Active INTEGER NOT NULL,
    LicenseType TEXT NOT NULL,
    TermType TEXT NOT NULL,
    ExpirationDateUtc TEXT,
    MaximumCompanyCount INTEGER NOT NULL CHECK(MaximumCompanyCount>=1),
    InstallationId TEXT NOT NULL UNIQUE,
    CreatedUtc TEXT NOT NULL,
    ModifiedUtc TEXT NOT NULL,
    Notes TEXT
);
CREATE TABLE IF NOT EXISTS LicensedCompanies (
    CompanyId TEXT PRIMARY KEY,
    CompanyName TEXT NOT NULL COLLATE NOCASE UNIQUE,
    Active INTEGER NOT NULL,
    SlotReleased INTEGER NOT NULL DEFAULT 0,
    CreatedUtc TEXT NOT NULL,
    ModifiedUtc TEXT NOT NULL,
    SlotReleasedUtc TEXT
);
CREATE INDEX IF NOT EXISTS IX_LicensedCompanies_SlotReleased ON LicensedCompanies(SlotReleased);
CREATE TABLE IF NOT EXISTS LicensingAudit (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    TimestampUtc TEXT NOT NULL,
    EventType TEXT NOT NULL,
    Description TEXT NOT NULL
);
INSERT OR IGNORE INTO LicenseRecords(Id,Active,LicenseType,TermType,ExpirationDateUtc,MaximumCompanyCount,InstallationId,CreatedUtc,ModifiedUtc,Notes)
VALUES(1,1,'Evaluation','Expiring',@Expiration,1,@InstallationId,@Now,@Now,'Existing-install migration: active 90-day evaluation license.');
INSERT INTO LicensingAudit(TimestampUtc,EventType,Description)
SELECT @Now,'InstallationIdInitialized','Random installation ID initialized for this data store.'
WHERE NOT EXISTS(SELECT 1 FROM LicensingAudit WHERE EventType='InstallationIdInitialized');
INSERT INTO LicensingAudit(TimestampUtc,EventType,Description)
SELECT @Now,'LicenseInitialized','Active 90-day evaluation license initialized during schema 12 migration.'
WHERE NOT EXISTS(SELECT 1 FROM LicensingAudit WHERE EventType='LicenseInitialized');
PRAGMA user_version=12;
""", connection, transaction);
        // The round-trip o format keeps the UTC marker and fractional seconds.
        command.Parameters.AddWithValue("@Now", now.ToString("o"));
        // Expiration is midnight UTC of the current date plus 90 days. A migration at 14:30 UTC on
        // day D stores day D+90 at 00:00, which is 89 days and 9.5 hours after the migration.
        command.Parameters.AddWithValue("@Expiration", now.Date.AddDays(90).ToString("o"));
        command.Parameters.AddWithValue("@InstallationId", installationId);
        command.ExecuteNonQuery(); transaction.Commit(); }

    /// <summary>
    /// Adds Products.LicensedCompanyId outside the transaction when it is missing, then indexes and
    /// backfills it inside one. If that later transaction fails, the column stays in place, and the
    /// column lookup makes the rerun skip the ALTER, which would otherwise fail on the existing
    /// column.
    /// </summary>
    private static void ApplyVersionThirteen(SqliteConnection connection)
    {
        bool productColumnExists;
        using (var check=new SqliteCommand("PRAGMA table_info(Products);",connection))
        using (var reader=check.ExecuteReader())
        {
            productColumnExists = false;
            while (reader.Read())
                if (string.Equals(Convert.ToString(reader["name"],CultureInfo.InvariantCulture),"LicensedCompanyId",StringComparison.OrdinalIgnoreCase))
                { productColumnExists = true; break; }
        }
        if (!productColumnExists)
        using (var add=new SqliteCommand("ALTER TABLE Products ADD COLUMN LicensedCompanyId TEXT REFERENCES LicensedCompanies(CompanyId);",connection))
            add.ExecuteNonQuery();

        // Worked example: configurations naming "North Farm" and " north farm " give one distinct
        // trimmed lowercase name, so the product takes the id of the licensed company with that
        // name. "North Farm" and "South Farm" count two, and the product stays NULL, as does one
        // with no matching company. SQLite's lower() folds only ASCII letters, and products that
        // already have a company are not touched.
        using var transaction=connection.BeginTransaction(); using var command=new SqliteCommand("""
CREATE INDEX IF NOT EXISTS IX_Products_LicensedCompanyId ON Products(LicensedCompanyId);

-- A legacy Product is linked only when every nonblank legacy Pack company value
-- agrees and exactly matches a retained Licensed Company identity. Ambiguous or
-- unknown ownership remains unassigned and therefore unavailable for new work.
UPDATE Products
SET LicensedCompanyId=(
    SELECT lc.CompanyId
    FROM LicensedCompanies lc
    WHERE lower(trim(lc.CompanyName))=(
        SELECT lower(trim(MIN(pc.CompanyName)))
        FROM ProductConfigurations pc
        WHERE pc.ProductId=Products.Id AND trim(COALESCE(pc.CompanyName,''))<>''
    )
    AND 1=(
        SELECT COUNT(DISTINCT lower(trim(pc2.CompanyName)))
        FROM ProductConfigurations pc2
        WHERE pc2.ProductId=Products.Id AND trim(COALESCE(pc2.CompanyName,''))<>''
    )
)
WHERE LicensedCompanyId IS NULL;
PRAGMA user_version=13;
""", connection, transaction); command.ExecuteNonQuery(); transaction.Commit(); }

    /// <summary>
    /// Adds the printer snapshot columns to PrintJobs one at a time, skipping any that already
    /// exist, and stamps 14 in the same transaction. Names and types come from the fixed array and
    /// are interpolated into the SQL, because identifiers cannot be bound as parameters.
    /// </summary>
    private static void ApplyVersionFourteen(SqliteConnection connection)
    {
        using var transaction=connection.BeginTransaction();
        foreach (var (column,definition) in new[] {
            ("PrinterWindowsQueue","TEXT"),("PrinterOutputLanguage","TEXT"),("PrinterPrintMethod","TEXT"),
            ("PrinterPhysicalDpi","INTEGER"),("PrinterLabelWidthInches","REAL"),("PrinterLabelHeightInches","REAL"),
            ("PrinterDriverName","TEXT")})
        {
            // The transaction is passed along because Microsoft.Data.Sqlite rejects a command on a
            // connection with an open transaction unless the command is enlisted in it.
            if (!PrintJobsColumnExists(connection, transaction, column))
            {
                using var add=new SqliteCommand($"ALTER TABLE PrintJobs ADD COLUMN {column} {definition};",connection,transaction);
                add.ExecuteNonQuery();
            }
        }
        using (var command=new SqliteCommand("PRAGMA user_version=14;",connection,transaction)) command.ExecuteNonQuery();
        transaction.Commit();
    }

    /// <summary>
    /// Adds the four snapshot and source column pairs, then rereads the table to confirm all eight
    /// exist before stamping. A missing column throws before Commit, and disposing the uncommitted
    /// transaction rolls back the columns added here.
    /// </summary>
    private static void ApplyVersionFifteen(SqliteConnection connection)
    {
        using var transaction=connection.BeginTransaction();
        foreach (var (column,definition) in new[] {
            ("CustomerDestinationSnapshot","TEXT"),("CustomerDestinationSource","TEXT"),
            ("AdditionalCustomerReferenceSnapshot","TEXT"),("AdditionalCustomerReferenceSource","TEXT"),
            ("FacilityLocationSnapshot","TEXT"),("FacilityLocationSource","TEXT"),
            ("PackWeekSnapshot","TEXT"),("PackWeekSource","TEXT")})
        {
            if (!PrintJobsColumnExists(connection,transaction,column))
            {
                using var add=new SqliteCommand($"ALTER TABLE PrintJobs ADD COLUMN {column} {definition};",connection,transaction);
                add.ExecuteNonQuery();
            }
        }
        // Only the names are checked, and the second element of each pair is ignored.
        foreach (var (column,_) in new[] {
            ("CustomerDestinationSnapshot",""),("CustomerDestinationSource",""),
            ("AdditionalCustomerReferenceSnapshot",""),("AdditionalCustomerReferenceSource",""),
            ("FacilityLocationSnapshot",""),("FacilityLocationSource",""),
            ("PackWeekSnapshot",""),("PackWeekSource","")})
        {
            if (!PrintJobsColumnExists(connection,transaction,column))
                throw new InvalidOperationException("Schema 15 migration could not confirm PrintJobs."+column+".");
        }
        using (var command=new SqliteCommand("PRAGMA user_version=15;",connection,transaction)) command.ExecuteNonQuery();
        transaction.Commit();
    }

    /// <summary>
    /// Same add-then-confirm pattern for the three output-format and stored-PDF columns. The PDF
    /// payload column is a BLOB and its digest is stored as text.
    /// </summary>
    private static void ApplyVersionSixteen(SqliteConnection connection)
    {
        using var transaction=connection.BeginTransaction();
        foreach (var (column,definition) in new[]{("OutputFormatSnapshot","TEXT"),("StoredPdfPayload","BLOB"),("StoredPdfSha256","TEXT")}) {
            if (!PrintJobsColumnExists(connection,transaction,column)) {
                using var add=new SqliteCommand($"ALTER TABLE PrintJobs ADD COLUMN {column} {definition};",connection,transaction);
                add.ExecuteNonQuery();
            }
        }
        foreach (var (column,_) in new[]{("OutputFormatSnapshot",""),("StoredPdfPayload",""),("StoredPdfSha256","")}) {
            if (!PrintJobsColumnExists(connection,transaction,column))
                throw new InvalidOperationException("Schema 16 migration could not confirm PrintJobs."+column+".");
        }
        using (var command=new SqliteCommand("PRAGMA user_version=16;",connection,transaction)) command.ExecuteNonQuery();
        transaction.Commit();
    }

    private static bool PrintJobsColumnExists(SqliteConnection connection, SqliteTransaction transaction, string columnName)
    {
        using var check=new SqliteCommand("PRAGMA table_info(PrintJobs);",connection,transaction);
        using var reader=check.ExecuteReader();
        while(reader.Read())
            if(string.Equals(Convert.ToString(reader["name"],CultureInfo.InvariantCulture),columnName,StringComparison.OrdinalIgnoreCase))
                return true;
        return false;
    }

    /// <summary>
    /// All seeding shares one transaction, so a failure in any upsert or in the demo guard leaves
    /// templates, profiles, demo rows and settings as they were before this start.
    /// </summary>
    private static void SeedBaseline(SqliteConnection connection, bool includeDevelopmentDemoData)
    {
        using var transaction = connection.BeginTransaction();
        SeedTemplates(connection, transaction);
        SeedStandardsProfiles(connection, transaction);
        if (includeDevelopmentDemoData)
            EnsureTemplateValidationDemo(connection, transaction);

        // InsertSetting skips keys that already exist. These values are therefore defaults for a
        // new database and never replace a stored value.
        InsertSetting(connection, transaction, "LargePrintWarningQuantity", "100");
        InsertSetting(connection, transaction, "StandardConfirmationQuantity", "101");
        InsertSetting(connection, transaction, "CriticalConfirmationQuantity", "501");
        InsertSetting(connection, transaction, "RecentPrintLimit", "250");
        InsertSetting(connection, transaction, "GlobalDefaultTemplateId", "peldelin_harmonized_2024_us");
        transaction.Commit();
    }

    /// <summary>
    /// Inserts one active product and reads its new rowid from the same command batch on the same
    /// connection, so last_insert_rowid reports this insert. The demo seeding uses it when the demo
    /// product is missing.
    /// </summary>
    private static long InsertProduct(SqliteConnection connection, SqliteTransaction transaction, string companyId, string name, string commodity, string variety, string brand)
    {
        using var command = new SqliteCommand("""
INSERT INTO Products(Name, Commodity, Variety, Brand, Active, CreatedUtc, UpdatedUtc,LicensedCompanyId)
VALUES(@Name, @Commodity, @Variety, @Brand, 1, @Now, @Now,@CompanyId);
SELECT last_insert_rowid();
""", connection, transaction);
        command.Parameters.AddWithValue("@Name", name);
        command.Parameters.AddWithValue("@CompanyId", companyId);
        command.Parameters.AddWithValue("@Commodity", commodity);
        command.Parameters.AddWithValue("@Variety", variety);
        command.Parameters.AddWithValue("@Brand", brand);
        command.Parameters.AddWithValue("@Now", DateTime.UtcNow.ToString("o"));
        return Convert.ToInt64(command.ExecuteScalar(), CultureInfo.InvariantCulture);
    }

    private static void InsertConfiguration(SqliteConnection connection, SqliteTransaction transaction, long productId, string pack, string gtin, string country, string packer, string voice)
    {
        using var command = new SqliteCommand("""
INSERT INTO ProductConfigurations(ProductId, PackSize, Gtin, CountryOfOrigin, GrowerPacker, VoicePickCode, OrganicDesignation, CompanyName, LocationText, Customer, FirstSourceText, Upc, Plu, PackWeek, TwoDimensionalCodeType, TwoDimensionalCodeData, AdditionalCustomerData, DefaultTemplateId, Active, CreatedUtc, UpdatedUtc, Grade, BasicCaseIdentifierMode)
VALUES(@ProductId, @PackSize, @Gtin, @Country, @Packer, @Voice, 'DEMO ORGANIC', 'DEMO Sunvale Growers LLC', 'DEMO Riverton, TX', 'DEMO CUSTOMER', 'DEMO FIRST SOURCE > DEMO CUSTOMER', '000000000017', 'DEMO-PLU', '35', 'QR', @Qr, 'DEMO RETAILER DATA', NULL, 1, @Now, @Now, NULL, 'Unspecified');
""", connection, transaction);
        command.Parameters.AddWithValue("@ProductId", productId);
        command.Parameters.AddWithValue("@PackSize", pack);
        command.Parameters.AddWithValue("@Gtin", gtin);
        command.Parameters.AddWithValue("@Country", country);
        command.Parameters.AddWithValue("@Packer", packer);
        command.Parameters.AddWithValue("@Voice", voice);
        command.Parameters.AddWithValue("@Qr", "DEMO|GTIN=" + gtin + "|NOT FOR PRODUCT USE");
        command.Parameters.AddWithValue("@Now", DateTime.UtcNow.ToString("o"));
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Upserts the built-in templates by TemplateId on every start, so the text, flags and statuses
    /// here replace whatever those rows held. The four entries passed active false stay in the
    /// table but are written with Active set to 0.
    /// </summary>
    private static void SeedTemplates(SqliteConnection connection, SqliteTransaction transaction)
    {
        InsertTemplate(connection, transaction, "standard_peldelin", "Standard PELDELIN (Basic Case Label)",
            "peldelin-basic-case-label-4x2-203-v1",
            "Official-reference-derived PELDELIN Basic Case Label for 4 x 2 inch Zebra output.",
            "Canonical PELDELIN Basic Case Label using either bulk PLU or prepack UPC-A identification",
            false, "Canonical Basic Case Label physically accepted", "Passed", true);
        InsertTemplate(connection, transaction, "carton_pallet", "Carton / Pallet", "carton-pallet-4x2-203-v1",
            "Long-distance warehouse layout with large product, date, and voice-pick fields.",
            "Carton and pallet identification", true, "Physical/Scan Passed on 0.4.4 Geometry; 0.4.5 Fidelity Revision Pending Physical Confirmation", "Passed", true);
        InsertTemplate(connection, transaction, "walmart_peldelin", "Walmart PELDELIN", "walmart-peldelin-4x2-203-v1",
            "LEGACY / RETIRED — NOT AVAILABLE FOR NEW PRINTS. Retained for history and stored-ZPL reprint compatibility.",
            "Historical compatibility only", true, "Physical/Scan Passed on 0.4.4 Geometry; 0.4.5 Fidelity Revision Pending Physical Confirmation", "Passed", false);
        InsertTemplate(connection, transaction, "sams_club_peldelin", "Sam's Club PELDELIN", "sams-club-peldelin-4x2-203-v1",
            "LEGACY / RETIRED — NOT AVAILABLE FOR NEW PRINTS. Retained for history and stored-ZPL reprint compatibility.",
            "Historical compatibility only", true, "Physical/Scan Passed on 0.4.4 Geometry; 0.4.5 Fidelity Revision Pending Physical Confirmation", "Passed", false);
        InsertTemplate(connection, transaction, "sams_club_2023", "Sam's Club 2023", "sams-club-2023-4x2-203-v1",
            "LEGACY / RETIRED — NOT AVAILABLE FOR NEW PRINTS. Retained for history and stored-ZPL reprint compatibility.",
            "Historical compatibility only", false, "Physical/Scan Passed on 0.4.4 Geometry; 0.4.5 Fidelity Revision Pending Physical Confirmation", "Passed", false);
        InsertTemplate(connection, transaction, "sams_club_peldelin_v2", "Sam's Club PELDELIN v2", "sams-club-peldelin-v2-4x2-203-v1",
            "LEGACY / RETIRED — NOT AVAILABLE FOR NEW PRINTS. Retained for history and stored-ZPL reprint compatibility.",
            "Historical compatibility only", true, "Physical/Scan Passed on 0.4.4 Geometry; 0.4.5 Fidelity Revision Pending Physical Confirmation", "Passed", false);
        InsertTemplate(connection, transaction, "peldelin_harmonized_2024_us", "PELDELIN Harmonized 2024 — U.S.",
            "peldelin_harmonized_2024_us",
            "Official-artwork-derived Harmonized U.S. implementation. Voice Pick is verified; apparent artwork GTIN inconsistency awaits external confirmation.",
            "Supported structured single-origin USA, Mexico, and Canada Harmonized case-label jobs",
            false, "Core physical validation passed 3/3; ready with documented non-blocking standards note", "Passed", true);
    }

    /// <summary>
    /// Template profiles are written before buyer profiles because BuyerProfiles.TemplateProfileId
    /// references TemplateProfiles and foreign keys are enforced on this connection. Each profile
    /// the catalog supplies is inserted or overwritten, and rows for profiles it no longer supplies
    /// are left in place.
    /// </summary>
    private static void SeedStandardsProfiles(SqliteConnection connection, SqliteTransaction transaction)
    {
        var catalog=new MelteFen.Application.BuyerProfileCatalog();
        foreach (var profile in catalog.TemplateProfiles) UpsertTemplateProfile(connection,transaction,profile);
        foreach (var profile in catalog.BuyerProfiles) UpsertBuyerProfile(connection,transaction,profile);
    }

    /// <summary>
    /// An insert-or-ignore followed by an unconditional update by Id works as an upsert. A new id
    /// is inserted and then updated to the same values, while an existing id keeps its row and has
    /// every column overwritten, so UpdatedUtc changes on every start.
    /// </summary>
    private static void UpsertTemplateProfile(SqliteConnection connection, SqliteTransaction transaction, TemplateProfile profile)
    {
        using var command=new SqliteCommand("""
INSERT OR IGNORE INTO TemplateProfiles(Id,DisplayName,TemplateId,RendererId,RendererVersion,ProductionAvailability,Authority,SourceDate,EvidenceType,EvidenceDescription,SpecStatus,VisualReferenceStatus,ComplianceAuthorityStatus,LastSoftwareValidatedVersion,LastPhysicallyValidatedVersion,Notes,ValidationPolicyId,RequiredDataFields,AllowedDateAis,UpcRequirement,PluRequirement,QrRequirement,SsccRequirement,VoicePickRequirement,StructuredOriginRequirement,MinimumOfficialEvidenceStatus,ValidationPolicyNotes,UpdatedUtc)
VALUES(@Id,@DisplayName,@TemplateId,@RendererId,@RendererVersion,@Availability,@Authority,@SourceDate,@EvidenceType,@EvidenceDescription,@SpecStatus,@VisualStatus,@ComplianceStatus,@SoftwareVersion,@PhysicalVersion,@Notes,@PolicyId,@RequiredFields,@AllowedDateAis,@Upc,@Plu,@Qr,@Sscc,@Voice,@Origin,@MinimumEvidence,@PolicyNotes,@Now);
UPDATE TemplateProfiles SET DisplayName=@DisplayName,TemplateId=@TemplateId,RendererId=@RendererId,RendererVersion=@RendererVersion,ProductionAvailability=@Availability,Authority=@Authority,SourceDate=@SourceDate,EvidenceType=@EvidenceType,EvidenceDescription=@EvidenceDescription,SpecStatus=@SpecStatus,VisualReferenceStatus=@VisualStatus,ComplianceAuthorityStatus=@ComplianceStatus,LastSoftwareValidatedVersion=@SoftwareVersion,LastPhysicallyValidatedVersion=@PhysicalVersion,Notes=@Notes,ValidationPolicyId=@PolicyId,RequiredDataFields=@RequiredFields,AllowedDateAis=@AllowedDateAis,UpcRequirement=@Upc,PluRequirement=@Plu,QrRequirement=@Qr,SsccRequirement=@Sscc,VoicePickRequirement=@Voice,StructuredOriginRequirement=@Origin,MinimumOfficialEvidenceStatus=@MinimumEvidence,ValidationPolicyNotes=@PolicyNotes,UpdatedUtc=@Now WHERE Id=@Id;
""", connection, transaction);
        AddProfileParameters(command, profile.Id, profile.DisplayName, profile.RendererId, profile.RendererVersion, profile.ProductionAvailability, profile.Provenance, profile.ValidationPolicy);
        command.Parameters.AddWithValue("@TemplateId", Nullable(profile.TemplateId));
        command.ExecuteNonQuery();
        // Evidence rows are rebuilt after the profile row is written, so the stored list matches
        // the catalog's list exactly.
        ReplaceEvidence(connection, transaction, "Template", profile.Id, profile.Provenance.EvidenceRecords);
    }

    /// <summary>
    /// Same upsert shape as the template profiles, with the customer key, template link, locking
    /// flags and default settings added.
    /// </summary>
    private static void UpsertBuyerProfile(SqliteConnection connection, SqliteTransaction transaction, BuyerProfile profile)
    {
        using var command=new SqliteCommand("""
INSERT OR IGNORE INTO BuyerProfiles(Id,DisplayName,CustomerKey,TemplateProfileId,RendererId,ProductionAvailability,LockTemplateSelection,LockedTemplateId,AllowSupervisorOverride,DefaultTemplateId,DefaultDateAi,Authority,SourceDate,EvidenceType,EvidenceDescription,SpecStatus,VisualReferenceStatus,ComplianceAuthorityStatus,LastSoftwareValidatedVersion,LastPhysicallyValidatedVersion,Notes,ValidationPolicyId,RequiredDataFields,AllowedDateAis,UpcRequirement,PluRequirement,QrRequirement,SsccRequirement,VoicePickRequirement,StructuredOriginRequirement,MinimumOfficialEvidenceStatus,ValidationPolicyNotes,UpdatedUtc)
VALUES(@Id,@DisplayName,@CustomerKey,@TemplateProfileId,@RendererId,@Availability,@LockTemplate,@LockedTemplateId,@SupervisorOverride,@DefaultTemplateId,@DefaultDateAi,@Authority,@SourceDate,@EvidenceType,@EvidenceDescription,@SpecStatus,@VisualStatus,@ComplianceStatus,@SoftwareVersion,@PhysicalVersion,@Notes,@PolicyId,@RequiredFields,@AllowedDateAis,@Upc,@Plu,@Qr,@Sscc,@Voice,@Origin,@MinimumEvidence,@PolicyNotes,@Now);
UPDATE BuyerProfiles SET DisplayName=@DisplayName,CustomerKey=@CustomerKey,TemplateProfileId=@TemplateProfileId,RendererId=@RendererId,ProductionAvailability=@Availability,LockTemplateSelection=@LockTemplate,LockedTemplateId=@LockedTemplateId,AllowSupervisorOverride=@SupervisorOverride,DefaultTemplateId=@DefaultTemplateId,DefaultDateAi=@DefaultDateAi,Authority=@Authority,SourceDate=@SourceDate,EvidenceType=@EvidenceType,EvidenceDescription=@EvidenceDescription,SpecStatus=@SpecStatus,VisualReferenceStatus=@VisualStatus,ComplianceAuthorityStatus=@ComplianceStatus,LastSoftwareValidatedVersion=@SoftwareVersion,LastPhysicallyValidatedVersion=@PhysicalVersion,Notes=@Notes,ValidationPolicyId=@PolicyId,RequiredDataFields=@RequiredFields,AllowedDateAis=@AllowedDateAis,UpcRequirement=@Upc,PluRequirement=@Plu,QrRequirement=@Qr,SsccRequirement=@Sscc,VoicePickRequirement=@Voice,StructuredOriginRequirement=@Origin,MinimumOfficialEvidenceStatus=@MinimumEvidence,ValidationPolicyNotes=@PolicyNotes,UpdatedUtc=@Now WHERE Id=@Id;
""", connection, transaction);
        AddProfileParameters(command, profile.Id, profile.DisplayName, profile.RendererId, string.IsNullOrWhiteSpace(profile.RendererId)?string.Empty:"1", profile.ProductionAvailability, profile.Provenance, profile.ValidationPolicy);
        command.Parameters.AddWithValue("@CustomerKey", Nullable(profile.CustomerKey));
        command.Parameters.AddWithValue("@TemplateProfileId", profile.TemplateProfileId);
        command.Parameters.AddWithValue("@LockTemplate", profile.LockTemplateSelection ? 1 : 0);
        command.Parameters.AddWithValue("@LockedTemplateId", Nullable(profile.LockedTemplateId));
        command.Parameters.AddWithValue("@SupervisorOverride", profile.AllowSupervisorOverride ? 1 : 0);
        command.Parameters.AddWithValue("@DefaultTemplateId", Nullable(profile.Defaults?.DefaultTemplateId));
        // A set default date identifier is stored as its integer enum value, and an absent one as
        // NULL.
        command.Parameters.AddWithValue("@DefaultDateAi", profile.Defaults?.DefaultDateApplicationIdentifier is { } ai ? (int)ai : DBNull.Value);
        command.ExecuteNonQuery();
        ReplaceEvidence(connection, transaction, "Buyer", profile.Id, profile.Provenance.EvidenceRecords);
        // Defaults are deleted and reinserted rather than updated, so a field dropped from the
        // catalog disappears and a profile with no Defaults ends up with no rows. The inserts come
        // after the profile upsert because BuyerProfileDefaults.ProfileId references
        // BuyerProfiles.
        using var clear=new SqliteCommand("DELETE FROM BuyerProfileDefaults WHERE ProfileId=@Id;",connection,transaction);
        clear.Parameters.AddWithValue("@Id",profile.Id); clear.ExecuteNonQuery();
        if (profile.Defaults is not null) foreach (var entry in profile.Defaults.Fields)
        {
            using var defaultCommand=new SqliteCommand("INSERT INTO BuyerProfileDefaults(ProfileId,FieldKey,FieldValue) VALUES(@Id,@Key,@Value);",connection,transaction);
            // Blank field values are stored as NULL through Nullable.
            defaultCommand.Parameters.AddWithValue("@Id",profile.Id); defaultCommand.Parameters.AddWithValue("@Key",entry.Key); defaultCommand.Parameters.AddWithValue("@Value",Nullable(entry.Value));
            defaultCommand.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Binds the columns common to template and buyer profiles. Enums are stored by name, dates as
    /// yyyy-MM-dd in the invariant culture, and blank optional text as NULL. Authority and
    /// RendererVersion fall back to empty strings because their columns are NOT NULL.
    /// </summary>
    private static void AddProfileParameters(SqliteCommand command,string id,string displayName,string rendererId,string rendererVersion,ProductionAvailabilityStatus availability,TemplateProvenance provenance,ValidationPolicy policy)
    {
        command.Parameters.AddWithValue("@Id",id); command.Parameters.AddWithValue("@DisplayName",displayName); command.Parameters.AddWithValue("@RendererId",Nullable(rendererId)); command.Parameters.AddWithValue("@RendererVersion",rendererVersion??string.Empty); command.Parameters.AddWithValue("@Availability",availability.ToString());
        command.Parameters.AddWithValue("@Authority",provenance.Authority??string.Empty); command.Parameters.AddWithValue("@SourceDate",provenance.SourceDate?.ToString("yyyy-MM-dd",CultureInfo.InvariantCulture) ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("@EvidenceType",provenance.EvidenceType.ToString()); command.Parameters.AddWithValue("@EvidenceDescription",Nullable(provenance.EvidenceDescription));
        command.Parameters.AddWithValue("@SpecStatus",provenance.SpecStatus.ToString()); command.Parameters.AddWithValue("@VisualStatus",provenance.VisualReferenceStatus.ToString()); command.Parameters.AddWithValue("@ComplianceStatus",provenance.ComplianceAuthorityStatus.ToString());
        command.Parameters.AddWithValue("@SoftwareVersion",Nullable(provenance.LastSoftwareValidatedVersion)); command.Parameters.AddWithValue("@PhysicalVersion",Nullable(provenance.LastPhysicallyValidatedVersion)); command.Parameters.AddWithValue("@Notes",Nullable(provenance.Notes));
        // Required fields are joined by enum name, but allowed date identifiers are joined by
        // their integer values, so members with values 11 and 17 become "11,17".
        command.Parameters.AddWithValue("@PolicyId",policy.Id); command.Parameters.AddWithValue("@RequiredFields",JoinEnums(policy.RequiredDataFields)); command.Parameters.AddWithValue("@AllowedDateAis",string.Join(",",policy.AllowedDateApplicationIdentifiers.Select(x=>((int)x).ToString(CultureInfo.InvariantCulture)).ToArray()));
        command.Parameters.AddWithValue("@Upc",policy.UpcRequirement.ToString()); command.Parameters.AddWithValue("@Plu",policy.PluRequirement.ToString()); command.Parameters.AddWithValue("@Qr",policy.QrRequirement.ToString()); command.Parameters.AddWithValue("@Sscc",policy.SsccRequirement.ToString()); command.Parameters.AddWithValue("@Voice",policy.VoicePickRequirement.ToString()); command.Parameters.AddWithValue("@Origin",policy.StructuredOriginRequirement.ToString()); command.Parameters.AddWithValue("@MinimumEvidence",policy.MinimumEvidenceStatusToCallOfficial.ToString()); command.Parameters.AddWithValue("@PolicyNotes",Nullable(policy.Notes)); command.Parameters.AddWithValue("@Now",DateTime.UtcNow.ToString("o"));
    }

    /// <summary>
    /// Deletes every evidence row for this kind and id, then reinserts the list with Sequence 0, 1,
    /// 2 and so on. The composite key never collides and list order is kept, and an empty list just
    /// clears the rows.
    /// </summary>
    private static void ReplaceEvidence(SqliteConnection connection,SqliteTransaction transaction,string kind,string profileId,System.Collections.Generic.IList<ProvenanceEvidence> evidence)
    { using var clear=new SqliteCommand("DELETE FROM ProfileEvidence WHERE ProfileKind=@Kind AND ProfileId=@Id;",connection,transaction); clear.Parameters.AddWithValue("@Kind",kind); clear.Parameters.AddWithValue("@Id",profileId); clear.ExecuteNonQuery();
      for (var i=0;i<evidence.Count;i++){var e=evidence[i]; using var command=new SqliteCommand("INSERT INTO ProfileEvidence(ProfileKind,ProfileId,Sequence,Authority,SourceDate,EvidenceType,Description) VALUES(@Kind,@Id,@Sequence,@Authority,@SourceDate,@Type,@Description);",connection,transaction); command.Parameters.AddWithValue("@Kind",kind);command.Parameters.AddWithValue("@Id",profileId);command.Parameters.AddWithValue("@Sequence",i);command.Parameters.AddWithValue("@Authority",e.Authority??string.Empty);command.Parameters.AddWithValue("@SourceDate",e.SourceDate?.ToString("yyyy-MM-dd",CultureInfo.InvariantCulture) ?? (object)DBNull.Value);command.Parameters.AddWithValue("@Type",e.EvidenceType.ToString());command.Parameters.AddWithValue("@Description",Nullable(e.Description)); command.ExecuteNonQuery();}
    }
    /// <summary>
    /// Null elements become empty entries, so A, null, B joins to "A,,B".
    /// </summary>
    private static string JoinEnums<T>(System.Collections.Generic.IEnumerable<T> values)=>string.Join(",",values.Select(x=>x?.ToString()??string.Empty).ToArray());
    /// <summary>
    /// Whitespace counts as blank: null, "" and "  " all become DBNull, and any other string passes
    /// through unchanged.
    /// </summary>
    private static object Nullable(string? value)=>string.IsNullOrWhiteSpace(value)?DBNull.Value:value;

    /// <summary>
    /// Ensures a fixed demo company, product and configuration exist with known values, reusing
    /// rows found on earlier runs so repeated starts do not duplicate them. The company insert is
    /// skipped when its id or, case-insensitively, its name is already taken.
    /// </summary>
    private static void EnsureTemplateValidationDemo(SqliteConnection connection, SqliteTransaction transaction)
    {
        var timestamp=DateTime.UtcNow.ToString("o");
        using var company=new SqliteCommand("INSERT OR IGNORE INTO LicensedCompanies(CompanyId,CompanyName,Active,SlotReleased,CreatedUtc,ModifiedUtc)\nVALUES(@Id,'DEMO Sunvale Growers LLC',1,0,@Now,@Now);",connection,transaction);
        company.Parameters.AddWithValue("@Id","00000000-0000-0000-0000-000000000001");company.Parameters.AddWithValue("@Now",timestamp);company.ExecuteNonQuery();
        // The product is found by its exact name and inserted under the demo company when absent.
        // Either way, the next UPDATE forces its fields and company link back to the demo values.
        long productId;using (var query=new SqliteCommand("SELECT Id FROM Products WHERE Name='DEMO Seedless Watermelon' LIMIT 1;",connection,transaction)){var value=query.ExecuteScalar();productId=value is null or DBNull?InsertProduct(connection,transaction,"00000000-0000-0000-0000-000000000001","DEMO Seedless Watermelon","WATERMELON","SEEDLESS","DEMO Sunvale Growers"):Convert.ToInt64(value,CultureInfo.InvariantCulture);}
        using (var command=new SqliteCommand("UPDATE Products SET Commodity='WATERMELON',Variety='SEEDLESS',Brand='DEMO Sunvale Growers',Active=1,LicensedCompanyId=@CompanyId,UpdatedUtc=@Now WHERE Id=@Id;",connection,transaction)){command.Parameters.AddWithValue("@CompanyId","00000000-0000-0000-0000-000000000001");command.Parameters.AddWithValue("@Now",timestamp);command.Parameters.AddWithValue("@Id",productId);command.ExecuteNonQuery();}
        long configurationId;
        // Among the product's configurations, one already carrying the demo GTIN is preferred;
        // otherwise the lowest Id is taken, and LIMIT 1 keeps a single row.
        using(var query=new SqliteCommand("SELECT Id FROM ProductConfigurations WHERE ProductId=@ProductId ORDER BY CASE WHEN Gtin=@Gtin THEN 0 ELSE 1 END,Id LIMIT 1;",connection,transaction)){query.Parameters.AddWithValue("@ProductId",productId);query.Parameters.AddWithValue("@Gtin","10074130011196");var value=query.ExecuteScalar();
            if(value is null or DBNull){
                // Reached only when the product has no configuration, so any row already holding
                // the GTIN belongs to another product. Throwing here gives a readable error
                // instead of a UNIQUE failure on Gtin, and it aborts the whole seeding
                // transaction.
                using(var guard=new SqliteCommand("SELECT COUNT(*) FROM ProductConfigurations WHERE Gtin=@Gtin;",connection,transaction)){guard.Parameters.AddWithValue("@Gtin","10074130011196");if(Convert.ToInt32(guard.ExecuteScalar(),CultureInfo.InvariantCulture)>0)throw new InvalidOperationException("The canonical DEMO validation GTIN is already assigned to another product.");}
                using var insert=new SqliteCommand("""
INSERT INTO ProductConfigurations(ProductId,PackSize,Gtin,CountryOfOrigin,DefaultOriginSubdivisionCode,GrowerPacker,VoicePickCode,OrganicDesignation,CompanyName,LocationText,Customer,FirstSourceText,Upc,Plu,PackWeek,TwoDimensionalCodeType,TwoDimensionalCodeData,AdditionalCustomerData,DefaultTemplateId,Active,CreatedUtc,UpdatedUtc,Grade,BasicCaseIdentifierMode)
VALUES(@ProductId,'60 COUNT',@Gtin,'USA','TX','DEMO PACKER','','ORGANIC',NULL,'DEMO Riverton TX','DEMO CUSTOMER','DEMO FIRST SOURCE > DEMO CUSTOMER','000000000017','3421','12','QR','CARTON-STAGE6C-9495','STAGE 6C CARTON VISUAL QA','carton_pallet',1,@Now,@Now,NULL,'Plu');
SELECT last_insert_rowid();
""",connection,transaction);insert.Parameters.AddWithValue("@ProductId",productId);insert.Parameters.AddWithValue("@Gtin","10074130011196");insert.Parameters.AddWithValue("@Now",timestamp);configurationId=Convert.ToInt64(insert.ExecuteScalar(),CultureInfo.InvariantCulture);
            }
            else configurationId=Convert.ToInt64(value,CultureInfo.InvariantCulture);
        }
        // Overwrites the chosen configuration with the demo values, including its GTIN and default
        // template, so one edited since the last run is reset. CompanyName is not part of this
        // update.
        using (var command=new SqliteCommand("""
UPDATE ProductConfigurations SET ProductId=@ProductId,PackSize='60 COUNT',Gtin=@Gtin,CountryOfOrigin='USA',DefaultOriginSubdivisionCode='TX',
 GrowerPacker='DEMO PACKER',VoicePickCode='',OrganicDesignation='ORGANIC',LocationText='DEMO Riverton TX',
 Customer='DEMO CUSTOMER',FirstSourceText='DEMO FIRST SOURCE > DEMO CUSTOMER',Upc='000000000017',Plu='3421',PackWeek='12',
 TwoDimensionalCodeType='QR',TwoDimensionalCodeData='CARTON-STAGE6C-9495',AdditionalCustomerData='STAGE 6C CARTON VISUAL QA',Grade=NULL,BasicCaseIdentifierMode='Plu',
 DefaultTemplateId='carton_pallet',Active=1,UpdatedUtc=@Now WHERE Id=@Id;
""",connection,transaction)) {command.Parameters.AddWithValue("@ProductId",productId);command.Parameters.AddWithValue("@Gtin","10074130011196");command.Parameters.AddWithValue("@Now",timestamp);command.Parameters.AddWithValue("@Id",configurationId);command.ExecuteNonQuery();}
    }

    /// <summary>
    /// Same insert-or-ignore-then-update shape as the profiles, keyed through the unique TemplateId
    /// index. Size is fixed at 812 by 406 dots at 203 dpi, which is 4 by 2 inches. RequiresUpc is
    /// always 0 and SupportsVoicePick always 1 for these rows.
    /// </summary>
    private static void InsertTemplate(SqliteConnection connection, SqliteTransaction transaction, string id, string name, string renderer, string description, string intendedUse, bool qr, string validation, string softwareQa, bool active)
    {
        using var command=new SqliteCommand("""
INSERT OR IGNORE INTO LabelTemplates(TemplateId,Name,RendererKey,TemplateVersion,Description,IntendedUse,Dpi,WidthDots,HeightDots,Active,RequiresUpc,SupportsQr,SupportsVoicePick,ValidationStatus,SoftwareLayoutQaStatus)
VALUES(@Id,@Name,@Renderer,'1',@Description,@Use,203,812,406,@Active,0,@Qr,1,@Validation,@SoftwareQa);
UPDATE LabelTemplates SET Name=@Name,RendererKey=@Renderer,TemplateVersion='1',Description=@Description,IntendedUse=@Use,Dpi=203,WidthDots=812,HeightDots=406,Active=@Active,RequiresUpc=0,SupportsQr=@Qr,SupportsVoicePick=1,ValidationStatus=@Validation,SoftwareLayoutQaStatus=@SoftwareQa WHERE TemplateId=@Id;
""", connection, transaction);
        command.Parameters.AddWithValue("@Id", id);
        command.Parameters.AddWithValue("@Name", name);
        command.Parameters.AddWithValue("@Renderer", renderer);
        command.Parameters.AddWithValue("@Description", description);
        command.Parameters.AddWithValue("@Use", intendedUse);
        command.Parameters.AddWithValue("@Active", active ? 1 : 0);
        command.Parameters.AddWithValue("@Qr", qr ? 1 : 0);
        command.Parameters.AddWithValue("@Validation", validation);
        command.Parameters.AddWithValue("@SoftwareQa", softwareQa);
        command.ExecuteNonQuery();
    }

    private static string DemoGtin(string firstThirteenDigits) => firstThirteenDigits + MelteFen.Application.ValidationService.CalculateGtin14CheckDigit(firstThirteenDigits);

    /// <summary>
    /// INSERT OR IGNORE against the SettingKey primary key writes the value only when the key is
    /// absent, and leaves an existing value and its UpdatedUtc unchanged.
    /// </summary>
    private static void InsertSetting(SqliteConnection connection, SqliteTransaction transaction, string key, string value)
    {
        using var command = new SqliteCommand("""
INSERT OR IGNORE INTO Settings(SettingKey, SettingValue, UpdatedUtc) VALUES(@Key, @Value, @Now);
""", connection, transaction);
        command.Parameters.AddWithValue("@Key", key);
        command.Parameters.AddWithValue("@Value", value);
        command.Parameters.AddWithValue("@Now", DateTime.UtcNow.ToString("o"));
        command.ExecuteNonQuery();
    }
}
