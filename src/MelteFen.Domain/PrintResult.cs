using System;

namespace MelteFen.Domain
{
    /// <summary>Result returned from zero-touch printing.</summary>
    public sealed class PrintResult
    {
        /// <summary>True when the Windows spooler accepted the job.</summary>
        public bool Success { get; set; }
        /// <summary>Local audit identifier.</summary>
        public long PrintJobId { get; set; }
        /// <summary>Operator or validation message.</summary>
        public string? Message { get; set; }
        /// <summary>Generated ZPL when explicitly requested.</summary>
        public string? Zpl { get; set; }
        public byte[]? Pdf { get; set; }
        /// <summary>
        /// Nullable and set apart from Success, so check it for a value before using it as a
        /// spooler job number.
        /// </summary>
        public int? WindowsSpoolJobId { get; set; }
        /// <summary>
        /// Non-nullable, so zero is what you read when no payload size was recorded.
        /// </summary>
        public int PayloadByteCount { get; set; }
        public DateTime? SubmittedUtc { get; set; }
    }
}
