/*
 * Recovers the Mac application database from a customer backup in two phases: Inspect checks a
 * throwaway copy of the backup and returns a review, and RecoverAsync re-verifies that review,
 * publishes a plan in a pending staging folder and applies it. Apply preserves the current
 * database files with their hashes, builds a prepared copy from the backup, merges from an intact
 * copy of the original, and rewrites licensing from the service grant. It then retires the old
 * files and moves the prepared database into place. The plan is rewritten after each phase so that
 * ResumeAsync can continue after an interruption, and Cancel is refused once originals are
 * recorded.
 */
using MelteFen.Data;
using MelteFen.Infrastructure;
using MelteFen.Licensing;
using Microsoft.Data.Sqlite;
using System.Text.Json;

namespace MelteFen.Mac;

/// <summary>Exact-customer recovery of the Mac application database under this Mac's own service activation. Operational data comes from the backup; licensing comes only from the activated service.</summary>
public sealed class MacCustomerRecoveryService
{
    /// <summary>
    /// The empty suffix is the main database file. Every step that copies, hashes, preserves or
    /// retires the database walks this same list, and ReadPlan rejects any Originals key that is
    /// not in it.
    /// </summary>
    private static readonly string[] Suffixes = ["", "-wal", "-shm", "-journal"];
    /// <summary>
    /// _checkpoint receives a stage name after each durable step ("preserved", "prepared",
    /// "retired" plus a suffix, "installed"). When it is null, no callbacks are made.
    /// </summary>
    private readonly AppPaths _paths; private readonly CustomerLicenseClient _client; private readonly Action<string>? _checkpoint;
    /// <summary>
    /// Whether this folder exists is the marker for an unfinished recovery. RecoverAsync creates it
    /// only by renaming a stage folder that already holds source.db and request.json.
    /// </summary>
    public static string Pending(AppPaths paths) => Path.Combine(paths.RestoreStagingDirectory, "CustomerRecovery");
    public static bool HasPending(AppPaths paths) => Directory.Exists(Pending(paths));
    /// <summary>
    /// The application directories are created before the client is null-checked, so a null client
    /// still leaves the directories in place.
    /// </summary>
    public MacCustomerRecoveryService(string directory, CustomerLicenseClient client, Action<string>? checkpoint = null) { _paths = new(directory); _paths.EnsureDirectories(); ArgumentNullException.ThrowIfNull(client); _client = client; _checkpoint = checkpoint; }
    /// <summary>
    /// Each public operation takes this lease and then OperationLease. Both are requested with
    /// TimeSpan.Zero as the wait.
    /// </summary>
    private IDisposable WorkspaceLease() => new FileApplicationOperationCoordinator(Path.Combine(_paths.DataDirectory, "mac-workspace.lock")).Acquire("recover customer data", TimeSpan.Zero);
    private IDisposable OperationLease() => new FileApplicationOperationCoordinator(Path.Combine(_paths.DataDirectory, "mac-print.lock")).Acquire("recover customer data", TimeSpan.Zero);

    /// <summary>
    /// Every check runs on a uniquely named copy under staging, and that copy is deleted in finally
    /// whether or not inspection succeeds. The returned review carries the copy's hash and the
    /// current TargetFingerprint, and RecoverAsync compares both later.
    /// </summary>
    public CustomerRecoveryReview Inspect(string source)
    {
        using var workspace = WorkspaceLease(); using var operation = OperationLease();
        // A new review is refused while a plan is pending, because Pending names a single folder
        // and a second recovery would collide with it.
        if (HasPending(_paths)) throw new InvalidOperationException("Finish or cancel the interrupted recovery before choosing another backup.");
        var candidate = Path.Combine(_paths.RestoreStagingDirectory, "customer-review-" + Guid.NewGuid().ToString("N") + ".db");
        try
        {
            var hash = MacBackupRestoreService.CopyStandalone(source, candidate, _paths);
            var backup = MacBackupRestoreService.InspectCopy(candidate);
            var customer = CustomerOf(candidate);
            MacBackupRestoreService.RejectUncertain(candidate);
            var current = _client.Evaluate().Entitlement;
            // A missing entitlement is rejected in the same way as a customer mismatch, so an
            // unactivated Mac can never pass inspection.
            if (current is null || customer != current.CustomerId) throw new InvalidDataException("This backup belongs to a different customer, or this Mac is not activated for its customer.");
            // If a company slot has since been released, the Mac remains fully recoverable; only those products need reissue/reactivation.
            using var connection = MacBackupRestoreService.Open(candidate, readOnly: true);
            // Counts products whose LicensedCompanyId matches no company in the current
            // entitlement that is both Active and not Released. For example, three products where
            // one points at a released company gives reduced = 1.
            using var grants = connection.CreateCommand(); grants.CommandText = "SELECT LicensedCompanyId FROM Products";
            using var reader = grants.ExecuteReader(); var reduced = 0;
            while (reader.Read()) if (!current.Companies.Any(x => x.Id == Convert.ToString(reader.GetValue(0))! && x.Active && !x.Released)) reduced++;
            return new(Path.GetFullPath(source), hash, customer, backup.InstallationId, TargetFingerprint(), backup.Products, backup.Packs, backup.History, reduced);
        }
        finally { MacBackupRestoreService.DeleteCopy(candidate); }
    }

    public async Task<string> RecoverAsync(CustomerRecoveryReview review, bool confirmed)
    {
        // Both a review and explicit confirmation are required before any locks or files are
        // touched.
        if (!confirmed || review is null) throw new InvalidOperationException("Review the backup and confirm replacing this Mac's data first.");
        using var workspace = WorkspaceLease(); using var operation = OperationLease();
        if (HasPending(_paths)) throw new InvalidOperationException("An interrupted recovery must be finished or canceled first.");
        // The fingerprint covers the existence and hash of every suffix file. Adding, removing or
        // changing any of them since Inspect forces a new review.
        if (TargetFingerprint() != review.TargetFingerprint) throw new InvalidDataException("This Mac's database changed after review. Review the backup again.");
        // The stage folder is removed in finally only if it still exists. After a successful move
        // into Pending it no longer exists, so the published plan is kept.
        var stage = Path.Combine(_paths.RestoreStagingDirectory, "prepare-customer-" + Guid.NewGuid().ToString("N")); Directory.CreateDirectory(stage);
        try
        {
            var candidate = Path.Combine(stage, "source.db");
            // The backup is copied again and its hash compared with the reviewed hash, so the file
            // that was inspected is the one that is applied.
            if (MacBackupRestoreService.CopyStandalone(review.SourcePath, candidate, _paths) != review.SourceHash) throw new InvalidDataException("The backup changed after review. Select it again.");
            MacBackupRestoreService.InspectCopy(candidate); MacBackupRestoreService.RejectUncertain(candidate);
            var grant = await _client.RequireRecoveryAsync();
            // Both the staged copy and the review must name the customer that the recovery grant
            // was issued for.
            if (CustomerOf(candidate) != grant.CustomerId || review.CustomerId != grant.CustomerId) throw new InvalidDataException("The backup does not belong to this activated customer.");
            ValidateExistingCustomer(grant.CustomerId);
            var plan = new CustomerRecoveryPlan { Id = Guid.NewGuid().ToString("N"), CustomerId = grant.CustomerId, InstallationId = grant.InstallationId, SourceHash = review.SourceHash, TargetFingerprint = review.TargetFingerprint };
            // The plan is written before the rename, so the pending folder holds request.json from
            // the moment it exists. If Apply throws after this point, the pending folder remains
            // for ResumeAsync or Cancel.
            WritePlan(stage, plan); Directory.Move(stage, Pending(_paths));
            return Apply(plan, grant);
        }
        finally { if (Directory.Exists(stage)) Directory.Delete(stage, true); }
    }

    /// <summary>
    /// ReadPlan throws if no pending folder or valid request.json exists. The grant must match both
    /// the customer and the installation recorded when the recovery started.
    /// </summary>
    public async Task<string> ResumeAsync(bool confirmed)
    {
        if (!confirmed) throw new InvalidOperationException("Confirm finishing the interrupted recovery.");
        using var workspace = WorkspaceLease(); using var operation = OperationLease();
        var plan = ReadPlan(); var grant = await _client.RequireRecoveryAsync();
        if (grant.CustomerId != plan.CustomerId || grant.InstallationId != plan.InstallationId) throw new InvalidDataException("Use the same customer and Mac activation that started this recovery.");
        return Apply(plan, grant);
    }

    /// <summary>
    /// Any failure while reading the plan reports false rather than throwing. Cancel is possible
    /// only before originals have been recorded.
    /// </summary>
    public bool CanCancel { get { try { return HasPending(_paths) && ReadPlan().Originals is null; } catch { return false; } } }
    public void Cancel()
    {
        // Once Originals is set, current files may already be retired, so backing out is refused
        // and recovery must be finished.
        using var workspace = WorkspaceLease(); using var operation = OperationLease(); if (ReadPlan().Originals is not null) throw new InvalidOperationException("File replacement has begun. Finish recovery; the original files are retained for support.");
        // The pending folder is renamed aside rather than deleted, and HasPending then becomes
        // false.
        Directory.Move(Pending(_paths), Path.Combine(_paths.RestoreStagingDirectory, "cancelled-customer-" + Guid.NewGuid().ToString("N")));
    }
    /// <summary>
    /// Apply is written to be re-entered. Each phase records its result in the plan, and a resumed
    /// run skips or re-verifies work that was already done.
    /// </summary>
    private string Apply(CustomerRecoveryPlan plan, Entitlement grant)
    {
        var pending = Pending(_paths); var safety = Path.Combine(_paths.BackupDirectory, "CustomerRecovery-" + plan.Id);
        var candidate = Path.Combine(pending, "source.db"); var finished = Path.Combine(pending, "prepared.db");
        // The staged source is re-verified against the plan's hash and the grant's customer on
        // every run, including resumed ones.
        if (MacBackupRestoreService.Hash(candidate) != plan.SourceHash || CustomerOf(candidate) != grant.CustomerId) throw new InvalidDataException("The recovery backup changed. Keep the recovery folder and contact support.");
        MacBackupRestoreService.InspectCopy(candidate); MacBackupRestoreService.RejectUncertain(candidate);
        // If the installed database already carries this plan's Id in MacCustomer.LastRecovery,
        // installation finished before the interruption and only Finish remains.
        if (plan.Originals is not null && IsApplied(plan.Id)) return Finish(plan, safety);
        if (plan.Originals is null)
        {
            // The fingerprint is checked only on the first pass. Later passes rely on the per-file
            // hashes in Originals instead.
            if (TargetFingerprint() != plan.TargetFingerprint) throw new InvalidDataException("This Mac's data changed after recovery was confirmed. Cancel and review again.");
            Directory.CreateDirectory(safety); var originals = new Dictionary<string, string>(); var originalFolder = Path.Combine(safety, "OriginalFiles"); Directory.CreateDirectory(originalFolder);
            foreach (var suffix in Suffixes)
            {
                // Absent side files are skipped, so their suffix never becomes a key in originals.
                var current = _paths.DatabasePath + suffix; if (!File.Exists(current)) continue;
                RejectLink(current); var hash = MacBackupRestoreService.Hash(current); var destination = Path.Combine(originalFolder, "meltefen.db" + suffix); File.Copy(current, destination, true);
                // The file is hashed before the copy, then the copy and the live file are both
                // hashed again. This detects writes to the live file while it is being copied.
                if (MacBackupRestoreService.Hash(destination) != hash || MacBackupRestoreService.Hash(current) != hash) throw new IOException("The current database changed during preservation. Close other PELDELIN apps and retry.");
                originals[suffix] = hash;
            }
            // Originals are saved both beside the preserved files and in the plan. The plan write
            // is what makes Cancel refuse from now on.
            File.WriteAllText(Path.Combine(safety, "original-files.json"), JsonSerializer.Serialize(originals)); plan.Originals = originals; WritePlan(pending, plan); _checkpoint?.Invoke("preserved");
        }
        // Preserved copies are re-hashed on every run, so a resume fails if they have been
        // altered.
        foreach (var item in plan.Originals!) if (MacBackupRestoreService.Hash(Path.Combine(safety, "OriginalFiles", "meltefen.db" + item.Key)) != item.Value) throw new InvalidDataException("The preserved original files changed. Contact support before continuing.");
        // prepared.db is rebuilt from source.db each time, so a resumed run never continues from a
        // half-prepared file.
        MacBackupRestoreService.DeleteCopy(finished); File.Copy(candidate, finished);
        new DatabaseInitializer(finished).UpgradeDisposableCopy();
        // A merge is attempted only when a main database file existed and was preserved.
        if (plan.Originals!.ContainsKey(string.Empty))
        {
            // Merge from an intact copy of the original database into the disposable copy.
            var scratch = Path.Combine(pending, "original-view-" + Guid.NewGuid().ToString("N")); Directory.CreateDirectory(scratch);
            try
            {
                var preserved = Path.Combine(safety, "OriginalFiles", "meltefen.db");
                var copy = Path.Combine(scratch, "meltefen.db");
                // The preserved side files are copied with the main file onto a scratch path. The
                // preserved files themselves are never opened.
                foreach (var suffix in Suffixes) if (File.Exists(preserved + suffix)) File.Copy(preserved + suffix, copy + suffix);
                bool intact;
                using (var original = MacBackupRestoreService.Open(copy, readOnly: false))
                {
                    intact = Convert.ToString(MacBackupRestoreService.Scalar(original, "PRAGMA integrity_check")) == "ok";
                }
                if (intact) MacPrintSafety.Merge(finished, copy);
            }
            catch (SqliteException ex) when (ex.SqliteErrorCode is 11 or 26) { }
            finally { Directory.Delete(scratch, true); }
        }
        // Licensing and settings are rewritten between two checks of the prepared file.
        MacBackupRestoreService.RejectUncertain(finished); Prepare(finished, grant, plan.Id); MacBackupRestoreService.InspectCopy(finished);
        // PreparedHash is persisted before any live file is moved, and it is checked again just
        // before installation.
        plan.PreparedHash = MacBackupRestoreService.Hash(finished); WritePlan(pending, plan); _checkpoint?.Invoke("prepared");
        var retired = Path.Combine(safety, "RetiredFiles"); Directory.CreateDirectory(retired);
        foreach (var suffix in Suffixes)
        {
            var current = _paths.DatabasePath + suffix; var moved = Path.Combine(retired, "meltefen.db" + suffix);
            if (!File.Exists(current)) continue;
            // Each live file must be one recorded in Originals with the same hash, and its retired
            // name must still be free. For example, a -wal file that appeared after preservation
            // has no key, so recovery stops.
            if (!plan.Originals!.TryGetValue(suffix, out var originalHash) || MacBackupRestoreService.Hash(current) != originalHash || File.Exists(moved)) throw new InvalidDataException("Unexpected database files appeared during recovery. Originals are preserved; contact support.");
            // Files are moved into RetiredFiles instead of being deleted, and each move emits its
            // own checkpoint.
            File.Move(current, moved); _checkpoint?.Invoke("retired" + suffix);
        }
        if (MacBackupRestoreService.Hash(finished) != plan.PreparedHash) throw new InvalidDataException("The prepared database changed.");
        File.Move(finished, _paths.DatabasePath); _checkpoint?.Invoke("installed");
        return Finish(plan, safety);
    }
    /// <summary>
    /// Renaming the pending folder to applied-customer-&lt;Id&gt; clears HasPending. Any staged
    /// ordinary restore is moved into the safety folder first.
    /// </summary>
    private string Finish(CustomerRecoveryPlan plan, string safety)
    {
        // A staged normal Mac restore must not resume after customer recovery. Preserve it for support instead of deleting it.
        var pendingRestore = MacBackupRestoreService.PendingDirectory(_paths);
        if (Directory.Exists(pendingRestore)) Directory.Move(pendingRestore, Path.Combine(safety, "PreviousScheduledRestore"));
        Directory.Move(Pending(_paths), Path.Combine(_paths.RestoreStagingDirectory, "applied-customer-" + plan.Id));
        return "Customer data recovered. Products, packs and History are available. Set up and enable a printer before printing. Original files are preserved in: " + safety;
    }
    /// <summary>
    /// All licensing, printer, settings and audit changes run in one transaction. A failure before
    /// Commit leaves prepared.db unchanged.
    /// </summary>
    private void Prepare(string path, Entitlement grant, string id)
    {
        using var connection = MacBackupRestoreService.Open(path, false); using var tx = connection.BeginTransaction();
        var now = DateTime.UtcNow.ToString("o");
        // Credentials and company rights come from the activated account, not from the backup.
        Exec(connection, "DELETE FROM OwnerCredentials; UPDATE LicensedCompanies SET Active=0,SlotReleased=1,SlotReleasedUtc=@p0", [now], tx);
        // The upsert keys on CompanyId. SlotReleasedUtc is set to now only for released grant
        // companies and is NULL otherwise.
        foreach (var company in grant.Companies)
            Exec(connection, """INSERT INTO LicensedCompanies(CompanyId,CompanyName,Active,SlotReleased,CreatedUtc,ModifiedUtc,SlotReleasedUtc) VALUES(@p0,@p1,@p2,@p3,@p4,@p4,@p5) ON CONFLICT(CompanyId) DO UPDATE SET CompanyName=excluded.CompanyName,Active=excluded.Active,SlotReleased=excluded.SlotReleased,ModifiedUtc=excluded.ModifiedUtc,SlotReleasedUtc=excluded.SlotReleasedUtc""",
                [company.Id, company.Name, company.Active, company.Released, now, company.Released ? now : null], tx);
        // A null service expiry gives Perpetual with a NULL expiration. Otherwise the stored
        // expiration is one day earlier, so 2030-06-30T00:00Z is stored as 2030-06-29T00:00Z.
        Exec(connection, "UPDATE LicenseRecords SET Active=1,LicenseType='Commercial',TermType=@p0,ExpirationDateUtc=@p1,MaximumCompanyCount=@p2,InstallationId=@p3,ModifiedUtc=@p4,Notes='Signed customer authority after recovery' WHERE Id=1",
            [grant.LicenseExpiresUtc is null ? "Perpetual" : "Expiring", grant.LicenseExpiresUtc?.AddDays(-1).UtcDateTime.ToString("o"), grant.CompanyLimit, grant.InstallationId, now], tx);
        // Printers stay disabled until they are set up again on this Mac.
        Exec(connection, "UPDATE Printers SET Active=0,IsDefault=0", [], tx);
        // RecoveredHistoryThroughId is the highest PrintJobs Id, or 0 when the table is empty.
        // LastRecovery holds the plan Id that IsApplied looks for.
        Dictionary<string,string> settings = new() { ["MacCustomer.Id"] = grant.CustomerId, ["MacCustomer.Workspace"] = "1", ["MacCustomer.Authority"] = _client.ServiceAuthority, ["MacCustomer.LastRecovery"] = id, ["MacCustomer.RecoveredHistoryThroughId"] = Convert.ToString(ScalarInTransaction(connection, tx, "SELECT COALESCE(MAX(Id),0) FROM PrintJobs"))! };
        foreach (var setting in settings) Exec(connection, "INSERT OR REPLACE INTO Settings(SettingKey,SettingValue,UpdatedUtc) VALUES(@p0,@p1,@p2)", [setting.Key, setting.Value, now], tx);
        Exec(connection, "INSERT INTO LicensingAudit(TimestampUtc,EventType,Description) VALUES(@p0,'MacCustomerRecovery',@p1)", [now, "Customer backup recovered under this Mac's own activation. Printers disabled; History is historical. Recovery " + id], tx);
        tx.Commit();
    }
    private static void Exec(SqliteConnection connection, string sql, object?[] values, SqliteTransaction transaction)
    {
        using var command = connection.CreateCommand(); command.Transaction = transaction; command.CommandText = sql;
        for (var i = 0; i < values.Length; i++) command.Parameters.AddWithValue("@p" + i, values[i] ?? DBNull.Value);
        command.ExecuteNonQuery();
    }
    private static object? ScalarInTransaction(SqliteConnection connection, SqliteTransaction transaction, string sql)
    {
        using var command = connection.CreateCommand(); command.Transaction = transaction; command.CommandText = sql; return command.ExecuteScalar();
    }
    /// <summary>
    /// A backup is accepted only if MacCustomer.Workspace is "1", any stored authority is accepted
    /// by the client, and MacCustomer.Id parses as a Guid. A missing or empty authority passes.
    /// </summary>
    private string CustomerOf(string path)
    {
        using var connection = MacBackupRestoreService.Open(path, true);
        if (Convert.ToString(MacBackupRestoreService.Scalar(connection, "SELECT SettingValue FROM Settings WHERE SettingKey='MacCustomer.Workspace'")) != "1") throw new InvalidDataException("Select a customer-app backup. Windows and Mac development databases are not customer recovery backups.");
        var authority = Convert.ToString(MacBackupRestoreService.Scalar(connection, "SELECT SettingValue FROM Settings WHERE SettingKey='MacCustomer.Authority'"));
        if (!string.IsNullOrEmpty(authority) && !_client.AcceptsRecoveryAuthority(authority)) throw new InvalidDataException("The backup belongs to another licensing service.");
        var customer = Convert.ToString(MacBackupRestoreService.Scalar(connection, "SELECT SettingValue FROM Settings WHERE SettingKey='MacCustomer.Id'"))!; return Guid.TryParse(customer, out _) ? customer : throw new InvalidDataException("The backup has no customer identity.");
    }
    private void ValidateExistingCustomer(string customer)
    {
        // With no current database file there is nothing to protect, so validation is skipped.
        if (!File.Exists(_paths.DatabasePath)) return;
        WithCurrentCopy(path => ValidateExistingCopy(path, customer));
    }
    /// <summary>
    /// A current copy that fails integrity_check, or throws one of the two listed SQLite error
    /// codes, is treated as replaceable. An intact copy must match the schema version, be a
    /// customer workspace, and have no customer Id or the same one.
    /// </summary>
    private static void ValidateExistingCopy(string path, string customer)
    {
        try { using var current = MacBackupRestoreService.Open(path, false); if (Convert.ToString(MacBackupRestoreService.Scalar(current, "PRAGMA integrity_check")) != "ok") return;
            if (Convert.ToInt32(MacBackupRestoreService.Scalar(current, "PRAGMA user_version")) != DatabaseInitializer.CurrentSchemaVersion) throw new InvalidDataException("The current database has an unsupported schema. Keep it and contact support before recovery.");
            if (Convert.ToString(MacBackupRestoreService.Scalar(current, "SELECT SettingValue FROM Settings WHERE SettingKey='MacCustomer.Workspace'")) != "1") throw new InvalidDataException("The current folder is not a customer workspace.");
            var currentCustomer = Convert.ToString(MacBackupRestoreService.Scalar(current, "SELECT SettingValue FROM Settings WHERE SettingKey='MacCustomer.Id'"));
            if (!string.IsNullOrEmpty(currentCustomer) && currentCustomer != customer) throw new InvalidDataException("The current data belongs to another customer. Recovery cannot replace it.");
            MacBackupRestoreService.RejectUncertain(path); } catch (SqliteException ex) when (ex.SqliteErrorCode is 11 or 26) { }
    }
    /// <summary>
    /// Produces one entry per suffix, joined by "|". For example:
    /// ":&lt;hash&gt;|-wal:missing|-shm:missing|-journal:missing" when only the main file exists.
    /// </summary>
    private string TargetFingerprint() => string.Join("|", Suffixes.Select(s => File.Exists(_paths.DatabasePath + s) ? s + ":" + MacBackupRestoreService.Hash(_paths.DatabasePath + s) : s + ":missing"));
    /// <summary>
    /// Any failure while copying or reading the database reports false, and Apply then continues
    /// with the full replacement path.
    /// </summary>
    private bool IsApplied(string id)
    {
        if (!File.Exists(_paths.DatabasePath)) return false;
        var applied = false; try { WithCurrentCopy(path => { using var c = MacBackupRestoreService.Open(path, false); applied = Convert.ToString(MacBackupRestoreService.Scalar(c, "SELECT SettingValue FROM Settings WHERE SettingKey='MacCustomer.LastRecovery'")) == id; }); }
        catch { return false; } return applied;
    }
    /// <summary>
    /// The action works on a copy of the live files. A fingerprint taken before and after copying
    /// ensures the copied set is consistent, and the folder is deleted afterwards.
    /// </summary>
    private void WithCurrentCopy(Action<string> action)
    {
        var folder = Path.Combine(_paths.RestoreStagingDirectory, "inspect-current-" + Guid.NewGuid().ToString("N")); Directory.CreateDirectory(folder);
        try {
            var identity = TargetFingerprint(); var path = Path.Combine(folder, "meltefen.db");
            foreach (var suffix in Suffixes) if (File.Exists(_paths.DatabasePath + suffix)) { RejectLink(_paths.DatabasePath + suffix); File.Copy(_paths.DatabasePath + suffix, path + suffix); }
            if (identity != TargetFingerprint()) throw new IOException("The current database changed. Close other PELDELIN apps and retry.");
            action(path);
        } finally { Directory.Delete(folder, true); }
    }
    private CustomerRecoveryPlan ReadPlan()
    {
        var plan = JsonSerializer.Deserialize<CustomerRecoveryPlan>(File.ReadAllText(Path.Combine(Pending(_paths), "request.json")));
        // A plan is rejected unless it has Format 1, an N-format Id, Guid customer and
        // installation Ids, a 64-character SourceHash, a TargetFingerprint, and only known suffix
        // keys.
        if (plan is null || plan.Format != 1 || !Guid.TryParseExact(plan.Id, "N", out _) || !Guid.TryParse(plan.CustomerId, out _) || !Guid.TryParse(plan.InstallationId, out _) || plan.SourceHash?.Length != 64 || plan.TargetFingerprint is null || plan.Originals?.Keys.Any(k => !Suffixes.Contains(k)) == true) throw new InvalidDataException("The recovery request is damaged. Keep its files and contact support.");
        return plan;
    }
    /// <summary>
    /// The plan is written to request.tmp and then moved over request.json, so a reader sees either
    /// the old plan or the complete new one.
    /// </summary>
    private static void WritePlan(string folder, CustomerRecoveryPlan plan) { var tmp = Path.Combine(folder, "request.tmp"); File.WriteAllText(tmp, JsonSerializer.Serialize(plan)); File.Move(tmp, Path.Combine(folder, "request.json"), true); }
    /// <summary>
    /// Symbolic links are refused for every live database file before it is copied.
    /// </summary>
    private static void RejectLink(string path) { if (new FileInfo(path).LinkTarget is not null) throw new InvalidDataException("Recovery cannot replace a symbolic-link database."); }
}
