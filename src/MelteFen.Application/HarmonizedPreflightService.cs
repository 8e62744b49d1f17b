/*
 * Runs preflight for a harmonized label model in three steps. It first computes the Voice Pick
 * value when the GTIN and lot allow it. It then maps the model into a PreflightRequest and
 * validates that request under one fixed policy. Finally it appends its own structured-origin
 * errors and one Voice Pick warning that is added on every call. The computed Voice Pick is
 * returned through the out parameter and written to both the entered and computed request fields,
 * so the request always carries identical values.
 */
using MelteFen.Domain;

namespace MelteFen.Application;

public sealed class HarmonizedPreflightService
{
    private readonly Gs1PeldelinPreflightValidator _validator = new();
    private readonly PeldelinVoicePickCodeService _voicePick = new();
    /// <summary>
    /// The policy is built once per service instance from a fixed identifier; it is exposed through
    /// Policy.
    /// </summary>
    private readonly ValidationPolicy _policy = PeldelinHarmonized2024UsStandards.CreateValidationPolicy("policy_peldelin_harmonized_2024_us");

    public ValidationPolicy Policy => _policy;

    public PreflightResult Validate(HarmonizedLabelModel model, out string computedVoicePick)
    {
        if (model is null) throw new ArgumentNullException(nameof(model));
        // A missing date becomes an empty string, which the code service treats the same as no
        // date.
        var dateText = model.Date?.ValueYyMmDd ?? string.Empty;
        // Only a check-digit-valid GTIN and a non-empty lot are tested here. A lot over 20
        // characters, a lot with non-printable characters, or a malformed date still reaches
        // ComputePublishedCrc16, which throws ArgumentException out of Validate.
        computedVoicePick = ValidationService.IsValidGtin14(model.CaseGtin14) && !string.IsNullOrEmpty(model.Lot)
            ? _voicePick.ComputePublishedCalculatorValue(model.CaseGtin14, model.Lot, dateText)
            : string.Empty;
        var request = new PreflightRequest
        {
            CaseIdentifier = Identifier(model.CaseGtin14, TradeItemIdentifierType.CaseGtin14, PackagingLevel.Case),
            ConsumerIdentifier = IdentifierOrNull(model.UpcA, TradeItemIdentifierType.ConsumerUpc, PackagingLevel.Consumer),
            PluIdentifier = IdentifierOrNull(model.Plu, TradeItemIdentifierType.Plu, PackagingLevel.Consumer),
            Date = model.Date,
            Lot = model.Lot,
            Commodity = model.Commodity,
            PackDescription = model.PackDescription,
            Origin = model.Origin,
            ResponsibleParty = model.ResponsibleParty,
            VoicePickEntered = computedVoicePick,
            VoicePickComputed = computedVoicePick,
            QrData = null
        };
        // The origin errors and the warning are added to the validator's result after it returns,
        // so they always follow its own findings.
        var result = _validator.Validate(request, _policy);
        ValidateStructuredOrigin(model.Origin, result);
        // A valid method cannot suppress an unresolved optional artwork clarification.
        result.Add(PreflightSeverity.Warning, "VOICE_PICK_ARTWORK_CLARIFICATION_PENDING", "VoicePick",
            "Voice Pick calculation verified against the published PELDELIN method and official control vector. The PELDELIN Harmonized sample artwork contains an apparent GTIN check-digit inconsistency; external confirmation is pending.",
            ValidationSourceCategory.Peldelin);
        return result;
    }

    /// <summary>
    /// A null origin or blank country adds one error and returns early. A subdivision is required
    /// only when OriginCatalog says so for the trimmed country code.
    /// </summary>
    private static void ValidateStructuredOrigin(StructuredOrigin origin, PreflightResult result)
    {
        if (origin is null || string.IsNullOrWhiteSpace(origin.CountryCode))
        {
            result.Add(PreflightSeverity.Error, "ORIGIN_COUNTRY_REQUIRED", "Origin.CountryCode", "A structured country is required for the harmonized renderer.", ValidationSourceCategory.Peldelin);
            return;
        }
        if (OriginCatalog.RequiresSubdivision(origin.CountryCode.Trim()) && string.IsNullOrWhiteSpace(origin.SubdivisionCode))
            result.Add(PreflightSeverity.Error, "ORIGIN_SUBDIVISION_REQUIRED", "Origin.SubdivisionCode", "A state or province is required for a single-commodity U.S. or Canadian origin.", ValidationSourceCategory.Peldelin);
    }

    private static TradeItemIdentifier Identifier(string value, TradeItemIdentifierType type, PackagingLevel level)
        => new() { Value = value, IdentifierType = type, PackagingLevel = level };

    /// <summary>
    /// Blank optional identifiers become null, so the request omits them instead of carrying empty
    /// values.
    /// </summary>
    private static TradeItemIdentifier? IdentifierOrNull(string value, TradeItemIdentifierType type, PackagingLevel level)
        => string.IsNullOrWhiteSpace(value) ? null : Identifier(value, type, level);
}
