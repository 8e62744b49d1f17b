/*
 * Pages print jobs for display and implements a "clear history" that hides records instead of
 * deleting them. MacHistoryReset.Read loads a JSON reset state from a repository setting,
 * validates it, and wraps it with the job list in a MacHistorySnapshot. The snapshot splits jobs
 * into archived keys and current jobs, and once a clear has happened it renumbers current jobs
 * from 1. Clear compares the snapshot the user reviewed against a fresh one, then archives every
 * job key and upserts the new state in a SQLite transaction. MacHistoryPage slices a list into
 * pages of 100.
 */
using System.Text.Json;
using Microsoft.Data.Sqlite;
using MelteFen.Application;
using MelteFen.Domain;

namespace MelteFen.Mac;

public sealed record MacHistoryPage(
    IList<PrintJob> Items, int PageIndex, int PageCount, int Total)
{
    public const int Size = 100;

    public static MacHistoryPage Create(IList<PrintJob> matching, int pageIndex)
    {
        // For 250 jobs this is ceil(2.5) = 3 pages; an empty list still gives one page, so the
        // clamp range below stays valid.
        int pageCount = Math.Max(1, (int)Math.Ceiling(matching.Count / (double)Size));
        // Out-of-range requests are clamped: -1 becomes 0, and 7 with 3 pages becomes 2.
        int index = Math.Clamp(pageIndex, 0, pageCount - 1);
        return new(matching.Skip(index * Size).Take(Size).ToList(), index, pageCount, matching.Count);
    }

    /// <summary>
    /// Page index 2 holding 50 items reads "Page 3 of 3 · Records 201–250".
    /// </summary>
    public string Description => Total == 0 ? "No records" :
        $"Page {PageIndex + 1} of {PageCount} · Records {PageIndex * Size + 1}–{PageIndex * Size + Items.Count}";
}

public sealed record MacHistoryResetState
{
    public int Format { get; init; } = 1;
    public DateTimeOffset? ClearedUtc { get; init; }
    public string? RequestId { get; init; }
    public HashSet<string> ArchivedKeys { get; init; } = new(StringComparer.Ordinal);
}

public sealed class MacHistorySnapshot
{
    public IList<PrintJob> All { get; }
    public IList<PrintJob> Current { get; }
    public MacHistoryResetState State { get; }
    private readonly Dictionary<string, long> _numbers;

    public MacHistorySnapshot(IList<PrintJob> jobs, MacHistoryResetState state)
    {
        All = jobs;
        State = state;
        Current = jobs.Where(j => !state.ArchivedKeys.Contains(MacPrintSafety.Key(j))).ToList();
        // Before any clear a job shows its own Id; after one, current jobs are numbered 1, 2, … by
        // ascending Id, so Ids 41 and 43 become #1 and #2. Two current jobs with the same key make
        // ToDictionary throw.
        _numbers = Current.OrderBy(j => j.Id)
            .Select((job, index) => (MacPrintSafety.Key(job), state.ClearedUtc is null ? job.Id : index + 1L))
            .ToDictionary(x => x.Item1, x => x.Item2);
    }

    public bool IsCleared(PrintJob job) => State.ArchivedKeys.Contains(MacPrintSafety.Key(job));

    public string Label(PrintJob job)
    {
        // Archived jobs have no entry in the map and fall back to their stored Id.
        if (_numbers.TryGetValue(MacPrintSafety.Key(job), out long number)) return "Job #" + number;
        return "Earlier record #" + job.Id;
    }

    /// <summary>
    /// Before a clear this is the largest Id plus one (1 when there are no jobs); after one it
    /// continues the 1-based renumbering of current jobs.
    /// </summary>
    public long NextNumber => State.ClearedUtc is null
        ? (All.Select(j => j.Id).DefaultIfEmpty(0).Max() + 1)
        : Current.Count + 1L;
}

public sealed class MacHistoryReset
{
    public const string SettingKey = "MacHistory.ClearedHistory.v1";
    private readonly DevelopmentWorkspace _workspace;

    public MacHistoryReset(DevelopmentWorkspace workspace) => _workspace = workspace;

    public MacHistorySnapshot Read(bool includeStoredOutput = true)
    {
        // An empty setting means history was never cleared, so a default state is used.
        string raw = _workspace.Repository.GetSetting(SettingKey, "");
        MacHistoryResetState state;
        try
        {
            state = raw.Length == 0 ? new() :
                JsonSerializer.Deserialize<MacHistoryResetState>(raw)!;
            // Format must be 1, every key must be 64 hex digits, and a non-empty archive requires
            // a clear time; any failure surfaces as one InvalidDataException with a user-facing
            // message.
            if (state is null || state.Format != 1 || state.ArchivedKeys is null ||
                state.ArchivedKeys.Any(k => k is null || k.Length != 64 || !k.All(Uri.IsHexDigit)) ||
                (state.ArchivedKeys.Count > 0 && state.ClearedUtc is null)) throw new InvalidDataException();
        }
        catch (Exception exception) when (exception is JsonException or InvalidDataException)
        {
            throw new InvalidDataException("History display settings could not be read. Your print records are still saved. Export a support report before clearing history.", exception);
        }
        // Clear passes false and gets headers only, since it needs just the job keys.
        return new(includeStoredOutput ? _workspace.Repository.GetRecentPrintJobs(int.MaxValue)
            : _workspace.Repository.GetPrintJobHeaders(), state);
    }

    public void Clear(MacHistorySnapshot reviewed, bool confirmed, string requestId)
    {
        if (!confirmed)
            throw new InvalidOperationException("Confirm clearing the history list and restarting visible job numbers at 1.");
        if (reviewed is null || !Guid.TryParse(requestId, out _))
            throw new ArgumentException("Review the history list before clearing it.");

        using IDisposable? ownership = _workspace.AcquireOutputLease();
        MacHistorySnapshot current = Read(false);
        // A stored request id equal to this one means the same clear already ran, so a repeated
        // call does nothing.
        if (current.State.RequestId == requestId) return;
        // Refuses when the visible job set differs from what was reviewed or another clear has
        // stored a different request id since.
        if (!current.Current.Select(MacPrintSafety.Key).ToHashSet().SetEquals(
            reviewed.Current.Select(MacPrintSafety.Key)) || current.State.RequestId != reviewed.State.RequestId)
            throw new InvalidOperationException("History changed while the confirmation was open. Review it again before clearing.");
        HashSet<string> archived = new(current.State.ArchivedKeys, StringComparer.Ordinal);
        // Every job, current or already archived, is added, so nothing stays current; older keys
        // are kept even when their jobs are no longer listed.
        archived.UnionWith(current.All.Select(MacPrintSafety.Key));
        MacHistoryResetState next = new()
        {
            ArchivedKeys = archived,
            ClearedUtc = DateTimeOffset.UtcNow,
            RequestId = requestId,
        };
        using SqliteConnection connection = new(_workspace.Initializer.ConnectionString);
        connection.Open();
        using SqliteTransaction transaction = connection.BeginTransaction();
        using SqliteCommand command = connection.CreateCommand();
        command.Transaction = transaction;
        // Upsert creates the setting on first clear and overwrites it later, inside the
        // transaction.
        command.CommandText = "INSERT INTO Settings(SettingKey,SettingValue,UpdatedUtc) VALUES(@key,@value,@now) ON CONFLICT(SettingKey) DO UPDATE SET SettingValue=excluded.SettingValue,UpdatedUtc=excluded.UpdatedUtc";
        command.Parameters.AddWithValue("@key", SettingKey);
        command.Parameters.AddWithValue("@value", JsonSerializer.Serialize(next));
        command.Parameters.AddWithValue("@now", DateTime.UtcNow.ToString("o"));
        command.ExecuteNonQuery();
        transaction.Commit();
        _workspace.Diagnostics.Info("History", "Clear history view",
            "History display and visible numbering reset. Permanent records and print-safety evidence retained.");
    }
}
