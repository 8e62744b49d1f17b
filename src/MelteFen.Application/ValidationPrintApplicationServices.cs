/*
 * Runs the path that prints one non-production validation label for a known Harmonized sample. It
 * also holds the license rules for production output and for previews made under an expired
 * license. HarmonizedValidationPrintService.EvaluateReadiness checks the license gate, the
 * request, the stored printer configuration and the live Windows queue. PrintOne repeats that
 * check, then takes the coordinator with no wait and checks the license again. It commits a
 * pending audit event, sends the raw ZPL, and updates the event with the outcome.
 * LabelOutputLicensePolicy refuses production output unless printing is allowed and not expired,
 * and it inserts a marked overlay into preview ZPL when the license has expired.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using MelteFen.Domain;
using MelteFen.Infrastructure;
using MelteFen.Printing;

namespace MelteFen.Application;

/// <summary>
/// Coordinator for Standards &amp; Validation NON-PRODUCTION label prints.
///
/// The service deliberately owns only the narrow workflow needed to prove an
/// exact, known validation ZPL payload against one saved and properly configured
/// Windows/Zebra queue. It does not assume bench correctness: the caller must
/// separately verify the physical label text, size, DPI, and every operator-tested
/// saved printer configuration.
///
/// Invariants enforced here:
/// - only the known explicit renderer identity is accepted;
/// - the request is fixed at one label and the path has no quantity or UI input;
/// - the ZPL must be byte-for-byte derived by the Harmonized renderer and have
///   no preflight errors;
/// - the selected printer must be one of the active saved configurations and its
///   live Windows queue must be installed, not paused, and not offline;
/// - every attempt is committed to the validation-only audit path before submit;
/// - physical confirmation remains Pending after Windows acknowledges submission.
/// </summary>
public sealed class HarmonizedValidationPrintService
{
    /// <summary>
    /// The same object as _applicationRepository, cast to the validation audit contract. The
    /// constructor throws if the repository lacks that contract.
    /// </summary>
    private readonly IValidationPrintEventRepository _repository;
    private readonly IApplicationRepository _applicationRepository;
    private readonly IPrintService _printService;
    private readonly IPrinterInspector _printerInspector;
    private readonly IAuditLogger _logger;
    /// <summary>
    /// Used only to regenerate the known sample's ZPL, so the request's payload can be compared
    /// with it character for character.
    /// </summary>
    private readonly PeldelinHarmonized2024UsRenderer _renderer;
    /// <summary>
    /// Held around each submission so that validation prints go through it one at a time.
    /// </summary>
    private readonly IApplicationOperationCoordinator _coordinator;
    private readonly ILicenseGate _licenseGate;

    /// <summary>
    /// Builds an in-process coordinator and a LicensingService over the same repository. That
    /// repository must also implement ILicensingRepository.
    /// </summary>
    public HarmonizedValidationPrintService(
        IApplicationRepository repository,
        IPrintService printService,
        IPrinterInspector printerInspector,
        IAuditLogger logger)
        : this(repository, printService, printerInspector, logger,
            new InProcessApplicationOperationCoordinator(), CreateLicenseGate(repository))
    {
    }

    public HarmonizedValidationPrintService(
        IApplicationRepository repository,
        IPrintService printService,
        IPrinterInspector printerInspector,
        IAuditLogger logger,
        IApplicationOperationCoordinator coordinator)
        : this(repository, printService, printerInspector, logger, coordinator, CreateLicenseGate(repository))
    {
    }

    public HarmonizedValidationPrintService(
        IApplicationRepository repository,
        IPrintService printService,
        IPrinterInspector printerInspector,
        IAuditLogger logger,
        IApplicationOperationCoordinator coordinator,
        ILicenseGate licenseGate)
    {
        if (repository == null) throw new ArgumentNullException(nameof(repository));
        if (printService == null) throw new ArgumentNullException(nameof(printService));
        if (printerInspector == null) throw new ArgumentNullException(nameof(printerInspector));
        if (logger == null) throw new ArgumentNullException(nameof(logger));

        _applicationRepository = repository;
        // The repository must implement both IApplicationRepository and
        // IValidationPrintEventRepository, or construction fails with ArgumentException.
        _repository = repository as IValidationPrintEventRepository
            ?? throw new ArgumentException(
                "The validation-print service requires a repository with the separate validation audit contract.",
                nameof(repository));
        _printService = printService;
        _printerInspector = printerInspector;
        _logger = logger;
        _coordinator = coordinator ?? throw new ArgumentNullException(nameof(coordinator));
        _renderer = new PeldelinHarmonized2024UsRenderer();
        _licenseGate = licenseGate ?? throw new ArgumentNullException(nameof(licenseGate));
    }

    /// <summary>
    /// Runs in the constructor chain before the main constructor body. A null repository therefore
    /// fails here with ArgumentException, not the ArgumentNullException thrown by the main
    /// constructor. The LicensingService it builds has no owner security policy.
    /// </summary>
    private static ILicenseGate CreateLicenseGate(IApplicationRepository repository)
    {
        var licensing = repository as ILicensingRepository;
        if (!(repository is ILicensingRepository))
        {
            throw new ArgumentException("The application repository must provide licensing persistence.", nameof(repository));
        }

        return new LicensingService(licensing);
    }

    /// <summary>
    /// Filters with the same static checks as a print request: active, queue name, ZPL type, 203
    /// DPI and 4 × 2 inch media. The live queue is not checked here. Default printers come first,
    /// then the rest sorted by friendly name. Null input gives an empty list.
    /// </summary>
    public IList<PrinterConfiguration> GetCompatiblePrinters(IEnumerable<PrinterConfiguration> printers)
    {
        return (printers ?? Enumerable.Empty<PrinterConfiguration>())
            .Where(x => ConfigurationIssue(x) == null)
            .OrderByDescending(x => x.IsDefault)
            .ThenBy(x => x.FriendlyName)
            .ToList();
    }

    public LicenseEvaluation EvaluateLicenseForPrint()
    {
        return _licenseGate.Evaluate(DateTime.UtcNow);
    }

    /// <summary>
    /// The license is checked first, then the request, and the live queue is inspected last, so a
    /// blocked license never touches the printer.
    /// </summary>
    public ValidationPrintReadiness EvaluateReadiness(HarmonizedValidationPrintRequest request)
    {
        var license = _licenseGate.Evaluate(DateTime.UtcNow);
        if (!license.PrintingAllowed) return Blocked(license.Message, null);

        var requestIssue = RequestIssue(request);
        if (requestIssue != null) return Blocked(requestIssue, null);

        PrinterDiagnosticInfo diagnostic;
        // Any inspection exception is logged and turned into a blocked result with no diagnostic,
        // not thrown.
        try { diagnostic = _printerInspector.Inspect(request.Printer.WindowsPrinterName); }
        catch (Exception ex)
        {
            _logger.Error("Harmonized validation print preflight could not inspect the selected Windows printer queue.", ex);
            return Blocked("Printer status is unavailable. Verify that the Windows printer queue exists and is accessible.", null);
        }

        // A null diagnostic counts as not installed. Later blocked results include the diagnostic
        // for display.
        if (diagnostic == null || !diagnostic.IsInstalled)
            return Blocked("The selected Windows printer queue is not installed or available: " + request.Printer.WindowsPrinterName, diagnostic);
        if (diagnostic.IsPaused)
            return Blocked("The selected Windows printer queue is paused.", diagnostic);
        if (diagnostic.IsOffline)
            return Blocked("The selected Windows printer queue is offline.", diagnostic);

        return new ValidationPrintReadiness
        {
            IsReady = true,
            Reason = "Ready — one validation label only.",
            PrinterDiagnostic = diagnostic
        };
    }

    /// <summary>
    /// Revalidates current state and submits exactly one known validation label.
    ///
    /// A separate validation audit record is created and committed before print
    /// submission. The record is finalized to Submitted once Windows returns a
    /// successful spool acknowledgement. If that audit write fails after spooling,
    /// this method does not repeat the print and instead returns an operator-visible
    /// finalization error containing the durable event identifier.
    ///
    /// The caller is responsible for a strictly labeled no-consumables validation
    /// run. This service records submission only; PhysicalConfirmationStatus remains
    /// Pending for later bench verification.
    /// </summary>
    public HarmonizedValidationPrintAttemptResult PrintOne(HarmonizedValidationPrintRequest request)
    {
        // Readiness is evaluated before the coordinator is taken. Inside the lock only the license
        // is checked again; the request and queue checks are not repeated.
        var readiness = EvaluateReadiness(request);
        if (!readiness.IsReady) throw new InvalidOperationException(readiness.Reason);

        // Passes a zero wait to Acquire. The returned handle is disposed when the submission
        // returns or throws.
        using (_coordinator.Acquire("Harmonized validation print submission", TimeSpan.Zero))
        {
            return PrintOneCoordinated(request);
        }
    }

    private HarmonizedValidationPrintAttemptResult PrintOneCoordinated(HarmonizedValidationPrintRequest request)
    {
        var licensePolicyReevaluation = _licenseGate.Evaluate(DateTime.UtcNow);
        if (!licensePolicyReevaluation.PrintingAllowed)
            throw new InvalidOperationException(licensePolicyReevaluation.Message);

        // RequestIssue has already shown that this lookup finds a record, and that zpl equals the
        // renderer's output for it.
        var record = HarmonizedDemoData.Find(request.ValidationSampleId);
        var zpl = request.RenderResult.Zpl;
        // Starts as PendingSubmission with physical confirmation NotRecorded. The hash and
        // preflight text are computed from the exact payload that will be sent.
        var evt = new ValidationPrintEvent
        {
            TimestampUtc = DateTime.UtcNow,
            WindowsUser = Environment.UserName,
            RendererId = "peldelin_harmonized_2024_us",
            RendererVersion = "1",
            ValidationSampleId = record.Id,
            ValidationSampleName = record.DisplayName,
            Quantity = 1,
            PrinterId = request.Printer.Id,
            WindowsPrinterName = request.Printer.WindowsPrinterName,
            Dpi = request.Printer.Dpi,
            LabelWidthInches = request.Printer.LabelWidthInches,
            LabelHeightInches = request.Printer.LabelHeightInches,
            ZplPayload = zpl,
            ZplSha256 = ComputeSha256(zpl),
            PreflightResult = DescribePreflight(request.RenderResult.Preflight),
            VoicePickAuthorityStatus = request.RenderResult.VoicePickEvidence.ResolutionStatus.ToString(),
            ProductionStatus = "ValidationOnly",
            SubmissionStatus = "PendingSubmission",
            PhysicalConfirmationStatus = "NotRecorded",
            Notes = "NON-PRODUCTION physical validation only. Voice Pick algorithm verified; artwork GTIN clarification remains pending and non-blocking.",
        };

        // The attempt is committed before PrintRaw. If this write throws, nothing is printed and
        // the exception reaches the caller.
        evt.Id = _repository.AddValidationPrintEvent(evt);
        _logger.Information(
            "VALIDATION print attempt: event=" + evt.Id + "; renderer=" + evt.RendererId +
            "; sample=" + record.Id + "; queue=" + request.Printer.WindowsPrinterName +
            "; quantity=1; sha256=" + evt.ZplSha256 + ".");

        PrintSubmissionResult submission;
        try
        {
            submission = _printService.PrintRaw(
                request.Printer.WindowsPrinterName,
                "PELDELIN Tag Print - VALIDATION ONLY - " + record.Id,
                zpl);

            // A null or unsubmitted result is turned into an exception, so one catch block handles
            // both rejection and failure.
            if (submission == null || !submission.Submitted)
                throw new InvalidOperationException("Windows did not confirm submission of the validation label.");
        }
        catch (Exception ex)
        {
            // Marks the event Failed. If that update also fails, the audit error is logged and
            // appended to the event's message, but the returned ErrorMessage carries only the
            // print error.
            evt.SubmissionStatus = "Failed";
            evt.ErrorMessage = ex.Message;
            evt.PhysicalConfirmationStatus = "NotRecorded";
            try
            {
                _repository.UpdateValidationPrintEvent(evt);
            }
            catch (Exception auditEx)
            {
                _logger.Error("VALIDATION print event " + evt.Id + " failed before submission and its failure status could not be finalized.", auditEx);
                evt.ErrorMessage = ex.Message + " Audit finalization also failed: " + auditEx.Message;
            }

            _logger.Error("VALIDATION print failed: event=" + evt.Id + "; sample=" + record.Id + "; queue=" + request.Printer.WindowsPrinterName + ".", ex);
            return new HarmonizedValidationPrintAttemptResult
            {
                ValidationPrintEventId = evt.Id,
                Submitted = false,
                PrinterQueue = request.Printer.WindowsPrinterName,
                ZplSha256 = evt.ZplSha256,
                ErrorMessage = ex.Message,
                PhysicalConfirmationStatus = evt.PhysicalConfirmationStatus,
            };
        }

        // Set only after Windows confirms the spool. Physical confirmation moves to Pending for a
        // later bench check.
        evt.SubmissionStatus = "Submitted";
        evt.WindowsSpoolJobId = submission.WindowsSpoolJobId;
        evt.PhysicalConfirmationStatus = "Pending";
        evt.ErrorMessage = null;
        string finalizationError = null;
        try
        {
            // A failed update does not undo the submission. The result still reports Submitted =
            // true and carries a message that names the event id, so the label is not sent again.
            _repository.UpdateValidationPrintEvent(evt);
        }
        catch (Exception ex)
        {
            finalizationError = "The validation label was submitted, but audit event " + evt.Id +
                " could not be finalized. Do not submit it again until the audit is reviewed.";
            _logger.Error(finalizationError, ex);
        }

        _logger.Information(
            "VALIDATION print submitted: event=" + evt.Id + "; queue=" + request.Printer.WindowsPrinterName +
            "; jobId=" + (submission.WindowsSpoolJobId.HasValue ? submission.WindowsSpoolJobId.Value.ToString() : "unavailable") +
            "; physicalConfirmation=Pending.");

        // PrinterQueue comes from the submission result, not from the request.
        return new HarmonizedValidationPrintAttemptResult
        {
            ValidationPrintEventId = evt.Id,
            Submitted = true,
            WindowsSpoolJobId = submission.WindowsSpoolJobId,
            PrinterQueue = submission.PrinterQueue,
            ZplSha256 = evt.ZplSha256,
            ErrorMessage = finalizationError,
            PhysicalConfirmationStatus = evt.PhysicalConfirmationStatus,
        };
    }

    /// <summary>
    /// Returns the first problem found, or null when the request passes. The printer is checked
    /// twice: the request's copy with static rules, then the stored copy fetched by Id, which must
    /// still pass those rules and match the request field by field. Last, the sample is rendered
    /// again at quantity 1 and must match the submitted ZPL exactly.
    /// </summary>
    private string RequestIssue(HarmonizedValidationPrintRequest request)
    {
        if (request == null) return "A Standards & Validation print request is required.";
        if (!string.Equals(request.RendererId, "peldelin_harmonized_2024_us", StringComparison.Ordinal))
            return "Validation printing accepts only renderer peldelin_harmonized_2024_us.";
        if (request.Quantity != 1)
            return "Validation printing is hard-limited to exactly one label per submission.";

        var record = HarmonizedDemoData.Find(request.ValidationSampleId);
        if (record == null) return "Select a known Harmonized validation sample.";

        if (request.RenderResult == null || string.IsNullOrWhiteSpace(request.RenderResult.Zpl))
            return "Validate the selected sample and generate its exact validation ZPL first.";
        if (request.RenderResult.Preflight == null || request.RenderResult.Preflight.HasErrors)
            return "The selected validation sample has one or more preflight ERROR conditions.";

        var configIssue = ConfigurationIssue(request.Printer);
        if (configIssue != null) return configIssue;
        // An Id of zero or less means the configuration was never saved.
        if (request.Printer.Id <= 0)
            return "The selected printer is not a saved PELDELIN Tag Print configuration.";

        PrinterConfiguration current;
        try { current = _applicationRepository.GetPrinter(request.Printer.Id); }
        catch (Exception ex) { return "The saved printer configuration could not be confirmed: " + ex.Message; }

        if (current == null) return "The selected printer configuration no longer exists. Refresh the configured printer list.";
        configIssue = ConfigurationIssue(current);
        if (configIssue != null) return configIssue;
        if (!SameConfiguration(current, request.Printer))
            return "The selected printer configuration changed. Refresh the configured printer list before validation printing.";

        HarmonizedRenderResult exact;
        try { exact = _renderer.RenderValidation(record.Model, 1); }
        catch (Exception ex) { return "The known validation sample could not be verified: " + ex.Message; }

        if (!string.Equals(exact.Zpl, request.RenderResult.Zpl, StringComparison.Ordinal))
            return "The current ZPL does not exactly match the selected known validation sample. Validate the sample again before printing.";

        // Checked after the ZPL match, so even a matching payload is refused if it is flagged
        // production-printable.
        if (request.RenderResult.ProductionPrintable)
            return "A production-printable result cannot enter the validation-only print path.";

        return null;
    }

    private static string ConfigurationIssue(PrinterConfiguration printer)
    {
        if (printer == null) return "Select an active configured validation printer.";
        if (!printer.Active) return "The selected printer configuration is inactive.";
        if (string.IsNullOrWhiteSpace(printer.WindowsPrinterName)) return "The selected printer has no Windows queue name.";
        // Any type containing "ZPL" in any letter case passes, for example "Zebra zpl".
        if (string.IsNullOrWhiteSpace(printer.PrinterType) || printer.PrinterType.IndexOf("ZPL", StringComparison.OrdinalIgnoreCase) < 0)
            return "The selected printer is not configured for ZPL output.";
        if (printer.Dpi != 203) return "The selected printer must be configured for 203 DPI.";
        // A tolerance of 0.01 inch applies. Example: a width of 4.005 passes (difference 0.005),
        // while 4.02 fails (difference 0.02).
        if (Math.Abs(printer.LabelWidthInches - 4.00m) > 0.01m || Math.Abs(printer.LabelHeightInches - 2.00m) > 0.01m)
            return "The selected printer must be configured for 4.00 × 2.00 inch validation media.";
        return null;
    }

    private static ValidationPrintReadiness Blocked(string reason, PrinterDiagnosticInfo diagnostic)
    {
        return new ValidationPrintReadiness
        {
            IsReady = false,
            Reason = reason,
            PrinterDiagnostic = diagnostic
        };
    }

    /// <summary>
    /// Uses ordinal string comparison. FriendlyName and IsDefault are not compared, so changing
    /// only those still counts as the same configuration.
    /// </summary>
    private static bool SameConfiguration(PrinterConfiguration first, PrinterConfiguration second)
    {
        return first != null
            && second != null
            && first.Id == second.Id
            && string.Equals(first.WindowsPrinterName, second.WindowsPrinterName, StringComparison.Ordinal)
            && string.Equals(first.PrinterType, second.PrinterType, StringComparison.Ordinal)
            && first.Dpi == second.Dpi
            && first.LabelWidthInches == second.LabelWidthInches
            && first.LabelHeightInches == second.LabelHeightInches
            && first.Active == second.Active;
    }

    /// <summary>
    /// Example: one Error issue with code A and one Warning issue with code B give "Outcome=…;
    /// Errors=1; Warnings=1; Codes=A,B". The Codes part is left out when there are no issues.
    /// </summary>
    private static string DescribePreflight(PreflightResult result)
    {
        if (result == null) return "ERROR: preflight result unavailable";
        var errors = result.Issues.Count(x => x.Severity == PreflightSeverity.Error);
        var warnings = result.Issues.Count(x => x.Severity == PreflightSeverity.Warning);
        var codes = string.Join(",", result.Issues.Select(x => x.Code).ToArray());
        return "Outcome=" + result.Outcome + "; Errors=" + errors + "; Warnings=" + warnings + (codes.Length == 0 ? string.Empty : "; Codes=" + codes);
    }

    /// <summary>
    /// Hashes the ASCII bytes, so any non-ASCII character is encoded as '?' before hashing. Null is
    /// hashed as an empty string. The result is 64 lowercase hex characters.
    /// </summary>
    public static string ComputeSha256(string zpl)
    {
        using (var sha = SHA256.Create())
        {
            var bytes = sha.ComputeHash(Encoding.ASCII.GetBytes(zpl ?? string.Empty));
            return BitConverter.ToString(bytes).Replace("-", string.Empty).ToLowerInvariant();
        }
    }
}

/// <summary>
/// Blocks production label output without a valid license and marks previews
/// produced under an expired license.
/// </summary>
public static class LabelOutputLicensePolicy
{
    public const string ExpiredPreviewMarker = "PELDELIN_LICENSE_EXPIRED_PREVIEW_ONLY";

    /// <summary>
    /// A null evaluation, a denied one or an expired one throws. The message uses the evaluation's
    /// own text when there is one.
    /// </summary>
    public static void RequireProductionOutput(LicenseEvaluation license)
    {
        if (license == null || !license.PrintingAllowed || license.Expired)
        {
            throw new InvalidOperationException("Production label output is blocked. "
                + (license == null ? "License status could not be verified." : license.Message));
        }
    }

    public static void RequireProductionOutput(ILicenseGate gate)
    {
        if (gate == null) throw new ArgumentNullException(nameof(gate));
        RequireProductionOutput(gate.Evaluate(DateTime.UtcNow));
    }

    /// <summary>
    /// Returns zpl unchanged unless the license is expired and the text is non-empty. Text that
    /// already contains the marker is also returned unchanged, so repeated calls add the overlay
    /// only once.
    /// </summary>
    public static string ProtectPreviewZpl(string zpl, LicenseEvaluation license)
    {
        if (license == null || !license.Expired || string.IsNullOrEmpty(zpl)) return zpl;
        if (zpl.IndexOf(ExpiredPreviewMarker, StringComparison.Ordinal) >= 0) return zpl;

        var end = zpl.LastIndexOf("^XZ", StringComparison.Ordinal);
        // Without a closing ^XZ there is no place to insert the overlay, so the preview is
        // refused.
        if (end < 0) throw new InvalidOperationException("The preview label format is incomplete.");

        // ^FX is a ZPL comment command. It carries the marker that the check above looks for.
        var overlay = new StringBuilder("^FX" + ExpiredPreviewMarker + "^FS\n");
        overlay.Append("^FO320,0^GB24,406,24,W^FS\n^FO570,0^GB24,406,24,W^FS\n");
        foreach (var y in new[] { 32, 144, 256, 368 })
        {
            overlay.Append("^FO28,").Append(y).Append("^A0N,27,22^FDLICENSE EXPIRED - PREVIEW ONLY^FS\n");
        }

        // Inserted just before the last ^XZ, so the boxes and the four warning lines print inside
        // the final label format.
        return zpl.Insert(end, overlay.ToString());
    }
}
