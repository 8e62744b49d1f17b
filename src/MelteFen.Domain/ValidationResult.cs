using System.Collections.Generic;

namespace MelteFen.Domain
{
    /// <summary>Validation outcome for production configuration and print requests.</summary>
    public sealed class ValidationResult
    {
        /// <summary>Initializes an empty validation result.</summary>
        public ValidationResult()
        {
            // Starts empty and the list can't be replaced from outside, so IsValid always reflects
            // the current Errors.Count.
            Errors = new List<string>();
        }

        /// <summary>User-correctable validation errors.</summary>
        public IList<string> Errors { get; private set; }
        /// <summary>True when no validation errors exist.</summary>
        public bool IsValid => Errors.Count == 0;
    }
}
