/*
 * Application services for two areas: the machine Owner security state, and the label printing
 * workflow. OwnerSecurityCoordinator reads the protected anchor store and the license repository,
 * then sorts the result into one of four assessment states. Bootstrap writes a new anchor, reads
 * it back to check it, and updates the repository's mirror credential. It calls Assess before and
 * after that work. GetAuthoritativeCredential works only once Assess reports Configured, and it
 * rewrites the mirror if the mirror has drifted from the root provider. The remaining types handle
 * PDF file names, printer validation, diagnostic printing under an operation lock, reconnect
 * scoring, printer selection, status text and print quantity thresholds.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using MelteFen.Domain;
using MelteFen.Infrastructure;

namespace MelteFen.Application
{
    /// <summary>
    /// Coordinates the local Owner credential mirror with the protected machine security anchor.
    /// Corrupt or mismatched state fails closed.
    /// </summary>
    public sealed class OwnerSecurityCoordinator : IOwnerSecurityPolicy
    {
        private readonly ILicensingRepository _repository;
        private readonly IOwnerSecurityAnchorStore _store;
        /// <summary>
        /// Source of the authoritative Owner credential, its verifier version and its fingerprint;
        /// the anchor and the repository mirror are compared against it.
        /// </summary>
        private readonly IOwnerRootCredentialProvider _root;

        /// <summary>
        /// Convenience form that wires in the production root credential provider.
        /// </summary>
        public OwnerSecurityCoordinator(ILicensingRepository repository, IOwnerSecurityAnchorStore store)
            : this(repository, store, new ProductionOwnerRootCredentialProvider())
        {
        }

        public OwnerSecurityCoordinator(ILicensingRepository repository, IOwnerSecurityAnchorStore store, IOwnerRootCredentialProvider root)
        {
            // All three collaborators are required; the null checks run before any field is
            // assigned.
            if (repository == null) throw new ArgumentNullException("repository"); if (store == null) throw new ArgumentNullException("store"); if (root == null) throw new ArgumentNullException("root"); _repository = repository; _store = store; _root = root;
        }

        public bool ProductionVerifierProvisioned
        {
            // Reports only the provider's flag and does not touch the store or repository.
            get { return _root.Provisioned; }
        }

        /// <summary>
        /// Checks run in a fixed order, and the first failure decides the state: store flags,
        /// anchor structure, license identity, identity match, format version, provider
        /// availability, then the verifier match. Exceptions are turned into RepairRequired results
        /// rather than thrown, so callers always get an assessment.
        /// </summary>
        public OwnerSecurityAssessment Assess()
        {
            // If the store cannot be probed, no anchor is attached, and the exception message is
            // appended to the repair text.
            bool marker, payload; try { marker = _store.EnrollmentMarkerExists; payload = _store.ProtectedPayloadExists; } catch (Exception ex) { return Repair("Owner security state is unavailable. Restore matching security state or contact ObtaTia support. " + Safe(ex), null); }
            // Neither marker nor payload means nothing was ever enrolled; this is the only state
            // without an anchor that allows a fresh bootstrap. The message changes with the
            // provider's Provisioned flag.
            if (!marker && !payload) return new OwnerSecurityAssessment { State = OwnerSecurityState.BootstrapRequired, Message = _root.Provisioned ? "Machine Owner security bootstrap is required. Windows elevation establishes protected machine state but does not unlock Owner Controls." : "Machine Owner security bootstrap is required, but the ObtaTia production Owner verifier has not been provisioned in this build." };
            // Exactly one of the two present is treated as damage, not as a fresh machine.
            if (!marker || !payload) return Repair("Owner security state is incomplete or damaged. Restore matching security state or contact ObtaTia support.");
            // Structure validation accepts formats 1 to 3 here; the stricter format 3 evidence
            // check comes later.
            OwnerSecurityAnchor anchor; try { anchor = _store.Read(); ValidateAnchorStructure(anchor); } catch (Exception ex) { return Repair("Owner security state is unreadable or damaged. Restore matching security state or contact ObtaTia support. " + Safe(ex)); }
            LicenseRecord identity; try { identity = _repository.GetLicenseRecord(); } catch (Exception ex) { return Repair("The operational license identity cannot be read. Restore matching application data. " + Safe(ex), anchor); }
            // From here on the anchor is attached to repair results, so callers can still show
            // which anchor was found.
            if (identity == null || String.IsNullOrWhiteSpace(identity.InstallationId)) return Repair("The operational database does not contain its installation identity. Restore matching application data.", anchor);
            // Installation ids are compared case-insensitively; a mismatch gets its own state
            // rather than RepairRequired.
            if (!String.Equals(anchor.InstallationId, identity.InstallationId, StringComparison.OrdinalIgnoreCase))
                return new OwnerSecurityAssessment { State = OwnerSecurityState.InstallationIdentityMismatch, Anchor = anchor, Message = "Owner security / installation identity mismatch. Licensed printing and Owner administration are blocked. Restore matching ProgramData or contact ObtaTia support." };
            // Format 1 and 2 anchors are otherwise valid but carry no verifier evidence, so they
            // are sent back to bootstrap with the anchor attached. Bootstrap can then keep its id
            // and raise its revision.
            if (anchor.FormatVersion < 3) return new OwnerSecurityAssessment { State = OwnerSecurityState.BootstrapRequired, Anchor = anchor, Message = "This installation requires elevated machine-security bootstrap to apply the current ObtaTia Owner verifier. Elevation does not grant Owner access." };
            // A format 3 anchor cannot be checked without a provisioned provider.
            if (!_root.Provisioned) return Repair("The ObtaTia production Owner verifier is unavailable in this build.", anchor);
            try
            {
                OwnerCredential root = _root.GetCredential();
                ValidateCurrentAnchor(anchor);
                // The anchor must match the provider on three counts: the credential, the exact
                // verifier version, and the exact fingerprint string. Any difference means the
                // stored state belongs to another release.
                if (!CredentialsEqual(anchor.Credential, root) || !String.Equals(anchor.RootVerifierVersion, _root.VerifierVersion, StringComparison.Ordinal) || !String.Equals(anchor.RootVerifierSha256, _root.GetFingerprint(), StringComparison.Ordinal))
                    return Repair("The protected Owner verifier does not match this software release. Restore matching state or contact ObtaTia support.", anchor);
            }
            catch (Exception ex) { return Repair("The authoritative Owner verifier could not be validated. " + Safe(ex), anchor); }
            // This is the only path that yields Configured.
            return new OwnerSecurityAssessment { State = OwnerSecurityState.Configured, Anchor = anchor, Message = "Owner security is configured and bound to this installation. Owner credentials are managed by ObtaTia." };
        }

        /// <summary>
        /// Elevation and provisioning are checked before any state is read. The assessment must
        /// then allow bootstrap, or its message is thrown as an InvalidOperationException.
        /// </summary>
        public OwnerSecurityAnchor Bootstrap(bool elevationConfirmed)
        {
            if (!elevationConfirmed) throw new UnauthorizedAccessException("Machine Owner security bootstrap requires Windows administrator elevation.");
            if (!_root.Provisioned) throw new InvalidOperationException("The ObtaTia production Owner verifier has not been provisioned.");
            OwnerSecurityAssessment assessment = Assess(); if (!assessment.BootstrapAllowed) throw new InvalidOperationException(assessment.Message);
            // The identity is read again here because the new anchor must bind to the current
            // installation id.
            LicenseRecord identity = _repository.GetLicenseRecord(); if (identity == null || String.IsNullOrWhiteSpace(identity.InstallationId)) throw new InvalidOperationException("The operational database installation identity is unavailable.");
            DateTime now = DateTime.UtcNow; OwnerCredential snapshot = _root.GetCredential();
            // When an earlier anchor exists, its id and CreatedUtc are kept and the revision goes
            // up by one (revision 4 becomes 5). A first bootstrap gets a new GUID and revision 1.
            // The credential is stored as a clone of the snapshot.
            OwnerSecurityAnchor anchor = new OwnerSecurityAnchor { FormatVersion = 3, SecurityAnchorId = assessment.Anchor == null ? Guid.NewGuid().ToString("D") : assessment.Anchor.SecurityAnchorId, EnrollmentState = "Configured", InstallationId = identity.InstallationId, Credential = snapshot.Clone(), Revision = assessment.Anchor == null ? 1 : assessment.Anchor.Revision + 1, CreatedUtc = assessment.Anchor == null ? now : assessment.Anchor.CreatedUtc, EnrolledUtc = now, RootVerifierVersion = _root.VerifierVersion, RootVerifierSha256 = _root.GetFingerprint() };
            // The anchor is read back after writing, so a payload that does not round-trip through
            // the store is caught before the repository mirror is changed.
            _store.Write(anchor); OwnerSecurityAnchor readBack = _store.Read(); ValidateCurrentAnchor(readBack); if (!CredentialsEqual(readBack.Credential, snapshot) || !String.Equals(readBack.InstallationId, identity.InstallationId, StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("The protected machine Owner security anchor could not be verified after bootstrap.");
            // The mirror is updated only after the anchor has been verified, so a failed write
            // leaves the mirror untouched.
            _repository.SaveOwnerCredential(snapshot, "OwnerSecurityBootstrap", "ObtaTia Owner verifier compatibility mirror synchronized during elevated machine bootstrap.");
            // A final Assess confirms that the whole chain now reports Configured; any other state
            // throws with that state's message.
            OwnerSecurityAssessment finalAssessment = Assess(); if (finalAssessment.State != OwnerSecurityState.Configured) throw new InvalidOperationException(finalAssessment.Message);
            return anchor;
        }

        /// <summary>
        /// Throws unless Assess reports Configured. The returned credential always comes from the
        /// root provider, never from the mirror.
        /// </summary>
        public OwnerCredential GetAuthoritativeCredential()
        {
            OwnerSecurityAssessment assessment = Assess(); if (assessment.State != OwnerSecurityState.Configured) throw new InvalidOperationException(assessment.Message);
            // Any failure reading the mirror is swallowed and treated as null, which forces the
            // mirror to be rewritten below.
            OwnerCredential root = _root.GetCredential(); OwnerCredential mirror = null; try { mirror = _repository.GetOwnerCredential(); } catch { }
            if (!CredentialsEqual(mirror, root)) _repository.SaveOwnerCredential(root, "OwnerCredentialMirrorRepaired", "Owner credential compatibility mirror synchronized from the authoritative ObtaTia verifier.");
            // A clone is returned, so callers cannot change the provider's instance.
            return root.Clone();
        }

        /// <summary>
        /// Any state other than the three named ones, including values outside the enum, displays
        /// as Repair Required.
        /// </summary>
        public static string DisplayState(OwnerSecurityState state) { return state == OwnerSecurityState.Configured ? "Configured" : state == OwnerSecurityState.BootstrapRequired ? "Bootstrap Required" : state == OwnerSecurityState.InstallationIdentityMismatch ? "Installation Identity Mismatch" : "Repair Required"; }

        /// <summary>
        /// Throws InvalidOperationException on the first problem; Assess catches it and reports
        /// RepairRequired.
        /// </summary>
        private static void ValidateAnchorStructure(OwnerSecurityAnchor anchor)
        {
            if (anchor == null) throw new InvalidOperationException("The protected anchor payload is missing.");
            if (anchor.FormatVersion < 1 || anchor.FormatVersion > 3) throw new InvalidOperationException("The Owner security anchor format is unsupported.");
            // EnrollmentState must be exactly "Configured", compared by ordinal.
            if (String.IsNullOrWhiteSpace(anchor.SecurityAnchorId) || String.IsNullOrWhiteSpace(anchor.InstallationId) || !String.Equals(anchor.EnrollmentState, "Configured", StringComparison.Ordinal)) throw new InvalidOperationException("The Owner security anchor identity or state is invalid.");
            ValidateCredential(anchor.Credential);
            if (anchor.Revision < 1) throw new InvalidOperationException("The Owner security anchor revision is invalid.");
        }

        private static void ValidateCurrentAnchor(OwnerSecurityAnchor anchor)
        {
            ValidateAnchorStructure(anchor);
            // Adds the format 3 rules on top of the structure check: the version must be exactly 3
            // and both verifier evidence fields must be non-blank.
            if (anchor.FormatVersion != 3 || String.IsNullOrWhiteSpace(anchor.RootVerifierVersion) || String.IsNullOrWhiteSpace(anchor.RootVerifierSha256)) throw new InvalidOperationException("The ObtaTia root-verifier evidence is missing.");
        }

        private static void ValidateCredential(OwnerCredential credential)
        {
            // Credential rules live in the provider's static Validate, so anchor credentials and
            // root credentials are checked the same way.
            ProductionOwnerRootCredentialProvider.Validate(credential);
        }

        /// <summary>
        /// Returns false if either side is null, including when both are null. Iterations and
        /// AlgorithmVersion are compared first; the byte comparisons run only if those match.
        /// </summary>
        internal static bool CredentialsEqual(OwnerCredential left, OwnerCredential right)
        {
            if (left == null || right == null || left.Iterations != right.Iterations || !String.Equals(left.AlgorithmVersion, right.AlgorithmVersion, StringComparison.Ordinal)) return false; return ConstantTime(left.PasswordHash, right.PasswordHash) && ConstantTime(left.Salt, right.Salt);
        }

        private static bool ConstantTime(byte[] left, byte[] right)
        {
            // A length difference is folded into diff by XOR, and the loop runs over the whole
            // shared prefix instead of stopping at the first mismatch. For example, [1,2] against
            // [1,2,3] gives diff = 2^3 = 1, so the result is false.
            if (left == null || right == null) return false; int diff = left.Length ^ right.Length; int count = Math.Min(left.Length, right.Length); for (int i = 0; i < count; i++) diff |= left[i] ^ right[i]; return diff == 0;
        }
        /// <summary>
        /// Anchor defaults to null for failures that happen before any anchor has been read.
        /// </summary>
        private static OwnerSecurityAssessment Repair(string message, OwnerSecurityAnchor anchor = null) { return new OwnerSecurityAssessment { State = OwnerSecurityState.RepairRequired, Anchor = anchor, Message = message }; }
        /// <summary>
        /// Returns an empty string for null, otherwise the exception message as it is.
        /// </summary>
        private static string Safe(Exception exception) { return exception == null ? String.Empty : exception.Message; }
    }

    /// <summary>
    /// Safe, cross-platform filename policy for PDF labels.
    /// </summary>
    public static class PdfLabelFileNameBuilder
    {
        /// <summary>
        /// The limit includes the ".pdf" extension, so the base name can be at most 176 characters.
        /// </summary>
        public const int MaxFileNameLength = 180;
        private const string Extension = ".pdf";

        /// <summary>
        /// Uses local time for the fallback name.
        /// </summary>
        public static string Build(LabelModel label)
        {
            return Build(label, DateTime.Now);
        }

        /// <summary>
        /// Appends lot number, variety and pack size in that order, each after an underscore, while
        /// the length budget allows. If no segment survives sanitizing, a timestamped name is
        /// returned instead.
        /// </summary>
        public static string Build(LabelModel label, DateTime fallbackTime)
        {
            if (label == null) throw new ArgumentNullException("label");
            string[] segments = { Sanitize(label.LotNumber), Sanitize(label.Variety), Sanitize(label.PackSize) };
            string fileName = "PELDELIN";
            foreach (string segment in segments)
            {
                if (segment.Length == 0) continue;
                // The budget subtracts the extension, the current name and one underscore. With
                // only the 8-character prefix, 180 - 4 - 8 - 1 = 167 characters are left for the
                // first segment.
                int available = MaxFileNameLength - Extension.Length - fileName.Length - 1;
                if (available <= 0) break;
                // Fit cuts only at text element boundaries; trailing separators exposed by the cut
                // are trimmed, and a segment trimmed to nothing is skipped.
                string normalized = Fit(segment, available).TrimEnd('_', '-', '.', ' ');
                if (normalized.Length == 0) continue;
                fileName += "_" + normalized;
                // Sanitize has already trimmed separators, so a shorter result here means the
                // segment was truncated; later segments are then dropped rather than placed after
                // a partial one.
                if (normalized.Length < segment.Length) break;
            }
            // The fallback timestamp uses invariant culture in yyyy-MM-dd_HHmm form, so names do
            // not depend on regional settings.
            return fileName == "PELDELIN" ? "PELDELIN_Label_" + fallbackTime.ToString("yyyy-MM-dd_HHmm", CultureInfo.InvariantCulture) + Extension : fileName + Extension;
        }

        /// <summary>
        /// Upper-cases the text, drops control characters and lone surrogates, keeps valid
        /// surrogate pairs, and turns whitespace and reserved path characters into single
        /// underscores. For example, " lot  12/a " becomes "LOT_12_A".
        /// </summary>
        private static string Sanitize(string value)
        {
            if (String.IsNullOrWhiteSpace(value)) return String.Empty;
            value = value.ToUpperInvariant();
            StringBuilder builder = new StringBuilder();
            for (int index = 0; index < value.Length; index++)
            {
                char character = value[index];
                if (Char.IsControl(character)) continue;
                if (Char.IsHighSurrogate(character))
                {
                    if (index + 1 < value.Length && Char.IsLowSurrogate(value[index + 1])) { builder.Append(character); builder.Append(value[++index]); }
                    continue;
                }
                if (Char.IsLowSurrogate(character)) continue;
                if (Char.IsWhiteSpace(character) || "\\/:*?\"<>|".IndexOf(character) >= 0) character = '_';
                // Skips an underscore at the start or after another underscore, so runs of
                // whitespace or reserved characters collapse into one underscore.
                if (character == '_' && (builder.Length == 0 || builder[builder.Length - 1] == '_')) continue;
                builder.Append(character);
            }
            string result = builder.ToString().TrimEnd('_', '-', '.', ' ');
            while (result.EndsWith(Extension, StringComparison.OrdinalIgnoreCase)) result = result.Substring(0, result.Length - Extension.Length).TrimEnd('_', '-', '.', ' ');
            // Trims both ends, because leading hyphens, dots or spaces could still remain after
            // the loop.
            return result.Trim('_', '-', '.', ' ');
        }

        /// <summary>
        /// Returns the longest prefix made only of whole text elements that fits within maximum, so
        /// combining marks and surrogate pairs are never split. The result can be empty if the
        /// first element alone is too long.
        /// </summary>
        private static string Fit(string value, int maximum)
        {
            if (value.Length <= maximum) return value;
            TextElementEnumerator enumerator = StringInfo.GetTextElementEnumerator(value);
            int length = 0;
            while (enumerator.MoveNext())
            {
                int next = enumerator.ElementIndex + enumerator.GetTextElement().Length;
                if (next > maximum) break;
                length = next;
            }
            return value.Substring(0, length);
        }
    }

    public sealed class PrinterConfigurationValidationService
    {
        /// <summary>
        /// Collects every error instead of stopping at the first; only a null printer returns
        /// early.
        /// </summary>
        public ValidationResult Validate(PrinterConfiguration printer, IEnumerable<string> installedWindowsQueues)
        {
            ValidationResult result = new ValidationResult();
            if (printer == null) { result.Errors.Add("A printer configuration is required."); return result; }
            if (String.IsNullOrWhiteSpace(printer.FriendlyName)) result.Errors.Add("Friendly Name is required.");
            if (String.IsNullOrWhiteSpace(printer.WindowsPrinterName)) result.Errors.Add("Select a Windows printer queue.");
            if (printer.Dpi <= 0) result.Errors.Add("DPI must be greater than zero.");
            if (printer.LabelWidthInches <= 0) result.Errors.Add("Label width must be greater than zero.");
            if (printer.LabelHeightInches <= 0) result.Errors.Add("Label height must be greater than zero.");
            if (printer.IsDefault && !printer.Active) result.Errors.Add("The application default printer must be active.");
            // The installed-queue check applies only to active printers with a queue name, and the
            // match is case-insensitive. A null queue list counts as empty, so any active printer
            // then fails this check.
            if (printer.Active && !String.IsNullOrWhiteSpace(printer.WindowsPrinterName) && !(installedWindowsQueues ?? Enumerable.Empty<string>()).Any(name => String.Equals(name, printer.WindowsPrinterName, StringComparison.OrdinalIgnoreCase)))
                result.Errors.Add("The active Windows printer queue is not currently installed: " + printer.WindowsPrinterName);
            return result;
        }
    }

    public sealed class PrinterDiagnosticService
    {
        private readonly IDiagnosticLabelRenderer _renderer;
        private readonly IPrintService _printService;
        private readonly IZplExportService _exportService;
        private readonly IAuditLogger _logger;
        private readonly IApplicationOperationCoordinator _coordinator;

        /// <summary>
        /// Uses an in-process operation coordinator when none is supplied.
        /// </summary>
        public PrinterDiagnosticService(IDiagnosticLabelRenderer renderer, IPrintService printService, IZplExportService exportService, IAuditLogger logger)
            : this(renderer, printService, exportService, logger, new InProcessApplicationOperationCoordinator())
        {
        }

        public PrinterDiagnosticService(IDiagnosticLabelRenderer renderer, IPrintService printService, IZplExportService exportService, IAuditLogger logger, IApplicationOperationCoordinator coordinator)
        {
            _renderer = renderer; _printService = printService; _exportService = exportService; _logger = logger; if (coordinator == null) throw new ArgumentNullException("coordinator"); _coordinator = coordinator;
        }
        public string Render(DiagnosticLabelKind kind) { return _renderer.Render(kind); }
        /// <summary>
        /// Throws only when no queue is configured. Submission failures are caught and returned in
        /// the result with Submitted set to false rather than rethrown.
        /// </summary>
        public DiagnosticPrintAttemptResult PrintOne(PrinterConfiguration printer, DiagnosticLabelKind kind)
        {
            if (printer == null || String.IsNullOrWhiteSpace(printer.WindowsPrinterName))
                throw new InvalidOperationException("Select a configured Windows printer queue.");
            string title = kind == DiagnosticLabelKind.AlignmentTest ? "Alignment Test" : "DEMO Sample PELDELIN";
            string zpl = _renderer.Render(kind);
            // The result is filled before submission, so a failed attempt still reports the queue,
            // the time and the ASCII byte count of the rendered payload.
            DiagnosticPrintAttemptResult result = new DiagnosticPrintAttemptResult { Kind = kind, PrinterQueue = printer.WindowsPrinterName, TimestampUtc = DateTime.UtcNow, PayloadByteCount = Encoding.ASCII.GetByteCount(zpl) };
            _logger.Information("DIAGNOSTIC print attempt: " + title + "; queue=" + printer.WindowsPrinterName + "; quantity=1.");
            try
            {
                // Export and print run inside the coordinator scope, which is acquired with a zero
                // timeout. Any exception from acquiring the scope, exporting or printing is caught
                // below.
                using (_coordinator.Acquire("diagnostic print submission", TimeSpan.Zero))
                {
                    result.ExportedZplPath = Export(kind);
                    PrintSubmissionResult submission = _printService.PrintRaw(printer.WindowsPrinterName, "PELDELIN Tag Print - " + title, zpl);
                    // The spooler's own values replace the values set up front, including the
                    // queue name, the timestamp and the byte count.
                    result.Submitted = submission.Submitted; result.WindowsSpoolJobId = submission.WindowsSpoolJobId; result.PrinterQueue = submission.PrinterQueue; result.TimestampUtc = submission.TimestampUtc; result.PayloadByteCount = submission.PayloadByteCount;
                }
                _logger.Information("DIAGNOSTIC submitted to Windows spooler: " + title + "; queue=" + printer.WindowsPrinterName + "; jobId=" + (result.WindowsSpoolJobId.HasValue ? result.WindowsSpoolJobId.Value.ToString() : "unavailable") + "; bytes=" + result.PayloadByteCount.ToString() + "; zpl=" + result.ExportedZplPath + ".");
            }
            catch (Exception exception)
            {
                result.Submitted = false; result.ErrorMessage = exception.Message;
                _logger.Error("DIAGNOSTIC print failed: " + title + "; queue=" + printer.WindowsPrinterName + ".", exception);
            }
            return result;
        }
        /// <summary>
        /// Renders the label again rather than reusing an earlier payload, and picks the export
        /// name by label kind.
        /// </summary>
        public string Export(DiagnosticLabelKind kind) { return _exportService.Export(kind == DiagnosticLabelKind.AlignmentTest ? "Alignment_Test" : "Sample_PELDELIN_DEMO", _renderer.Render(kind)); }
    }

    public sealed class PrinterReconnectCandidate
    {
        public string QueueName { get; set; }
        public PrinterQueueCompatibility Compatibility { get; set; }
        /// <summary>
        /// Both display texts are computed from Compatibility on each read, so they change whenever
        /// Compatibility is set.
        /// </summary>
        public string WindowsPrintMethod { get { return PrinterQueueCompatibilityPolicy.MethodDisplay(Compatibility); } }
        public string CompatibilityDisplay { get { return PrinterQueueCompatibilityPolicy.Display(Compatibility); } }
        public string DpiRequirement { get; set; }
        public int Score { get; set; }
        public bool IsStrongSuggestion { get; set; }
        public PrinterDiagnosticInfo Diagnostic { get; set; }
        /// <summary>
        /// Shows text only for strong suggestions; other candidates show an empty string.
        /// </summary>
        public string SuggestionDisplay { get { return IsStrongSuggestion ? "Suggested match" : String.Empty; } }
        public bool IsEligible { get; set; }
        public string EligibilityReason { get; set; }
    }

    public sealed class PrinterReconnectService
    {
        /// <summary>
        /// Matches a trailing "(redirected N)" suffix in any letter case, with the whitespace
        /// around it.
        /// </summary>
        private static readonly Regex RedirectedSuffix = new Regex(@"\s*\(redirected\s+\d+\)\s*$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        public static string NormalizeQueueName(string queueName)
        {
            // Null is treated as empty. For example, "Label Printer (redirected 12)" becomes
            // "Label Printer".
            return RedirectedSuffix.Replace((queueName ?? String.Empty).Trim(), String.Empty).Trim();
        }

        /// <summary>
        /// Blank and duplicate names (compared case-insensitively) are skipped, as are queues whose
        /// inspection throws or reports them not installed. Ineligible queues are still listed,
        /// along with their blocking reason.
        /// </summary>
        public IList<PrinterReconnectCandidate> FindCandidates(PrinterConfiguration saved, IEnumerable<string> installed, IPrinterInspector inspector)
        {
            if (saved == null) throw new ArgumentNullException("saved");
            if (inspector == null) throw new ArgumentNullException("inspector");

            string savedNormalized = NormalizeQueueName(saved.WindowsPrinterName);
            List<PrinterReconnectCandidate> candidates = new List<PrinterReconnectCandidate>();
            foreach (string name in (installed ?? Enumerable.Empty<string>()).Where(x => !String.IsNullOrWhiteSpace(x)).Distinct(StringComparer.OrdinalIgnoreCase))
            {
                PrinterDiagnosticInfo diagnostic;
                try { diagnostic = inspector.Inspect(name); }
                catch { continue; }
                if (diagnostic == null || !diagnostic.IsInstalled) continue;

                PrinterQueueCompatibility compatibility = PrinterQueueCompatibilityPolicy.Classify(name, diagnostic.DriverName);
                int score = 0;
                string normalized = NormalizeQueueName(name);
                // An exact name match also matches after normalizing, so it scores 1600 before the
                // other bonuses.
                if (String.Equals(saved.WindowsPrinterName, name, StringComparison.OrdinalIgnoreCase)) score += 1000;
                if (String.Equals(savedNormalized, normalized, StringComparison.OrdinalIgnoreCase)) score += 600;
                if (compatibility == PrinterQueueCompatibility.RawPassthrough && PrinterQueueCompatibilityPolicy.IsSupportedRawPhysicalDpi(saved.Dpi)) score += 150;
                if (compatibility == PrinterQueueCompatibility.OptionControlledDriver && PrinterQueueCompatibilityPolicy.IsSupportedRawPhysicalDpi(saved.Dpi)) score += 100;
                // Example: saved "Shipping Label (redirected 2)" against a raw passthrough queue
                // "Shipping Label" with a supported DPI scores 600 + 150 + 20 (two shared words) =
                // 770. That clears the 700 needed for a strong suggestion, provided nothing blocks
                // it.
                score += NameSimilarity(savedNormalized, normalized);
                string reason = PrinterQueueCompatibilityPolicy.BlockingReason(compatibility, saved.Dpi);
                candidates.Add(new PrinterReconnectCandidate { QueueName = name, Compatibility = compatibility, Diagnostic = diagnostic, Score = score, IsStrongSuggestion = score >= 700 && String.IsNullOrEmpty(reason), IsEligible = String.IsNullOrEmpty(reason), EligibilityReason = String.IsNullOrEmpty(reason) ? "Eligible after operator selection" : reason, DpiRequirement = compatibility == PrinterQueueCompatibility.RawPassthrough ? "Uses saved manual " + saved.Dpi.ToString() + " DPI" : compatibility == PrinterQueueCompatibility.OptionControlledDriver ? "Windows detection required" : "Not eligible" });
            }
            // Highest score comes first; ties are ordered by queue name, ignoring case.
            return candidates.OrderByDescending(x => x.Score).ThenBy(x => x.QueueName, StringComparer.OrdinalIgnoreCase).ToList();
        }

        /// <summary>
        /// The queue is inspected again because the candidate list may be stale. A new
        /// configuration is returned that copies every saved field except the queue name, and the
        /// saved object is left unchanged.
        /// </summary>
        public PrinterConfiguration Confirm(PrinterConfiguration saved, PrinterReconnectCandidate candidate, IPrinterInspector inspector)
        {
            if (saved == null) throw new ArgumentNullException("saved");
            if (candidate == null) throw new InvalidOperationException("Select a current Windows printer queue.");
            PrinterDiagnosticInfo diagnostic = inspector.Inspect(candidate.QueueName);
            if (diagnostic == null || !diagnostic.IsInstalled) throw new InvalidOperationException("The selected Windows printer queue is no longer available. Refresh the queue list and try again.");
            // The blocking check is repeated against the fresh driver name rather than trusting
            // the candidate's stored reason.
            string reason = PrinterQueueCompatibilityPolicy.BlockingReason(PrinterQueueCompatibilityPolicy.Classify(candidate.QueueName, diagnostic.DriverName), saved.Dpi);
            if (!String.IsNullOrWhiteSpace(reason)) throw new InvalidOperationException(reason);
            return new PrinterConfiguration
            {
                Id = saved.Id,
                FriendlyName = saved.FriendlyName,
                WindowsPrinterName = candidate.QueueName,
                PrinterType = saved.PrinterType,
                Dpi = saved.Dpi,
                LabelWidthInches = saved.LabelWidthInches,
                LabelHeightInches = saved.LabelHeightInches,
                Active = saved.Active,
                IsDefault = saved.IsDefault,
                IpAddress = saved.IpAddress,
                Port = saved.Port
            };
        }

        /// <summary>
        /// Upper-cases both names, splits them on non-word characters, drops one-character tokens
        /// and duplicates, then scores 10 per shared token. "LABEL PRINTER 2" against
        /// "LABEL-PRINTER" scores 20, since "2" is dropped.
        /// </summary>
        private static int NameSimilarity(string left, string right)
        {
            if (String.IsNullOrWhiteSpace(left) || String.IsNullOrWhiteSpace(right)) return 0;
            var a = Regex.Split(left.ToUpperInvariant(), @"\W+").Where(x => x.Length > 1).Distinct().ToArray();
            var b = Regex.Split(right.ToUpperInvariant(), @"\W+").Where(x => x.Length > 1).Distinct().ToArray();
            return a.Intersect(b).Count() * 10;
        }
    }

    public static class PrinterSelectionPolicy
    {
        /// <summary>
        /// Returns null for a null or empty list. For example, with printers 1 and 2 (where 2 is
        /// the default) and selectedId 1: preferring the default picks 2, otherwise 1 is picked. An
        /// unknown id falls back to the default, then to the first printer.
        /// </summary>
        public static PrinterConfiguration Select(IList<PrinterConfiguration> activePrinters, long selectedId, bool preferApplicationDefault)
        {
            if (activePrinters == null || activePrinters.Count == 0) return null;
            PrinterConfiguration defaultPrinter = activePrinters.FirstOrDefault(x => x.IsDefault);
            if (preferApplicationDefault) return defaultPrinter ?? activePrinters.FirstOrDefault();
            return activePrinters.FirstOrDefault(x => x.Id == selectedId) ?? defaultPrinter ?? activePrinters.FirstOrDefault();
        }
    }
    public static class PrinterStatusMessages
    {
        public const string InspectionUnavailable = "Printer status is unavailable. Verify that the Windows printer queue exists and is accessible.";
        public const string PrintingBlockedByInspection = "Printing was not attempted because printer status is unavailable. Verify that the Windows printer queue exists and is accessible.";

        /// <summary>
        /// Flags are checked before the text: not installed, then paused, then offline. Text
        /// containing "unknown", "unavailable" or "stopped" wins over "printing" or "ready", and
        /// text with no recognised word reports Unavailable.
        /// </summary>
        public static string Status(PrinterDiagnosticInfo info)
        {
            if (info == null) return "Unavailable";
            if (!info.IsInstalled) return "Queue unavailable — reconnect required";
            if (info.IsPaused) return "Paused";
            if (info.IsOffline) return "Offline";
            if (String.IsNullOrWhiteSpace(info.StatusText) || info.StatusText.IndexOf("unknown", StringComparison.OrdinalIgnoreCase) >= 0 || info.StatusText.IndexOf("unavailable", StringComparison.OrdinalIgnoreCase) >= 0) return "Unavailable";
            if (info.StatusText.IndexOf("stopped", StringComparison.OrdinalIgnoreCase) >= 0) return "Unavailable";
            if (info.StatusText.IndexOf("printing", StringComparison.OrdinalIgnoreCase) >= 0) return "Printing";
            if (info.StatusText.IndexOf("warming", StringComparison.OrdinalIgnoreCase) >= 0) return "Warming up";
            return info.StatusText.IndexOf("ready", StringComparison.OrdinalIgnoreCase) >= 0 ? "Ready" : "Unavailable";
        }
    }

    public static class PrintSafetyPolicy
    {
        /// <summary>
        /// With these defaults, 100 copies need no confirmation, 101 to 500 need standard
        /// confirmation, and 501 or more are critical.
        /// </summary>
        public const int DefaultStandardThreshold = 101;
        public const int DefaultCriticalThreshold = 501;

        /// <summary>
        /// The standard threshold must be at least 2 and the critical threshold must be above it.
        /// Zero or negative quantities fall through to None.
        /// </summary>
        public static PrintConfirmationLevel GetConfirmationLevel(int quantity, int standardThreshold, int criticalThreshold)
        {
            if (standardThreshold < 2) throw new ArgumentOutOfRangeException("standardThreshold");
            if (criticalThreshold <= standardThreshold) throw new ArgumentException("Critical threshold must be greater than the standard threshold.", "criticalThreshold");
            if (quantity >= criticalThreshold) return PrintConfirmationLevel.Critical;
            return quantity >= standardThreshold ? PrintConfirmationLevel.Standard : PrintConfirmationLevel.None;
        }
    }
    public sealed class RepositoryProductDataProvider : IProductDataProvider
    {
        private readonly IApplicationRepository _repository;
        public RepositoryProductDataProvider(IApplicationRepository repository) { _repository = repository; }
        /// <summary>
        /// Passes false to the repository query and returns its list as is.
        /// </summary>
        public IList<ProductConfiguration> GetActiveProductConfigurations() { return _repository.GetProductConfigurations(false); }
    }
}
