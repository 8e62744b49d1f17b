/*
 * Runs policy-driven preflight checks over a label request and collects issues without changing
 * any input. Validate calls one private check per field in a fixed sequence, and each check
 * appends to the same PreflightResult, so issues appear in that sequence. The ValidationPolicy
 * decides whether a missing or present value is an error, while format, role and check-digit rules
 * apply only when a value is present. The origin and voice-pick checks also call optional hook
 * objects, whose defaults are the two hook classes declared first, and the issues those hooks
 * return are appended straight to the result.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using MelteFen.Domain;

namespace MelteFen.Application;

/// <summary>
/// Produces only Warning-severity issues about the shape of a structured origin, and returns an
/// empty list for a null origin.
/// </summary>
public sealed class StructuredOriginValidationHook : IOriginValidationHook
{
    public IEnumerable<PreflightIssue> Validate(StructuredOrigin? origin)
    {
        var issues = new List<PreflightIssue>();
        if (origin is null) return issues;
        // The length test uses the trimmed code: 'U' or 'UNITE' warns, 'US' or 'USA' passes, and a
        // blank code is skipped entirely.
        if (!string.IsNullOrWhiteSpace(origin.CountryCode) && (origin.CountryCode.Trim().Length is < 2 or > 3))
            issues.Add(Issue(PreflightSeverity.Warning, "ORIGIN_COUNTRY_CODE_FORMAT", "Origin.CountryCode", "Country code should use a structured 2- or 3-character code; no value was changed.", ValidationSourceCategory.Peldelin));
        // Only these four country spellings, matched case-insensitively, trigger the subdivision
        // recommendation, and no other country does.
        if (string.Equals(origin.CountryCode, "US", StringComparison.OrdinalIgnoreCase) || string.Equals(origin.CountryCode, "USA", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(origin.CountryCode, "CA", StringComparison.OrdinalIgnoreCase) || string.Equals(origin.CountryCode, "CAN", StringComparison.OrdinalIgnoreCase))
        {
            if (string.IsNullOrWhiteSpace(origin.SubdivisionCode))
                issues.Add(Issue(PreflightSeverity.Warning, "ORIGIN_SUBDIVISION_RECOMMENDED", "Origin.SubdivisionCode", "A state/province should be captured for a single-commodity U.S. or Canadian origin.", ValidationSourceCategory.Peldelin));
        }

        return issues;
    }

    private static PreflightIssue Issue(PreflightSeverity severity, string code, string field, string message, ValidationSourceCategory category) => new()
    {
        Severity = severity, Code = code, Field = field, Message = message, StandardSourceCategory = category
    };
}

/// <summary>
/// Compares an operator-entered voice-pick value with a computed one and reports a mismatch without
/// overwriting either value.
/// </summary>
public sealed class VoicePickComparisonHook : IVoicePickValidationHook
{
    public IEnumerable<PreflightIssue> Validate(string? enteredValue, string? computedValue, RequirementLevel requirement)
    {
        var issues = new List<PreflightIssue>();
        // If either side is blank there is nothing to compare, so no issue is raised; whether a
        // value is required is decided by the validator's own presence check.
        if (string.IsNullOrWhiteSpace(enteredValue) || string.IsNullOrWhiteSpace(computedValue)) return issues;
        // The ordinal comparison is exact, so 'a12' against 'A12', or a value with a trailing
        // space, counts as a mismatch.
        if (!string.Equals(enteredValue, computedValue, StringComparison.Ordinal))
        {
            // Severity follows the policy level: Required makes the mismatch an Error, and any
            // other level yields a Warning.
            issues.Add(new PreflightIssue
            {
                Severity = requirement == RequirementLevel.Required ? PreflightSeverity.Error : PreflightSeverity.Warning,
                Code = "VOICE_PICK_MISMATCH",
                Field = "VoicePick",
                Message = "Entered/displayed voice-pick value does not match the supplied computed value. The validator did not replace either value.",
                StandardSourceCategory = ValidationSourceCategory.Peldelin
            });
        }

        return issues;
    }
}

/// <summary>Validation-only GS1/PELDELIN preflight. Validators return issues and never replace populated fields.</summary>
public sealed class Gs1PeldelinPreflightValidator
{
    /// <summary>
    /// Lot whitelist of 1 to 20 characters drawn from digits, letters, underscore and a fixed
    /// punctuation set; space, #, $, @, square brackets, braces, backslash, caret, backtick, pipe
    /// and tilde are rejected. The pattern is anchored, so the whole untrimmed string must match.
    /// </summary>
    private static readonly Regex LotPattern = new("^[!\"%&'()*+,\\-./0-9:;<=>?A-Z_a-z]{1,20}$", RegexOptions.Compiled);

    /// <summary>
    /// A null hook makes its stage skip, which leaves only the policy presence checks for that
    /// field.
    /// </summary>
    private readonly IOriginValidationHook? _originHook;
    private readonly IVoicePickValidationHook? _voicePickHook;

    /// <summary>
    /// The parameterless form wires in the default origin and voice-pick hooks.
    /// </summary>
    public Gs1PeldelinPreflightValidator() : this(new StructuredOriginValidationHook(), new VoicePickComparisonHook())
    {
    }

    public Gs1PeldelinPreflightValidator(IOriginValidationHook? originHook, IVoicePickValidationHook? voicePickHook)
    {
        _originHook = originHook;
        _voicePickHook = voicePickHook;
    }

    /// <summary>
    /// A null request or policy throws; otherwise every field check runs, so one call reports all
    /// problems together instead of stopping at the first error.
    /// </summary>
    public PreflightResult Validate(PreflightRequest request, ValidationPolicy policy)
    {
        if (request is null) throw new ArgumentNullException(nameof(request));
        if (policy is null) throw new ArgumentNullException(nameof(policy));
        var result = new PreflightResult();
        ValidateCaseIdentifier(request.CaseIdentifier, policy, result);
        ValidateConsumerIdentifier(request.ConsumerIdentifier, policy, result);
        ValidatePlu(request.PluIdentifier, policy, result);
        ValidateSscc(request.SsccIdentifier, policy, result);
        ValidateDate(request.Date, policy, result);
        ValidateLot(request.Lot, policy, result);
        ValidateText(request.Commodity, RequiredDataField.Commodity, "Commodity", "COMMODITY_REQUIRED", policy, result);
        ValidateText(request.PackDescription, RequiredDataField.PackDescription, "PackDescription", "PACK_DESCRIPTION_REQUIRED", policy, result);
        ValidateText(request.ResponsibleParty, RequiredDataField.ResponsibleParty, "ResponsibleParty", "RESPONSIBLE_PARTY_REQUIRED", policy, result);
        ValidateOrigin(request.Origin, policy, result);
        ValidateVoicePick(request.VoicePickEntered, request.VoicePickComputed, policy, result);
        ValidateQr(request.QrData, policy, result);
        return result;
    }

    /// <summary>
    /// A missing case identifier is an error only when the policy requires CaseGtin14. A present
    /// one goes through the role, packaging-level and value checks, and each of these can add its
    /// own error.
    /// </summary>
    private static void ValidateCaseIdentifier(TradeItemIdentifier? identifier, ValidationPolicy policy, PreflightResult result)
    {
        if (identifier is null || string.IsNullOrWhiteSpace(identifier.Value))
        {
            if (policy.Requires(RequiredDataField.CaseGtin14)) result.Add(PreflightSeverity.Error, "CASE_GTIN14_REQUIRED", "CaseIdentifier", "A case GTIN-14 is required.", ValidationSourceCategory.Gs1);
            return;
        }
        if (identifier.IdentifierType is not TradeItemIdentifierType.CaseGtin14 and not TradeItemIdentifierType.BuyerOwnedCaseGtin)
            result.Add(PreflightSeverity.Error, "CASE_IDENTIFIER_ROLE", "CaseIdentifier.IdentifierType", "Case identifier must be explicitly typed as CaseGtin14 or BuyerOwnedCaseGtin.", ValidationSourceCategory.Gs1);
        if (identifier.PackagingLevel is not PackagingLevel.Case and not PackagingLevel.Rpc)
            result.Add(PreflightSeverity.Error, "CASE_PACKAGING_LEVEL", "CaseIdentifier.PackagingLevel", "Case identifier must be assigned to the Case or RPC packaging level.", ValidationSourceCategory.Gs1);
        // The raw Value is passed, so surrounding whitespace counts toward the 14-digit length.
        ValidateFixedIdentifier(identifier.Value, 14, "CASE_GTIN14", "CaseIdentifier.Value", result);
    }

    private static void ValidateConsumerIdentifier(TradeItemIdentifier? identifier, ValidationPolicy policy, PreflightResult result)
    {
        var present = identifier is not null && !string.IsNullOrWhiteSpace(identifier.Value);
        // Presence is checked against the policy first. A forbidden UPC that is present still goes
        // on into the role and format checks below, and the same holds for the PLU and SSCC
        // checks.
        ValidateRequirement(present, policy.UpcRequirement, "UPC", "UPC_REQUIRED", "UPC_FORBIDDEN", result);
        if (!present) return;
        // The role and packaging-level checks are independent, so a UPC with the wrong type and
        // the wrong level gets two errors.
        if (identifier!.IdentifierType is not TradeItemIdentifierType.ConsumerUpc and not TradeItemIdentifierType.ConsumerGtin)
            result.Add(PreflightSeverity.Error, "UPC_IDENTIFIER_ROLE", "ConsumerIdentifier.IdentifierType", "GTIN-12 must be explicitly typed as ConsumerUpc or ConsumerGtin; PLU and case GTIN roles are not interchangeable.", ValidationSourceCategory.Gs1);
        if (identifier.PackagingLevel != PackagingLevel.Consumer)
            result.Add(PreflightSeverity.Error, "UPC_PACKAGING_LEVEL", "ConsumerIdentifier.PackagingLevel", "UPC-A must be assigned to the Consumer packaging level.", ValidationSourceCategory.Gs1);
        ValidateFixedIdentifier(identifier.Value, 12, "UPC12", "ConsumerIdentifier.Value", result);
    }

    /// <summary>
    /// Unlike the UPC and SSCC checks, a PLU gets no length, digit or check-digit validation, and a
    /// non-consumer packaging level is only a warning.
    /// </summary>
    private static void ValidatePlu(TradeItemIdentifier? identifier, ValidationPolicy policy, PreflightResult result)
    {
        var present = identifier is not null && !string.IsNullOrWhiteSpace(identifier.Value);
        ValidateRequirement(present, policy.PluRequirement, "PLU", "PLU_REQUIRED", "PLU_FORBIDDEN", result);
        if (!present) return;
        if (identifier!.IdentifierType != TradeItemIdentifierType.Plu)
            result.Add(PreflightSeverity.Error, "PLU_IDENTIFIER_ROLE", "PluIdentifier.IdentifierType", "PLU must remain explicitly typed as PLU and must not be treated as a UPC.", ValidationSourceCategory.Peldelin);
        if (identifier.PackagingLevel != PackagingLevel.Consumer)
            result.Add(PreflightSeverity.Warning, "PLU_PACKAGING_LEVEL", "PluIdentifier.PackagingLevel", "PLU normally identifies the consumer/bulk item; verify the selected packaging role.", ValidationSourceCategory.Peldelin);
    }

    private static void ValidateSscc(TradeItemIdentifier? identifier, ValidationPolicy policy, PreflightResult result)
    {
        var present = identifier is not null && !string.IsNullOrWhiteSpace(identifier.Value);
        ValidateRequirement(present, policy.SsccRequirement, "SSCC-18", "SSCC18_REQUIRED", "SSCC18_FORBIDDEN", result);
        if (!present) return;
        if (identifier!.IdentifierType != TradeItemIdentifierType.Sscc18)
            result.Add(PreflightSeverity.Error, "SSCC_IDENTIFIER_ROLE", "SsccIdentifier.IdentifierType", "Logistics-unit identifier must be explicitly typed as SSCC-18.", ValidationSourceCategory.Gs1);
        // An SSCC must sit at the Pallet level and carry 18 digits with a valid check digit.
        if (identifier.PackagingLevel != PackagingLevel.Pallet)
            result.Add(PreflightSeverity.Error, "SSCC_PACKAGING_LEVEL", "SsccIdentifier.PackagingLevel", "SSCC-18 must be assigned to the Pallet/logistics-unit packaging level.", ValidationSourceCategory.Gs1);
        ValidateFixedIdentifier(identifier.Value, 18, "SSCC18", "SsccIdentifier.Value", result);
    }

    private static void ValidateDate(AiDateValue? date, ValidationPolicy policy, PreflightResult result)
    {
        // A blank date value is handled like a missing date and is an error only when the policy
        // requires Date.
        if (date is null || string.IsNullOrWhiteSpace(date.ValueYyMmDd))
        {
            if (policy.Requires(RequiredDataField.Date)) result.Add(PreflightSeverity.Error, "AI_DATE_REQUIRED", "Date", "A GS1 date value is required.", ValidationSourceCategory.Gs1);
            return;
        }
        // The supported-AI test and the policy test are separate, so an unsupported AI can produce
        // both errors, and the format checks still run afterward.
        if (date.ApplicationIdentifier != Gs1DateApplicationIdentifier.PackagingDate13 && date.ApplicationIdentifier != Gs1DateApplicationIdentifier.BestBeforeDate15)
            result.Add(PreflightSeverity.Error, "AI_DATE_UNSUPPORTED", "Date.ApplicationIdentifier", "Only AI 13 packaging date and AI 15 best-before date are represented by this architecture.", ValidationSourceCategory.Gs1);
        if (!policy.AllowsDateAi(date.ApplicationIdentifier))
            result.Add(PreflightSeverity.Error, "AI_DATE_NOT_ALLOWED", "Date.ApplicationIdentifier", "Selected date AI is not allowed by this validation policy.", ValidationSourceCategory.BuyerPolicy);
        var value = date.ValueYyMmDd;
        // Format errors return early because the substring parsing below assumes six digits.
        if (value.Length != 6 || !value.All(char.IsDigit))
        {
            result.Add(PreflightSeverity.Error, "AI_DATE_YYMMDD", "Date.ValueYyMmDd", "GS1 date must contain exactly six numeric YYMMDD characters.", ValidationSourceCategory.Gs1);
            return;
        }
        var month = int.Parse(value.Substring(2, 2), CultureInfo.InvariantCulture);
        var day = int.Parse(value.Substring(4, 2), CultureInfo.InvariantCulture);
        // Years are always read as 2000 to 2099, so '991231' parses to year 2099.
        var year = 2000 + int.Parse(value.Substring(0, 2), CultureInfo.InvariantCulture);
        // The DateTime constructor serves as the calendar check. For '240230' it gets year 2024,
        // month 2 and day 30 and throws, as it does for month 00 or 13 or day 00, and that adds
        // AI_DATE_CALENDAR.
        try { _ = new DateTime(year, month, day); }
        catch (ArgumentOutOfRangeException) { result.Add(PreflightSeverity.Error, "AI_DATE_CALENDAR", "Date.ValueYyMmDd", "GS1 YYMMDD value is not a valid calendar date.", ValidationSourceCategory.Gs1); }
    }

    private static void ValidateLot(string? value, ValidationPolicy policy, PreflightResult result)
    {
        // A lot made only of whitespace counts as missing.
        if (string.IsNullOrWhiteSpace(value))
        {
            if (policy.Requires(RequiredDataField.Lot)) result.Add(PreflightSeverity.Error, "AI10_LOT_REQUIRED", "Lot", "AI 10 lot/batch value is required.", ValidationSourceCategory.Gs1);
            return;
        }
        // The length, character-set and lowercase checks are independent, so one lot can collect
        // several issues; a lot such as 'ab12' passes the pattern but still gets the uppercase
        // warning.
        if (value.Length > 20) result.Add(PreflightSeverity.Error, "AI10_LOT_MAX_LENGTH", "Lot", "AI 10 lot/batch cannot exceed 20 characters.", ValidationSourceCategory.Gs1);
        // The value is not trimmed first, so a leading or trailing space fails the character set.
        if (!LotPattern.IsMatch(value)) result.Add(PreflightSeverity.Error, "AI10_LOT_CHARACTER_SET", "Lot", "Lot contains characters unsafe for the current GS1-128 encoding path.", ValidationSourceCategory.InternalCompatibility);
        if (value.Any(char.IsLower)) result.Add(PreflightSeverity.Warning, "AI10_LOT_UPPERCASE_RECOMMENDED", "Lot", "Uppercase lot text is recommended for operator consistency; the validator did not change the value.", ValidationSourceCategory.Peldelin);
    }

    private void ValidateOrigin(StructuredOrigin? origin, ValidationPolicy policy, PreflightResult result)
    {
        // Origin counts as populated when a country code or free text is present; a subdivision
        // code on its own does not count.
        var populated = origin is not null && (!string.IsNullOrWhiteSpace(origin.CountryCode) || !string.IsNullOrWhiteSpace(origin.FreeText));
        // Either the Origin required-field flag or a Required structured-origin level makes a
        // missing origin an error.
        if (!populated && (policy.Requires(RequiredDataField.Origin) || policy.StructuredOriginRequirement == RequirementLevel.Required)) result.Add(PreflightSeverity.Error, "ORIGIN_REQUIRED", "Origin", "Structured origin is required by this policy.", ValidationSourceCategory.Peldelin);
        if (populated && policy.StructuredOriginRequirement == RequirementLevel.Forbidden) result.Add(PreflightSeverity.Error, "ORIGIN_FORBIDDEN", "Origin", "Origin data is forbidden by this policy.", ValidationSourceCategory.BuyerPolicy);
        // The hook runs whether or not origin is populated, null included, and its issues skip
        // result.Add and go straight into Issues.
        if (_originHook is not null) foreach (var issue in _originHook.Validate(origin)) result.Issues.Add(issue);
    }

    private void ValidateVoicePick(string? entered, string? computed, ValidationPolicy policy, PreflightResult result)
    {
        // Presence depends only on the entered value; the computed value matters only to the hook.
        var present = !string.IsNullOrWhiteSpace(entered);
        if (!present && (policy.Requires(RequiredDataField.VoicePick) || policy.VoicePickRequirement == RequirementLevel.Required)) result.Add(PreflightSeverity.Error, "VOICE_PICK_REQUIRED", "VoicePick", "Voice-pick value is required by this policy.", ValidationSourceCategory.Peldelin);
        if (present && policy.VoicePickRequirement == RequirementLevel.Forbidden) result.Add(PreflightSeverity.Error, "VOICE_PICK_FORBIDDEN", "VoicePick", "Voice-pick data is forbidden by this policy.", ValidationSourceCategory.BuyerPolicy);
        // The policy's voice-pick level is passed through so the hook can choose the mismatch
        // severity.
        if (_voicePickHook is not null) foreach (var issue in _voicePickHook.Validate(entered, computed, policy.VoicePickRequirement)) result.Issues.Add(issue);
    }

    /// <summary>
    /// QR data is checked only for presence against the policy, and its content is not inspected.
    /// </summary>
    private static void ValidateQr(string? qrData, ValidationPolicy policy, PreflightResult result) =>
        ValidateRequirement(!string.IsNullOrWhiteSpace(qrData), policy.QrRequirement, "QR", "QR_REQUIRED", "QR_FORBIDDEN", result);

    private static void ValidateText(string? value, RequiredDataField field, string fieldName, string code, ValidationPolicy policy, PreflightResult result)
    {
        // Text fields are checked only for presence when required, and they have no forbidden
        // case.
        if (policy.Requires(field) && string.IsNullOrWhiteSpace(value)) result.Add(PreflightSeverity.Error, code, fieldName, $"{fieldName} is required by this policy.", ValidationSourceCategory.Peldelin);
    }

    /// <summary>
    /// Shared presence rule: a missing value under Required, or a present value under Forbidden,
    /// yields one BuyerPolicy error, and any other combination adds nothing.
    /// </summary>
    private static void ValidateRequirement(bool present, RequirementLevel requirement, string fieldName, string requiredCode, string forbiddenCode, PreflightResult result)
    {
        if (!present && requirement == RequirementLevel.Required) result.Add(PreflightSeverity.Error, requiredCode, fieldName, $"{fieldName} is required by this policy.", ValidationSourceCategory.BuyerPolicy);
        if (present && requirement == RequirementLevel.Forbidden) result.Add(PreflightSeverity.Error, forbiddenCode, fieldName, $"{fieldName} is forbidden by this policy.", ValidationSourceCategory.BuyerPolicy);
    }

    /// <summary>
    /// Callers have already confirmed the value is non-blank, which the null-forgiving operator
    /// relies on. The checks run in order (length, then digits only, then check digit), and only
    /// the first failure is reported.
    /// </summary>
    private static void ValidateFixedIdentifier(string? value, int length, string codePrefix, string field, PreflightResult result)
    {
        if (value!.Length != length) result.Add(PreflightSeverity.Error, $"{codePrefix}_LENGTH", field, $"{codePrefix} must contain exactly {length} digits.", ValidationSourceCategory.Gs1);
        else if (!value.All(char.IsDigit)) result.Add(PreflightSeverity.Error, $"{codePrefix}_NUMERIC", field, $"{codePrefix} must contain numeric digits only.", ValidationSourceCategory.Gs1);
        else if (!Gs1CheckDigit.IsValid(value))
        {
            // The expected digit is recomputed from every character but the last, so the message
            // tells the operator which final digit would make the entered body valid.
            var expected = Gs1CheckDigit.Calculate(value.Substring(0, value.Length - 1));
            result.Add(PreflightSeverity.Error, $"{codePrefix}_CHECK_DIGIT", field, codePrefix == "CASE_GTIN14" ? $"Invalid GTIN-14 check digit. Expected final digit: {expected}. Verify the assigned GTIN before printing." : $"{codePrefix} has an incorrect check digit. Expected final digit: {expected}.", ValidationSourceCategory.Gs1);
        }
    }
}
