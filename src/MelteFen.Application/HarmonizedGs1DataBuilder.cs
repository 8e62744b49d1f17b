/*
 * Validates a case GTIN-14, one date (AI 13 or AI 15) and an AI 10 lot, then builds three
 * renderings of the same GS1 data in the fixed order 01, date AI, 10. The three are printer field
 * text with parenthesized AIs, a bare concatenation, and spaced human-readable text. It also
 * returns a module-count estimate from HarmonizedGs1WidthEstimator, which depends only on the lot.
 */
using MelteFen.Domain;

namespace MelteFen.Application;

public static class HarmonizedGs1DataBuilder
{
    public static HarmonizedGs1Data Build(string caseGtin14, AiDateValue date, string lot)
    {
        if (!ValidationService.IsValidGtin14(caseGtin14)) throw new ArgumentException("Case GTIN-14 must contain 14 digits with a valid check digit.", nameof(caseGtin14));
        if (date is null) throw new ArgumentNullException(nameof(date));
        if (date.ApplicationIdentifier is not Gs1DateApplicationIdentifier.PackagingDate13 and not Gs1DateApplicationIdentifier.BestBeforeDate15) throw new ArgumentException("Only AI 13 and AI 15 are supported.", nameof(date));
        if (string.IsNullOrWhiteSpace(date.ValueYyMmDd) || date.ValueYyMmDd.Length != 6 || !date.ValueYyMmDd.All(char.IsDigit)) throw new ArgumentException("Date must use six numeric YYMMDD characters.", nameof(date));
        if (string.IsNullOrWhiteSpace(lot) || lot.Length > 20) throw new ArgumentException("AI 10 lot is required and cannot exceed 20 characters.", nameof(lot));
        // The AI text is the enum's integer value, formatted with invariant culture.
        var aiText = ((int)date.ApplicationIdentifier).ToString(System.Globalization.CultureInfo.InvariantCulture);
        // The variable-length lot comes last, so no separator is inserted. For example, GTIN
        // 10074130011196, AI 15, 240322 and lot 2071231339 give
        // 011007413001119615240322102071231339.
        var encoded = "01" + caseGtin14 + aiText + date.ValueYyMmDd + "10" + lot;
        return new HarmonizedGs1Data
        {
            ZebraModeDFieldData = "(01)" + caseGtin14 + "(" + aiText + ")" + date.ValueYyMmDd + "(10)" + lot,
            EncodedElementData = encoded,
            HumanReadableText = "(01)" + caseGtin14 + " (" + aiText + ")" + date.ValueYyMmDd + " (10)" + lot,
            EncodedModuleCount = HarmonizedGs1WidthEstimator.EstimateEncodedModuleCount(lot)
        };
    }
}
