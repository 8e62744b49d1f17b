/*
 * Keeps a small JSON file in the data directory that records when a backup was last verified, its
 * kind, and a snooze time for the reminder. Read returns an empty state when the file is missing,
 * unreadable or malformed, and logs the read error. RecordSuccess and Dismiss read the current
 * state, change fields with a record copy, and save it through a temp file that is then moved over
 * the target. Due and Describe work out the reminder decision and its text from that state.
 */
using System.Text.Json;
using MelteFen.Infrastructure;

namespace MelteFen.Mac;

public sealed record BackupReminderState(DateTimeOffset? LastVerifiedUtc = null, string? Kind = null, DateTimeOffset? DismissedUntil = null);

/// <summary>Records user-chosen backup completion without implying remote or media ownership.</summary>
public static class BackupReminder
{
    private static string FileName(AppPaths paths) => Path.Combine(paths.DataDirectory, "backup-reminder.json");
    public static BackupReminderState Read(AppPaths paths)
    {
        try
        {
            // A missing file gives a state with every field null, which Due treats as due.
            return File.Exists(FileName(paths))
                ? JsonSerializer.Deserialize<BackupReminderState>(File.ReadAllText(FileName(paths))) ?? new()
                : new();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            new MacDiagnosticLog(paths.LogDirectory).Error("Backup", "Read reminder", ex);
            return new();
        }
    }
    private static void Save(AppPaths paths, BackupReminderState state)
    {
        Directory.CreateDirectory(paths.DataDirectory);
        // The unique temp name keeps concurrent saves from sharing a file; the overwrite move
        // replaces the target in one step, and finally removes the temp only when the move did not
        // happen.
        var temp = FileName(paths) + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try { File.WriteAllText(temp, JsonSerializer.Serialize(state)); File.Move(temp, FileName(paths), true); }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }
    public static void RecordSuccess(AppPaths paths, string backup, string kind, DateTimeOffset? now = null)
    {
        // Clearing DismissedUntil drops any earlier snooze; save failures are logged here instead
        // of thrown, so a verified backup is not reported as failed.
        try { Save(paths, Read(paths) with { LastVerifiedUtc = now ?? DateTimeOffset.UtcNow, Kind = kind, DismissedUntil = null }); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        { new MacDiagnosticLog(paths.LogDirectory).Write("Error", "Backup", "Record backup date", "Backup was verified, but its reminder date could not be saved. Keep the verified backup file.", ex); }
    }
    /// <summary>
    /// Both conditions must hold: verified on day 0 and checked on day 8 gives 8 ≥ 7, so it is due
    /// unless a snooze ends later than now.
    /// </summary>
    public static bool Due(BackupReminderState state, DateTimeOffset now)
        => (state.DismissedUntil is null || now >= state.DismissedUntil)
           && (state.LastVerifiedUtc is null || now - state.LastVerifiedUtc >= TimeSpan.FromDays(7));
    /// <summary>
    /// Snoozes for 24 hours; unlike RecordSuccess, save errors reach the caller.
    /// </summary>
    public static void Dismiss(AppPaths paths, DateTimeOffset? now = null) => Save(paths, Read(paths) with { DismissedUntil = (now ?? DateTimeOffset.UtcNow).AddDays(1) });
    public static string Describe(AppPaths paths)
    {
        var verified = Read(paths).LastVerifiedUtc;
        return verified is null
            ? "No successful backup has been recorded by this version. Review existing backups or create one now."
            : $"Last verified backup: {verified.Value.ToLocalTime():g}. External storage has not been verified.";
    }
}
