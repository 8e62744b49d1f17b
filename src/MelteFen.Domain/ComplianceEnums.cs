/*
 * Enumerations used to describe compliance: where evidence comes from, how authoritative a
 * standard or buyer rule is, and whether a field is required. They also cover origin and
 * identifier-display cases, readiness and issue severity, physical and decode test results, and
 * production availability. Except for Gs1DateApplicationIdentifier, numeric values follow
 * declaration order, so reordering members changes them.
 */
namespace MelteFen.Domain;

public enum EvidenceType
{
    OfficialStandard,
    OfficialBuyerRequirement,
    BuyerLetter,
    PhysicalReference,
    LegacyCompatibility,
    InternalEngineering,
    Unverified
}

public enum ComplianceAuthorityStatus
{
    OfficialCurrent,
    OfficialHighLevelOnly,
    BuyerSupportedHarmonized,
    ReferenceOnly,
    LegacyUnverified,
    DeferredPendingSpecification
}

public enum RequirementLevel
{
    Unspecified,
    Required,
    Optional,
    Forbidden
}

public enum HarmonizedOriginScenario
{
    SingleOriginUs,
    SingleOriginOtherCountry,
    MultiOrigin,
    RomaineSpecialized,
    MultipleIngredients,
    Unknown
}

public enum HarmonizedIdentifierDisplayMode
{
    Neither,
    PluOnly,
    UpcOnly,
    UpcAndPlu
}

public enum TradeItemIdentifierType
{
    ConsumerUpc,
    ConsumerGtin,
    CaseGtin14,
    BuyerOwnedCaseGtin,
    ContainedGtin,
    Sscc18,
    Plu
}

public enum HarmonizedReadinessState
{
    ValidationOnly,
    ProductionEligibleWithWarnings,
    ProductionBlocked
}

public enum HarmonizedReadinessIssueSeverity
{
    Warning,
    Blocker
}

public enum HarmonizedArtworkConsistencyStatus
{
    ApparentGtinCheckDigitTypo
}

public enum HarmonizedArtworkClarificationStatus
{
    AwaitingPeldelinConfirmation
}

public enum CorePhysicalValidationStatus
{
    NotTested,
    Passed,
    Failed,
    Pending
}

public enum DecodeValidationStatus
{
    NotTested,
    Passed,
    Failed,
    NotExpected
}

public enum PhysicalEvidenceMatchStatus
{
    NotAttempted,
    ExactEventMatched,
    NoExactEvent,
    AmbiguousExactEvents
}

/// <summary>
/// The values equal the GS1 application identifier numbers for packaging date (13) and best-before
/// date (15). Casting therefore gives the AI digits: (int)BestBeforeDate15 is 15.
/// </summary>
public enum Gs1DateApplicationIdentifier
{
    PackagingDate13 = 13,
    BestBeforeDate15 = 15
}

public enum BuyerHarmonizedEvidenceStatus
{
    Unverified,
    SupportsCanonicalHarmonizedUse
}

/// <summary>
/// Follows ComplianceAuthorityStatus through DeferredPendingSpecification (5) and adds Unverified
/// at 6. A numeric cast between the two maps ReferenceOnly to ReferenceGeometryOnly and
/// LegacyUnverified to LegacyCompatibility.
/// </summary>
public enum SpecificationStatus
{
    OfficialCurrent,
    OfficialHighLevelOnly,
    BuyerSupportedHarmonized,
    ReferenceGeometryOnly,
    LegacyCompatibility,
    DeferredPendingSpecification,
    Unverified
}

public enum StandardsAuthorityResolutionStatus
{
    Resolved,
    Unresolved
}

public enum ProductionAvailabilityStatus
{
    LegacyProductionAvailable,
    FutureRendererNotEnabled,
    DeferredMetadataOnly,
    ValidationOnly,
    ProductionAvailableWithStandardsNote,
    ProductionAvailableStrict
}
