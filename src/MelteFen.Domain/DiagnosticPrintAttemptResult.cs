/*
 * Carries the outcome of one diagnostic print attempt: whether it reached a printer queue, its
 * spool job id, payload size, an exported ZPL path or an error message.
 */
using System;

namespace MelteFen.Domain
{
    /// <summary>Outcome of a zero-field diagnostic physical print attempt.</summary>
    public sealed class DiagnosticPrintAttemptResult
    {
        public DiagnosticLabelKind Kind { get; set; }
        public bool Submitted { get; set; }
        public int? WindowsSpoolJobId { get; set; }
        public string? PrinterQueue { get; set; }
        public DateTime TimestampUtc { get; set; }
        public int PayloadByteCount { get; set; }
        public string? ExportedZplPath { get; set; }
        public string? ErrorMessage { get; set; }
    }
}
