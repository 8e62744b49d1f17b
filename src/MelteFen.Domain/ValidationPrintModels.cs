/*
 * Records validation prints and the physical evidence gathered from them: the print event that was
 * spooled, the evidence observed on the printed sample, the request and readiness check before
 * printing, and the result of the attempt afterwards. Evidence links back to a print event through
 * an optional id plus a match status. Both records carry the ZPL's SHA-256, so a sample can be
 * tied to the exact payload.
 */
using System;

namespace MelteFen.Domain;

public sealed class ValidationPrintEvent
{
    public long Id { get; set; }
    public DateTime TimestampUtc { get; set; }
    public string WindowsUser { get; set; }
    public string RendererId { get; set; }
    public string RendererVersion { get; set; }
    public string ValidationSampleId { get; set; }
    public string ValidationSampleName { get; set; }
    public int Quantity { get; set; }
    public long PrinterId { get; set; }
    public string WindowsPrinterName { get; set; }
    public int Dpi { get; set; }
    public decimal LabelWidthInches { get; set; }
    public decimal LabelHeightInches { get; set; }
    public string ZplPayload { get; set; }
    public string ZplSha256 { get; set; }
    /// <summary>
    /// These status values are stored as strings, while the evidence record keeps the same ideas as
    /// enum types.
    /// </summary>
    public string PreflightResult { get; set; }
    public string VoicePickAuthorityStatus { get; set; }
    public string ProductionStatus { get; set; }
    public int? WindowsSpoolJobId { get; set; }
    public string SubmissionStatus { get; set; }
    public string ErrorMessage { get; set; }
    public string PhysicalConfirmationStatus { get; set; }
    public string Notes { get; set; }
}

public sealed class HarmonizedPhysicalValidationEvidence
{
    public long Id { get; set; }
    public string EvidenceKey { get; set; }
    public DateTime ValidationDateUtc { get; set; }
    /// <summary>
    /// Null when the evidence is not tied to a recorded print event; EventMatchStatus is stored
    /// alongside it.
    /// </summary>
    public long? ValidationPrintEventId { get; set; }
    public PhysicalEvidenceMatchStatus EventMatchStatus { get; set; }
    public string RendererId { get; set; }
    public string RendererVersion { get; set; }
    public string ValidationSampleId { get; set; }
    public string ValidationSampleName { get; set; }
    public string ZplSha256 { get; set; }
    public DateTime? SubmittedUtc { get; set; }
    public long? PrinterId { get; set; }
    public string WindowsPrinterName { get; set; }
    public int Dpi { get; set; }
    public decimal LabelWidthInches { get; set; }
    public decimal LabelHeightInches { get; set; }
    public int? WindowsSpoolJobId { get; set; }
    public PhysicalObservationStatus LayoutStatus { get; set; }
    public DecodeValidationStatus Gs1DecodeStatus { get; set; }
    public string ExpectedGs1Value { get; set; }
    public string ScannedGs1Value { get; set; }
    /// <summary>
    /// The separate Expected flags record whether UPC, PLU or QR applied to the sample, next to the
    /// status observed for each.
    /// </summary>
    public bool UpcExpected { get; set; }
    public DecodeValidationStatus UpcDecodeStatus { get; set; }
    public string ExpectedUpcValue { get; set; }
    public string ScannedUpcValue { get; set; }
    public bool PluExpected { get; set; }
    public string ExpectedPluValue { get; set; }
    public PhysicalObservationStatus PluVisualStatus { get; set; }
    public bool QrExpected { get; set; }
    public PhysicalObservationStatus QrObservationStatus { get; set; }
    public DimensionalConformanceStatus UpcDimensionalStatus { get; set; }
    public PhysicalVerifierStatus PhysicalVerifierStatus { get; set; }
    public StandardsAuthorityResolutionStatus VoicePickAuthorityStatus { get; set; }
    public PhysicalObservationStatus OverallSampleStatus { get; set; }
    public ProductionAvailabilityStatus ProductionStatus { get; set; }
    public string Notes { get; set; }
}

public sealed class PhysicalEvidenceRecordResult
{
    public string SampleId { get; set; }
    /// <summary>
    /// EvidenceId is a plain long and so always holds a value, while the print event link may be
    /// null.
    /// </summary>
    public long EvidenceId { get; set; }
    public long? ValidationPrintEventId { get; set; }
    public PhysicalEvidenceMatchStatus MatchStatus { get; set; }
}

public sealed class HarmonizedValidationPrintRequest
{
    /// <summary>
    /// The constructor sets a default renderer id and a quantity of one. An object initializer runs
    /// after the constructor, so any values given there replace these defaults.
    /// </summary>
    public HarmonizedValidationPrintRequest()
    {
        RendererId = "peldelin_harmonized_2024_us";
        Quantity = 1;
    }

    public string RendererId { get; set; }
    public string ValidationSampleId { get; set; }
    public HarmonizedRenderResult RenderResult { get; set; }
    public PrinterConfiguration Printer { get; set; }
    public int Quantity { get; set; }
}

public sealed class ValidationPrintReadiness
{
    public bool IsReady { get; set; }
    public string Reason { get; set; }
    public PrinterDiagnosticInfo PrinterDiagnostic { get; set; }
}

public sealed class HarmonizedValidationPrintAttemptResult
{
    public long ValidationPrintEventId { get; set; }
    public bool Submitted { get; set; }
    /// <summary>
    /// Null when no spool job id is recorded.
    /// </summary>
    public int? WindowsSpoolJobId { get; set; }
    public string PrinterQueue { get; set; }
    public string ZplSha256 { get; set; }
    public string ErrorMessage { get; set; }
    public string PhysicalConfirmationStatus { get; set; }
}
