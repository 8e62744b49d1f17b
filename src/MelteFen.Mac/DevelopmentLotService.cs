/*
 * Builds print requests for a chosen pack from a Mac lot context, checks them, renders PDF proofs
 * through the workspace and saves each proof as a PrintJob snapshot. GetRows pairs the active
 * packs with their preferred templates, and CreateRequest picks a pack from those rows by id and
 * adds the context's overrides. CreateProof holds the workspace output lease while it renders,
 * snapshots the proof, rejects a near-identical recent proof and saves the job. MacHistoryEvidence
 * reads saved jobs back, deciding which stored output may be exported and rechecking the PDF
 * checksum.
 */
using MelteFen.Application;
using MelteFen.Domain;
using MelteFen.Printing;
namespace MelteFen.Mac;

public sealed class DevelopmentLotService
{
    /// <summary>
    /// Saved jobs keep these exact strings, and MacHistoryEvidence compares against them, so
    /// changing the text stops earlier jobs from matching.
    /// </summary>
    public const string ProofStatus = "Development proof";
    public const string ProductionProofStatus = "PDF proof";
    public const string ProofDestination = "Mac development PDF — no printer";
    private readonly DevelopmentWorkspace _workspace;

    public LotPrintService Rules { get; }

    public DevelopmentLotService(DevelopmentWorkspace workspace)
    {
        _workspace = workspace ?? throw new ArgumentNullException(nameof(workspace));
        Rules = new LotPrintService(workspace.Repository);
    }

    /// <summary>
    /// The pack list is read again on every call, so an empty result means no active packs for this
    /// company and commodity.
    /// </summary>
    public IList<LotPrintPackRow> GetRows(MacLotContext context)
        => Rules.GetPacks(context.CompanyId, context.Commodity)
            .Select(p => new LotPrintPackRow { Pack = p, Template = Rules.ResolvePreferredTemplate(p) })
            .ToList();

    public PrintRequest CreateRequest(MacLotContext context, long packId)
    {
        if (context == null) throw new ArgumentNullException(nameof(context));
        // Each call rebuilds the rows, so a pack that was deactivated after the list was shown
        // fails here with a message instead of printing a stale pack.
        var row = GetRows(context).FirstOrDefault(r => r.Pack.Id == packId)
            ?? throw new InvalidOperationException("This pack is no longer active for the selected company and commodity. Refresh the available packs.");
        var request = Rules.CreateRequest(
            context.CompanyId,
            context.LotNumber,
            context.PackDate,
            row.Pack,
            null,
            row.Template,
            new LotPrintOptionalOverrides
            {
                FacilityLocation = context.Facility,
                CustomerDestination = context.Customer,
                AdditionalCustomerReference = context.Reference
            });
        // These are set after Rules.CreateRequest returns, so the context's QR and UPC values
        // replace whatever that call put on the request.
        request.QrMode = context.QrMode;
        request.QrContent = context.QrContent;
        request.UpcOverride = context.UpcOverride;
        return request;
    }

    /// <summary>
    /// Returns null when the label data is valid, otherwise the errors joined with newlines. Any
    /// exception, such as a null context or an inactive pack, comes back as its message rather than
    /// being thrown.
    /// </summary>
    public string? Readiness(MacLotContext context, long packId)
    {
        try
        {
            var result = _workspace.Workflow.ValidateLabelData(CreateRequest(context, packId));
            return result.IsValid ? null : string.Join(Environment.NewLine, result.Errors);
        }
        catch (Exception ex)
        {
            return ex.Message;
        }
    }

    public PdfLabelDocument Preview(MacLotContext context, long packId)
        => _workspace.PreviewProof(CreateRequest(context, packId));

    public PrintJob CreateProof(MacLotContext context, long packId)
    {
        // The lease is disposed when the method returns or throws, so it covers every step of
        // CreateProofCore.
        using var output = _workspace.AcquireOutputLease();
        return CreateProofCore(context, packId);
    }

    /// <summary>
    /// The request is built and rendered before the duplicate check because the comparison needs
    /// the snapshot's status and template. The job is saved only after that check passes.
    /// </summary>
    private PrintJob CreateProofCore(MacLotContext context, long packId)
    {
        _workspace.Owner.RequireNewOutput();
        var request = CreateRequest(context, packId);
        _workspace.RequireCustomerPack(packId);
        var proof = _workspace.PreviewProof(request);
        var job = CreateSnapshot(request, proof);
        // Only the 50 jobs returned as recent are searched. A matching proof recorded 4 seconds
        // ago counts as a duplicate, but one from 12 seconds ago does not. Pack dates are compared
        // by day only.
        var duplicate = _workspace.Repository.GetRecentPrintJobs(50).FirstOrDefault(j =>
            j.Status == job.Status && j.TimestampUtc >= DateTime.UtcNow.AddSeconds(-10) &&
            j.ProductConfigurationId == packId && j.TemplateId == job.TemplateId &&
            j.LotNumber == job.LotNumber && j.PackDate.Date == job.PackDate.Date &&
            j.OriginCountryCode == job.OriginCountryCode &&
            j.OriginSubdivisionCode == job.OriginSubdivisionCode);
        if (duplicate != null)
        {
            throw new InvalidOperationException(
                "A matching proof was already recorded moments ago as #" +
                duplicate.Id + ". Review History before trying again.");
        }
        _workspace.Repository.AddPrintJob(job);
        return job;
    }

    /// <summary>
    /// Copies the label, template and override sources into the job so history keeps what was
    /// rendered. The ProductionOutput flag chooses matching printer name, method and status.
    /// PrinterId is 0 and ZplPayload is empty because no printer is involved, and the PDF bytes and
    /// hash are kept for later integrity checks.
    /// </summary>
    internal PrintJob CreateSnapshot(PrintRequest request, PdfLabelDocument proof)
    {
        var label = _workspace.Workflow.CreateLabelModel(request);
        var template = _workspace.Workflow.ResolveTemplate(request.TemplateId);
        var optional = new OptionalJobDetailsService().Resolve(request);
        return new PrintJob
        {
            TimestampUtc = DateTime.UtcNow,
            WindowsUser = Environment.UserName,
            ProductConfigurationId = request.ProductConfiguration.Id,
            ProductName = label.ProductName,
            Commodity = label.Commodity,
            Variety = label.Variety,
            Brand = label.Brand,
            PackSize = label.PackSize,
            CountryOfOrigin = label.CountryOfOrigin,
            OriginCountryCode = label.Origin?.CountryCode,
            OriginSubdivisionCode = label.Origin?.SubdivisionCode,
            Gtin = label.Gtin,
            LotNumber = label.LotNumber,
            PackDate = label.PackDate,
            GrowerPacker = string.IsNullOrWhiteSpace(label.CompanyName) ? label.GrowerPacker : label.CompanyName,
            VoicePickCode = label.VoicePickCode,
            Quantity = 1,
            PrinterId = 0,
            PrinterName = _workspace.ProductionOutput ? "Mac PDF — no printer" : ProofDestination,
            PrinterPrintMethod = _workspace.ProductionOutput ? "MacPdfProof" : "DevelopmentProof",
            PrinterLabelWidthInches = proof.WidthInches,
            PrinterLabelHeightInches = proof.HeightInches,
            TemplateId = template.TemplateId,
            TemplateName = template.Name,
            TemplateVersion = template.TemplateVersion,
            Status = _workspace.ProductionOutput ? ProductionProofStatus : ProofStatus,
            OutputFormatSnapshot = "PDF",
            StoredPdfPayload = proof.PdfBytes,
            StoredPdfSha256 = proof.Sha256,
            ZplPayload = string.Empty,
            CustomerDestinationSnapshot = label.Customer,
            CustomerDestinationSource = optional.CustomerDestinationSource,
            AdditionalCustomerReferenceSnapshot = label.AdditionalCustomerData,
            AdditionalCustomerReferenceSource = optional.AdditionalCustomerReferenceSource,
            FacilityLocationSnapshot = label.LocationText,
            FacilityLocationSource = optional.FacilityLocationSource,
            PackWeekSnapshot = label.PackWeek,
            PackWeekSource = optional.PackWeekSource
        };
    }
}

public static class MacHistoryEvidence
{
    /// <summary>
    /// All three must match, so a production PDF proof or a null job returns false.
    /// </summary>
    public static bool IsDevelopmentProof(PrintJob job)
        => job != null && job.Status == DevelopmentLotService.ProofStatus &&
           job.PrinterPrintMethod == "DevelopmentProof" &&
           OutputFormats.Resolve(job) == "PDF";

    /// <summary>
    /// Gives "Not recorded" when bytes or hash are absent. Otherwise it hashes the stored bytes
    /// again and compares the result to the saved hash, ignoring letter case.
    /// </summary>
    public static string PdfIntegrity(PrintJob job)
        => job?.StoredPdfPayload != null && job.StoredPdfPayload.Length > 0 &&
           !string.IsNullOrWhiteSpace(job.StoredPdfSha256)
            ? (string.Equals(new ZplPdfRenderer().Sha256(job.StoredPdfPayload), job.StoredPdfSha256,
                   StringComparison.OrdinalIgnoreCase)
                ? "Verified" : "FAILED integrity check")
            : "Not recorded";

    /// <summary>
    /// Any one of four cases allows export: a production PDF proof, a Mac ZPL job with a payload, a
    /// development PDF proof, or a development ZPL job whose payload carries one of the development
    /// marker strings.
    /// </summary>
    public static bool CanExportStoredProof(PrintJob job)
        => (job != null && job.PrinterPrintMethod == "MacPdfProof" &&
            job.Status == DevelopmentLotService.ProductionProofStatus &&
            OutputFormats.Resolve(job) == "PDF")
           || (job != null && job.PrinterPrintMethod == "MacCupsZpl" &&
               OutputFormats.Resolve(job) == "ZPL" &&
               !string.IsNullOrWhiteSpace(job.ZplPayload))
           || IsDevelopmentProof(job)
           || (job != null && job.PrinterPrintMethod == "MacCupsDevelopmentZpl" &&
                ((job.ZplPayload?.Contains("PELDELIN_MAC_DEVELOPMENT_ONLY", StringComparison.Ordinal) ?? false) ||
                 (job.TemplateId == "mac_zebra_alignment" &&
                  (job.ZplPayload?.Contains("NOT A PRODUCTION LABEL", StringComparison.Ordinal) ?? false))));

    public static byte[] GetStoredProof(PrintJob job)
    {
        if (!CanExportStoredProof(job))
            throw new InvalidOperationException("Only a recorded Mac PDF can be exported here.");
        // ZPL jobs can pass the first check, but they are still blocked here unless a PDF with a
        // matching hash was stored.
        if (PdfIntegrity(job) != "Verified")
            throw new InvalidOperationException("The stored PDF is missing or does not match its recorded checksum. Export is blocked.");
        // A clone is returned so callers cannot change the bytes held by the job.
        return (byte[])job.StoredPdfPayload!.Clone();
    }
}
