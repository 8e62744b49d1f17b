/*
 * Exercises MacDiagnosticLog against a temporary folder. A written entry comes back through
 * ReadRecent. When the log folder cannot be used, writes go to the fallback folder and set
 * LastWriteFailure instead of throwing. Rotation by size keeps at most maxFiles files. Each fact
 * builds its own log instances, so no log state is shared between facts.
 */
using Xunit;

namespace MelteFen.Mac.Tests;

public class DiagnosticLogTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance for each fact, so each fact gets its own folder, and Dispose
    /// deletes it recursively with everything the logs wrote.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("meltefen-log-").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    [Fact]
    public void WrittenEntryIsReadBackByReadRecent()
    {
        var log = new MacDiagnosticLog(Path.Combine(_dir, "logs"), fallbackDirectory: Path.Combine(_dir, "fallback"));
        log.Write("Error", "Printing", "Submit", "Submission outcome uncertain.", new InvalidOperationException("queue gone"), 42);

        var entry = Assert.Single(log.ReadRecent());
        Assert.Equal(("Error", "Printing", "Submit", "Submission outcome uncertain.", 42L), (entry.Level, entry.Category, entry.Operation, entry.Description, entry.JobId));
        Assert.Equal(typeof(InvalidOperationException).FullName, entry.ErrorType);
        Assert.Contains("HResult=", entry.TechnicalDetails);
        Assert.Null(log.LastWriteFailure);
    }

    [Fact]
    public void WriteFallsBackAndNeverThrowsWhenItsFolderIsUnusable()
    {
        var blocked = Path.Combine(_dir, "blocked");
        // A plain file sits where the log folder should be, so the log cannot use that path.
        File.WriteAllText(blocked, "a file where the log folder should be");
        var fallback = Path.Combine(_dir, "fallback");

        var log = new MacDiagnosticLog(blocked, fallbackDirectory: fallback);
        log.Info("Backup", "Record backup date", "Reminder not saved.");
        Assert.NotNull(log.LastWriteFailure);
        Assert.Equal("Record backup date", Assert.Single(new MacDiagnosticLog(fallback).ReadRecent()).Operation);

        // Here the fallback is the same blocked path, so both places fail, yet Error must still
        // return and only record the failure.
        var nowhere = new MacDiagnosticLog(blocked, fallbackDirectory: blocked);
        nowhere.Error("Printing", "Submit", new IOException("disk"));
        Assert.NotNull(nowhere.LastWriteFailure);
    }

    [Fact]
    public void FilesRotateAtTheSizeLimitAndOnlyMaxFilesAreKept()
    {
        // A one-byte limit is exceeded by any entry, so after three writes the test expects
        // rotation to leave exactly two files, and ReadRecent to return only the entries in them.
        var log = new MacDiagnosticLog(_dir, maxFileBytes: 1, maxFiles: 2);
        for (var i = 0; i < 3; i++) log.Info("Test", "Op" + i, "entry");
        Assert.Equal(2, Directory.GetFiles(_dir, "diagnostic-*.jsonl").Length);
        Assert.Equal(2, log.ReadRecent().Length);
    }
}
