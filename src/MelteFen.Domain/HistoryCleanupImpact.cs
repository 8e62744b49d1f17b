using System;

namespace MelteFen.Domain
{
    /// <summary>Preview of the selected history scope and cutoff.</summary>
    public sealed class HistoryCleanupImpact
    {
        /// <summary>Selected retention or deletion scope.</summary>
        public HistoryCleanupScope Scope { get; set; }
        /// <summary>Eligibility cutoff used for deletion, if any.</summary>
        public DateTime? CutoffUtc { get; set; }
        /// <summary>Number of print jobs affected.</summary>
        public int PrintJobCount { get; set; }
        /// <summary>Number of traceability reprint events affected.</summary>
        public int ReprintCount { get; set; }
        /// <summary>Oldest affected UTC timestamp.</summary>
        public DateTime? OldestUtc { get; set; }
        /// <summary>Newest affected UTC timestamp.</summary>
        public DateTime? NewestUtc { get; set; }
        /// <summary>Distinct historical company names referenced by affected jobs.</summary>
        public int AffectedCompanyCount { get; set; }
    }
}
