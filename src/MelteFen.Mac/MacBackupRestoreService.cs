/*
 * Backs up, reviews, exports and restores the Mac SQLite database without SQLite ever opening a
 * backup in place: each step copies it, hashes the copy and validates the copy. Inspect returns a
 * MacBackupInfo whose Sha256 lets Export and Stage detect a backup that changed after review.
 * Stage builds a prepared copy that carries the live licensing tables, writes a request.json plan
 * beside it and moves the folder to PendingDirectory. The static ApplyPending later rechecks every
 * recorded hash, takes a safety backup and swaps the prepared file over the live database.
 * Staging, backup, cancel and apply all take the lease on mac-print.lock.
 */
using Microsoft.Data.Sqlite;
using MelteFen.Application;
using MelteFen.Data;
using MelteFen.Infrastructure;
using System.Text;
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;

namespace MelteFen.Mac;

/// <summary>
/// Provides verified development-data backups and staged, reviewed restores for Mac operators.
/// </summary>
public sealed class MacBackupRestoreService
{
    /// <summary>
    /// Rows in these tables are always taken from the live database into a restored copy, and they
    /// are what PolicyHash digests.
    /// </summary>
    private static readonly string[] PolicyTables = ["LicenseRecords", "OwnerCredentials", "LicensedCompanies", "LicensingAudit"];
    private readonly DevelopmentWorkspace _workspace;
    private readonly AppPaths _paths;
    public MacBackupRestoreService(DevelopmentWorkspace workspace) { _workspace = workspace; _paths = workspace.Paths; }
    /// <summary>
    /// The existence of this folder alone marks a scheduled restore; HasPendingRestore, Stage and
    /// ApplyPending all test it.
    /// </summary>
    public static string PendingDirectory(AppPaths paths) => Path.Combine(paths.RestoreStagingDirectory, "MacPendingRestore");
    public bool HasPendingRestore => Directory.Exists(PendingDirectory(_paths));

    /// <summary>
    /// ApplyPending opens a lease on this same lock file, so these operations are held apart while
    /// the returned handle is undisposed.
    /// </summary>
    private IDisposable Lease() => new FileApplicationOperationCoordinator(Path.Combine(_paths.DataDirectory, "mac-print.lock")).Acquire("backup or restore Mac data", TimeSpan.Zero);

    /// <summary>
    /// Lists only top-level *.db files in the backup folder, newest write time first.
    /// </summary>
    public IList<MacBackupInfo> ListBackups() => Directory.EnumerateFiles(_paths.BackupDirectory, "*.db").Select(p => new FileInfo(p)).OrderByDescending(f => f.LastWriteTimeUtc).Select(f => new MacBackupInfo { Path = f.FullName, Bytes = f.Length, ModifiedUtc = f.LastWriteTimeUtc }).ToList();

    public string CreateBackup() => _workspace.Diagnostics.Run("Backup/Restore", "CreateBackup", CreateBackupCore);

    private string CreateBackupCore()
    {
        // The file lease is already held, so the backup runs through its uncoordinated entry
        // point.
        using var _ = Lease();
        var backup = new SQLiteBackupService(_workspace.Initializer.ConnectionString, _paths.BackupDirectory, new FileAuditLogger(_paths.LogDirectory), new InProcessApplicationOperationCoordinator()).CreateBackupWithoutCoordination("Mac");
        BackupReminder.RecordSuccess(_paths, backup, "Manual verified backup");
        return backup;
    }

    public MacBackupInfo Inspect(string source) => _workspace.Diagnostics.Run("Backup/Restore", "Inspect", () => InspectCore(source));

    private MacBackupInfo InspectCore(string source)
    {
        // A random name keeps concurrent inspections apart; the finally block removes the copy and
        // any -wal or -shm beside it.
        var copy = Path.Combine(_paths.RestoreStagingDirectory, "inspect-" + Guid.NewGuid().ToString("N") + ".db");
        try
        {
            // All checks run against the copy, so the chosen source file is only read and hashed.
            var hash = CopyStandalone(source, copy, _paths); var result = InspectCopy(copy);
            // InspectCopy has already required a GUID, so a missing local license record (null)
            // never matches and the backup is rejected.
            if (!string.Equals(result.InstallationId, _workspace.Repository.GetLicenseRecord()?.InstallationId, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("This backup belongs to a different installation. Customer migration and Windows imports need a separate supported transfer process.");
            // Sha256 is the copy's hash, which CopyStandalone proved equal to the source; Export
            // and Stage compare against it later.
            var file = new FileInfo(source); return new() { Path = Path.GetFullPath(source), Sha256 = hash, InstallationId = result.InstallationId, Products = result.Products, Packs = result.Packs, History = result.History, Bytes = file.Length, ModifiedUtc = file.LastWriteTimeUtc };
        }
        finally { DeleteCopy(copy); }
    }

    public void Export(MacBackupInfo reviewed, string destination) => _workspace.Diagnostics.Run("Backup/Restore", "Export", () => ExportCore(reviewed, destination));

    private void ExportCore(MacBackupInfo reviewed, string destination)
    {
        if (reviewed == null) throw new InvalidOperationException("Review a backup before saving a copy.");
        // A separator is appended so that only paths inside the data folder match; for "/x/Data"
        // the prefix is "/x/Data/", and "/x/Data2/a.db" is allowed.
        var full = Path.GetFullPath(destination); if (full.StartsWith(Path.TrimEndingDirectorySeparator(_paths.DataDirectory) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("Choose a destination outside the application data folder, such as Documents or an external drive.");
        if (full == reviewed.Path) throw new InvalidOperationException("Choose a different destination for the copy.");
        // Copying to a temporary sibling and moving it last means a half-written file never
        // carries the destination name.
        var temp = full + "." + Guid.NewGuid().ToString("N") + ".copying";
        // The temporary file is validated before it replaces any existing destination; after a
        // successful move DeleteCopy finds nothing to remove.
        try { if (CopyStandalone(reviewed.Path, temp, _paths) != reviewed.Sha256) throw new InvalidDataException("The backup changed after review. Review it again before exporting."); InspectCopy(temp); File.Move(temp, full, true); }
        finally { DeleteCopy(temp); }
    }

    public void Stage(MacBackupInfo reviewed, bool confirmed) => _workspace.Diagnostics.Run("Backup/Restore", "Stage", () => StageCore(reviewed, confirmed));

    private void StageCore(MacBackupInfo reviewed, bool confirmed)
    {
        if (!confirmed) throw new InvalidOperationException("Confirm the reviewed backup before scheduling a restore.");
        ArgumentNullException.ThrowIfNull(reviewed);
        using var _ = Lease();
        _workspace.RequireRestoreAuthority();
        // Only one restore can be scheduled at a time.
        if (HasPendingRestore) throw new InvalidOperationException("A restore is already scheduled. Cancel it before selecting a different backup.");
        // The live database must have no unresolved print submissions before anything is prepared.
        RejectUncertain(_paths.DatabasePath);
        // Everything is built in a private prepare- folder, which is moved into place whole, so
        // PendingDirectory never appears with only part of its files.
        var temp = Path.Combine(_paths.RestoreStagingDirectory, "prepare-" + Guid.NewGuid().ToString("N")); Directory.CreateDirectory(temp);
        try
        {
            var copy = Path.Combine(temp, "database.db"); var hash = CopyStandalone(reviewed.Path, copy, _paths);
            if (!string.Equals(hash, reviewed.Sha256, StringComparison.Ordinal)) throw new InvalidDataException("The backup changed after review. Select it again before restoring.");
            var inspected = InspectCopy(copy); if (inspected.InstallationId != _workspace.Repository.GetLicenseRecord()?.InstallationId) throw new InvalidDataException("This backup's installation no longer matches this Mac.");
            new DatabaseInitializer(copy).UpgradeDisposableCopy();
            MacPrintSafety.Merge(copy, _paths.DatabasePath);
            // Checked after the merge, so print records that the merge brings in are covered too.
            RejectUncertain(copy);
            // Live policy rows replace the copy's, and the copy is validated again so the
            // replacement cannot leave broken relationships unnoticed.
            PreservePolicy(copy, _paths.DatabasePath); InspectCopy(copy);
            // Equal digests show that every policy row of the copy matches the live database row
            // for row.
            if (PolicyHash(copy) != PolicyHash(_paths.DatabasePath)) throw new InvalidDataException("Current licensing and company controls could not be preserved in this backup.");
            // ApplyPending rechecks the prepared file against PreparedSha256 and both databases
            // against PolicySha256 before swapping.
            var plan = new MacRestorePlan { SourceName = Path.GetFileName(reviewed.Path), SourceSha256 = hash, PreparedSha256 = Hash(copy), PolicySha256 = PolicyHash(_paths.DatabasePath), InstallationId = inspected.InstallationId, StagedUtc = DateTime.UtcNow };
            // If the move fails, the finally block deletes the prepare- folder.
            WritePlan(temp, plan); Directory.Move(temp, PendingDirectory(_paths));
        }
        finally { if (Directory.Exists(temp)) Directory.Delete(temp, true); }
    }

    public void CancelPending()
    {
        using var _ = Lease(); _workspace.RequireRestoreAuthority();
        // The request is renamed to a cancelled- folder rather than deleted; with nothing
        // scheduled this does nothing.
        if (HasPendingRestore) Directory.Move(PendingDirectory(_paths), Path.Combine(_paths.RestoreStagingDirectory, "cancelled-" + Guid.NewGuid().ToString("N")));
    }

    /// <summary>
    /// Returns null when nothing is scheduled, otherwise a message for the user; any failure is
    /// caught and logged, and the pending folder stays so the next call retries.
    /// </summary>
    internal static string? ApplyPending(AppPaths paths, IOwnerSecurityAnchorStore store, IOwnerRootCredentialProvider root, MelteFen.Licensing.CustomerLicenseClient? customer = null)
    {
        var pending = PendingDirectory(paths); if (!Directory.Exists(pending)) return null;
        try
        {
            // The lease is taken inside the try, so a held lock also yields the retained-request
            // message.
            using var lease = new FileApplicationOperationCoordinator(Path.Combine(paths.DataDirectory, "mac-print.lock")).Acquire("apply Mac restore", TimeSpan.Zero);
            var plan = JsonSerializer.Deserialize<MacRestorePlan>(File.ReadAllText(Path.Combine(pending, "request.json")));
            if (plan?.Format != 1 || !Guid.TryParse(plan.RequestId, out _) || string.IsNullOrWhiteSpace(plan.PreparedSha256)) throw new InvalidDataException("The restore request is incomplete.");
            var source = Path.Combine(pending, "database.db");
            // If the live database already carries this RequestId, the swap finished on an earlier
            // run before archiving; the request is only archived now, reporting the safety backup
            // recorded then.
            if (File.Exists(paths.DatabasePath) && ReadRestoreId(paths.DatabasePath) == plan.RequestId) { ArchivePending(paths, pending); return "The previous restore completed. Its safety backup is retained: " + plan.SafetyBackupPath; }
            // The prepared copy must still be byte-identical to what Stage produced.
            if (Hash(source) != plan.PreparedSha256) throw new InvalidDataException("The scheduled restore copy changed after confirmation.");
            if (PolicyHash(source) != plan.PolicySha256) throw new InvalidDataException("The scheduled restore's owner or license settings do not match the approved settings.");
            var inspected = InspectCopy(source); if (inspected.InstallationId != plan.InstallationId) throw new InvalidDataException("The scheduled restore installation does not match.");
            // With a customer client the activation must match; otherwise the copy's owner
            // security must assess as Configured against the store and root provider.
            if (customer != null) { if (!customer.Activated || customer.InstallationId != inspected.InstallationId) throw new InvalidDataException("The scheduled restore does not match this Mac's customer activation."); }
            else using (var candidate = new SQLiteApplicationRepository(Connection(source))) { var security = new OwnerSecurityCoordinator(candidate, store, root).Assess(); if (security.State != OwnerSecurityState.Configured) throw new InvalidDataException("The scheduled restore does not match accessible Mac owner security. Check Keychain access or contact support."); }
            if (!File.Exists(paths.DatabasePath)) throw new InvalidDataException("The current database is missing. Keep the backup and contact support for installation recovery.");
            // The prepared copy holds the policy rows from staging time, so any later change to
            // live policy would be lost by the swap; the restore is refused instead.
            if (PolicyHash(paths.DatabasePath) != plan.PolicySha256) throw new InvalidDataException("Owner, company or license settings changed after scheduling. Cancel this restore and review the backup again.");
            RejectUncertain(paths.DatabasePath);
            // The plan is rewritten with SafetyBackupPath before the swap, so a rerun that reaches
            // the completed-restore branch can still report it.
            var logger = new FileAuditLogger(paths.LogDirectory); var backups = new SQLiteBackupService(Connection(paths.DatabasePath), paths.BackupDirectory, logger, new InProcessApplicationOperationCoordinator()); plan.SafetyBackupPath = backups.CreateBackupWithoutCoordination("BeforeRestore"); BackupReminder.RecordSuccess(paths, plan.SafetyBackupPath, "Pre-restore safety backup"); WritePlan(pending, plan);
            // The working file sits in the data folder itself, so the final File.Move only has to
            // rename it within that folder.
            var prepared = Path.Combine(paths.DataDirectory, "restore-" + Guid.NewGuid().ToString("N") + ".db");
            try
            {
                // The pending copy is left untouched, keeping its recorded hash valid if this run
                // fails and is retried.
                File.Copy(source, prepared, false);
                // The LastRestore setting is the marker that ReadRestoreId compares against
                // RequestId on a rerun.
                using (var c = Open(prepared)) using (var cmd = c.CreateCommand()) { cmd.CommandText = "INSERT OR REPLACE INTO Settings(SettingKey,SettingValue,UpdatedUtc) VALUES('MacDevelopment.LastRestore',@id,@now); INSERT INTO LicensingAudit(TimestampUtc,EventType,Description) VALUES(@now,'MacDatabaseRestoreApplied',@description);"; cmd.Parameters.AddWithValue("@id", plan.RequestId); cmd.Parameters.AddWithValue("@now", DateTime.UtcNow.ToString("o")); cmd.Parameters.AddWithValue("@description", "Mac data restored; current company controls and licensing retained. Source SHA-256: " + plan.SourceSha256); cmd.ExecuteNonQuery(); }
                InspectCopy(prepared);
                // The first column of the TRUNCATE checkpoint result is nonzero when another
                // connection blocked it, in which case the swap is abandoned.
                using (var live = Open(paths.DatabasePath)) using (var ckp = live.CreateCommand()) { ckp.CommandText = "PRAGMA wal_checkpoint(TRUNCATE);"; using var r = ckp.ExecuteReader(); if (!r.Read() || r.GetInt32(0) != 0) throw new IOException("The database is still in use. Close other PELDELIN apps and retry."); }
                // Pools are cleared before the file is overwritten so no pooled handle still
                // refers to the old database.
                SqliteConnection.ClearAllPools(); File.Move(prepared, paths.DatabasePath, true); ArchivePending(paths, pending); logger.Information("Mac database restored from " + plan.SourceName + "; source hash=" + plan.SourceSha256 + "; safety backup=" + plan.SafetyBackupPath); return "Restore completed. Current company controls and licensing were kept. Safety backup: " + plan.SafetyBackupPath;
            }
            finally { DeleteCopy(prepared); }
        }
        catch (Exception ex) { new MacDiagnosticLog(paths.LogDirectory).Error("Database", "Apply restore", ex); return "Restore was not completed: " + ex.Message + " The request is retained. Open Support → Advanced recovery options → Restore from backup to cancel it or contact support. New output is blocked while it remains scheduled."; }
    }

    private static void ArchivePending(AppPaths paths, string pending) => Directory.Move(pending, Path.Combine(paths.RestoreStagingDirectory, "applied-" + Guid.NewGuid().ToString("N")));
    /// <summary>
    /// Returns null when the LastRestore setting row is absent.
    /// </summary>
    private static string? ReadRestoreId(string path) { using var c = Open(path, true); return Scalar(c, "SELECT SettingValue FROM Settings WHERE SettingKey='MacDevelopment.LastRestore';") as string; }
    /// <summary>
    /// Writing request.tmp and then moving it over request.json means a reader never sees a
    /// half-written plan.
    /// </summary>
    private static void WritePlan(string directory, MacRestorePlan plan) { var temp = Path.Combine(directory, "request.tmp"); File.WriteAllText(temp, JsonSerializer.Serialize(plan, new JsonSerializerOptions { WriteIndented = true })); File.Move(temp, Path.Combine(directory, "request.json"), true); }
    private static void PreservePolicy(string candidate, string live)
    {
        using var c = Open(candidate); using (var pragma = c.CreateCommand()) { pragma.CommandText = "PRAGMA foreign_keys=OFF;"; pragma.ExecuteNonQuery(); }
        using var source = Open(live, true); using var t = c.BeginTransaction();
        // Rows are inserted positionally, so each policy table must have the same column count and
        // order in both databases; three columns give VALUES(@p0,@p1,@p2).
        foreach (var table in PolicyTables) { using (var d = c.CreateCommand()) { d.Transaction = t; d.CommandText = "DELETE FROM " + table; d.ExecuteNonQuery(); } using var read = source.CreateCommand(); read.CommandText = "SELECT * FROM " + table; using var rows = read.ExecuteReader(); while (rows.Read()) { using var insert = c.CreateCommand(); insert.Transaction = t; insert.CommandText = "INSERT INTO " + table + " VALUES(" + string.Join(",", Enumerable.Range(0, rows.FieldCount).Select(i => "@p" + i)) + ")"; for (var i = 0; i < rows.FieldCount; i++) insert.Parameters.AddWithValue("@p" + i, rows.GetValue(i)); insert.ExecuteNonQuery(); } }
        // An exception before this point disposes the transaction uncommitted, leaving the
        // candidate's policy rows as they were.
        t.Commit();
    }
    private static string PolicyHash(string path)
    {
        using var c = Open(path, true); using var ms = new MemoryStream(); using var w = new BinaryWriter(ms, Encoding.UTF8, true);
        // Each table name and value is written length-prefixed, blobs as Base64 and other values
        // as invariant-culture text with null as empty, in rowid order, so equal digests mean
        // equal rows in equal order.
        foreach (var table in PolicyTables) { w.Write(table); using var cmd = c.CreateCommand(); cmd.CommandText = "SELECT * FROM " + table + " ORDER BY rowid"; using var r = cmd.ExecuteReader(); while (r.Read()) for (var i=0;i<r.FieldCount;i++){var v=r.GetValue(i); w.Write(v is byte[] b?Convert.ToBase64String(b):Convert.ToString(v,CultureInfo.InvariantCulture)??"");} }
        w.Flush(); return Convert.ToHexString(SHA256.HashData(ms.ToArray()));
    }

    internal static string CopyStandalone(string source, string destination, AppPaths paths)
    {
        if (string.IsNullOrWhiteSpace(source) || !File.Exists(source)) throw new FileNotFoundException("Select an existing Mac database backup.");
        // A file with -wal or -shm beside it may hold changes that are not yet in the main file,
        // so it is refused like the live database.
        var full = Path.GetFullPath(source); if (full == Path.GetFullPath(paths.DatabasePath) || File.Exists(full + "-wal") || File.Exists(full + "-shm")) throw new InvalidDataException("Select a completed backup, not an open application database or a file with journal sidecars.");
        var before = new FileInfo(full); if (before.LinkTarget != null) throw new InvalidDataException("Select the backup file itself, not a symbolic link.");
        // The source is hashed before and after the copy; any difference among the three hashes
        // means it was written to during the read, and File.Copy refuses an existing destination.
        var sourceHash = Hash(full); File.Copy(full, destination, false); var copyHash = Hash(destination);
        if (sourceHash != copyHash || Hash(full) != copyHash) throw new InvalidDataException("The selected backup changed while it was being read.");
        return copyHash;
    }
    internal static MacBackupInfo InspectCopy(string path)
    {
        using var c = Open(path, true);
        // SQLite returns the single row "ok" only when no corruption is found.
        if (Convert.ToString(Scalar(c, "PRAGMA integrity_check;")) != "ok") throw new InvalidDataException("The backup failed the SQLite integrity check.");
        var version = Convert.ToInt32(Scalar(c, "PRAGMA user_version;"));
        // Only schema versions 16 to 18 are accepted; for example 15 and 19 are both rejected.
        if (version is < 16 or > 18) throw new InvalidDataException("This restore supports Mac schema 16, 17 and 18 backups. Older Windows databases and newer schemas require a separate migration.");
        foreach (var table in new[] { "Products", "ProductConfigurations", "PrintJobs", "Printers", "Settings", "MacPrintSubmissions", "LicensedCompanies", "LicenseRecords", "OwnerCredentials", "LicensingAudit" })
            if (Convert.ToInt32(Scalar(c, "SELECT COUNT(*) FROM sqlite_master WHERE type='table' AND name='" + table + "';")) != 1) throw new InvalidDataException("The backup is missing required Mac table " + table + ".");
        // The print-safety tables are required only from schema 17 on.
        if (version >= 17) foreach (var table in new[] { "MacPrintSafetyJobs", "MacPrintSafetyAudit", "MacPrintRetries" })
                if (Convert.ToInt32(Scalar(c, "SELECT COUNT(*) FROM sqlite_master WHERE type='table' AND name='" + table + "';")) != 1) throw new InvalidDataException("The backup is missing required print-safety evidence. Select another verified backup or contact support.");
        if (version >= 18 && Convert.ToInt32(Scalar(c, "SELECT COUNT(*) FROM pragma_table_info('MacPrintSafetyJobs') WHERE name='VerifiedPrintedQuantity'")) != 1) throw new InvalidDataException("The backup is missing verified print counts. Contact support before restoring.");
        // One of the two workspace marker settings must be set to 1.
        if (Convert.ToString(Scalar(c, "SELECT SettingValue FROM Settings WHERE SettingKey IN ('MacDevelopment.CompanySetup','MacCustomer.Workspace') AND SettingValue='1' LIMIT 1;")) != "1")
            throw new InvalidDataException("This is not a recognized Mac backup. Windows production imports are not enabled.");
        // Any row from the foreign-key check rejects the backup.
        if (Convert.ToInt64(Scalar(c, "SELECT COUNT(*) FROM pragma_foreign_key_check;")) != 0) throw new InvalidDataException("The backup has broken record relationships.");
        // The installation identity is read from the row with Id 1; a missing row yields a value
        // that fails the GUID parse.
        var id = Convert.ToString(Scalar(c, "SELECT InstallationId FROM LicenseRecords WHERE Id=1;"));
        if (!Guid.TryParse(id, out _)) throw new InvalidDataException("The backup has no valid installation identity.");
        return new() { InstallationId = id, Products = Convert.ToInt32(Scalar(c, "SELECT COUNT(*) FROM Products;")), Packs = Convert.ToInt32(Scalar(c, "SELECT COUNT(*) FROM ProductConfigurations;")), History = Convert.ToInt32(Scalar(c, "SELECT COUNT(*) FROM PrintJobs;")) };
    }
    /// <summary>
    /// Print-safety records are checked first, then any print job still in a submitting or
    /// uncertain status blocks the restore.
    /// </summary>
    internal static void RejectUncertain(string path) { MacPrintSafety.RejectUnresolved(path); using var c = Open(path, true); using var cmd = c.CreateCommand(); cmd.CommandText = "SELECT COUNT(*) FROM PrintJobs WHERE Status IN (@pending,@uncertain,'Submitting');"; cmd.Parameters.AddWithValue("@pending", "Submitting (development)"); cmd.Parameters.AddWithValue("@uncertain", "Submission uncertain"); if (Convert.ToInt64(cmd.ExecuteScalar()) != 0) throw new InvalidOperationException("Restore is blocked by an unresolved printer submission. Keep its History and resolve the queue result with support before restoring."); }
    internal static object? Scalar(SqliteConnection c, string sql) { using var cmd = c.CreateCommand(); cmd.CommandText = sql; return cmd.ExecuteScalar(); }
    /// <summary>
    /// Pooling is off, so disposing a connection closes the file, and DefaultTimeout is five
    /// seconds.
    /// </summary>
    private static string Connection(string path, bool readOnly = false) => new SqliteConnectionStringBuilder { DataSource = path, Mode = readOnly ? SqliteOpenMode.ReadOnly : SqliteOpenMode.ReadWrite, Pooling = false, ForeignKeys = true, DefaultTimeout = 5 }.ConnectionString;
    internal static SqliteConnection Open(string path, bool readOnly = false) { var c = new SqliteConnection(Connection(path, readOnly)); c.Open(); return c; }
    /// <summary>
    /// Returns uppercase hex; all comparisons of these hashes are exact string comparisons.
    /// </summary>
    internal static string Hash(string path) { using var s = File.OpenRead(path); return Convert.ToHexString(SHA256.HashData(s)); }
    /// <summary>
    /// The -wal and -shm sidecars go along with the file.
    /// </summary>
    internal static void DeleteCopy(string path) { foreach (var file in new[] { path, path + "-wal", path + "-shm" }) if (File.Exists(file)) File.Delete(file); }
}
