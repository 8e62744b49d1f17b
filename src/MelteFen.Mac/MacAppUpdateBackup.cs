/*
 * Takes a SQLite safety backup the first time a newer app version opens the data, and records that
 * version in a JSON receipt. A backup is needed when no receipt exists or its version is older. In
 * that case the database, if present, is copied read-only after a free-space check, and failures
 * are rethrown as one IOException. Until Complete writes the receipt, every construction with the
 * same version decides again that a backup is needed.
 */
using MelteFen.Data;
using MelteFen.Infrastructure;
using System.Text.Json;
using Microsoft.Data.Sqlite;
namespace MelteFen.Mac;
public sealed class MacAppUpdateBackup
{
    private readonly Infrastructure.AppPaths _paths;
    private readonly string _version;
    private readonly bool _needed;
    public sealed record Receipt(string Version, DateTimeOffset CompletedUtc, string? Backup);
    public string? BackupPath { get; }
    private string ReceiptPath => Path.Combine(_paths.DataDirectory, "application-update.json");
    public MacAppUpdateBackup(Infrastructure.AppPaths paths, string version, Func<string, long>? availableBytes = null)
    {
        _paths = paths; _version = version; MacAppUpdates.ParseVersion(version);
        Receipt? receipt = File.Exists(ReceiptPath) ? JsonSerializer.Deserialize<Receipt>(File.ReadAllText(ReceiptPath)) : null;
        _needed = receipt == null || MacAppUpdates.ParseVersion(receipt.Version) < MacAppUpdates.ParseVersion(version);
        if (!_needed || !File.Exists(paths.DatabasePath)) return;
        try
        {
            var source = new FileInfo(paths.DatabasePath);
            // Requires twice the database size plus 16 MiB. A 100 MiB database needs 216 MiB free.
            // An overflow throws OverflowException, which the catch filter does not wrap.
            StorageSpace.Require(paths.DataDirectory, checked(source.Length * 2L + 16L * 1024L * 1024L), availableBytes);
            // The source is opened read-only without pooling, so the backup does not write to the
            // database or leave a pooled connection open.
            string sourceConnectionString = new SqliteConnectionStringBuilder
            {
                DataSource = paths.DatabasePath, Mode = SqliteOpenMode.ReadOnly, Pooling = false
            }.ToString();
            BackupPath = new SQLiteBackupService(sourceConnectionString, paths.BackupDirectory,
                new Infrastructure.FileAuditLogger(paths.LogDirectory))
                .CreateBackupWithoutCoordination("BeforeApp-" + version);
            BackupReminder.RecordSuccess(paths, BackupPath, "Before application update " + version);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or SqliteException or InvalidOperationException)
        {
            // Only these four exception types are wrapped, and any other type propagates
            // unchanged.
            throw new IOException("The safety backup could not be completed. Your existing data has not been upgraded. Check free disk space and folder access, then reopen the app. Keep your old app and contact support if needed.", ex);
        }
    }
    public void Complete()
    {
        // When no backup was needed the existing receipt is left untouched.
        if (!_needed) return;
        // The receipt is written to a uniquely named temp file and then moved over the old one,
        // replacing it in one step. If the move does not happen, the finally block deletes the
        // temp file.
        string temp = ReceiptPath + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllText(temp, JsonSerializer.Serialize(new Receipt(_version, DateTimeOffset.UtcNow, BackupPath)));
            if (OperatingSystem.IsMacOS()) File.SetUnixFileMode(temp, UnixFileMode.UserWrite | UnixFileMode.UserRead);
            File.Move(temp, ReceiptPath, overwrite: true);
        }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }
}
