/*
 * Collects preflight findings and sums them up; both summaries are recomputed from the issue list
 * on every read.
 */
using System.Collections.Generic;
using System.Linq;

namespace MelteFen.Domain;

public sealed class PreflightIssue
{
    public PreflightSeverity Severity { get; set; }
    public string Code { get; set; }
    public string Field { get; set; }
    public string Message { get; set; }
    public ValidationSourceCategory StandardSourceCategory { get; set; }
}

public sealed class PreflightResult
{
    public PreflightResult()
    {
        Issues = new List<PreflightIssue>();
    }

    public IList<PreflightIssue> Issues { get; private set; }
    /// <summary>
    /// Max compares the enum's underlying values, so the highest-valued severity present wins. An
    /// empty list reports Pass.
    /// </summary>
    public PreflightSeverity Outcome { get { return Issues.Count == 0 ? PreflightSeverity.Pass : Issues.Max(x => x.Severity); } }
    public bool HasErrors { get { return Issues.Any(x => x.Severity == PreflightSeverity.Error); } }

    public void Add(PreflightSeverity severity, string code, string field, string message, ValidationSourceCategory category)
    {
        // Appends without removing duplicates, so the same code can be recorded twice.
        Issues.Add(new PreflightIssue { Severity = severity, Code = code, Field = field, Message = message, StandardSourceCategory = category });
    }
}
