/*
 * Prints labels on macOS through a CUPS-style backend. It saves printer profiles tied to one queue
 * and device URI, builds ZPL from the workspace workflow and marks non-production output. Every
 * print path ends in Submit, which rechecks the profile and queue and refuses a payload whose
 * fingerprint matches a safety or journal entry. Submit then commits the print job and its
 * submission intent in one repository transaction before the backend sends anything, and writes
 * the transport result to the journal as submitted or uncertain. Later calls read the stored
 * evidence to track or cancel a queue job, record an operator outcome, or authorize one retry of
 * the remaining labels.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using MelteFen.Application;
using MelteFen.Printing;

namespace MelteFen.Mac;

/// Queue-status and cancellation seam used only by the Mac/CUPS implementation.
public interface IMacQueueControl
{
    /// <summary>
    /// Looks up a queued job by both its CUPS request id and its queue title. TrackJob and
    /// CancelQueuedJob pass the values saved in the submission evidence.
    /// </summary>
    MacQueueProgress InspectJob(string requestId, string queueTitle);
    /// <summary>
    /// CancelQueuedJob calls this only after InspectJob has reported that the job can be cancelled.
    /// </summary>
    void CancelJob(string requestId, string queueTitle);
}

/// <summary>
/// Complete printing workflow owned by the Mac app.
/// It depends on application/printing services and sends raw ZPL to Zebra 203 DPI queues.
/// </summary>
public sealed class MacPrintingService
{
    /// <summary>
    /// PrinterType stamped on every saved profile. Profiles filters on it, and RequireProfile
    /// rejects any printer that lacks it.
    /// </summary>
    public const string ProfileType = "MacCupsZpl";
    /// <summary>
    /// Stored as the job's print method when ProductionOutput is off; ProductionMethod is stored
    /// when it is on.
    /// </summary>
    public const string Method = "MacCupsDevelopmentZpl";
    public const string ProductionMethod = "MacCupsZpl";
    /// <summary>
    /// Written into a ZPL comment by MarkDevelopment. Its presence is how an already marked label
    /// is detected.
    /// </summary>
    public const string Marker = "PELDELIN_MAC_DEVELOPMENT_ONLY";
    /// <summary>
    /// Non-production status labels. Production output uses plain "Submitting" and "Submitted"
    /// instead, while Uncertain is used in both modes.
    /// </summary>
    public const string Submitting = "Submitting (development)";
    public const string Submitted = "Submitted (development)";
    public const string Uncertain = "Submission uncertain";

    private readonly DevelopmentWorkspace _workspace;
    private readonly IMacPrinterBackend _backend;
    private readonly IApplicationOperationCoordinator _coordinator;
    /// <summary>
    /// Holds submission results. Submit calls FindDuplicate and Finish on it, and CheckJob calls
    /// Get.
    /// </summary>
    public MacPrintJournal Journal { get; }
    /// <summary>
    /// Per-job safety records keyed by MacPrintSafety.Key. They drive duplicate blocking,
    /// cancellation, outcome resolution and retry authorization.
    /// </summary>
    public MacPrintSafety Safety { get; }

    public MacPrintingService(DevelopmentWorkspace workspace, IMacPrinterBackend? backend = null)
    {
        _workspace = workspace;
        // Any IMacPrinterBackend can be injected. Queue tracking and cancellation work only when
        // the backend also implements IMacQueueControl.
        _backend = backend ?? new MacCupsBackend();
        // All saving, printing, cancelling, resolving and retrying in this class acquires this one
        // lock in the data directory, with a TimeSpan.Zero timeout.
        _coordinator = new MelteFen.Infrastructure.FileApplicationOperationCoordinator(System.IO.Path.Combine(workspace.Paths.DataDirectory, "mac-print.lock"));
        Journal = new MacPrintJournal(workspace.Initializer.ConnectionString, initialize: true);
        Safety = new MacPrintSafety(workspace.Initializer.ConnectionString);
        // Runs on every construction, after Safety has been created against the same connection
        // string as the journal.
        Safety.ImportLegacy(workspace.Repository);
    }

    public IList<MacPrinterQueue> Discover() =>
        _workspace.Diagnostics.Run("Printing", "Discover printers", () => _backend.Discover());

    public IList<MelteFen.Domain.PrinterConfiguration> Profiles(bool inactive = false) =>
        _workspace.Repository.GetPrinters(inactive)
            .Where(p => p.PrinterType == ProfileType)
            .ToList();

    /// <summary>
    /// Prefers the profile flagged as default. Otherwise it falls back to the first profile
    /// Profiles() returns, or null if there is none.
    /// </summary>
    public MelteFen.Domain.PrinterConfiguration? Default => Profiles().FirstOrDefault(p => p.IsDefault) ?? Profiles().FirstOrDefault();

    public void SaveProfile(MelteFen.Domain.PrinterConfiguration profile) =>
        _workspace.Diagnostics.Run("Printing", "SaveProfile", () => SaveProfileCore(profile));

    void SaveProfileCore(MelteFen.Domain.PrinterConfiguration profile)
    {
        using var _ = _coordinator.Acquire("save Mac printer", TimeSpan.Zero);
        _workspace.CustomerLicense?.RequireOutput();
        _workspace.RequireNoPendingRestore();
        if (profile is null || string.IsNullOrWhiteSpace(profile.FriendlyName))
            throw new InvalidOperationException("Enter a printer name.");
        if (profile.FriendlyName.Trim().Length > 100)
            throw new InvalidOperationException("Use a printer name of 100 characters or fewer.");
        // A new profile has Id 0. A non-zero Id must already belong to a Mac profile, so this
        // cannot turn another printer type into one.
        if (profile.Id != 0 && _workspace.Repository.GetPrinter(profile.Id)?.PrinterType != ProfileType)
            throw new InvalidOperationException("Select an existing Mac printer profile.");
        // WindowsPrinterName holds the CUPS queue name here. The backend must report the queue as
        // supported before anything is saved.
        var queue = _backend.Inspect(profile.WindowsPrinterName);
        if (!queue.Supported) throw new InvalidOperationException(queue.BlockReason);
        if (profile.IsDefault && !profile.Active) throw new InvalidOperationException("The default printer must be active.");
        // Inactive profiles are included, so a deactivated profile still claims its queue.
        if (Profiles(inactive: true).Any(p => p.Id != profile.Id && p.WindowsPrinterName == profile.WindowsPrinterName))
            throw new InvalidOperationException("This queue already has a profile. Select that profile to edit or reconnect it.");
        profile.FriendlyName = profile.FriendlyName.Trim();
        profile.PrinterType = ProfileType;
        // Geometry is forced to 203 DPI and 4 × 2 inches because RequireProfile rejects any other
        // values.
        profile.Dpi = 203;
        profile.LabelWidthInches = 4;
        profile.LabelHeightInches = 2;
        // The device URI is stored in IpAddress. CheckCore later compares the live queue against
        // it.
        profile.IpAddress = queue.DeviceUri;
        profile.Port = 0;
        _workspace.Repository.SavePrinter(profile);
    }

    public MacPrinterQueue Check(long profileId) =>
        _workspace.Diagnostics.Run("Printing", "Check", () => CheckCore(profileId));

    MacPrinterQueue CheckCore(long profileId)
    {
        var profile = RequireProfile(profileId);
        var queue = _backend.Inspect(profile.WindowsPrinterName);
        // For example, if the queue is later pointed at another device, the URIs no longer match,
        // and printing stays blocked until the profile is saved again.
        if (queue.DeviceUri != profile.IpAddress)
            throw new InvalidOperationException("This queue now points to a different device. Check and save the printer profile again to reconnect it.");
        return queue;
    }

    MelteFen.Domain.PrinterConfiguration RequireProfile(long id)
    {
        var p = _workspace.Repository.GetPrinter(id);
        if (p is null || p.PrinterType != ProfileType || !p.Active)
            throw new InvalidOperationException("Select an active Mac printer in Printers.");
        // Rendering assumes 203 DPI on an 812 × 406 dot page, which is 4 × 203 by 2 × 203.
        if (p.Dpi != 203 || p.LabelWidthInches != 4 || p.LabelHeightInches != 2)
            throw new InvalidOperationException("The Zebra profile must use 203 DPI and 4 × 2-inch labels.");
        return p;
    }

    public static string MarkDevelopment(string zpl)
    {
        // The label is validated first, so only a single-label payload gets the notice.
        MacCupsBackend.ValidateOneLabel(zpl);
        if (zpl.Contains(Marker, StringComparison.Ordinal)) throw new InvalidOperationException("The label is already marked.");
        const string agriTemplateAnchor = "^FX TEMPLATE=carton_pallet VERSION=1^FS";
        const string standardTemplateAnchor = "^FX TEMPLATE=standard_peldelin VERSION=1 ";
        const string complianceTemplateAnchor = "^FX TEMPLATE=peldelin_harmonized_2024_us VERSION=1 ";
        const string alignmentTestAnchor = "^FDZD621 4x2 ALIGNMENT TEST^FS";
        int x;
        // Notice placement is chosen by which known template comment or field the ZPL contains.
        // Unknown templates throw rather than place the notice at a guessed position.
        if (zpl.Contains(agriTemplateAnchor, StringComparison.Ordinal)) x = 280;
        else if (zpl.Contains(standardTemplateAnchor, StringComparison.Ordinal) ||
                 zpl.Contains(complianceTemplateAnchor, StringComparison.Ordinal) ||
                 zpl.Contains(alignmentTestAnchor, StringComparison.Ordinal)) x = 0;
        else throw new InvalidOperationException("This template has no verified development notice placement.");
        var notice = $"^FX{Marker}^FS\n^FO{x},392^GB300,14,14^FS\n^FO{x + 20},393^A0N,12,7^FB280,1,0,L,0^FR^FDMAC DEVELOPMENT - NOT FOR PRODUCT USE^FS\n";
        // The notice goes in before the last ^XZ, so it sits inside the label format as its final
        // fields.
        var index = zpl.LastIndexOf("^XZ", StringComparison.Ordinal);
        return zpl.Insert(index, notice);
    }

    string OutputZpl(MelteFen.Domain.PrintRequest request)
    {
        var z = _workspace.Workflow.Preview(request);
        MacCupsBackend.ValidateOneLabel(z);
        // The public demo mark takes precedence. Production output is sent unmarked, and all other
        // output gets the development notice.
        if (_workspace.PublicDemo) return PublicDemoWorkspace.Mark(z);
        return _workspace.ProductionOutput ? z : MarkDevelopment(z);
    }

    public PdfLabelDocument PreviewPrint(MelteFen.Domain.PrintRequest request) =>
        _workspace.Diagnostics.Run("Printing", "PreviewPrint", () => PreviewPrintCore(request));

    PdfLabelDocument PreviewPrintCore(MelteFen.Domain.PrintRequest request)
    {
        _workspace.CustomerLicense?.RequireOutput();
        // The PDF preview uses the same ZPL that would be printed, including any mark.
        return _workspace.PdfRenderer.Render(OutputZpl(request), 203, 812, 406);
    }

    public MacPrintOutcome PrintOne(MelteFen.Domain.PrintRequest request, long profileId)
    {
        // Rejects any quantity other than 1 before taking the shared PrintLabels path.
        if (request is null || request.Quantity != 1) throw new InvalidOperationException("This action prints exactly one label.");
        return PrintLabels(request, profileId);
    }

    public MacPrintOutcome PrintLabels(MelteFen.Domain.PrintRequest request, long profileId) =>
        _workspace.Diagnostics.Run("Printing", "PrintLabels", () => PrintLabelsCore(request, profileId));

    MacPrintOutcome PrintLabelsCore(MelteFen.Domain.PrintRequest request, long profileId)
    {
        using var _ = _coordinator.Acquire("print Mac labels", TimeSpan.Zero);
        if (request is null) throw new ArgumentNullException(nameof(request));
        // The quantity is validated before any repository work or rendering.
        MacCupsBackend.ValidateQuantity(request.Quantity);
        // The pack is reloaded by id and replaces the caller's copy, so the label is built from
        // stored data. A missing configuration is looked up with id 0.
        request.ProductConfiguration = _workspace.Repository.GetProductConfiguration(request.ProductConfiguration?.Id ?? 0);
        if (request.ProductConfiguration is null)
            throw new InvalidOperationException("The selected pack is no longer available.");
        _workspace.RequireCustomerPack(request.ProductConfiguration.Id);
        var z = OutputZpl(request);
        // The PDF snapshot is rendered from the single-label ZPL, before the quantity is applied.
        var pdf = _workspace.PdfRenderer.Render(z, 203, 812, 406);
        var job = _workspace.LotPrinting.CreateSnapshot(request, pdf);
        job.Quantity = request.Quantity;
        // The quantity is added only after rendering. Submit then checks that ValidateLabelBatch
        // counts exactly job.Quantity labels in this payload.
        z = MacCupsBackend.WithQuantity(z, request.Quantity);
        return Submit(job, profileId, z, _workspace.ProductionOutput ? "PELDELIN product label" : "PELDELIN Mac development label");
    }

    public MacPrintOutcome PrintAlignment(long profileId) =>
        _workspace.Diagnostics.Run("Printing", "PrintAlignment", () => PrintAlignmentCore(profileId));

    MacPrintOutcome PrintAlignmentCore(long profileId)
    {
        using var _ = _coordinator.Acquire("print one Zebra alignment label", TimeSpan.Zero);
        var z = MacDiagnosticZplRenderer.RenderAlignment();
        // The alignment label gets only the public demo mark and never the development notice.
        if (_workspace.PublicDemo) z = PublicDemoWorkspace.Mark(z);
        var pdf = _workspace.PdfRenderer.Render(z, 203, 812, 406);
        // Built by hand with an empty GTIN and lot. RetryRemaining uses TemplateId
        // "mac_zebra_alignment" to skip its pack and company checks.
        var job = new MelteFen.Domain.PrintJob
        {
            TimestampUtc = DateTime.UtcNow,
            WindowsUser = Environment.UserName,
            ProductName = "Zebra alignment test",
            Gtin = "",
            LotNumber = "",
            PackDate = DateTime.Today,
            Quantity = 1,
            TemplateId = "mac_zebra_alignment",
            TemplateName = "ZD621 4 × 2 alignment test",
            TemplateVersion = "Mac 0.3.3 / Windows 1.4.0 geometry",
            StoredPdfPayload = pdf.PdfBytes,
            StoredPdfSha256 = pdf.Sha256,
        };
        return Submit(job, profileId, z, "PELDELIN Mac alignment test");
    }

    /// <summary>
    /// The authorizedParent argument is non-null only when RetryRemaining passes the safety key of
    /// the job it retries, so Safety.Blocking can treat that retry differently.
    /// </summary>
    MacPrintOutcome Submit(MelteFen.Domain.PrintJob job, long profileId, string zpl, string title,
        string? authorizedParent = null)
    {
        const double requestedWidth = 4;
        const double requestedHeight = 2;
        _workspace.Owner.RequireNewOutput();
        var profile = RequireProfile(profileId);
        // Check rechecks that the queue still points at the saved device URI, then any block
        // reason from the queue aborts the submit.
        var queue = Check(profileId);
        if (queue.BlockReason is not null) throw new InvalidOperationException(queue.BlockReason);
        if (MacCupsBackend.ValidateLabelBatch(zpl) != job.Quantity)
            throw new InvalidOperationException("The job quantity does not match the printer payload.");
        var hash = Hash(zpl);
        // The fingerprint hashes the device URI with the payload reset to quantity 1 and given LF
        // line endings. For example, 10 labels followed by 5 of the same label on the same device
        // give the same fingerprint, so the second submit is refused.
        var fingerprint = Hash(queue.DeviceUri + "\n" + MacCupsBackend.WithQuantity(zpl, 1).Replace("\r\n", "\n"));
        // The Safety check runs first; the journal is consulted only if Safety reports nothing
        // blocking.
        var duplicate = Safety.Blocking(fingerprint, authorizedParent) ?? Journal.FindDuplicate(fingerprint);
        if (duplicate is not null)
            throw new InvalidOperationException($"Matching job #{duplicate} was just submitted or has an uncertain result. Check History and the printer queue before printing again.");
        job.PrinterId = profile.Id;
        job.PrinterName = profile.FriendlyName;
        job.PrinterWindowsQueue = queue.Name;
        job.PrinterOutputLanguage = "ZPL";
        job.PrinterPrintMethod = _workspace.ProductionOutput ? ProductionMethod : Method;
        job.PrinterPhysicalDpi = 203; job.PrinterLabelWidthInches = (decimal)requestedWidth; job.PrinterLabelHeightInches = (decimal)requestedHeight;
        job.PrinterDriverName = "macOS CUPS raw";
        job.Status = _workspace.ProductionOutput ? "Submitting" : Submitting;
        job.OutputFormatSnapshot = "ZPL"; job.ZplPayload = zpl;
        // Submission intent is recorded in the same commit as the local print
        // job, so a failed transport is never resent automatically.
        _workspace.Repository.AddPrintJob(job, (connection, transaction) =>
        {
            MacPrintSafety.Execute(connection, transaction, "INSERT INTO MacPrintSubmissions(PrintJobId,Fingerprint,DeviceUri,ZplSha256,Message) VALUES(@p0,@p1,@p2,@p3,'Submission prepared; physical output unconfirmed.')", job.Id, fingerprint, queue.DeviceUri, hash);
            MacPrintSafety.Begin(connection, transaction, job, fingerprint, queue.DeviceUri, hash, authorizedParent);
        });
        _workspace.Diagnostics.Info("Printing", "Submit", "Submission committed before transport.", job.Id);
        MacCupsReceipt receipt;
        // The queue title carries only the safety key, which lets QueueContext later match the
        // queue job to this record.
        try { receipt = _backend.Submit(queue.Name, QueueTitle(job), zpl, queue.DeviceUri); }
        catch (Exception ex) { _workspace.Diagnostics.Error("Printing", "Submit", ex, job.Id); receipt = new MacCupsReceipt { Message = ex.Message + " Check the queue; do not automatically retry." }; }
        if (!receipt.Accepted) _workspace.Diagnostics.Write("Error", "Printing", "Submit", "Submission outcome uncertain. Review History; do not automatically retry.", null, job.Id);
        var status = receipt.Accepted ? (_workspace.ProductionOutput ? "Submitted" : Submitted) : Uncertain;
        // The job is already committed, so a failure here returns a warning outcome instead of
        // throwing. A caller that retried on an exception could otherwise print twice.
        try { Journal.Finish(job.Id, status, receipt); }
        catch (Exception ex)
        {
            _workspace.Diagnostics.Error("Printing", "Finalize history", ex, job.Id);
            return new MacPrintOutcome
            {
                JobId = job.Id, Accepted = receipt.Accepted,
                Message = $"Job #{job.Id}" + (receipt.Accepted ? $" was accepted as {receipt.RequestId}" : " has an uncertain submission result") +
                $", but History could not be finalized. Do not print again until you check the queue. {ex.Message}"
            };
        }
        return new MacPrintOutcome { JobId = job.Id, Accepted = receipt.Accepted,
            Message = $"Job #{job.Id}" + (receipt.Accepted ? $" · {receipt.RequestId}. " : ". ") + receipt.Message };
    }

    public string CheckJob(long jobId) =>
        _workspace.Diagnostics.Run("Printing", "CheckJob", () => CheckJobCore(jobId));

    string CheckJobCore(long jobId)
    {
        // Job ids up to the stored recovery limit came from a backup. If the setting does not
        // parse, the method falls through to the journal lookup.
        if (long.TryParse(_workspace.Repository.GetSetting("MacCustomer.RecoveredHistoryThroughId", "0"), out var recoveredThrough) && jobId <= recoveredThrough)
            return "This record came from a backup. Its queue receipt is historical; check the original Mac/printer. Recovery never resends labels.";
        var record = Journal.Get(jobId);
        return string.IsNullOrWhiteSpace(record?.CupsRequestId)
            ? "No queue receipt was recorded. Check the Zebra queue in macOS Printers & Scanners before retrying."
            : _backend.CheckJob(record.CupsRequestId);
    }

    /// <summary>
    /// Returns 64 lowercase hex characters: the SHA-256 of the ASCII bytes of the payload.
    /// </summary>
    public static string Hash(string zpl) =>
        Convert.ToHexString(SHA256.HashData(Encoding.ASCII.GetBytes(zpl))).ToLowerInvariant();

    /// A queue title contains no product, lot or identity payload—only the safety key.
    public static string QueueTitle(MelteFen.Domain.PrintJob job) => "PELDELIN-" + MacPrintSafety.Key(job);

    (PrintSafetyRecord Record, MacPrintEvidence? Evidence, string? Unavailable) QueueContext(long id)
    {
        // Checks run in order and the first match sets the reason in-app queue controls are
        // unavailable. A null reason means tracking and cancellation may use the evidence.
        var job = _workspace.Repository.GetPrintJob(id) ?? throw new InvalidOperationException("This print record is unavailable. Open Print outcome & recovery for archived records.");
        var record = Safety.Get(MacPrintSafety.Key(job));
        // The evidence may deserialize to null. The null-conditional check below then reports that
        // no receipt was recorded.
        var evidence = System.Text.Json.JsonSerializer.Deserialize<MacPrintEvidence>(record.SubmissionJson);
        string? unavailable = null;
        if (long.TryParse(_workspace.Repository.GetSetting("MacCustomer.RecoveredHistoryThroughId", "0"), out var restoredHistoryLimit) && id <= restoredHistoryLimit)
            unavailable = "This job was restored from a backup. Its receipt belongs to the original installation; check that Mac and printer manually.";
        else if (string.IsNullOrEmpty(evidence?.CupsRequestId))
            unavailable = "No Mac queue receipt was recorded. Check Printers & Scanners and the physical labels; do not automatically retry.";
        else if (evidence.QueueTitle != QueueTitle(job))
            unavailable = "This older job does not have a verified queue identity. Check it in macOS Printers & Scanners.";
        else if (record.Status == "Confirmed Printed" || MacPrintSafety.Retryable(record.Status))
            unavailable = "The operator already recorded a physical outcome for this job. Review Print outcome & recovery.";
        else if (_backend is not IMacQueueControl)
            unavailable = "This printer connection does not support in-app queue controls.";
        return (record, evidence, unavailable);
    }

    /// Reads the queue state for the job's saved request identifier.
    public MacTrackedPrint TrackJob(long id)
    {
        // The live queue is asked only when QueueContext found no reason to refuse. Otherwise the
        // reason is returned as a manual-review progress entry.
        var (record, evidence, unavailable) = QueueContext(id);
        var progress = unavailable is null
            ? ((IMacQueueControl)_backend).InspectJob(evidence!.CupsRequestId, evidence.QueueTitle)
            : new MacQueueProgress("Manual review needed", unavailable, false);
        return new MacTrackedPrint(id, record.Job.Quantity, record.Job.PrinterName, evidence?.CupsRequestId, record.Status, progress);
    }

    public string CancelQueuedJob(long id, bool confirmed, string requestId)
    {
        // The requestId must parse as a GUID. It serves as the key that lets a repeated
        // cancellation be recognized and not sent again.
        if (!confirmed) throw new InvalidOperationException("Confirm cancellation after reviewing the requested quantity and possible partial output.");
        if (!Guid.TryParse(requestId, out Guid _)) throw new ArgumentException("A cancellation request identifier is required.");
        using var cancelLock = _coordinator.Acquire("cancel Mac queue job", TimeSpan.Zero);
        _workspace.RequireNoPendingRestore();
        var (record, evidence, unavailable) = QueueContext(id);
        // This check runs before the availability check, so a repeated request is answered the
        // same way even after the record's state has changed.
        if (Safety.CancellationAlreadyRecorded(record.JobKey, requestId))
            return "This cancellation request was already recorded. Refresh queue status and check the physical labels; it was not sent again.";
        if (unavailable is not null) throw new InvalidOperationException(unavailable);
        var queue = (IMacQueueControl)_backend;
        // Queue state is read again just before cancelling, because the job may have finished
        // since it was last tracked.
        var progress = queue.InspectJob(evidence!.CupsRequestId, evidence.QueueTitle);
        if (!progress.CanCancel) throw new InvalidOperationException(progress.Detail);
        // The attempt is recorded before the backend call, so a cancellation that was started is
        // on record even if that call fails.
        Safety.BeginCancellation(record.JobKey, requestId);
        _workspace.Diagnostics.Info("Printing", "Cancel queue job", "Operator requested cancellation of one verified queue job.", id);
        try
        {
            queue.CancelJob(evidence.CupsRequestId, evidence.QueueTitle);
            Safety.NoteCancellation(record.JobKey, "Mac queue accepted the cancellation request. Physical output remains uncertain; check the printer and labels before resolving or retrying.");
            return $"Cancellation requested for job #{id}. Labels already sent to the Zebra may still print. Check the printer and labels, then record the result in History → Print outcome & recovery. Nothing will be reprinted automatically.";
        }
        catch (Exception ex)
        {
            _workspace.Diagnostics.Error("Printing", "Cancel queue job", ex, id);
            // On failure the note still says output is uncertain, and the exception is rethrown
            // wrapped for the operator.
            Safety.NoteCancellation(record.JobKey, "Cancellation could not be confirmed. Physical output remains uncertain. Review the Mac queue and printer manually; no automatic retry.");
            throw new InvalidOperationException("Cancellation could not be confirmed. The job remains protected against duplicate printing. Check Printers & Scanners and physical labels, then use Print outcome & recovery.", ex);
        }
    }

    public string CheckSafetyQueue(string key)
    {
        var record = Safety.Get(key);
        var job = _workspace.Repository.GetPrintJob(record.OriginalJobId);
        // After a restore, the saved job id may belong to a different job. Comparing the
        // recomputed key detects that case.
        if (job is null || MacPrintSafety.Key(job) != key) return "This print record was retained through restore. Check the original Mac and printer; the local queue may now refer to a different job.";
        return CheckJob(record.OriginalJobId);
    }

    public void ResolveOutcome(string jobKey, string outcome, string? reason, bool confirmed, string requestId, int? printedQuantity = null)
    {
        using var _ = _coordinator.Acquire("resolve print outcome", TimeSpan.Zero);
        _workspace.RequireNoPendingRestore();
        // Safety validates and stores the decision. No label is sent from here.
        Safety.Resolve(jobKey, outcome, reason, confirmed, requestId, printedQuantity: printedQuantity);
        _workspace.Diagnostics.Info("Printing", "Resolve outcome", "Operator decision recorded; no label was sent.", Safety.Get(jobKey).OriginalJobId);
    }

    // Compatibility name; only authorizes the exact verified remainder.
    public MacPrintOutcome RetryNotPrinted(string jobKey, bool confirmed) => RetryRemaining(jobKey, confirmed);

    public MacPrintOutcome RetryRemaining(string jobKey, bool confirmed)
    {
        // Confirmation is checked before the lock is taken. A retry is refused unless the status
        // is retryable and Safety reports the retry as unused.
        if (!confirmed) throw new InvalidOperationException("Confirm the physical count and that the old job cannot print more labels, then explicitly authorize one new attempt.");
        using var _ = _coordinator.Acquire("authorize one print retry", TimeSpan.Zero);
        _workspace.Owner.RequireNewOutput();
        _workspace.RequireNoPendingRestore();
        var record = Safety.Get(jobKey);
        if (!MacPrintSafety.Retryable(record.Status) || Safety.RetryUsed(jobKey))
            throw new InvalidOperationException("This job does not have an unused authorization for verified remaining labels.");
        var job = record.Job;
        // Saved product labels must still match an active pack with the same GTIN and, for
        // customers, the same licensed company. Single throws if the product or company row is
        // missing.
        if (job.TemplateId != "mac_zebra_alignment")
        {
            // Retry only proceeds while the original pack is still active and unchanged.
            var pack = _workspace.Repository.GetProductConfiguration(job.ProductConfigurationId);
            if (pack is null || !pack.Active || pack.Gtin != job.Gtin)
                throw new InvalidOperationException("The original pack has changed or is unavailable. Contact support before retrying this saved label.");
            _workspace.RequireCustomerPack(pack.Id);
            if (_workspace.IsCustomer)
            {
                var product = _workspace.Repository.GetProducts(true).Single(p => p.Id == pack.ProductId);
                var company = _workspace.Repository.GetLicensedCompanies(true).Single(c => c.CompanyId == product.LicensedCompanyId);
                if (company.CompanyName != job.GrowerPacker)
                    throw new InvalidOperationException("The company on the original label no longer matches its licensed pack. Contact support before retrying.");
            }
        }
        // The stored payload must hash to the ZplSha256 recorded at submission, so only the exact
        // label that was sent can be retried.
        if (string.IsNullOrEmpty(job.ZplPayload) || Hash(job.ZplPayload) !=
            JsonSerializer.Deserialize<MacPrintEvidence>(record.SubmissionJson)?.ZplSha256)
            throw new InvalidOperationException("The saved label is unavailable.");
        // For example, if Safety reports 4 remaining labels, the payload is rewritten for 4, and
        // Submit verifies that the batch count equals 4.
        var remaining = record.RemainingQuantity;
        job.Quantity = remaining;
        job.ZplPayload = MacCupsBackend.WithQuantity(job.ZplPayload, remaining);
        var original = _workspace.Repository.GetPrintJob(record.OriginalJobId);
        // The retry links to the original job only if that job id still maps to the same safety
        // key.
        job.OriginalPrintJobId = original is not null && MacPrintSafety.Key(original) == jobKey ? original.Id : null;
        job.IsReprint = true;
        job.ReprintReason = $"Explicit retry of {remaining} verified remaining labels. Safety record {jobKey}";
        // Id 0 makes AddPrintJob insert a new job instead of updating the original.
        job.Id = 0; job.TimestampUtc = DateTime.UtcNow; job.WindowsUser = Environment.UserName;
        // The safety key is passed as authorizedParent, which lets Safety.Blocking allow this
        // retry even though its fingerprint matches the original job.
        return Submit(job, job.PrinterId, job.ZplPayload!, "PELDELIN operator-authorized retry", jobKey);
    }
}
