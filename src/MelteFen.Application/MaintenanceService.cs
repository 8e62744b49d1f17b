/*
 * Runs maintenance jobs, print-history cleanup and removal of unused printer profiles, behind an
 * access policy that each public instance method checks first. The owner policy needs an
 * authenticated owner session; the general-user policy puts up no check. Cleanup takes two steps:
 * a preview computes the impact for a cutoff, then ClearPrintHistory needs the typed phrase, reads
 * the impact again and compares it with the approved one, makes a backup file and checks that it
 * exists, then purges and tries to reclaim space. The policy's actor name goes into the audit log
 * entry.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MelteFen.Domain;

namespace MelteFen.Application
{
    public sealed class OwnerMaintenanceAccessPolicy : IMaintenanceAccessPolicy
    {
        private readonly OwnerSessionService _ownerSession;

        public OwnerMaintenanceAccessPolicy(OwnerSessionService ownerSession)
        {
            if (ownerSession == null) throw new ArgumentNullException("ownerSession");
            _ownerSession = ownerSession;
        }

        public void RequireAccess()
        {
            _ownerSession.RequireAuthenticated();
        }

        public string ActorName { get { return "Owner"; } }
    }

    public sealed class GeneralUserMaintenanceAccessPolicy : IMaintenanceAccessPolicy
    {
        /// <summary>
        /// The body is empty, so every caller passes.
        /// </summary>
        public void RequireAccess()
        {
        }

        public string ActorName { get { return "User"; } }
    }

    public sealed class MaintenanceService
    {
        public const string ConfirmationText = "DELETE HISTORY";
        private readonly IMaintenanceRepository _repository;
        private readonly IDatabaseBackupService _backup;
        private readonly IMaintenanceAccessPolicy _access;
        private readonly IAuditLogger _logger;

        /// <summary>
        /// Wraps the owner session in the owner policy; a null session throws from that policy's
        /// constructor.
        /// </summary>
        public MaintenanceService(IMaintenanceRepository repository, IDatabaseBackupService backup, OwnerSessionService ownerSession, IAuditLogger logger)
            : this(repository, backup, new OwnerMaintenanceAccessPolicy(ownerSession), logger)
        {
        }

        public MaintenanceService(IMaintenanceRepository repository, IDatabaseBackupService backup, IMaintenanceAccessPolicy access, IAuditLogger logger)
        {
            if (repository == null) throw new ArgumentNullException("repository");
            if (backup == null) throw new ArgumentNullException("backup");
            if (access == null) throw new ArgumentNullException("access");
            if (logger == null) throw new ArgumentNullException("logger");
            _repository = repository;
            _backup = backup;
            _access = access;
            _logger = logger;
        }

        public HistoryCleanupImpact PreviewHistoryCleanup(HistoryCleanupScope scope, DateTime? selectedLocalDate)
        {
            _access.RequireAccess();
            DateTime? cutoffUtc = ResolveCutoffUtc(scope, selectedLocalDate);
            return _repository.GetHistoryCleanupImpact(cutoffUtc);
        }

        public HistoryCleanupResult ClearPrintHistory(HistoryCleanupScope scope, DateTime? selectedLocalDate, string typedConfirmation, HistoryCleanupImpact approvedImpact)
        {
            _access.RequireAccess();
            // The phrase must match exactly, with ordinal case and spacing, before anything is
            // read or deleted.
            if (!string.Equals(typedConfirmation, ConfirmationText, StringComparison.Ordinal))
                throw new InvalidOperationException("Type DELETE HISTORY exactly to confirm permanent Print History cleanup.");

            DateTime? cutoffUtc = ResolveCutoffUtc(scope, selectedLocalDate);
            // The impact is read again rather than trusted from the caller, so the checks below
            // use current data.
            HistoryCleanupImpact current = _repository.GetHistoryCleanupImpact(cutoffUtc);
            if (current.PrintJobCount == 0)
                throw new InvalidOperationException("No Print History records match the selected cleanup scope.");
            // Any difference in counts or cutoff from the previewed impact means history changed
            // in between, so the user must preview again before deleting.
            if (approvedImpact == null || approvedImpact.PrintJobCount != current.PrintJobCount || approvedImpact.ReprintCount != current.ReprintCount || approvedImpact.CutoffUtc != current.CutoffUtc)
                throw new InvalidOperationException("Print History changed after the cleanup preview. Review the updated impact before trying again.");

            IContextualDatabaseBackupService contextualBackup = _backup as IContextualDatabaseBackupService;
            // A backup service that takes context gets a label naming this operation; otherwise
            // the plain backup call is used.
            string backup = contextualBackup == null ? _backup.CreateBackup() : contextualBackup.CreateBackup("history_cleanup");
            // The backup path must exist on disk before anything is deleted; otherwise an
            // IOException is thrown and history stays as it was.
            if (string.IsNullOrWhiteSpace(backup) || !File.Exists(backup))
                throw new IOException("The safety backup could not be verified. Print History was not changed.");

            // The purge receives the expected job count and the backup path along with the cutoff.
            int deleted = _repository.PurgePrintHistory(cutoffUtc, current.PrintJobCount, backup);
            bool compacted = true;
            // Purged records stay deleted even if space reclamation fails; the error is logged,
            // not rethrown, and the result reports SpaceReclaimed as false.
            try { _repository.ReclaimDatabaseSpace(); }
            catch (Exception exception)
            {
                compacted = false;
                _logger.Error("Print History was removed, but optional database space reclamation could not be completed.", exception);
            }
            _logger.Information(_access.ActorName + " Print History cleanup completed: removed=" + deleted + "; backup=" + backup + "; spaceReclaimed=" + compacted + ".");
            return new HistoryCleanupResult { Impact = current, BackupPath = backup, SpaceReclaimed = compacted };
        }

        public IList<UnusedPrinterProfileInfo> GetUnusedPrinterProfiles()
        {
            _access.RequireAccess();
            return _repository.GetUnusedPrinterProfiles();
        }

        public int DeleteUnusedPrinterProfiles(IEnumerable<long> printerIds, bool confirmed)
        {
            _access.RequireAccess();
            if (!confirmed) throw new InvalidOperationException("Confirm permanent deletion of the selected Printer Profiles.");
            // Non-positive ids are dropped and duplicates merged; for example {3, 3, -1, 7}
            // becomes {3, 7}.
            long[] ids = (printerIds ?? Enumerable.Empty<long>()).Where(x => x > 0).Distinct().ToArray();
            if (ids.Length == 0) throw new InvalidOperationException("Select at least one inactive Printer Profile to delete.");
            HashSet<long> eligible = new HashSet<long>(_repository.GetUnusedPrinterProfiles().Select(x => x.Id));
            // Every id must still be in the current unused list; a single ineligible id rejects
            // the whole request before anything is deleted.
            if (ids.Any(x => !eligible.Contains(x))) throw new InvalidOperationException("One or more selected Printer Profiles is active, default, or no longer eligible for permanent deletion.");
            return _repository.DeleteUnusedPrinterProfiles(ids);
        }

        /// <summary>
        /// Scope All returns null, meaning no cutoff. Any other scope needs a date: its time is
        /// dropped, it is treated as local midnight and converted to UTC, so 15:30 on a local day
        /// becomes that day's local midnight expressed in UTC.
        /// </summary>
        public static DateTime? ResolveCutoffUtc(HistoryCleanupScope scope, DateTime? selectedLocalDate)
        {
            if (scope == HistoryCleanupScope.All) return null;
            if (!selectedLocalDate.HasValue) throw new ArgumentException("Select a cutoff date.", "selectedLocalDate");
            DateTime selected = DateTime.SpecifyKind(selectedLocalDate.Value.Date, DateTimeKind.Local);
            return selected.ToUniversalTime();
        }
    }
}
