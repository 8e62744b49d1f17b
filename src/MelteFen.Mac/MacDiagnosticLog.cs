/*
 * Records diagnostics for the Mac app as JSON lines files and reads them back. Info and Error pass
 * a level, category, operation and description to Write. Run wraps a call so that any exception is
 * logged as an Error and then rethrown. ReadRecent scans the diagnostic-*.jsonl files in
 * DirectoryPath and merges their parsed entries newest first. ExceptionDetails and Redact turn
 * exception chains and other text into a scrubbed, length-capped form.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.RegularExpressions;
using MelteFen.Printing;

namespace MelteFen.Mac;

public sealed record DiagnosticEntry(
    DateTimeOffset Timestamp, string Version, string Level,
    string Category, string Operation, string Description,
    long? JobId, string? ErrorType, int? ErrorCode, string? TechnicalDetails);

public sealed partial class MacDiagnosticLog
{
    static readonly object _gate = new();
    readonly Func<DateTimeOffset> _now;
    readonly string _fallbackDirectory;
    readonly long _maxFileBytes;
    readonly int _maxFiles;
    readonly int _retentionDays;
    public string DirectoryPath { get; }
    public string? LastWriteFailure { get; private set; }

    public static string StartupDirectory => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
        "Library", "Logs", "Contoso Growers", "PELDELIN Tag Print");
    public static MacDiagnosticLog? Current { get; set; }
    /// <summary>
    /// Drops everything from the first plus sign, so "1.2.3+abc" becomes "1.2.3". It is "unknown"
    /// when there is no entry assembly or no such attribute.
    /// </summary>
    public static string Version => Assembly.GetEntryAssembly()?
        .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?
        .InformationalVersion?.Split('+')[0] ?? "unknown";

    public MacDiagnosticLog(string directory, Func<DateTimeOffset>? now = null,
        long maxFileBytes = 1024 * 1024, int maxFiles = 20, int retentionDays = 30,
        string? fallbackDirectory = null)
    {
        DirectoryPath = directory;
        _fallbackDirectory = fallbackDirectory ?? StartupDirectory;
        _now = now ?? (() => DateTimeOffset.UtcNow);
        _maxFileBytes = maxFileBytes;
        // A maxFiles of zero or less is raised to one, so ReadRecent still reads the newest file.
        _maxFiles = Math.Max(1, maxFiles);
        _retentionDays = retentionDays;
    }
    public void Info(string category, string operation, string description,
        long? jobId = null) => Write("Information", category, operation, description, null, jobId);
    public void Error(string category, string operation, Exception error,
        long? jobId = null) => Write("Error", category, operation,
            "Operation did not complete. See error type and stack details.", error, jobId);
    /// <summary>
    /// The bare throw rethrows the original exception with its stack intact after it is logged. No
    /// job id is recorded for it.
    /// </summary>
    public T Run<T>(string category, string operation, Func<T> action)
    {
        try { return action(); }
        catch (Exception error) { Error(category, operation, error); throw; }
    }
    public void Run(string category, string operation, Action action) =>
        Run(category, operation, () => { action(); return true; });
    public DiagnosticEntry[] ReadRecent(int limit = 250)
    {
        if (!Directory.Exists(DirectoryPath)) return [];
        // Returns an empty array when the directory is missing. Only the _maxFiles most recently
        // written files are read, and their entries are re-sorted by Timestamp. For example, with
        // three files of 100 lines each and limit 250, the result is the 250 newest entries across
        // all three files.
        return Directory.GetFiles(DirectoryPath, "diagnostic-*.jsonl")
            .OrderByDescending(File.GetLastWriteTimeUtc).Take(_maxFiles)
            .SelectMany(p => File.ReadLines(p).Select(Parse).Where(e => e is not null)!)
            .OrderByDescending(e => e!.Timestamp).Take(limit).ToArray()!;
    }
    static DiagnosticEntry? Parse(string text)
    {
        // A malformed line yields null and is filtered out, so one bad line does not stop the rest
        // of the file from being read.
        try { return JsonSerializer.Deserialize<DiagnosticEntry>(text); }
        catch (JsonException) { return null; }
    }
    static string ExceptionDetails(Exception? ex)
    {
        var causes = new List<string>();
        // Follows InnerException for at most six levels and drops any deeper causes. An outer
        // exception with one inner exception gives two entries joined by a single "Caused by:"
        // separator.
        for (var count = 0; ex is not null && count < 6; count++, ex = ex.InnerException)
        {
            var sqlite = ex is Microsoft.Data.Sqlite.SqliteException sqliteError
                ? $" SQLite={sqliteError.SqliteErrorCode}/{sqliteError.SqliteExtendedErrorCode}" : "";
            causes.Add(
                $"{ex.GetType().FullName} HResult={ex.HResult}{sqlite}\n{Redact(ex.StackTrace ?? "Stack unavailable")}");
        }
        return string.Join("\nCaused by: ", causes);
    }
    public static string? Redact(string? value)
    {
        if (value is null) return null;
        // Order matters here. PEM-style blocks go first so their whole body is removed. Quoted key
        // values are handled before unquoted ones so that a quoted value containing spaces is
        // removed entirely.
        value = Regex.Replace(value, "-----BEGIN[\\s\\S]*?-----END[^\\r\\n]*-----",
            "[private material removed]");
        value = Regex.Replace(value,
            "(?i)\"?(password|passcode|token|secret|authorization|payload|signature|privatekey|deviceSecret)\"?\\s*[:=]\\s*(\"[^\"]*\"|'[^']*')",
            "$1=[redacted]");
        value = Regex.Replace(value,
            "(?i)(password|passcode|token|secret|authorization|payload|signature|privatekey|deviceSecret)\\s*[=:]\\s*[^\\s,;]+",
            "$1=[redacted]");
        value = Regex.Replace(value, "(?i)Bearer\\s+\\S+", "Bearer [redacted]");
        value = Regex.Replace(value, "/Users/[^/\\s]+(?:/[^\\r\\n]*)?", "[local path removed]");
        value = Regex.Replace(value, "(?i)[A-Z0-9._%+-]+@[A-Z0-9.-]+\\.[A-Z]{2,}", "[email removed]");
        // Any run of 40 or more letters, digits or _+/=- characters is treated as an opaque value.
        value = Regex.Replace(value, "\\b[A-Za-z0-9_+/=-]{40,}\\b", "[opaque value removed]");
        // Null input returns null. Output over 8,000 characters is cut to its first 8,000
        // characters plus " [truncated]".
        return value.Length > 8_000 ? value[..8_000] + " [truncated]" : value;
    }
}
