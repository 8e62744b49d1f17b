/*
 * Serializes diagnostic entries to JSON lines and appends them to a daily file, moving to numbered
 * parts when a file would pass its size limit, and prunes old files. _gate serializes the appends.
 * If the main folder fails, the line goes to the fallback folder. Any remaining failure is caught
 * and recorded in LastWriteFailure, so callers never see an exception.
 */
using System.Text.Json;

namespace MelteFen.Mac;

/// <summary>Writing half of the diagnostic log: one JSON line per entry in diagnostic-*.jsonl, never throwing.</summary>
public sealed partial class MacDiagnosticLog
{
    /// <summary>
    /// Arguments are reordered here: description comes before operation, unlike the order Write
    /// expects.
    /// </summary>
    public void Warning(string category, string description, string operation, long? jobId = null) =>
        Write("Warning", category, operation, description, null, jobId);

    public void Write(string level, string category, string operation, string description,
        Exception? error = null, long? jobId = null)
    {
        try
        {
            var now = _now();
            // The error code is SqliteErrorCode for a SqliteException and HResult for other
            // exceptions. Without an exception, every error field is null.
            var entry = new DiagnosticEntry(now, Version, level, category, operation, description, jobId,
                error?.GetType().FullName,
                error is null ? null : error is Microsoft.Data.Sqlite.SqliteException sqlite ? sqlite.SqliteErrorCode : error.HResult,
                error is null ? null : ExceptionDetails(error));
            // The newline ends the record, so each entry is one line of JSONL.
            var line = JsonSerializer.Serialize(entry) + "\n";
            lock (_gate)
            {
                try { Append(DirectoryPath, line, now); }
                catch (Exception primary)
                {
                    // If the fallback append also throws, the outer catch replaces this message.
                    LastWriteFailure = $"Diagnostic log folder could not be written ({primary.GetType().Name}). Entries are kept in {_fallbackDirectory}.";
                    Append(_fallbackDirectory, line, now);
                }
            }
        }
        catch (Exception ex)
        {
            LastWriteFailure = $"Diagnostic logging is unavailable ({ex.GetType().Name}). Export a support report and contact support.";
        }
    }

    void Append(string directory, string line, DateTimeOffset now)
    {
        Directory.CreateDirectory(directory);
        // The file is chosen by the UTC date, not the local date.
        var path = Path.Combine(directory, $"diagnostic-{now.UtcDateTime:yyyyMMdd}.jsonl");
        // Moves on to "-1", "-2" and so on until a file is missing or has room. The length of the
        // line is counted in characters, not UTF-8 bytes.
        for (var part = 1; File.Exists(path) && new FileInfo(path).Length + line.Length > _maxFileBytes; part++)
            path = Path.Combine(directory, $"diagnostic-{now.UtcDateTime:yyyyMMdd}-{part}.jsonl");
        File.AppendAllText(path, line);
        try
        {
            // Newest first by last write time. Files beyond _maxFiles, or older than
            // _retentionDays, are deleted. IO and permission errors are ignored, so pruning cannot
            // undo an append that already succeeded.
            var files = new DirectoryInfo(directory).GetFiles("diagnostic-*.jsonl").OrderByDescending(f => f.LastWriteTimeUtc).ToArray();
            for (var index = 0; index < files.Length; index++)
                if (index >= _maxFiles || files[index].LastWriteTimeUtc < now.UtcDateTime.AddDays(-_retentionDays)) files[index].Delete();
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }
}
