/*
 * Upgrades a SQLite database file by migrating a copy of a fresh backup and moving that copy over
 * the original only after every check passes. The file is first inspected read-only for its schema
 * version and table count, and it must pass an integrity check. Then come a free-space check, a
 * backup, a copy taken from that backup, the migrate delegate run on the copy, and
 * re-verification. The original is checkpointed, so a busy database stops the upgrade, before the
 * copy replaces it. Any failure is logged and rethrown wrapped, and the temporary copy is passed
 * to DeleteCopy in every case.
 */
using System;
using System.IO;
using System.Linq;
using Microsoft.Data.Sqlite;
using MelteFen.Infrastructure;
using MelteFen.Mac;

namespace MelteFen.Data;

public sealed class DatabaseUpgradeOptions
{
    /// <summary>
    /// Replaceable free-space probe. Checkpoint, if set, receives the stage names before-backup,
    /// backup-verified, migrated-copy, copy-verified and before-replace, in that order.
    /// </summary>
    public Func<string, long> AvailableBytes { get; init; } = StorageSpace.AvailableBytes;
    public Action<string>? Checkpoint { get; init; }
}

public static class StorageSpace
{
    public static long AvailableBytes(string path)
    {
        var full = Path.GetFullPath(path);
        // Among drives whose root prefixes the path, the longest name wins, so a volume mounted at
        // /Volumes/Data beats the system root for /Volumes/Data/app.db. If no drive matches, the
        // path's own root is used.
        var drive = System.IO.DriveInfo.GetDrives()
            .Where(d => full.StartsWith(Path.TrimEndingDirectorySeparator(d.Name) + Path.DirectorySeparatorChar, StringComparison.Ordinal) || full == d.Name)
            .OrderByDescending(d => d.Name.Length).FirstOrDefault() ?? new System.IO.DriveInfo(Path.GetPathRoot(full)!);
        return drive.AvailableFreeSpace;
    }

    public static void Require(string path, long needed, Func<string, long>? available = null)
    {
        var free = (available ?? AvailableBytes)(path);
        // Exactly the needed amount passes; only a strictly smaller figure throws.
        if (free < needed)
            throw new IOException("There is not enough free space to create and verify a safety backup. Free space on this Mac and try again. The upgrade has not replaced your database.");
    }
}

public static class DatabaseUpgradeSafety
{
    private const int CurrentSchemaVersion = 18;

    public static bool Upgrade(string path, Action<string> migrate, DatabaseUpgradeOptions? options = null)
    {
        // Returns false, meaning nothing was changed, for a missing file, a database already at
        // the current version, or a brand-new database with no tables and version 0.
        if (!File.Exists(path)) return false;
        options ??= new DatabaseUpgradeOptions();
        int version; bool hasTables;
        using (var c = Open(path, true))
        {
            version = Convert.ToInt32(Scalar(c, "PRAGMA user_version"));
            hasTables = Convert.ToInt64(Scalar(c, "SELECT COUNT(*) FROM sqlite_master WHERE type='table'")) > 0;
            // A newer schema is refused while the file is still open read-only, so nothing has
            // been written yet.
            if (version > CurrentSchemaVersion)
                throw new InvalidDataException("This database needs a newer PELDELIN Tag Print version. Install the newer app; do not delete your data.");
            if (version == CurrentSchemaVersion || (!hasTables && version == 0)) return false;
            Verify(c);
        }

        var dir = Path.GetDirectoryName(Path.GetFullPath(path))!;
        var paths = new AppPaths(dir);
        var log = new MacDiagnosticLog(paths.LogDirectory);
        string? backup = null; var copy = Path.Combine(dir, "upgrade-" + Guid.NewGuid().ToString("N") + ".db");
        try
        {
            // Reserves four times the size of the database plus its WAL, plus 64 MiB. For example,
            // 100 MiB plus a 20 MiB WAL needs 544 MiB. With checked, an overflow throws and lands
            // in the catch below.
            var required = checked((new FileInfo(path).Length + (File.Exists(path + "-wal") ? new FileInfo(path + "-wal").Length : 0)) * 4 + 64 * 1024 * 1024);
            StorageSpace.Require(dir, required, options.AvailableBytes);
            options.Checkpoint?.Invoke("before-backup");
            var builder = new SqliteConnectionStringBuilder { DataSource = path, Mode = SqliteOpenMode.ReadOnly, Pooling = false };
            backup = new SQLiteBackupService(builder.ConnectionString, paths.BackupDirectory, new FileAuditLogger(paths.LogDirectory))
                .CreateBackup("BeforeUpgrade-schema" + version + "-to-" + CurrentSchemaVersion);
            options.Checkpoint?.Invoke("backup-verified");
            // The copy is made from the verified backup, not from the live file, so the migration
            // works on exactly the contents that were backed up.
            File.Copy(backup, copy, false);
            using (var c = Open(copy, true)) Verify(c);
            migrate(copy);
            // Drops pooled connections the migrate delegate may still hold on the copy before it
            // is reopened.
            SqliteConnection.ClearAllPools();
            options.Checkpoint?.Invoke("migrated-copy");
            using (var c = Open(copy, false))
            {
                Verify(c);
                if (Convert.ToInt32(Scalar(c, "PRAGMA user_version")) != CurrentSchemaVersion)
                    throw new InvalidDataException("The upgraded database has an unexpected schema version.");
                // Folds the WAL into the main file and leaves WAL mode. Otherwise a -wal sidecar
                // with committed pages would stay behind and not travel with the moved file.
                Scalar(c, "PRAGMA wal_checkpoint(TRUNCATE)");
                Scalar(c, "PRAGMA journal_mode=DELETE");
            }
            options.Checkpoint?.Invoke("copy-verified");
            using (var c = Open(path, false))
            {
                using var cmd = c.CreateCommand(); cmd.CommandText = "PRAGMA wal_checkpoint(TRUNCATE)";
                using var r = cmd.ExecuteReader();
                // The first column is the busy flag, so a nonzero value means another connection
                // kept the checkpoint from completing.
                if (!r.Read() || r.GetInt32(0) != 0)
                    throw new IOException("The database is still in use. Close other PELDELIN apps before updating.");
            }
            options.Checkpoint?.Invoke("before-replace");
            SqliteConnection.ClearAllPools(); File.Move(copy, path, true);
            using (var c = Open(path, true)) Verify(c);
            BackupReminder.RecordSuccess(paths, backup, "Pre-upgrade safety backup");
            log.Info("Database", "Migration", "Verified schema upgrade completed. Pre-upgrade backup retained.");
            return true;
        }
        catch (Exception error)
        {
            log.Error("Database", "Migration", error);
            // Whether backup was set decides which message is shown.
            throw new InvalidOperationException("The database upgrade did not finish. Close the app and contact support. " +
                (backup is null ? "No verified upgrade backup was created; the migration was not started." : "A verified pre-upgrade backup is retained in Backups: " + Path.GetFileName(backup)) +
                " No automatic rollback is claimed.", error);
        }
        finally { MacBackupRestoreService.DeleteCopy(copy); }
    }

    public static void Verify(SqliteConnection c)
    {
        // integrity_check returns the single row "ok" when the file is sound, and any row from
        // foreign_key_check counts as a failure.
        if (Convert.ToString(Scalar(c, "PRAGMA integrity_check")) != "ok" || Convert.ToInt64(Scalar(c, "SELECT COUNT(*) FROM pragma_foreign_key_check")) != 0)
            throw new InvalidDataException("Database integrity verification failed. Preserve the database and contact support.");
    }
    private static object? Scalar(SqliteConnection c, string sql) { using var cmd = c.CreateCommand(); cmd.CommandText = sql; return cmd.ExecuteScalar(); }
    /// <summary>
    /// Pooling is off so that each disposed connection releases the file, and DefaultTimeout bounds
    /// each command at five seconds.
    /// </summary>
    private static SqliteConnection Open(string path, bool readOnly) { var c = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = path, Mode = readOnly ? SqliteOpenMode.ReadOnly : SqliteOpenMode.ReadWrite, Pooling = false, DefaultTimeout = 5 }.ConnectionString); c.Open(); return c; }
}
