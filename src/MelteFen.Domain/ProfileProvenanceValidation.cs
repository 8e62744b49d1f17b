/*
 * Holds the inputs and rules for label validation. These are the preflight request with its
 * identifiers, date, origin and voice-pick values; the provenance evidence behind a template; and
 * the validation policy that says which fields and date identifiers are required or allowed.
 * Policy lookups are plain list membership checks.
 */
using System;
using System.Collections.Generic;

namespace MelteFen.Domain;

public sealed class AiDateValue
{
    public Gs1DateApplicationIdentifier ApplicationIdentifier { get; set; }
    /// <summary>
    /// Kept as a string under the application identifier it belongs to; nothing here parses or
    /// checks it.
    /// </summary>
    public string ValueYyMmDd { get; set; }
}

public sealed class StructuredOrigin
{
    public string CountryCode { get; set; }
    public string SubdivisionCode { get; set; }
    public string FreeText { get; set; }
}

public sealed class PreflightRequest
{
    public TradeItemIdentifier CaseIdentifier { get; set; }
    public TradeItemIdentifier ConsumerIdentifier { get; set; }
    public TradeItemIdentifier PluIdentifier { get; set; }
    public TradeItemIdentifier SsccIdentifier { get; set; }
    public AiDateValue Date { get; set; }
    public string Lot { get; set; }
    public string Commodity { get; set; }
    public string PackDescription { get; set; }
    public StructuredOrigin Origin { get; set; }
    public string ResponsibleParty { get; set; }
    /// <summary>
    /// Both the entered and the computed voice-pick value are carried; this class does not compare
    /// them.
    /// </summary>
    public string VoicePickEntered { get; set; }
    public string VoicePickComputed { get; set; }
    public string QrData { get; set; }
}

public sealed class ProvenanceEvidence
{
    public string Authority { get; set; }
    public DateTime? SourceDate { get; set; }
    public EvidenceType EvidenceType { get; set; }
    public string Description { get; set; }
}

public sealed class TemplateProvenance
{
    public TemplateProvenance()
    {
        // Besides the single Authority, SourceDate and EvidenceType summary, further evidence goes
        // in this list, which starts empty.
        EvidenceRecords = new List<ProvenanceEvidence>();
    }

    public string Id { get; set; }
    public string DisplayName { get; set; }
    public string RendererId { get; set; }
    public string RendererVersion { get; set; }
    public string Authority { get; set; }
    public DateTime? SourceDate { get; set; }
    public EvidenceType EvidenceType { get; set; }
    public string EvidenceDescription { get; set; }
    public SpecificationStatus SpecStatus { get; set; }
    public VisualReferenceStatus VisualReferenceStatus { get; set; }
    public ComplianceAuthorityStatus ComplianceAuthorityStatus { get; set; }
    public string LastSoftwareValidatedVersion { get; set; }
    public string LastPhysicallyValidatedVersion { get; set; }
    public string Notes { get; set; }
    public IList<ProvenanceEvidence> EvidenceRecords { get; private set; }
}

public sealed class ValidationPolicy
{
    /// <summary>
    /// Every requirement starts as Unspecified and both lists start empty, so a new policy requires
    /// no fields and allows no date identifier until it is configured.
    /// </summary>
    public ValidationPolicy()
    {
        RequiredDataFields = new List<RequiredDataField>();
        AllowedDateApplicationIdentifiers = new List<Gs1DateApplicationIdentifier>();
        UpcRequirement = RequirementLevel.Unspecified;
        PluRequirement = RequirementLevel.Unspecified;
        QrRequirement = RequirementLevel.Unspecified;
        SsccRequirement = RequirementLevel.Unspecified;
        VoicePickRequirement = RequirementLevel.Unspecified;
        StructuredOriginRequirement = RequirementLevel.Unspecified;
        MinimumEvidenceStatusToCallOfficial = ComplianceAuthorityStatus.LegacyUnverified;
    }

    public string Id { get; set; }
    public IList<RequiredDataField> RequiredDataFields { get; private set; }
    public IList<Gs1DateApplicationIdentifier> AllowedDateApplicationIdentifiers { get; private set; }
    public RequirementLevel UpcRequirement { get; set; }
    public RequirementLevel PluRequirement { get; set; }
    public RequirementLevel QrRequirement { get; set; }
    public RequirementLevel SsccRequirement { get; set; }
    public RequirementLevel VoicePickRequirement { get; set; }
    public RequirementLevel StructuredOriginRequirement { get; set; }
    public ComplianceAuthorityStatus MinimumEvidenceStatusToCallOfficial { get; set; }
    public string Notes { get; set; }

    public bool Requires(RequiredDataField field)
    {
        // A linear search of the list; repeated entries do not change the result.
        return RequiredDataFields.Contains(field);
    }

    public bool AllowsDateAi(Gs1DateApplicationIdentifier value)
    {
        // With an empty allowed list, every date identifier is rejected rather than accepted.
        return AllowedDateApplicationIdentifiers.Contains(value);
    }
}
