/*
 * Records one raw spool submission: whether it was submitted, any spool job id, the queue, UTC
 * time, payload size and document name.
 */
using System;

namespace MelteFen.Domain
{
    /// <summary>Result of asynchronous raw spool promotion.</summary>
    public sealed class PrintSubmissionResult
    {
        public bool Submitted { get; set; }
        public int? WindowsSpoolJobId { get; set; }
        public string? PrinterQueue { get; set; }
        public DateTime TimestampUtc { get; set; }
        public int PayloadByteCount { get; set; }
        public string? DocumentName { get; set; }
    }
}
