/*
 * Holds the identity, version and fixed text of the PELDELIN Harmonized 2024 U.S. renderer, and
 * builds the validation policy the renderer is checked against.
 */
using MelteFen.Domain;

namespace MelteFen.Application;

public static class PeldelinHarmonized2024UsStandards
{
    /// <summary>
    /// Buyer profiles are compared with this id ignoring case, and evidence carries it for
    /// print-event matching. Changing it breaks profile matches and links to earlier prints.
    /// </summary>
    public const string TemplateId = "peldelin_harmonized_2024_us";
    public const string DisplayName = "PELDELIN Harmonized 2024 — U.S.";
    /// <summary>
    /// This value is part of the exact print-event match in the evidence service, so a new version
    /// leaves earlier prints unmatched.
    /// </summary>
    public const string RendererVersion = "1";
    public const string Authority = "Produce Traceability Initiative";
    public const string EvidenceDescription = "Official PELDELIN Harmonized Traceability Case Label v2.0, November 2024.";
    /// <summary>
    /// The same wording as the warning EvaluateRenderer adds, but held in a separate literal, so
    /// editing one does not update the other.
    /// </summary>
    public const string VoicePickStandardsNote = "Voice Pick calculation verified against the published PELDELIN method and official control vector. The PELDELIN Harmonized sample artwork contains an apparent GTIN check-digit inconsistency; external confirmation is pending.";
    public const string ArtworkClarificationStatus = "Awaiting PELDELIN/IFPA confirmation; non-blocking standards note.";
    public const string UpcDimensionalEvidenceStatement =
        "Consumer POS UPC-A dimensional profile not met; applicability to the supplemental PELDELIN case-label UPC is not established.";
    public const string SupportedProductionOriginScope =
        "Production support includes structured single-origin USA, Mexico, and Canada cases that pass job-level preflight.";
    public const string OperatorAvailabilityMessage =
        "Harmonized 2024 U.S. is available for jobs with complete structured origin information. Each label is checked for required data and printer readiness before printing.";

    /// <summary>
    /// Returns a new policy on each call with the caller's id. It forbids QR, makes UPC and PLU
    /// optional, requires Voice Pick and structured origin, and allows only AI 13 and AI 15 as date
    /// identifiers, the two the demo data uses.
    /// </summary>
    public static ValidationPolicy CreateValidationPolicy(string id)
    {
        return new ValidationPolicy
        {
            Id = id,
            UpcRequirement = RequirementLevel.Optional,
            PluRequirement = RequirementLevel.Optional,
            QrRequirement = RequirementLevel.Forbidden,
            SsccRequirement = RequirementLevel.Unspecified,
            VoicePickRequirement = RequirementLevel.Required,
            StructuredOriginRequirement = RequirementLevel.Required,
            MinimumEvidenceStatusToCallOfficial = ComplianceAuthorityStatus.OfficialCurrent,
            Notes = "Canonical PELDELIN Harmonized 2024 U.S. case-label policy. QR is forbidden. UPC and PLU are independent optional identifiers. Core physical validation passed 3/3. Voice Pick is verified; the apparent artwork GTIN inconsistency remains a non-blocking standards note.",
            RequiredDataFields =
            {
                RequiredDataField.CaseGtin14,
                RequiredDataField.Lot,
                RequiredDataField.Date,
                RequiredDataField.Commodity,
                RequiredDataField.PackDescription,
                RequiredDataField.Origin,
                RequiredDataField.ResponsibleParty,
                RequiredDataField.VoicePick
            },
            AllowedDateApplicationIdentifiers =
            {
                Gs1DateApplicationIdentifier.PackagingDate13,
                Gs1DateApplicationIdentifier.BestBeforeDate15
            }
        };
    }
}
