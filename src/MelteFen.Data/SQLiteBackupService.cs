/*
 * Copies the live SQLite database into a uniquely named file in a backup directory using SQLite's
 * online backup. It then switches the copy to rollback-journal mode, verifies its integrity and
 * returns its path. The public CreateBackup overloads first take the coordinator's operation for
 * up to 5 seconds and then run the uncoordinated core. The internal overloads skip that step for
 * callers that already hold an operation, as SQLiteRestoreService does while applying a restore.
 * On any failure the partial file is removed and the original exception is rethrown.
 */
using System;
using System.Data.Common;
using System.IO;
using Microsoft.Data.Sqlite;
using MelteFen.Application;

namespace MelteFen.Data;

public sealed class SQLiteBackupService : IContextualDatabaseBackupService, IDatabaseBackupService
{
    private readonly string _sourceConnectionString;
    private readonly string _backupDirectory;
    private readonly IAuditLogger _logger;
    private readonly IApplicationOperationCoordinator _coordinator;

    /// <summary>
    /// Supplies a newly created InProcessApplicationOperationCoordinator instead of taking one from
    /// the caller.
    /// </summary>
    public SQLiteBackupService(string sourceConnectionString, string backupDirectory, IAuditLogger logger)
        : this(sourceConnectionString, backupDirectory, logger, new MelteFen.Infrastructure.InProcessApplicationOperationCoordinator()) { }

    public SQLiteBackupService(
        string sourceConnectionString,
        string backupDirectory,
        IAuditLogger logger,
        IApplicationOperationCoordinator coordinator)
    {
        _sourceConnectionString = sourceConnectionString;
        _backupDirectory = backupDirectory;
        _logger = logger;
        _coordinator = coordinator ?? throw new ArgumentNullException(nameof(coordinator));
    }

    public string CreateBackup()
    {
        return this.CreateBackup(null);
    }

    public string CreateBackup(string context)
    {
        // The using declaration keeps the acquired operation held until the backup has returned or
        // thrown.
        using var operation = this._coordinator.Acquire("database backup", TimeSpan.FromSeconds(5));
        return this.CreateBackupWithoutCoordination(context);
    }

    internal string CreateBackupWithoutCoordination()
    {
        return this.CreateBackupWithoutCoordination(null);
    }

    internal string CreateBackupWithoutCoordination(string context)
    {
        Directory.CreateDirectory(_backupDirectory);
        // The source file is located through the connection string's Data Source; a missing file
        // counts as size 0.
        var sourceFile = new FileInfo(new SqliteConnectionStringBuilder(_sourceConnectionString).DataSource);
        // Required free space is twice the source size plus 16 MiB, so a 100 MiB database needs
        // 216 MiB. The checked block raises OverflowException rather than wrapping on huge sizes.
        StorageSpace.Require(
            _backupDirectory,
            checked((sourceFile.Exists ? sourceFile.Length : 0L) * 2L + 16L * 1024L * 1024L),
            null);
        // A blank context adds nothing to the name; otherwise it is sanitized and prefixed with an
        // underscore.
        var safeContext = string.IsNullOrWhiteSpace(context) ? string.Empty : "_" + Sanitize(context);
        // The name combines local time to the millisecond with the first 8 hex digits of a new
        // GUID, so two backups taken in the same millisecond are still unlikely to collide.
        var fileName = $"MelteFen{safeContext}_{DateTime.Now.ToString("yyyy-MM-dd_HHmmss_fff")}_{Guid.NewGuid().ToString("N").Substring(0, 8)}.db";
        var backupPath = Path.Combine(_backupDirectory, fileName);
        try
        {
            // Pooling is off so that no pooled connection keeps the new file open after disposal;
            // that would block the permission change or the cleanup delete.
            var builder = new SqliteConnectionStringBuilder
            {
                DataSource = backupPath,
                ForeignKeys = true,
                Pooling = false,
                DefaultTimeout = 5
            };
            using (var source = new SqliteConnection(_sourceConnectionString))
            using (var destination = new SqliteConnection(builder.ConnectionString))
            {
                source.Open();
                destination.Open();
                // Copies the database pages through the open source connection, so the live
                // database does not need to be closed.
                source.BackupDatabase(destination);
                // Forcing rollback-journal mode lets the copy stand alone without -wal or -shm
                // sidecar files; any other reported mode aborts the backup.
                using (var journal = new SqliteCommand("PRAGMA journal_mode=DELETE;", destination))
                {
                    var mode = Convert.ToString(journal.ExecuteScalar());
                    if (!string.Equals(mode, "delete", StringComparison.OrdinalIgnoreCase))
                    {
                        throw new InvalidDataException("The backup could not be finalized as a standalone database.");
                    }
                }
                // ExecuteScalar reads only the first row, which is "ok" for a sound file and
                // otherwise the first reported problem.
                using (var check = new SqliteCommand("PRAGMA integrity_check;", destination))
                {
                    var result = Convert.ToString(check.ExecuteScalar());
                    if (!string.Equals(result, "ok", StringComparison.OrdinalIgnoreCase))
                    {
                        throw new InvalidDataException($"SQLite integrity check returned: {result}");
                    }
                }
            }
            if (OperatingSystem.IsMacOS())
            {
                // On macOS the backup is limited to owner read and write.
                File.SetUnixFileMode(backupPath, UnixFileMode.UserRead | UnixFileMode.UserWrite);
            }
            _logger.Information($"SQLite backup created and verified: {backupPath}");
            return backupPath;
        }
        catch (Exception ex)
        {
            // The failure is logged and the partial file removed. A failure during cleanup is
            // logged too, but it does not replace the original exception that is rethrown.
            _logger.Error($"SQLite backup failed: {backupPath}", ex);
            try
            {
                if (File.Exists(backupPath))
                {
                    File.Delete(backupPath);
                }
            }
            catch (Exception cleanupEx)
            {
                _logger.Error($"Could not remove incomplete SQLite backup: {backupPath}", cleanupEx);
            }
            throw;
        }
    }

    /// <summary>
    /// Turns a free-text context into a file-name fragment: each invalid file-name character
    /// becomes "_", then the text is trimmed and its spaces become "_", so " end of day " gives
    /// "end_of_day".
    /// </summary>
    private static string Sanitize(string value)
    {
        foreach (var character in Path.GetInvalidFileNameChars())
        {
            value = value.Replace(character, '_');
        }
        return value.Trim().Replace(' ', '_');
    }
}
