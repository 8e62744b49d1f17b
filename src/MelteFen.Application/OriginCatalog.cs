/*
 * Normalizes growing-origin input to two-letter country codes and supplies the U.S. state and
 * Canadian province lists. NormalizeCountryCode is used by display, subdivision lookup, validation
 * and Create, so "USA", "united states" and "us" behave the same way. Create and
 * ResolvePrintOrigin build StructuredOrigin values, and the job's origin wins over the pack
 * default when it names a country.
 */
using MelteFen.Domain;

namespace MelteFen.Application;

public sealed record OriginSubdivision(string Code, string DisplayName);

/// <summary>Controlled growing-origin countries (ISO 3166-1 alpha-2) and the U.S. state / Canadian province lists.</summary>
public static class OriginCatalog
{
    /// <summary>
    /// A row matches on its alpha-2 code, its alpha-3 code or its upper-case name. Display is the
    /// printed form, which for the United States differs from the name.
    /// </summary>
    private static readonly (string Code, string Alpha3, string Name, string Display)[] Countries =
    {
        ("US", "USA", "UNITED STATES", "USA"), ("CA", "CAN", "CANADA", "CANADA"), ("MX", "MEX", "MEXICO", "MEXICO")
    };

    /// <summary>
    /// Parsed by List, so each entry must be a two-letter code, one space, then the name.
    /// </summary>
    private static readonly OriginSubdivision[] UsStates = List(
        "AL Alabama|AK Alaska|AZ Arizona|AR Arkansas|CA California|CO Colorado|CT Connecticut|DE Delaware|DC District of Columbia|FL Florida|GA Georgia|HI Hawaii|ID Idaho|IL Illinois|IN Indiana|IA Iowa|KS Kansas|KY Kentucky|LA Louisiana|ME Maine|MD Maryland|MA Massachusetts|MI Michigan|MN Minnesota|MS Mississippi|MO Missouri|MT Montana|NE Nebraska|NV Nevada|NH New Hampshire|NJ New Jersey|NM New Mexico|NY New York|NC North Carolina|ND North Dakota|OH Ohio|OK Oklahoma|OR Oregon|PA Pennsylvania|RI Rhode Island|SC South Carolina|SD South Dakota|TN Tennessee|TX Texas|UT Utah|VT Vermont|VA Virginia|WA Washington|WV West Virginia|WI Wisconsin|WY Wyoming");

    private static readonly OriginSubdivision[] CanadianProvinces = List(
        "AB Alberta|BC British Columbia|MB Manitoba|NB New Brunswick|NL Newfoundland and Labrador|NS Nova Scotia|NT Northwest Territories|NU Nunavut|ON Ontario|PE Prince Edward Island|QC Quebec|SK Saskatchewan|YT Yukon");

    public static string NormalizeCountryCode(string? countryCodeOrName)
    {
        // Null becomes empty, and comparison is on trimmed upper-case text, so " mexico " gives
        // "MX".
        string value = (countryCodeOrName ?? string.Empty).Trim().ToUpperInvariant();
        foreach (var country in Countries)
            if (value == country.Code || value == country.Alpha3 || value == country.Name) return country.Code;
        // Unrecognized input is returned upper-cased instead of being rejected: "peru" gives
        // "PERU".
        return value;
    }

    public static string DisplayCountry(string? countryCode)
    {
        string code = NormalizeCountryCode(countryCode);
        foreach (var country in Countries)
            if (country.Code == code) return country.Display;
        // An unknown country falls back to the caller's trimmed text in its original case, not the
        // upper-cased form.
        return (countryCode ?? string.Empty).Trim();
    }

    /// <summary>
    /// Only the United States and Canada require a state or province.
    /// </summary>
    public static bool RequiresSubdivision(string? countryCode) => NormalizeCountryCode(countryCode) is "US" or "CA";

    /// <summary>
    /// Any other country gets an empty list, so callers can enumerate it without a null check.
    /// </summary>
    public static IReadOnlyList<OriginSubdivision> GetSubdivisions(string? countryCode) => NormalizeCountryCode(countryCode) switch
    {
        "US" => UsStates,
        "CA" => CanadianProvinces,
        _ => Array.Empty<OriginSubdivision>()
    };

    /// <summary>
    /// Trimmed and case-insensitive; this is false for every code when the country has no list.
    /// </summary>
    public static bool IsKnownSubdivision(string? countryCode, string? subdivisionCode) =>
        GetSubdivisions(countryCode).Any(s => string.Equals(s.Code, (subdivisionCode ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// FreeText keeps the raw trimmed input, such as "Canada", while CountryCode holds "CA".
    /// SubdivisionCode is upper-cased but not checked against the lists.
    /// </summary>
    public static StructuredOrigin Create(string? countryCodeOrName, string? subdivisionCode) => new()
    {
        CountryCode = NormalizeCountryCode(countryCodeOrName),
        SubdivisionCode = (subdivisionCode ?? string.Empty).Trim().ToUpperInvariant(),
        FreeText = (countryCodeOrName ?? string.Empty).Trim()
    };

    /// <summary>
    /// Returns a new instance holding the same three values, so setting a property on the copy
    /// leaves the original unchanged.
    /// </summary>
    public static StructuredOrigin Clone(StructuredOrigin origin) => new() { CountryCode = origin.CountryCode, SubdivisionCode = origin.SubdivisionCode, FreeText = origin.FreeText };

    /// <summary>
    /// A null pack yields an origin whose code, subdivision and free text are all empty.
    /// </summary>
    public static StructuredOrigin ResolvePackOrigin(ProductConfiguration? pack) => Create(pack?.CountryOfOrigin, pack?.DefaultOriginSubdivisionCode);

    /// <summary>The job's origin when it names a country, else the pack default.</summary>
    public static StructuredOrigin ResolvePrintOrigin(PrintRequest request)
    {
        // A job origin with a blank country code is ignored entirely, even if it carries a
        // subdivision.
        if (request.Origin is not null && !string.IsNullOrWhiteSpace(request.Origin.CountryCode))
        {
            var origin = Create(request.Origin.CountryCode, request.Origin.SubdivisionCode);
            // Create set FreeText from the country code; the job's own non-blank free text
            // replaces it.
            if (!string.IsNullOrWhiteSpace(request.Origin.FreeText)) origin.FreeText = request.Origin.FreeText;
            return origin;
        }
        return ResolvePackOrigin(request.ProductConfiguration);
    }

    /// <summary>
    /// Splits on '|' and slices each entry at fixed offsets: "NL Newfoundland and Labrador" gives
    /// code "NL" and the name "Newfoundland and Labrador".
    /// </summary>
    private static OriginSubdivision[] List(string entries) =>
        entries.Split('|').Select(e => new OriginSubdivision(e[..2], e[3..])).ToArray();
}
