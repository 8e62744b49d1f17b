/*
 * Restores the application database from a chosen backup file in two stages. ValidateBackup opens
 * a candidate read-only, then checks its integrity, schema version range and required tables and
 * hashes it. StageRestore copies a validated file into the staging area, confirms the copy hashes
 * the same and writes a request file beside it. ApplyPendingRestore acts only when both files
 * exist. It refuses while another MelteFen process runs, revalidates the staged file, backs up the
 * current database, swaps the staged copy in and finally deletes both staging files.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Data.Sqlite;
using MelteFen.Application;
using MelteFen.Domain;
using MelteFen.Infrastructure;

namespace MelteFen.Data;

public sealed class SQLiteRestoreService : IDatabaseRestoreService
{
    private readonly AppPaths _paths;
    private readonly IAuditLogger _logger;
    private readonly IApplicationOperationCoordinator _coordinator;
    /// <summary>
    /// The probe for other running instances; the three-argument constructor uses
    /// OtherApplicationProcessRunning, and the four-argument one lets callers supply another.
    /// </summary>
    private readonly Func<bool> _otherApplicationProcessRunning;

    public SQLiteRestoreService(AppPaths paths, IAuditLogger logger, IApplicationOperationCoordinator coordinator)
        : this(paths, logger, coordinator, OtherApplicationProcessRunning)
    {
    }

    public SQLiteRestoreService(
        AppPaths paths,
        IAuditLogger logger,
        IApplicationOperationCoordinator coordinator,
        Func<bool> otherApplicationProcessRunning)
    {
        if (paths is null)
        {
            throw new ArgumentNullException(nameof(paths));
        }
        if (logger is null)
        {
            throw new ArgumentNullException(nameof(logger));
        }
        if (coordinator is null)
        {
            throw new ArgumentNullException(nameof(coordinator));
        }
        if (otherApplicationProcessRunning is null)
        {
            throw new ArgumentNullException(nameof(otherApplicationProcessRunning));
        }
        _paths = paths;
        _logger = logger;
        _coordinator = coordinator;
        _otherApplicationProcessRunning = otherApplicationProcessRunning;
    }

    /// <summary>
    /// Both files must exist; a request file without a staged database, or the reverse, counts as
    /// nothing pending and is left where it is.
    /// </summary>
    public bool HasPendingRestore => File.Exists(_paths.PendingRestoreRequestPath) && File.Exists(_paths.PendingRestorePath);

    public RestoreValidationResult ValidateBackup(string backupPath)
    {
        // Validation reports every problem through an invalid result instead of throwing,
        // including path errors and exceptions raised while opening, querying or hashing.
        if (string.IsNullOrWhiteSpace(backupPath))
        {
            return Invalid(backupPath, "Select a database backup file.");
        }
        string fullPath;
        try
        {
            // Relative paths are resolved against the current directory, and the full path is what
            // gets checked, hashed and returned.
            fullPath = Path.GetFullPath(backupPath);
        }
        catch (Exception ex)
        {
            return Invalid(backupPath, "The backup path is invalid: " + ex.Message);
        }
        if (!File.Exists(fullPath))
        {
            return Invalid(fullPath, "The selected backup file does not exist.");
        }
        try
        {
            // The file is opened read-only and unpooled, so validation cannot modify the candidate
            // and does not keep it open afterwards.
            var builder = new SqliteConnectionStringBuilder
            {
                DataSource = fullPath,
                Mode = SqliteOpenMode.ReadOnly,
                ForeignKeys = true,
                Pooling = false
            };
            using var connection = new SqliteConnection(builder.ConnectionString);
            connection.Open();
            using (var check = new SqliteCommand("PRAGMA integrity_check;", connection))
            {
                var result = Convert.ToString(check.ExecuteScalar(), CultureInfo.InvariantCulture);
                if (!string.Equals(result, "ok", StringComparison.OrdinalIgnoreCase))
                {
                    return Invalid(fullPath, "SQLite integrity check returned: " + result);
                }
            }
            int version;
            using (var command = new SqliteCommand("PRAGMA user_version;", connection))
            {
                version = Convert.ToInt32(command.ExecuteScalar(), CultureInfo.InvariantCulture);
            }
            // The version must be from 1 up to DatabaseInitializer.CurrentSchemaVersion: a file
            // whose user_version was never set (0) or one from a newer schema is rejected.
            if (version is < 1 or > DatabaseInitializer.CurrentSchemaVersion)
            {
                return Invalid(fullPath, $"Backup schema version {version} is not supported by this application.");
            }
            // Each name must match exactly one table in sqlite_master, so a view with that name
            // does not satisfy the check.
            foreach (var required in new[] { "Products", "ProductConfigurations", "Printers", "PrintJobs", "Settings" })
            {
                using var command = new SqliteCommand("SELECT COUNT(*) FROM sqlite_master WHERE type='table' AND name=@Name;", connection);
                command.Parameters.AddWithValue("@Name", required);
                if (Convert.ToInt32(command.ExecuteScalar(), CultureInfo.InvariantCulture) != 1)
                {
                    return Invalid(fullPath, $"The selected database is missing required table {required}.");
                }
            }
            // The file hash is taken after all checks have passed; StageRestore compares it
            // against the hash of its copy.
            return new RestoreValidationResult
            {
                IsValid = true,
                SchemaVersion = version,
                DatabasePath = fullPath,
                Sha256 = Sha256(fullPath),
                Message = "Backup integrity and required schema were verified."
            };
        }
        catch (Exception ex)
        {
            return Invalid(fullPath, "The selected backup could not be validated: " + ex.Message);
        }
    }

    public string StageRestore(string backupPath)
    {
        // The source is validated before the coordinator is acquired; the copy is validated again
        // afterwards, under the lock.
        var validation = ValidateBackup(backupPath);
        if (!validation.IsValid)
        {
            throw new InvalidDataException(validation.Message);
        }
        using var operation = _coordinator.Acquire("stage database restore", TimeSpan.FromSeconds(5));
        Directory.CreateDirectory(_paths.RestoreStagingDirectory);
        // The copy goes to a ".copying" file first, so HasPendingRestore never sees a half-written
        // file at PendingRestorePath. A leftover from an earlier attempt is removed.
        var temporaryPath = _paths.PendingRestorePath + ".copying";
        if (File.Exists(temporaryPath))
        {
            File.Delete(temporaryPath);
        }
        File.Copy(validation.DatabasePath, temporaryPath, true);
        var staged = ValidateBackup(temporaryPath);
        // The copy must pass validation on its own and hash identically to the source; otherwise
        // it is deleted and staging fails.
        if (!staged.IsValid || !string.Equals(staged.Sha256, validation.Sha256, StringComparison.OrdinalIgnoreCase))
        {
            if (File.Exists(temporaryPath))
            {
                File.Delete(temporaryPath);
            }
            throw new InvalidDataException("The staged restore copy did not match the validated source backup.");
        }
        // File.Move here does not overwrite an existing file, so an older staged file is deleted
        // first.
        if (File.Exists(_paths.PendingRestorePath))
        {
            File.Delete(_paths.PendingRestorePath);
        }
        File.Move(temporaryPath, _paths.PendingRestorePath);
        // The request file is written last, so a restore becomes pending only after the staged
        // database is in place. ApplyPendingRestore only checks that it exists and deletes it.
        File.WriteAllText(
            _paths.PendingRestoreRequestPath,
            DateTime.UtcNow.ToString("o") + Environment.NewLine +
            "source=" + Path.GetFileName(validation.DatabasePath) + Environment.NewLine +
            "sha256=" + validation.Sha256 + Environment.NewLine +
            "schema=" + validation.SchemaVersion.ToString(CultureInfo.InvariantCulture),
            Encoding.UTF8);
        _logger.Information(
            "Database restore staged for next startup: source=" + Path.GetFileName(validation.DatabasePath) +
            "; schema=" + validation.SchemaVersion.ToString(CultureInfo.InvariantCulture) +
            "; sha256=" + validation.Sha256 + ".");
        return _paths.PendingRestorePath;
    }

    public RestoreApplyResult ApplyPendingRestore()
    {
        // With nothing pending, the method returns before taking the coordinator or checking for
        // other processes.
        if (!HasPendingRestore)
        {
            return new RestoreApplyResult { Applied = false, Message = "No pending database restore was found." };
        }
        using var operation = _coordinator.Acquire("apply pending database restore", TimeSpan.FromSeconds(5));
        // Another instance could hold the database open, so the live file is never replaced while
        // one is running.
        if (_otherApplicationProcessRunning())
        {
            throw new InvalidOperationException(
                "Pending restore was not applied because another PELDELIN Tag Print session is running. " +
                "Close PELDELIN Tag Print in every RDP session, then start it once to apply the restore.");
        }
        // The staged file is revalidated because it may have changed since it was staged.
        var validation = ValidateBackup(_paths.PendingRestorePath);
        if (!validation.IsValid)
        {
            throw new InvalidDataException("Pending restore was not applied. " + validation.Message);
        }
        string? safetyBackup = null;
        // A safety backup is taken only when a live database exists. It uses the uncoordinated
        // path because this method already holds the coordinator, and a failure here throws before
        // the live file is touched.
        if (File.Exists(_paths.DatabasePath))
        {
            var initializer = new DatabaseInitializer(_paths.DatabasePath, null);
            var backup = new SQLiteBackupService(
                initializer.ConnectionString,
                _paths.BackupDirectory,
                _logger,
                new MelteFen.Infrastructure.InProcessApplicationOperationCoordinator());
            safetyBackup = backup.CreateBackupWithoutCoordination();
        }
        // The swap works on a copy, so the staged file survives until the replacement has
        // succeeded; a leftover copy from an earlier attempt is removed.
        var newPath = _paths.DatabasePath + ".restore-new";
        if (File.Exists(newPath))
        {
            File.Delete(newPath);
        }
        File.Copy(_paths.PendingRestorePath, newPath, true);
        // Pooled connections are cleared and the old -wal and -shm files deleted so that nothing
        // of the previous database is left for SQLite to pair with the replacement file.
        SqliteConnection.ClearAllPools();
        DeleteSidecar(_paths.DatabasePath + "-wal");
        DeleteSidecar(_paths.DatabasePath + "-shm");
        if (File.Exists(_paths.DatabasePath))
        {
            var rollback = Path.Combine(
                _paths.BackupDirectory,
                "MelteFen_restore_file_rollback_" + DateTime.Now.ToString("yyyy-MM-dd_HHmmss_fff") + ".db");
            // File.Replace puts the new file in place and moves the previous live file into the
            // backup directory under a timestamped rollback name; metadata merge errors are
            // ignored.
            File.Replace(newPath, _paths.DatabasePath, rollback, true);
        }
        else
        {
            File.Move(newPath, _paths.DatabasePath);
        }
        // The staging files are removed only after the swap. If any earlier step throws, both
        // remain and the restore is attempted again on the next call.
        File.Delete(_paths.PendingRestorePath);
        File.Delete(_paths.PendingRestoreRequestPath);
        _logger.Information(
            "Pending database restore applied at startup. Restored sha256=" + validation.Sha256 +
            "; safetyBackup=" + (safetyBackup ?? "none") + ".");
        return new RestoreApplyResult
        {
            Applied = true,
            SafetyBackupPath = safetyBackup,
            Message = "The staged database restore was applied before the application database opened."
        };
    }

    private static void DeleteSidecar(string path)
    {
        if (File.Exists(path))
        {
            File.Delete(path);
        }
    }

    /// <summary>
    /// Reports true as soon as a process named "MelteFen" with an ID other than the current one is
    /// found, disposing each Process object it inspects.
    /// </summary>
    private static bool OtherApplicationProcessRunning()
    {
        using var current = Process.GetCurrentProcess();
        foreach (var process in Process.GetProcessesByName("MelteFen"))
        {
            using (process)
            {
                if (process.Id != current.Id)
                {
                    return true;
                }
            }
        }
        return false;
    }

    private static RestoreValidationResult Invalid(string path, string message)
    {
        return new RestoreValidationResult { IsValid = false, DatabasePath = path, Message = message };
    }

    /// <summary>
    /// Hashes the file as a stream and returns 64 lowercase hex characters; StageRestore compares
    /// these values ignoring case.
    /// </summary>
    private static string Sha256(string path)
    {
        using var sha256 = SHA256.Create();
        using var stream = File.OpenRead(path);
        var hash = sha256.ComputeHash(stream);
        var builder = new StringBuilder(hash.Length * 2);
        foreach (var value in hash)
        {
            builder.Append(value.ToString("x2", CultureInfo.InvariantCulture));
        }
        return builder.ToString();
    }
}
