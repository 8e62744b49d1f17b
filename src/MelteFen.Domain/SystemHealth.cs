/*
 * Holds the results of data source validation, restore staging and applying, and a system health
 * snapshot built from named checks. SystemHealthSnapshot is the only type with logic: it starts
 * with the current UTC time and an empty check list, and derives legacy production readiness from
 * the checks marked as blocking. The busy exception lets callers tell a refused overlapping
 * operation apart from other invalid-operation errors.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace MelteFen.Domain
{
    /// <summary>Automated data source validation result.</summary>
    public sealed class DataSourceValidationResult
    {
        public bool IsValid { get; set; }
        public string? DataDirectory { get; set; }
        public string? DatabasePath { get; set; }
        public int SchemaVersion { get; set; }
        public bool RequiresMigration { get; set; }
        public int ProductCount { get; set; }
        public int PackCount { get; set; }
        public int HistoryCount { get; set; }
        public string? Message { get; set; }
    }

    /// <summary>Result of launching the external data source.</summary>
    public sealed class DataSourceLaunchResult
    {
        public bool Success { get; set; }
        public string? Message { get; set; }
    }

    /// <summary>Pre-restore staging validation.</summary>
    public sealed class RestoreValidationResult
    {
        public bool IsValid { get; set; }
        public int SchemaVersion { get; set; }
        public string? DatabasePath { get; set; }
        public string? Sha256 { get; set; }
        public string? Message { get; set; }
    }

    /// <summary>Exclusive staged restore outcome.</summary>
    public sealed class RestoreApplyResult
    {
        public bool Applied { get; set; }
        public string? SafetyBackupPath { get; set; }
        public string? Message { get; set; }
    }

    /// <summary>
    /// State is free text, and LegacyProductionReady treats only the exact, case-sensitive value
    /// "READY" as passing.
    /// </summary>
    public sealed class SystemHealthCheck
    {
        public string? Name { get; set; }
        public string? State { get; set; }
        public string? Detail { get; set; }
        /// <summary>
        /// Only checks with this flag set can make LegacyProductionReady false.
        /// </summary>
        public bool BlocksLegacyProduction { get; set; }
    }

    /// <summary>Comprehensive read-only health snapshot used by product governance UI.</summary>
    public sealed class SystemHealthSnapshot
    {
        /// <summary>
        /// EvaluatedUtc is stamped at construction, not when checks are added, so a snapshot that
        /// is filled over time keeps its start time.
        /// </summary>
        public SystemHealthSnapshot()
        {
            EvaluatedUtc = DateTime.UtcNow;
            Checks = new List<SystemHealthCheck>();
        }

        public DateTime EvaluatedUtc { get; set; }
        public string? ApplicationVersion { get; set; }
        public string? DataSourceMode { get; set; }
        public string? DataDirectory { get; set; }
        public string? DatabasePath { get; set; }
        public int DatabaseSchemaVersion { get; set; }
        public bool DatabaseHealthy { get; set; }
        public int ProductCount { get; set; }
        public int PackCount { get; set; }
        public int HistoryCount { get; set; }
        public string? InstallationId { get; set; }
        public string? PrinterSummary { get; set; }
        public string? LegacyProductionState { get; set; }
        public string? HarmonizedState { get; set; }
        /// <summary>
        /// The private setter fixes the list instance, but callers can still add or remove items
        /// through it.
        /// </summary>
        public IList<SystemHealthCheck> Checks { get; private set; }
        /// <summary>
        /// True when no blocking check has a State other than "READY": an empty list, or one with
        /// only non-blocking checks, gives true, while a blocking check whose State is "Ready" or
        /// null gives false. It is evaluated on each read, so it reflects later changes to Checks.
        /// </summary>
        public bool LegacyProductionReady => !Checks.Any(x => x.BlocksLegacyProduction && x.State != "READY");
    }

    /// <summary>Thrown when an application operation is already running.</summary>
    public sealed class ApplicationOperationBusyException : System.InvalidOperationException
    {
        /// <summary>
        /// Because this derives from InvalidOperationException, a catch for that base type also
        /// catches it unless a catch for this type comes first.
        /// </summary>
        public ApplicationOperationBusyException(string message) : base(message) { }
    }
}
