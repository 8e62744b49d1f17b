/*
 * Validates, previews, renders and prints product labels, and gates every output on a license
 * evaluation that fails closed. A request first passes label-data checks: that a reprint still
 * matches its original job, that the pack and product are usable, that the template is production
 * printable, and the voice pick, text overflow and harmonized readiness checks. Printer preflight
 * follows, then a label model is built and rendered either through the template catalog or, for
 * the single harmonized template id, through a dedicated adapter and renderer. The ZPL print path
 * takes an exclusive operation lock with no wait, rechecks the queue, rejects near-identical
 * recent jobs, writes an audit record in Submitting status, rechecks the license, spools raw ZPL
 * and then marks the record Printed or Failed. The Windows/PDF path renders a PDF and writes
 * history only after Windows accepts the submission, while historical reprints reuse stored ZPL or
 * PDF payloads that must match the original job exactly.
 */
namespace MelteFen.Application;

using MelteFen.Domain;
using MelteFen.Printing;

/// <summary>
/// All fields are assigned once in the constructor, and the helper services built there are shared
/// by every call on an instance.
/// </summary>
public sealed class PrintWorkflowService
{
    private readonly IApplicationRepository _repository;
    private readonly ILabelTemplateCatalog _templates;
    private readonly IPrintService _printService;
    private readonly ValidationService _validation;
    private readonly IAuditLogger _logger;
    private readonly IApplicationOperationCoordinator _coordinator;
    /// <summary>
    /// When this is null, every queue inspection below is skipped, so checks rely only on
    /// ValidationService and the audit record gets an Unknown print method and no driver name.
    /// </summary>
    private readonly IPrinterInspector? _printerInspector;
    private readonly BuyerProfileCatalog _profiles;
    private readonly HarmonizedProductionAdapter _harmonizedAdapter;
    private readonly HarmonizedProductionReadinessService _harmonizedReadiness;
    private readonly PeldelinHarmonized2024UsRenderer _harmonizedRenderer;
    private readonly VoicePickPolicyService _voicePickPolicy;
    private readonly OptionalJobDetailsService _optionalJobDetails;
    private readonly ILicenseGate _licenseGate;
    private readonly IPdfLabelRenderer _pdfRenderer;
    private readonly IGraphicalPrintService _graphicalPrintService;

    /// <summary>
    /// Uses an in-process coordinator, no printer inspector and a licensing service built from the
    /// repository, so the repository must also implement ILicensingRepository or construction
    /// throws.
    /// </summary>
    public PrintWorkflowService(IApplicationRepository repository, ILabelTemplateCatalog templates, IPrintService printService, ValidationService validation, IAuditLogger logger)
        : this(repository, templates, printService, validation, logger, new Infrastructure.InProcessApplicationOperationCoordinator(), null, CreateLicenseGate(repository)) { }

    public PrintWorkflowService(IApplicationRepository repository, ILabelTemplateCatalog templates, IPrintService printService, ValidationService validation, IAuditLogger logger, IApplicationOperationCoordinator coordinator, IPrinterInspector? printerInspector)
        : this(repository, templates, printService, validation, logger, coordinator, printerInspector, CreateLicenseGate(repository))
    {
    }

    /// <summary>
    /// Passes null for the PDF renderer and the graphical print service, so the main constructor
    /// substitutes its defaults for both.
    /// </summary>
    public PrintWorkflowService(IApplicationRepository repository, ILabelTemplateCatalog templates, IPrintService printService, ValidationService validation, IAuditLogger logger, IApplicationOperationCoordinator coordinator, IPrinterInspector? printerInspector, ILicenseGate licenseGate)
        : this(repository, templates, printService, validation, logger, coordinator, printerInspector, licenseGate, null, null)
    {
    }

    /// <summary>
    /// Only coordinator and licenseGate are null-checked here. A null PDF renderer becomes
    /// ZplPdfRenderer and a null graphical service becomes UnavailableGraphicalPrintService, while
    /// the other dependencies are stored as given.
    /// </summary>
    public PrintWorkflowService(IApplicationRepository repository, ILabelTemplateCatalog templates, IPrintService printService, ValidationService validation, IAuditLogger logger, IApplicationOperationCoordinator coordinator, IPrinterInspector? printerInspector, ILicenseGate licenseGate, IPdfLabelRenderer? pdfRenderer, IGraphicalPrintService? graphicalPrintService)
    {
        _repository = repository;
        _templates = templates;
        _printService = printService;
        _validation = validation;
        _logger = logger;
        _coordinator = coordinator ?? throw new ArgumentNullException(nameof(coordinator));
        _printerInspector = printerInspector;
        // These helpers are constructed here rather than injected, so each service instance owns
        // its own copies.
        _profiles = new BuyerProfileCatalog();
        _harmonizedAdapter = new HarmonizedProductionAdapter();
        _harmonizedReadiness = new HarmonizedProductionReadinessService();
        _harmonizedRenderer = new PeldelinHarmonized2024UsRenderer();
        _voicePickPolicy = new VoicePickPolicyService();
        _optionalJobDetails = new OptionalJobDetailsService();
        _licenseGate = licenseGate ?? throw new ArgumentNullException(nameof(licenseGate));
        _pdfRenderer = pdfRenderer ?? new ZplPdfRenderer();
        _graphicalPrintService = graphicalPrintService ?? new Infrastructure.UnavailableGraphicalPrintService();
    }

    /// <summary>
    /// The shorter constructors call this. It requires the repository to also provide licensing
    /// persistence, which it wraps in a LicensingService.
    /// </summary>
    private static ILicenseGate CreateLicenseGate(IApplicationRepository repository)
    {
        if (repository is not ILicensingRepository licensingRepository)
        {
            throw new ArgumentException("The application repository must provide licensing persistence.", nameof(repository));
        }
        return new LicensingService(licensingRepository);
    }

    public LicenseEvaluation EvaluateLicenseForPrint()
    {
        try
        {
            // Evaluates against the current UTC time, so repeated calls can give different
            // answers; the print paths call this again at each boundary.
            return _licenseGate.Evaluate(DateTime.UtcNow);
        }
        catch (Exception exception)
        {
            // Fail closed. A local licensing database lock, missing integrity row,
            // or corrupt issuance ledger cannot be allowed to bypass protection.
            _logger.Error("New printing was blocked because licensing status could not be verified.", exception);
            return new LicenseEvaluation
            {
                PrintingAllowed = false,
                Status = "License Verification Unavailable",
                Message = "New printing is blocked because licensing status could not be verified."
            };
        }
    }

    /// <summary>
    /// Gives the full ZPL preflight: label-data errors first, then printer and spool errors
    /// appended without repeating messages that are already listed.
    /// </summary>
    public ValidationResult Validate(PrintRequest request)
    {
        var result = ValidateLabelData(request);
        AppendErrors(result, ValidatePrinterAndSpool(request));
        return result;
    }

    /// <summary>
    /// If scoping the request for validation throws InvalidOperationException, only that message is
    /// returned. Every later stage turns its exceptions into error messages, so the caller sees all
    /// blocking issues at once.
    /// </summary>
    public ValidationResult ValidateLabelData(PrintRequest request)
    {
        PrintRequest scopedRequest;
        try { scopedRequest = JobUpcOverrideService.ForValidation(request); }
        catch (InvalidOperationException exception) { return new ValidationResult { Errors = { exception.Message } }; }
        // Base validation runs on the request returned by JobUpcOverrideService, while the checks
        // below use the request as passed in.
        var result = _validation.ValidateLabelData(scopedRequest);
        // The checks below dereference request, so a null request gets only what ValidationService
        // reports.
        if (request is not null)
        {
            // For reprints, confirms that the request still matches the stored original job before
            // any template or rendering check runs.
            try { EnsureHistoricalAutomaticValues(request); }
            catch (InvalidOperationException exception) { result.Errors.Add(exception.Message); }
            AppendLifecycleErrors(result, request);
            try
            {
                if (!string.IsNullOrWhiteSpace(request.TemplateId))
                {
                    var template = _templates.ResolveMetadata(request.TemplateId);
                    // The profile decides production availability. A profile that is not
                    // production printable adds an error, but the remaining checks still run.
                    var profile = _profiles.ResolveTemplateProfileForTemplate(template.TemplateId);
                    if (!profile.IsProductionPrintable)
                    {
                        result.Errors.Add($"{profile.DisplayName} is {profile.ProductionAvailability}. Normal production printing is blocked; use its explicit validation preview/export workflow.");
                    }

                    if (request.ProductConfiguration is not null && template.SupportsVoicePick)
                    {
                        // Validate the same automatic value the renderer will use, including
                        // historical substitutions. Completed jobs are immutable and never
                        // accept replacement Lot or GTIN input.
                        try
                        {
                            // Only a thrown exception matters here, because the resolved value is
                            // discarded. An unset pack date is passed as null rather than as
                            // DateTime.MinValue.
                            _voicePickPolicy.Resolve(
                                template.TemplateId,
                                supported: true,
                                storedOverride: request.ProductConfiguration.VoicePickCode,
                                gtin: request.ProductConfiguration.Gtin,
                                lotNumber: request.LotNumber,
                                packDate: request.PackDate == DateTime.MinValue ? null : request.PackDate.Date);
                        }
                        catch (Exception exception)
                        {
                            // Skips a message that is already listed, since an earlier stage may
                            // have raised the same one.
                            if (!result.Errors.Contains(exception.Message)) { result.Errors.Add(exception.Message); }
                        }
                    }

                    // Overflow checking applies only to non-harmonized templates; harmonized jobs
                    // get the readiness check below instead. If Pack Date is missing,
                    // CreateLabelModel throws, and the outer catch reports that message like any
                    // other.
                    if (request.ProductConfiguration is not null && !IsHarmonized(template.TemplateId))
                    {
                        var model = CreateLabelModel(request);
                        var layout = _templates.ResolveLayout(template.TemplateId);
                        foreach (var error in new RetailerTemplateTextOverflowValidator().Validate(template.TemplateId, layout, model)) { result.Errors.Add(error); }
                    }
                }
            }
            catch (Exception exception) { result.Errors.Add(exception.Message); }
            // This sits outside the template try block, so it still runs when template resolution
            // failed. Only Blocker severity issues become errors, and other severities are ignored
            // here.
            if (IsHarmonized(request.TemplateId) && request.ProductConfiguration is not null)
            {
                try
                {
                    var model = CreateLabelModel(request);
                    foreach (var issue in EvaluateHarmonizedJob(model).Issues.Where(x => x.Severity == HarmonizedReadinessIssueSeverity.Blocker)) { result.Errors.Add(issue.Message); }
                }
                catch (Exception exception) { result.Errors.Add(exception.Message); }
            }
        }
        return result;
    }

    private void AppendLifecycleErrors(ValidationResult result, PrintRequest request)
    {
        // Checks that the selected pack and its product can still be used for new prints. A
        // request with no pack, or a pack with no positive Id, skips all of these checks.
        if (request.ProductConfiguration is null || request.ProductConfiguration.Id <= 0) { return; }

        // A completed historical pack always uses its immutable immediate source.
        // Do not require the current pack record to remain present or visible.
        if (request.OriginalPrintJobId.HasValue &&
            (!string.IsNullOrWhiteSpace(request.OriginalZplPayload) ||
             (request.OriginalPdfPayload is { Length: > 0 })))
        {
            return;
        }

        // Reads the stored pack again instead of trusting the copy carried in the request, so the
        // ownership and active flags reflect current data.
        var current = _repository.GetProductConfiguration(request.ProductConfiguration.Id);
        if (current is null)
        {
            result.Errors.Add("The selected pack no longer exists. Refresh Product and Pack selections before printing.");
            return;
        }

        // A blank selected company skips the ownership comparison. The comparison is ordinal, so
        // ids that differ only in letter case count as different.
        if (!string.IsNullOrWhiteSpace(request.SelectedLicensedCompanyId) &&
            !string.Equals(request.SelectedLicensedCompanyId, current.LicensedCompanyId, StringComparison.Ordinal))
        {
            result.Errors.Add("The selected Product or Pack does not belong to the selected licensed company. Refresh the Company, Product, and Pack selections.");
        }

        // Inactive products are included so a deactivated product gets the inactive message rather
        // than the not-found one. The product checks form one chain that reports only the first
        // failure, while the pack's active flag is checked on its own.
        var product = _repository.GetProducts(includeInactive: true).FirstOrDefault(x => x.Id == current.ProductId);
        if (product is null)
        {
            result.Errors.Add("The selected product no longer exists. Refresh Product and Pack selections before printing.");
        }
        else if (!product.Active)
        {
            result.Errors.Add("The selected product is inactive and is not available for new prints. Select an active product.");
        }
        else if (string.IsNullOrWhiteSpace(product.LicensedCompanyId))
        {
            result.Errors.Add("The selected product is not assigned to a licensed company. Assign ownership before printing.");
        }
        else if (!product.LicensedCompanyActive || product.LicensedCompanySlotReleased)
        {
            result.Errors.Add("The selected product's licensed company is not available for new prints.");
        }

        if (!current.Active)
        {
            result.Errors.Add("The selected pack is inactive and is not available for new prints. Select an active pack.");
        }
    }

    /// <summary>
    /// Printer preflight for the ZPL path. Queue inspection runs only when the base checks passed
    /// and an inspector is configured.
    /// </summary>
    public ValidationResult ValidatePrinterAndSpool(PrintRequest request)
    {
        var result = _validation.ValidatePrinterAndSpool(request);
        // This error makes result invalid, so the queue inspection below is also skipped when the
        // delivery type is wrong.
        if (request is not null && request.Printer is not null && PrinterDeliveryTypes.Normalize(request.Printer.PrinterType) != "DirectZplWindowsQueue")
        {
            result.Errors.Add("The selected profile is not configured for Direct ZPL — Windows Queue.");
        }
        if (request is not null && result.IsValid && _printerInspector is not null)
        {
            try
            {
                var diagnostic = _printerInspector.Inspect(request.Printer.WindowsPrinterName);
                // A missing diagnostic counts as not installed. Not installed, paused and offline
                // are reported one at a time, in that order of priority.
                if (diagnostic is null || !diagnostic.IsInstalled) { result.Errors.Add("Configured printer queue is unavailable. Reconnect it from Printers."); }
                else if (diagnostic.IsPaused) { result.Errors.Add("The selected Windows printer queue is paused."); }
                else if (diagnostic.IsOffline) { result.Errors.Add("The selected Windows printer queue is offline."); }
                if (diagnostic is not null && diagnostic.IsInstalled)
                {
                    // Driver compatibility is checked even when the queue is paused or offline, so
                    // both problems can be reported together.
                    var compatibility = PrinterQueueCompatibilityPolicy.Classify(request.Printer.WindowsPrinterName, diagnostic.DriverName);
                    var blocking = PrinterQueueCompatibilityPolicy.BlockingReason(compatibility, request.Printer.Dpi);
                    if (!string.IsNullOrWhiteSpace(blocking)) { result.Errors.Add(blocking); }
                }

                if (!string.IsNullOrWhiteSpace(request.TemplateId))
                {
                    var template = _templates.ResolveMetadata(request.TemplateId);
                    // A template Dpi of zero or less sets no requirement. Example: a 203 DPI
                    // profile with a 300 DPI template adds an error, while a template with Dpi 0
                    // accepts either profile.
                    if (template.Dpi > 0 && request.Printer.Dpi != template.Dpi)
                    {
                        result.Errors.Add($"The selected printer profile is configured for {request.Printer.Dpi} DPI, but this label template requires {template.Dpi} DPI.");
                    }
                }
            }
            catch (Exception exception)
            {
                // Any failure in inspection or template lookup is logged in full, but the user
                // sees only a generic availability message.
                _logger.Error("Printer preflight could not inspect the selected Windows printer queue.", exception);
                result.Errors.Add("Printer status is unavailable. Verify that the Windows printer queue exists and is accessible.");
            }
        }
        return result;
    }

    /// <summary>
    /// Direct preflight for the optional Windows/PDF adapter. It marshals no
    /// label content and changes neither the ZPL path nor dual-queue routing.
    /// </summary>
    public ValidationResult ValidateWindowsGraphical(PrintRequest request)
    {
        // Unlike Validate, this uses the base printer checks directly, so the Direct ZPL
        // delivery-type check is skipped and the WindowsGraphical type is required instead.
        var result = ValidateLabelData(request);
        AppendErrors(result, _validation.ValidatePrinterAndSpool(request));
        // Returns here because the type check and the inspection below both dereference
        // request.Printer.
        if (request is null || request.Printer is null) { return result; }
        if (PrinterDeliveryTypes.Normalize(request.Printer.PrinterType) != "WindowsGraphical") { result.Errors.Add("Select a printer profile configured for Windows / PDF Printing."); }
        // As on the ZPL path, a wrong delivery type makes result invalid and suppresses
        // inspection. This path has no template DPI check.
        if (_printerInspector is not null && result.IsValid)
        {
            try
            {
                var diagnostic = _printerInspector.Inspect(request.Printer.WindowsPrinterName);
                if (diagnostic is null || !diagnostic.IsInstalled) { result.Errors.Add("Configured printer queue is unavailable. Reconnect it from Printers."); }
                else if (diagnostic.IsPaused) { result.Errors.Add("The selected Windows printer queue is paused."); }
                else if (diagnostic.IsOffline) { result.Errors.Add("The selected Windows printer queue is offline."); }
                if (diagnostic is not null && diagnostic.IsInstalled)
                {
                    var compatibility = PrinterQueueCompatibilityPolicy.Classify(request.Printer.WindowsPrinterName, diagnostic.DriverName);
                    // Uses the graphical blocking rule, which takes no DPI, because this queue
                    // receives a rendered PDF rather than raw ZPL.
                    var blocking = PrinterQueueCompatibilityPolicy.WindowsGraphicalBlockingReason(compatibility);
                    if (!string.IsNullOrWhiteSpace(blocking)) { result.Errors.Add(blocking); }
                }
            }
            catch (Exception exception)
            {
                _logger.Error("Windows/PDF printer preflight could not inspect the selected queue.", exception);
                result.Errors.Add("Printer status is unavailable. Verify that the Windows printer queue exists and is accessible.");
            }
        }
        return result;
    }

    private static void AppendErrors(ValidationResult target, ValidationResult source)
    {
        // Merges without duplicates: target keeps its order, and new source messages are appended
        // in their own order.
        foreach (var error in source.Errors) if (!target.Errors.Contains(error)) target.Errors.Add(error);
    }

    public LabelTemplate ResolveTemplate(string? templateId) => _templates.ResolveMetadata(templateId);
    public LabelTemplateLayout ResolveTemplateLayout(string? templateId) => _templates.ResolveLayout(templateId);

    /// <summary>
    /// Builds the render model from the request. A missing Pack Date throws
    /// InvalidOperationException, and so does a reprint that does not match its original job.
    /// GrowerPacker and FirstSourceText are always set empty here.
    /// </summary>
    public LabelModel CreateLabelModel(PrintRequest request)
    {
        if (request is null) { throw new ArgumentNullException(nameof(request)); }
        if (request.PackDate == DateTime.MinValue) { throw new InvalidOperationException("Pack Date is required for automatic label calculations."); }
        EnsureHistoricalAutomaticValues(request);
        var selected = request.ProductConfiguration;
        var template = _templates.ResolveMetadata(request.TemplateId);
        var origin = OriginCatalog.ResolvePrintOrigin(request);
        // A null lot becomes empty. The harmonized template keeps the lot exactly as entered and
        // all others trim it, so " A12 " stays " A12 " for harmonized and becomes "A12" otherwise.
        // FindRecentDuplicate applies the same rule.
        var lot = request.LotNumber is null ? string.Empty : IsHarmonized(request.TemplateId) ? request.LotNumber : request.LotNumber.Trim();
        var qr = JobQrCodeService.Resolve(request);
        // Voice pick is resolved from the stored override, the GTIN, the lot as normalized above
        // and the pack day, not from the raw request lot.
        var voice = _voicePickPolicy.Resolve(template.TemplateId, template.SupportsVoicePick, selected.VoicePickCode, selected.Gtin, lot, request.PackDate.Date);
        var optional = _optionalJobDetails.Resolve(request);
        // A UPC override on the job switches the case identifier mode to Upc whatever the pack
        // setting is. The 2D code fields come from the job QR result, and RenderStandardLabel may
        // blank them while it renders.
        return new LabelModel
        {
            IsDemoData = DemoDataPolicy.IsKnownDemoConfiguration(selected),
            ProductName = selected.ProductName,
            Commodity = selected.Commodity,
            Variety = selected.Variety,
            Brand = selected.Brand,
            PackSize = selected.PackSize,
            CountryOfOrigin = OriginCatalog.DisplayCountry(origin.CountryCode),
            Origin = origin,
            Gtin = selected.Gtin,
            LotNumber = lot,
            PackDate = request.PackDate.Date,
            GrowerPacker = string.Empty,
            VoicePickCode = voice.Value,
            VoicePickSource = voice.Source,
            OrganicDesignation = selected.OrganicDesignation,
            Grade = selected.Grade,
            BasicCaseIdentifierMode = JobUpcOverrideService.HasOverride(request)
                ? BasicCaseIdentifierMode.Upc
                : selected.BasicCaseIdentifierMode,
            CompanyName = selected.LicensedCompanyName,
            LocationText = optional.FacilityLocation,
            Customer = optional.CustomerDestination,
            FirstSourceText = string.Empty,
            Upc = JobUpcOverrideService.Resolve(request),
            Plu = selected.Plu,
            PackWeek = optional.PackWeek,
            TwoDimensionalCodeType = qr.HasCode ? "QR" : string.Empty,
            TwoDimensionalCodeData = qr.Data,
            AdditionalCustomerData = optional.AdditionalCustomerReference
        };
    }

    /// <summary>
    /// Throws with every validation error joined by newlines when the label data is invalid.
    /// Harmonized templates go to their own preview; all others render one label through the
    /// catalog, and the ZPL is passed with the current license evaluation to ProtectPreviewZpl.
    /// </summary>
    public string Preview(PrintRequest request)
    {
        var validation = ValidateLabelData(request);
        if (!validation.IsValid) { throw new InvalidOperationException(string.Join(Environment.NewLine, validation.Errors.ToArray())); }
        if (IsHarmonized(request.TemplateId)) { return PreviewHarmonized(request).Zpl; }
        var template = _templates.ResolveMetadata(request.TemplateId);
        var model = CreateLabelModel(request);
        return LabelOutputLicensePolicy.ProtectPreviewZpl(RenderStandardLabel(request, model, template, 1), EvaluateLicenseForPrint());
    }

    /// <summary>
    /// When the job QR overrides the product code, this blanks the model's 2D code, renders, and
    /// then adds the job QR at the template's QR layout position. The finally block restores the
    /// previous values even if rendering throws, because callers go on using the same model for the
    /// audit record.
    /// </summary>
    private string RenderStandardLabel(PrintRequest request, LabelModel model, LabelTemplate template, int quantity)
    {
        var qr = JobQrCodeService.Resolve(request);
        var previousType = model.TwoDimensionalCodeType;
        var previousData = model.TwoDimensionalCodeData;
        try
        {
            if (qr.OverridesProduct) { model.TwoDimensionalCodeType = string.Empty; model.TwoDimensionalCodeData = string.Empty; }
            var zpl = _templates.Render(template.TemplateId, template.TemplateVersion, model, quantity);
            return JobQrCodeService.AddToLabel(zpl, qr, _templates.ResolveLayout(template.TemplateId).Qr);
        }
        finally { model.TwoDimensionalCodeType = previousType; model.TwoDimensionalCodeData = previousData; }
    }

    /// <summary>
    /// Applies only to reprints. It throws instead of returning errors: ValidateLabelData converts
    /// the throw into a message, while CreateLabelModel lets it propagate. The checks run in order:
    /// source values present, request matches them, voice pick and pack week recomputable, and
    /// stored payloads identical.
    /// </summary>
    private void EnsureHistoricalAutomaticValues(PrintRequest request)
    {
        if (!request.OriginalPrintJobId.HasValue) { return; }
        var original = _repository.GetPrintJob(request.OriginalPrintJobId.Value);
        // A missing job, an unset pack date, an invalid GTIN-14 or a blank lot each make the
        // original unusable as a source.
        if (original is null || original.PackDate == DateTime.MinValue || !ValidationService.IsValidGtin14(original.Gtin) || string.IsNullOrWhiteSpace(original.LotNumber))
        {
            throw new InvalidOperationException("The original job's GTIN, Lot, and Pack Date are required. Historical output remains available for viewing, but cannot be regenerated or replayed without those original source values.");
        }

        // GTIN and lot must match exactly, pack dates compare by day only, and template ids
        // compare ignoring case.
        if (request.ProductConfiguration is null ||
            !string.Equals(request.ProductConfiguration.Gtin, original.Gtin, StringComparison.Ordinal) ||
            !string.Equals(request.LotNumber, original.LotNumber, StringComparison.Ordinal) ||
            request.PackDate.Date != original.PackDate.Date ||
            !string.Equals(request.TemplateId, original.TemplateId, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("Historical label generation must use the original job's GTIN, Lot, Pack Date, and template. Today's date or current Pack data cannot replace those source values.");
        }

        var originalTemplate = _templates.ResolveMetadata(original.TemplateId);
        if (originalTemplate.SupportsVoicePick)
        {
            // Recomputes the voice pick with no stored override, so an original that stored any
            // other value, or none, cannot be replayed.
            var expectedVoicePick = _voicePickPolicy.Resolve(original.TemplateId, supported: true, storedOverride: null, gtin: original.Gtin, lotNumber: original.LotNumber, packDate: original.PackDate.Date).Value;
            if (!string.Equals(original.VoicePickCode, expectedVoicePick, StringComparison.Ordinal))
            {
                throw new InvalidOperationException("This historical label's Voice Pick is missing or differs from the automatic result. It remains viewable, but cannot be replayed as an exact reproduction. Create a new label using the original source data and automatic Voice Pick.");
            }
        }

        // Applies only to templates that use a pack week. The stored snapshot must equal the week
        // recomputed from the original pack date.
        if (OptionalJobDetailsService.UsesPackWeek(original.TemplateId) &&
            !string.Equals(original.PackWeekSnapshot, OptionalJobDetailsService.CalculatePackWeek(original.PackDate), StringComparison.Ordinal))
        {
            throw new InvalidOperationException("This historical label's Pack Week is missing or differs from the automatic result for its original Pack Date. It remains viewable, but cannot be replayed as an exact reproduction. Create a new label using the original Pack Date and automatic Pack Week.");
        }

        // A blank request payload skips this check, while a non-blank one must equal the stored
        // ZPL character for character.
        if (!string.IsNullOrWhiteSpace(request.OriginalZplPayload) && !string.Equals(request.OriginalZplPayload, original.ZplPayload, StringComparison.Ordinal))
        {
            throw new InvalidOperationException("The historical ZPL does not match the original stored output. Replay is blocked.");
        }

        // Triggered either by a PDF format snapshot or by any supplied PDF payload. The stored job
        // must be in PDF format with a payload, its bytes must match exactly, and its hashes must
        // match ignoring case.
        if (string.Equals(request.OriginalOutputFormatSnapshot, "PDF", StringComparison.OrdinalIgnoreCase) || request.OriginalPdfPayload is not null)
        {
            if (OutputFormats.Resolve(original) != "PDF" || original.StoredPdfPayload is null ||
                request.OriginalPdfPayload is null || !original.StoredPdfPayload.SequenceEqual(request.OriginalPdfPayload) ||
                !string.Equals(original.StoredPdfSha256, request.OriginalPdfSha256, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException("The historical PDF does not match the original stored output. Replay is blocked.");
            }
        }
    }

    /// <summary>
    /// Deterministic PDF generation only. It never marshals to Windows and
    /// therefore cannot create Print History or alter the ZPL/audit flow.
    /// </summary>
    public PdfLabelDocument GeneratePdf(PrintRequest request)
    {
        // The license is checked on entry, again after historical verification and again after
        // rendering, so a change during rendering still blocks the bytes from being returned.
        LabelOutputLicensePolicy.RequireProductionOutput(EvaluateLicenseForPrint());
        var validation = ValidateLabelData(request);
        if (!validation.IsValid) { throw new InvalidOperationException(string.Join(Environment.NewLine, validation.Errors.ToArray())); }
        if (request.OriginalPrintJobId.HasValue && string.Equals(request.OriginalOutputFormatSnapshot, "PDF", StringComparison.OrdinalIgnoreCase))
        {
            if (request.OriginalPdfPayload is null || request.OriginalPdfPayload.Length == 0 || string.IsNullOrWhiteSpace(request.OriginalPdfSha256))
            {
                throw new InvalidOperationException("The historical PDF snapshot is incomplete and cannot be reprinted.");
            }
            // Historical PDF reprints recompute the SHA-256 of the supplied bytes and compare it
            // with the supplied hash; the stored bytes are then returned without re-rendering. The
            // page size is reported as a fixed 4 by 2 inches.
            var historicalSha256 = _pdfRenderer.Sha256(request.OriginalPdfPayload);
            if (!string.Equals(historicalSha256, request.OriginalPdfSha256, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException("The historical PDF snapshot failed its integrity check. Reprint is blocked; the label will not be regenerated from current data.");
            }
            LabelOutputLicensePolicy.RequireProductionOutput(EvaluateLicenseForPrint());
            return new PdfLabelDocument { PdfBytes = request.OriginalPdfPayload, Sha256 = historicalSha256, WidthInches = 4m, HeightInches = 2m };
        }
        // New PDFs are rendered from the preview ZPL at the template's DPI and dot dimensions, so
        // they reflect whatever ProtectPreviewZpl returned.
        var zpl = Preview(request);
        var template = _templates.ResolveMetadata(request.TemplateId);
        var rendered = _pdfRenderer.Render(zpl, template.Dpi, template.WidthDots, template.HeightDots);
        // A PDF is production label output. Block expired or blocked licensing
        // instead of returning bytes for delivery.
        LabelOutputLicensePolicy.RequireProductionOutput(EvaluateLicenseForPrint());
        return rendered;
    }

    public void SavePdf(PrintRequest request, string path)
    {
        // Rejects a blank path before any generation. File.WriteAllBytes replaces any existing
        // file at path.
        if (string.IsNullOrWhiteSpace(path)) { throw new ArgumentException("Choose a PDF destination.", nameof(path)); }
        var document = GeneratePdf(request);
        // Repeat at the delivery boundary because the licence state may change
        // while the save dialog is open.
        LabelOutputLicensePolicy.RequireProductionOutput(EvaluateLicenseForPrint());
        File.WriteAllBytes(path, document.PdfBytes);
    }

    /// <summary>
    /// Optional Windows/PDF submission. The ZPL brand, status, and preflight
    /// remain before rendering; only a successfully submitted complete printed
    /// label is serialized into print_jobs.
    /// </summary>
    public PrintResult PrintGraphical(PrintRequest request, bool showDialog)
    {
        // The license and the graphical preflight are both checked before the operation lock is
        // taken.
        var license = EvaluateLicenseForPrint();
        if (!license.PrintingAllowed) { return new PrintResult { Success = false, Message = license.Message }; }
        var validation = ValidateWindowsGraphical(request);
        if (!validation.IsValid) { return new PrintResult { Success = false, Message = string.Join(Environment.NewLine, validation.Errors.ToArray()) }; }
        IDisposable operation;
        // TimeSpan.Zero means no wait: if another operation holds the coordinator, the busy
        // exception returns a failure at once. The using block releases the lock on every return
        // below.
        try { operation = _coordinator.Acquire("Windows/PDF print submission", TimeSpan.Zero); }
        catch (ApplicationOperationBusyException exception) { _logger.Error("Windows/PDF print blocked because another application operation is active.", exception); return new PrintResult { Success = false, Message = exception.Message }; }
        using (operation)
        {
            if (!request.OriginalPrintJobId.HasValue)
            {
                // Only new jobs are checked for duplicates, and reprints skip this check.
                var duplicate = FindRecentDuplicate(request);
                if (duplicate is not null) { return new PrintResult { Success = false, Message = $"A matching print job was already submitted moments ago as audit job #{duplicate.Id}. Review History before trying again." }; }
            }

            PdfLabelDocument document;
            LabelModel label; LabelTemplate template; PrinterDiagnosticInfo? diagnostic;
            // GeneratePdf runs validation and license checks again inside the lock. Any failure in
            // generation, model building or template lookup returns before the printer is
            // contacted.
            try { document = GeneratePdf(request); label = CreateLabelModel(request); template = _templates.ResolveMetadata(request.TemplateId); }
            catch (Exception exception) { _logger.Error("PDF label generation failed; printing was not attempted.", exception); return new PrintResult { Success = false, Message = "Printing was not attempted because PDF generation failed: " + exception.Message }; }
            diagnostic = null;
            // Here the diagnostic only feeds the audit record, because queue state was already
            // judged in ValidateWindowsGraphical. Without an inspector it stays null.
            try { if (_printerInspector is not null) { diagnostic = _printerInspector.Inspect(request.Printer.WindowsPrinterName); } }
            catch (Exception exception) { _logger.Error("Windows/PDF print blocked because printer status could not be inspected.", exception); return new PrintResult { Success = false, Message = "Printing was not attempted because printer status is unavailable. Verify that the Windows printer queue exists and is accessible." }; }
            // Re-check the license immediately before the Windows spool boundary
            // so a changed state blocks with no print attempt or Print History.
            var preSpoolLicense = EvaluateLicenseForPrint();
            // An expired license blocks submission even when PrintingAllowed is still true.
            if (!preSpoolLicense.PrintingAllowed || preSpoolLicense.Expired)
            {
                return new PrintResult { Success = false, Message = preSpoolLicense.Message };
            }
            PrintSubmissionResult submission;
            // The spool document name combines the product name and the lot. Quantity goes to the
            // graphical service as an argument rather than into the PDF.
            try { submission = _graphicalPrintService.PrintPdf(request.Printer.WindowsPrinterName, "PELDELIN " + label.ProductName + " Lot " + label.LotNumber, document.PdfBytes, request.Quantity, showDialog); }
            catch (Exception exception) { _logger.Error("Windows/PDF print submission failed.", exception); return new PrintResult { Success = false, Message = "Windows/PDF printing failed: " + exception.Message, Pdf = document.PdfBytes }; }
            // A null result and a result not marked Submitted are both treated as cancellation. No
            // history is written in either case, and the PDF bytes are still returned to the
            // caller.
            if (submission is null || !submission.Submitted) { return new PrintResult { Success = false, Message = "Windows/PDF printing was canceled. No Print History record was created.", Pdf = document.PdfBytes }; }

            // History is written only after submission. The ZPL payload is empty, and the record's
            // ZPL format defaults are replaced with the PDF bytes, hash and output language.
            var record = CreateAuditRecord(request, label, template, string.Empty, diagnostic, WindowsPrintMethod.WindowsGraphical);
            record.Status = "Printed";
            record.OutputFormatSnapshot = "PDF";
            record.StoredPdfPayload = document.PdfBytes;
            record.StoredPdfSha256 = document.Sha256;
            record.PrinterOutputLanguage = "PDF";
            // If the history write fails, the result still reports Success because the PDF already
            // reached Windows, and the message warns against submitting it again.
            try { record.Id = _repository.AddPrintJob(record); }
            catch (Exception exception)
            {
                _logger.Error("The PDF was submitted to Windows, but its immutable History record could not be created.", exception);
                return new PrintResult { Success = true, Message = "The PDF was submitted to Windows, but its History record could not be created. Do not submit it again until support reviews the application log.", Pdf = document.PdfBytes, WindowsSpoolJobId = submission.WindowsSpoolJobId, PayloadByteCount = submission.PayloadByteCount, SubmittedUtc = submission.TimestampUtc };
            }
            return new PrintResult { Success = true, PrintJobId = record.Id, Message = "The PDF label was submitted to the Windows print queue. Physical printing is not confirmed by this message.", Pdf = document.PdfBytes, WindowsSpoolJobId = submission.WindowsSpoolJobId, PayloadByteCount = submission.PayloadByteCount, SubmittedUtc = submission.TimestampUtc };
        }
    }

    /// <summary>
    /// PELDELIN_Harmonized_2024_US preview path. Validate -> Harmonized readiness ->
    /// render through the family adapter -> PeldelinHarmonized2024UsRenderer.
    /// Standard tag composition is never reused. Shipper is never implied.
    /// </summary>
    public HarmonizedRenderResult PreviewHarmonized(PrintRequest request)
    {
        // Validates like Preview but returns the full renderer result. Readiness is evaluated once
        // and passed to the renderer, and quantity is fixed at 1.
        var validation = ValidateLabelData(request);
        if (!validation.IsValid) { throw new InvalidOperationException(string.Join(Environment.NewLine, validation.Errors.ToArray())); }
        var label = CreateLabelModel(request);
        var readiness = EvaluateHarmonizedJob(label);
        var result = _harmonizedRenderer.RenderProduction(_harmonizedAdapter.Adapt(label), 1, readiness);
        result.Zpl = LabelOutputLicensePolicy.ProtectPreviewZpl(result.Zpl, EvaluateLicenseForPrint());
        return result;
    }

    /// <summary>
    /// Production ZPL print. It checks the license and runs full validation before taking the
    /// exclusive operation lock, and all remaining work runs in PrintCoordinated under that lock.
    /// </summary>
    public PrintResult Print(PrintRequest request)
    {
        var license = EvaluateLicenseForPrint();
        if (!license.PrintingAllowed) { return new PrintResult { Success = false, Message = license.Message }; }
        var validation = Validate(request);
        if (!validation.IsValid) { return new PrintResult { Success = false, Message = string.Join(Environment.NewLine, validation.Errors.ToArray()) }; }
        IDisposable operation;
        try { operation = _coordinator.Acquire("production print submission", TimeSpan.Zero); }
        catch (ApplicationOperationBusyException exception)
        {
            _logger.Error("Production print blocked because another application operation is active.", exception);
            return new PrintResult { Success = false, Message = exception.Message };
        }
        using (operation)
        {
            return PrintCoordinated(request);
        }
    }

    /// <summary>
    /// The order is queue checks, duplicate check, license, render, audit record in Submitting
    /// status, license again, spool, then status update. Exits before AddPrintJob leave no history,
    /// and exits after it leave a record marked Failed, Printed, or still Submitting.
    /// </summary>
    private PrintResult PrintCoordinated(PrintRequest request)
    {
        PrinterDiagnosticInfo? diagnostic = null;
        var printMethod = WindowsPrintMethod.Unknown;
        if (_printerInspector is not null)
        {
            try
            {
                // The queue is read again here, and each problem returns at once. The
                // compatibility class also sets the print method stored in the audit record.
                diagnostic = _printerInspector.Inspect(request.Printer.WindowsPrinterName);
                if (diagnostic is null || !diagnostic.IsInstalled) { return new PrintResult { Success = false, Message = "Printing was not attempted because the selected Windows printer queue is not installed or available." }; }
                if (diagnostic.IsPaused) { return new PrintResult { Success = false, Message = "Printing was not attempted because the selected Windows printer queue is paused." }; }
                if (diagnostic.IsOffline) { return new PrintResult { Success = false, Message = "Printing was not attempted because the selected Windows printer queue is offline." }; }
                var compatibility = PrinterQueueCompatibilityPolicy.Classify(request.Printer.WindowsPrinterName, diagnostic.DriverName);
                var compatibilityError = PrinterQueueCompatibilityPolicy.BlockingReason(compatibility, request.Printer.Dpi);
                if (!string.IsNullOrWhiteSpace(compatibilityError)) { return new PrintResult { Success = false, Message = "Printing was not attempted. " + compatibilityError }; }
                printMethod = PrinterQueueCompatibilityPolicy.Method(compatibility);
            }
            catch (Exception exception)
            {
                _logger.Error("Production print blocked because printer status could not be inspected.", exception);
                return new PrintResult { Success = false, Message = "Printing was not attempted because printer status is unavailable. Verify that the Windows printer queue exists and is accessible." };
            }
        }
        if (!request.OriginalPrintJobId.HasValue)
        {
            try
            {
                // If the history lookup fails, printing is blocked instead of going ahead
                // unchecked.
                var duplicate = FindRecentDuplicate(request);
                if (duplicate is not null) { return new PrintResult { Success = false, Message = $"A matching print job was already submitted moments ago as audit job #{duplicate.Id}. Printing was blocked to prevent an accidental duplicate. Review History before trying again." }; }
            }
            catch (Exception exception)
            {
                _logger.Error("Production print blocked because duplicate-submission history could not be checked.", exception);
                return new PrintResult { Success = false, Message = "Printing was not attempted because recent print history could not be checked for duplicates: " + exception.Message };
            }
        }
        // Evaluate the license again after the printer and duplicate checks,
        // immediately before recording and spooling.
        var preAuditLicense = EvaluateLicenseForPrint();
        if (!preAuditLicense.PrintingAllowed) { return new PrintResult { Success = false, Message = preAuditLicense.Message }; }

        // This call sits outside the render try block, so an exception from it propagates to the
        // caller instead of becoming a PrintResult.
        var label = CreateLabelModel(request);
        string zpl;
        LabelTemplate template;
        try
        {
            template = _templates.ResolveMetadata(request.TemplateId);
            // Reprints with stored ZPL send that payload with only its quantity rewritten. The
            // record takes the template id, version and name from the request, falling back to the
            // resolved metadata, and a blank id falls back to a fixed default id.
            if (request.OriginalPrintJobId.HasValue && !string.IsNullOrWhiteSpace(request.OriginalZplPayload))
            {
                zpl = RewriteStoredQuantity(request.OriginalZplPayload, request.Quantity);
                template.TemplateId = string.IsNullOrWhiteSpace(request.TemplateId) ? "standard_peldelin" : request.TemplateId;
                template.TemplateVersion = string.IsNullOrWhiteSpace(request.TemplateVersion) ? template.TemplateVersion : request.TemplateVersion;
                template.Name = string.IsNullOrWhiteSpace(request.TemplateDisplayName) ? template.Name : request.TemplateDisplayName;
            }
            else if (IsHarmonized(template.TemplateId))
            {
                // Production Harmonized composition stays on _harmonizedRenderer;
                // never fall back to the standard tag path.
                var harmonizedResult = _harmonizedRenderer.RenderProduction(_harmonizedAdapter.Adapt(label), request.Quantity, EvaluateHarmonizedJob(label));
                zpl = harmonizedResult.Zpl;
                // The harmonized renderer computes its own voice pick, which replaces the model
                // value so that the audit record stores what was printed.
                label.VoicePickCode = harmonizedResult.ComputedVoicePick;
            }
            else
            {
                zpl = RenderStandardLabel(request, label, template, request.Quantity);
            }
        }
        catch (Exception exception) { _logger.Error("Label rendering failed; printing was not attempted.", exception); return new PrintResult { Success = false, Message = "Printing was not attempted because label generation failed: " + exception.Message }; }
        // This is logged before the audit record exists, so every attempt that reaches this point
        // leaves a log line even if recording then fails.
        _logger.Information("Production print attempt: product=" + label.ProductName + "; pack=" + label.PackSize + "; lot=" + label.LotNumber + "; GTIN=" + label.Gtin + "; quantity=" + request.Quantity + "; template=" + template.TemplateId + "@" + template.TemplateVersion + "; queue=" + request.Printer.WindowsPrinterName + (request.OriginalPrintJobId.HasValue ? "; reprintOf=" + request.OriginalPrintJobId.Value : string.Empty) + ".");
        var record = CreateAuditRecord(request, label, template, zpl, diagnostic, printMethod);
        // The record is written as Submitting before spooling, so an interruption before the
        // status update still leaves evidence of a possible print. FindRecentDuplicate counts
        // Submitting jobs as well.
        try { record.Status = "Submitting"; record.Id = _repository.AddPrintJob(record); }
        catch (Exception exception) { _logger.Error("Printing was blocked because its audit record could not be created.", exception); return new PrintResult { Success = false, Message = "Printing was not attempted because the audit record could not be created: " + exception.Message, Zpl = zpl }; }
        // This is the last license check before the spooler. A block here marks the record that
        // was already written as Failed with the license message, and a failure of that update is
        // only logged.
        var finalLicense = EvaluateLicenseForPrint();
        if (!finalLicense.PrintingAllowed || finalLicense.Expired)
        {
            try { _repository.UpdatePrintJobStatus(record.Id, "Failed", finalLicense.Message); }
            catch (Exception exception) { _logger.Error("Blocked print job " + record.Id + " could not be marked failed.", exception); }
            return new PrintResult { Success = false, PrintJobId = record.Id, Message = finalLicense.Message };
        }
        PrintSubmissionResult submission;
        try
        {
            var description = "PELDELIN " + label.ProductName + " Lot " + label.LotNumber;
            // No count is passed here, so quantity travels inside the ZPL itself.
            submission = _printService.PrintRaw(request.Printer.WindowsPrinterName, description, zpl);
        }
        catch (Exception exception)
        {
            record.Status = "Failed";
            record.ErrorMessage = exception.Message;
            try { _repository.UpdatePrintJobStatus(record.Id, record.Status, record.ErrorMessage); }
            catch (Exception statusException) { _logger.Error("Print job " + record.Id + " failed and its audit status could not be finalized.", statusException); }
            _logger.Error("Print job " + record.Id + " failed.", exception);
            return new PrintResult { Success = false, PrintJobId = record.Id, Message = "Printing failed: " + exception.Message, Zpl = zpl };
        }
        record.Status = "Printed";
        // If the final status update fails, the result still reports Success because the labels
        // reached the spooler. The record stays Submitting, and the message tells the operator not
        // to print again.
        try { _repository.UpdatePrintJobStatus(record.Id, record.Status, null); }
        catch (Exception exception)
        {
            _logger.Error("Print job " + record.Id + " was submitted but its audit status could not be finalized.", exception);
            return new PrintResult { Success = true, PrintJobId = record.Id, Message = "Labels were submitted, but audit job " + record.Id + " remains in Submitting status. Do not print again until the history is reviewed.", Zpl = zpl };
        }
        _logger.Information("Submitted job " + record.Id + " to Windows spooler queue " + request.Printer.WindowsPrinterName + " (" + request.Quantity + " labels; spoolJobId=" + (submission.WindowsSpoolJobId.HasValue ? submission.WindowsSpoolJobId.Value.ToString() : "unavailable") + ").");
        return new PrintResult
        {
            Success = true,
            PrintJobId = record.Id,
            Message = "Labels were submitted to the Windows print queue. Physical printing is not confirmed by this message.",
            Zpl = zpl,
            WindowsSpoolJobId = submission.WindowsSpoolJobId,
            PayloadByteCount = submission.PayloadByteCount,
            SubmittedUtc = submission.TimestampUtc
        };
    }

    /// <summary>
    /// Searches only the 50 most recent jobs for a Submitting or Printed job from the last ten
    /// seconds that matches pack, lot, pack date, origin, quantity, printer and template. Example:
    /// the same pack, lot and quantity of 10 sent to the same printer twice within 10 seconds finds
    /// the first job, while changing the quantity to 12 does not.
    /// </summary>
    private PrintJob? FindRecentDuplicate(PrintRequest request)
    {
        // Compares with the id that the catalog resolves rather than the raw request value.
        var requestedTemplate = _templates.ResolveMetadata(request.TemplateId).TemplateId;
        // The cutoff is in UTC, which matches the TimestampUtc value that CreateAuditRecord
        // writes.
        var cutoff = DateTime.UtcNow.AddSeconds(-10);
        return _repository.GetRecentPrintJobs(50).FirstOrDefault(x =>
            x.TimestampUtc >= cutoff &&
            (string.Equals(x.Status, "Submitting", StringComparison.OrdinalIgnoreCase) || string.Equals(x.Status, "Printed", StringComparison.OrdinalIgnoreCase)) &&
            x.ProductConfigurationId == request.ProductConfiguration.Id &&
            string.Equals(x.LotNumber ?? string.Empty, IsHarmonized(request.TemplateId) ? request.LotNumber ?? string.Empty : (request.LotNumber ?? string.Empty).Trim(), StringComparison.Ordinal) &&
            x.PackDate.Date == request.PackDate.Date &&
            string.Equals(OriginCatalog.NormalizeCountryCode(x.OriginCountryCode), OriginCatalog.NormalizeCountryCode(OriginCatalog.ResolvePrintOrigin(request).CountryCode), StringComparison.OrdinalIgnoreCase) &&
            string.Equals(x.OriginSubdivisionCode ?? string.Empty, OriginCatalog.ResolvePrintOrigin(request).SubdivisionCode ?? string.Empty, StringComparison.OrdinalIgnoreCase) &&
            x.Quantity == request.Quantity &&
            x.PrinterId == request.Printer.Id &&
            string.Equals(x.TemplateId, requestedTemplate, StringComparison.Ordinal));
    }

    /// <summary>
    /// Builds the record only from its arguments, the current Windows user and the output language
    /// policy, and does not persist it. Callers set Status and may replace the ZPL or PDF fields.
    /// </summary>
    private static PrintJob CreateAuditRecord(PrintRequest request, LabelModel label, LabelTemplate template, string zpl, PrinterDiagnosticInfo? finalDiagnostic, WindowsPrintMethod finalPrintMethod)
    {
        // Resolve the optional job details once so the audited values and their
        // sources share one controlled chain.
        var optionalDetails = new OptionalJobDetailsService().Resolve(request);
        // GrowerPacker stores the company name when one is present, otherwise the model's
        // GrowerPacker. Blank optional detail snapshots and their sources are stored as null.
        return new PrintJob
        {
            TimestampUtc = DateTime.UtcNow,
            WindowsUser = Environment.UserDomainName + "\\" + Environment.UserName,
            ProductConfigurationId = request.ProductConfiguration.Id,
            ProductName = label.ProductName,
            Commodity = label.Commodity,
            Variety = label.Variety,
            Brand = label.Brand,
            PackSize = label.PackSize,
            CountryOfOrigin = label.CountryOfOrigin,
            OriginCountryCode = label.Origin is null ? string.Empty : label.Origin.CountryCode,
            OriginSubdivisionCode = label.Origin is null ? string.Empty : label.Origin.SubdivisionCode,
            Gtin = label.Gtin,
            LotNumber = label.LotNumber,
            PackDate = label.PackDate,
            GrowerPacker = string.IsNullOrWhiteSpace(label.CompanyName) ? label.GrowerPacker : label.CompanyName,
            VoicePickCode = label.VoicePickCode,
            Quantity = request.Quantity,
            PrinterId = request.Printer.Id,
            PrinterName = request.Printer.FriendlyName,
            PrinterWindowsQueue = request.Printer.WindowsPrinterName,
            PrinterOutputLanguage = OutputLanguagePolicy.Display(OutputLanguagePolicy.Current),
            PrinterPrintMethod = finalPrintMethod.ToString(),
            PrinterPhysicalDpi = request.Printer.Dpi,
            PrinterLabelWidthInches = request.Printer.LabelWidthInches,
            PrinterLabelHeightInches = request.Printer.LabelHeightInches,
            PrinterDriverName = finalDiagnostic?.DriverName,
            TemplateId = template.TemplateId,
            TemplateName = template.Name,
            TemplateVersion = template.TemplateVersion,
            IsReprint = request.OriginalPrintJobId.HasValue,
            OriginalPrintJobId = request.OriginalPrintJobId,
            ReprintReason = request.ReprintReason,
            ZplPayload = zpl,
            OutputFormatSnapshot = "ZPL",
            StoredPdfPayload = null,
            StoredPdfSha256 = null,
            CustomerDestinationSnapshot = NullIfBlank(label.Customer),
            CustomerDestinationSource = NullIfBlank(optionalDetails.CustomerDestinationSource),
            AdditionalCustomerReferenceSnapshot = NullIfBlank(label.AdditionalCustomerData),
            AdditionalCustomerReferenceSource = NullIfBlank(optionalDetails.AdditionalCustomerReferenceSource),
            FacilityLocationSnapshot = NullIfBlank(label.LocationText),
            FacilityLocationSource = NullIfBlank(optionalDetails.FacilityLocationSource),
            PackWeekSnapshot = NullIfBlank(label.PackWeek),
            PackWeekSource = NullIfBlank(optionalDetails.PackWeekSource)
        };
    }

    /// <summary>
    /// Turns whitespace-only strings into null, so blank optional details are stored the same way
    /// every time.
    /// </summary>
    private static string? NullIfBlank(string? value) => string.IsNullOrWhiteSpace(value) ? null : value;

    /// <summary>
    /// Requires exactly one ^PQ command of the form number,0,1,N; none or several throw, and a null
    /// payload counts as none. Example: ^PQ5,0,1,N with quantity 20 becomes ^PQ20,0,1,N.
    /// </summary>
    private static string RewriteStoredQuantity(string zpl, int quantity)
    {
        if (System.Text.RegularExpressions.Regex.Matches(zpl ?? string.Empty, @"\^PQ\d+,0,1,N", System.Text.RegularExpressions.RegexOptions.CultureInvariant).Count != 1)
        {
            throw new InvalidOperationException("The historical ZPL snapshot does not contain exactly one supported quantity command.");
        }
        return System.Text.RegularExpressions.Regex.Replace(zpl, @"\^PQ\d+,0,1,N", "^PQ" + quantity + ",0,1,N", System.Text.RegularExpressions.RegexOptions.CultureInvariant);
    }

    /// <summary>
    /// Builds the readiness request from the adapted model and the buyer profile chosen by the
    /// label's customer destination. When that profile is null, production enablement is false and
    /// the canonical template profile is used instead.
    /// </summary>
    private HarmonizedReadinessResult EvaluateHarmonizedJob(LabelModel label)
    {
        var harmonizedModel = _harmonizedAdapter.Adapt(label);
        var requestedProfile = _profiles.ResolveBuyerProfileForCustomer(label.Customer);
        return _harmonizedReadiness.EvaluateJob(new HarmonizedProductionReadinessRequest
        {
            RendererPolicy = _harmonizedReadiness.CurrentRendererPolicy(),
            BuyerProfile = requestedProfile,
            BuyerEvidenceStatus = _harmonizedReadiness.GetBuyerEvidenceStatus(requestedProfile),
            BuyerProfileProductionEnabled = requestedProfile is not null && requestedProfile.IsProductionPrintable,
            UseCanonicalTemplateProfile = requestedProfile is null,
            Model = harmonizedModel,
            OriginScenario = HarmonizedProductionReadinessService.InferOriginScenario(harmonizedModel)
        });
    }

    /// <summary>
    /// Matches a single fixed id, ignoring case, and every harmonized branch in this class depends
    /// on it.
    /// </summary>
    private static bool IsHarmonized(string? templateId) => string.Equals(templateId, "peldelin_harmonized_2024_us", StringComparison.OrdinalIgnoreCase);
}
