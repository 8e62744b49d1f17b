/*
 * Formats one structured origin as uppercase "GROWN IN ..." text. It uses the subdivision for US
 * or Canadian codes, otherwise free text or the country code, and returns empty for null or
 * all-blank input.
 */
using MelteFen.Domain;

namespace MelteFen.Application;

public static class StructuredOriginFormatter
{
    public static string FormatSingleOrigin(StructuredOrigin? origin)
    {
        if (origin is null) return string.Empty;
        var country = (origin.CountryCode ?? string.Empty).Trim().ToUpperInvariant();
        var subdivision = (origin.SubdivisionCode ?? string.Empty).Trim().ToUpperInvariant();
        // Country and subdivision are trimmed and uppercased first, so country " us " with
        // subdivision "ca" gives "GROWN IN CA, USA".
        if (country is "US" or "USA" && subdivision.Length > 0) return "GROWN IN " + subdivision + ", USA";
        if (country is "CA" or "CAN" && subdivision.Length > 0) return "GROWN IN " + subdivision + ", CANADA";
        // Free text takes priority over the country code, so country US with no subdivision and no
        // free text gives "GROWN IN US".
        var text = !string.IsNullOrWhiteSpace(origin.FreeText) ? origin.FreeText.Trim() : country;
        return string.IsNullOrWhiteSpace(text) ? string.Empty : "GROWN IN " + text.ToUpperInvariant();
    }
}
