/*
 * Builds documented physical-validation evidence for three demo samples and stores it, linking
 * each item to a validation print event when exactly one event matches. CreateDocumentedCoreMatrix
 * renders each sample and refuses to build evidence if the rendered GS1 data, the UPC or the PLU
 * differ from the recorded scan values. RecordDocumentedCoreMatrix then compares each evidence
 * item with recent print events, copies printer details on a unique match and passes the item to
 * the repository.
 */
using MelteFen.Domain;
using MelteFen.Printing;

namespace MelteFen.Application;

public sealed class HarmonizedPhysicalValidationEvidenceService
{
    /// <summary>
    /// Every evidence item gets this fixed UTC value as its validation date, whenever the code
    /// runs.
    /// </summary>
    public static readonly DateTime EvidenceDateUtc = new(2026, 8, 30, 0, 0, 0, DateTimeKind.Utc);

    private readonly IValidationPrintEventRepository _events;
    private readonly IPhysicalValidationEvidenceRepository _evidence;
    private readonly PeldelinHarmonized2024UsRenderer _renderer = new();

    public HarmonizedPhysicalValidationEvidenceService(IApplicationRepository repository)
    {
        if (repository is null)
        {
            throw new ArgumentNullException(nameof(repository));
        }

        // One repository object must implement both interfaces, and the constructor throws
        // ArgumentException if either cast fails. The same instance serves event lookups and
        // evidence writes.
        _events = repository as IValidationPrintEventRepository
            ?? throw new ArgumentException("The repository must support validation events and physical evidence.", nameof(repository));
        _evidence = repository as IPhysicalValidationEvidenceRepository
            ?? throw new ArgumentException("The repository must support validation events and physical evidence.", nameof(repository));
    }

    public IList<PhysicalEvidenceRecordResult> RecordDocumentedCoreMatrix()
    {
        // Only the events returned for this limit of 5000 are considered. A matching event that is
        // not among them is treated as no match.
        var events = _events.GetRecentValidationPrintEvents(5000);
        var results = new List<PhysicalEvidenceRecordResult>();

        foreach (var evidence in CreateDocumentedCoreMatrix())
        {
            var matched = events.Where(x => ExactMatch(x, evidence)).ToList();
            // Exactly one match copies the event's id, time and printer settings over the evidence
            // defaults. Zero matches give NoExactEvent and two or more give AmbiguousExactEvents;
            // both keep the evidence's own Dpi and label size.
            if (matched.Count == 1)
            {
                var ev = matched[0];
                evidence.ValidationPrintEventId = ev.Id;
                evidence.EventMatchStatus = PhysicalEvidenceMatchStatus.ExactEventMatched;
                evidence.SubmittedUtc = ev.TimestampUtc;
                evidence.PrinterId = ev.PrinterId;
                evidence.WindowsPrinterName = ev.WindowsPrinterName;
                evidence.Dpi = ev.Dpi;
                evidence.LabelWidthInches = ev.LabelWidthInches;
                evidence.LabelHeightInches = ev.LabelHeightInches;
                evidence.WindowsSpoolJobId = ev.WindowsSpoolJobId;
            }
            else
            {
                evidence.EventMatchStatus = matched.Count == 0
                    ? PhysicalEvidenceMatchStatus.NoExactEvent
                    : PhysicalEvidenceMatchStatus.AmbiguousExactEvents;
            }

            // The flag tells the repository whether the evidence is linked to a unique event. The
            // returned id is reported with the sample id and match status.
            var id = _evidence.RecordPhysicalValidationEvidence(evidence, matched.Count == 1);
            results.Add(new PhysicalEvidenceRecordResult
            {
                SampleId = evidence.ValidationSampleId,
                EvidenceId = id,
                ValidationPrintEventId = evidence.ValidationPrintEventId,
                MatchStatus = evidence.EventMatchStatus
            });
        }

        return results;
    }

    public IList<HarmonizedPhysicalValidationEvidence> CreateDocumentedCoreMatrix()
    {
        return new List<HarmonizedPhysicalValidationEvidence>
        {
            Create("bulk_plu", "01000123456789051326082910DEMO-PLU-42", null, "3421"),
            Create("prepack_upc", "01000123456789051326082910DEMO-UPC-42", "000000000017", null),
            Create("upc_plu", "01000123456789051326082910DEMO-BOTH-42", "000000000017", "3421")
        };
    }

    private HarmonizedPhysicalValidationEvidence Create(
        string sampleId,
        string scannedGs1,
        string? scannedUpc,
        string? expectedPlu)
    {
        var demo = HarmonizedDemoData.Find(sampleId)
            ?? throw new InvalidOperationException("Unknown documented sample " + sampleId + ".");
        var rendered = _renderer.RenderValidation(demo.Model, 1);
        // Any mismatch throws InvalidOperationException. The whole list is built before recording
        // starts, so a single changed demo value or rendering stops the matrix before anything is
        // stored.
        if (!string.Equals(rendered.Gs1Data.EncodedElementData, scannedGs1, StringComparison.Ordinal))
        {
            throw new InvalidOperationException(sampleId + " documented GS1 scan does not match the canonical sample.");
        }

        // Null and empty are treated alike, so a sample without a UPC must be documented with a
        // null or empty scan.
        if (!string.Equals(demo.Model.UpcA ?? string.Empty, scannedUpc ?? string.Empty, StringComparison.Ordinal))
        {
            throw new InvalidOperationException(sampleId + " documented UPC scan does not match the canonical sample.");
        }

        if (!string.Equals(demo.Model.Plu ?? string.Empty, expectedPlu ?? string.Empty, StringComparison.Ordinal))
        {
            throw new InvalidOperationException(sampleId + " documented PLU observation does not match the canonical sample.");
        }

        var upcPresent = !string.IsNullOrWhiteSpace(demo.Model.UpcA);
        var pluPresent = !string.IsNullOrWhiteSpace(demo.Model.Plu);

        // The statuses below are fixed, not measured here. When a UPC is present its dimensional
        // status is always NonConformant, and without one the UPC and PLU fields become
        // NotExpected, NotApplicable or NotEvaluated.
        return new HarmonizedPhysicalValidationEvidence
        {
            EvidenceKey = "harmonized-us|0.5.1.2|2026-08-30|" + sampleId,
            ValidationDateUtc = EvidenceDateUtc,
            RendererId = PeldelinHarmonized2024UsStandards.TemplateId,
            RendererVersion = PeldelinHarmonized2024UsStandards.RendererVersion,
            ValidationSampleId = demo.Id,
            ValidationSampleName = demo.DisplayName,
            ZplSha256 = HarmonizedValidationPrintService.ComputeSha256(rendered.Zpl),
            Dpi = PeldelinHarmonized2024UsLayout.Dpi,
            LabelWidthInches = 4.00m,
            LabelHeightInches = 2.00m,
            LayoutStatus = PhysicalObservationStatus.Passed,
            Gs1DecodeStatus = DecodeValidationStatus.Passed,
            ExpectedGs1Value = rendered.Gs1Data.EncodedElementData,
            ScannedGs1Value = scannedGs1,
            UpcExpected = upcPresent,
            UpcDecodeStatus = upcPresent ? DecodeValidationStatus.Passed : DecodeValidationStatus.NotExpected,
            ExpectedUpcValue = demo.Model.UpcA,
            ScannedUpcValue = scannedUpc,
            PluExpected = pluPresent,
            ExpectedPluValue = demo.Model.Plu,
            PluVisualStatus = pluPresent
                ? PhysicalObservationStatus.Passed
                : PhysicalObservationStatus.NotApplicable,
            QrExpected = false,
            QrObservationStatus = PhysicalObservationStatus.Passed,
            UpcDimensionalStatus = upcPresent
                ? DimensionalConformanceStatus.NonConformant
                : DimensionalConformanceStatus.NotEvaluated,
            PhysicalVerifierStatus = PhysicalVerifierStatus.NotTested,
            VoicePickAuthorityStatus = StandardsAuthorityResolutionStatus.Unresolved,
            OverallSampleStatus = PhysicalObservationStatus.Passed,
            ProductionStatus = ProductionAvailabilityStatus.ValidationOnly,
            Notes = "Physical layout and expected symbol-presence matrix passed. UPC bar-height dimensional warning, formal verifier NotTested, and Voice Pick authority Unresolved remain independent blockers."
        };
    }

    /// <summary>
    /// A match needs the same renderer id, version and sample id, the same ZPL hash ignoring hex
    /// letter case, and an event whose submission status is exactly "Submitted". Null events never
    /// match.
    /// </summary>
    private static bool ExactMatch(
        ValidationPrintEvent validationEvent,
        HarmonizedPhysicalValidationEvidence evidence)
    {
        return validationEvent != null
            && string.Equals(validationEvent.RendererId, evidence.RendererId, StringComparison.Ordinal)
            && string.Equals(validationEvent.RendererVersion, evidence.RendererVersion, StringComparison.Ordinal)
            && string.Equals(validationEvent.ValidationSampleId, evidence.ValidationSampleId, StringComparison.Ordinal)
            && string.Equals(validationEvent.ZplSha256, evidence.ZplSha256, StringComparison.OrdinalIgnoreCase)
            && string.Equals(validationEvent.SubmissionStatus, "Submitted", StringComparison.Ordinal);
    }
}
