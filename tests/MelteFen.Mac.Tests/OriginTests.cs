/*
 * Checks origin rules. ValidationService requires a known state or province for U.S. and Canadian
 * packs on the standard and harmonized templates, but not on carton/pallet. A job's structured
 * origin replaces the pack default, and OriginCatalog normalises country and subdivision codes.
 * The origin formatter leaves no empty state slot.
 */
using MelteFen.Application;
using MelteFen.Domain;
using Xunit;

namespace MelteFen.Mac.Tests;

public class OriginTests
{
    private static PrintRequest Request(string template, string country, string subdivision, StructuredOrigin? jobOrigin = null) => new()
    {
        TemplateId = template,
        ProductConfiguration = new ProductConfiguration { CountryOfOrigin = country, DefaultOriginSubdivisionCode = subdivision },
        Origin = jobOrigin
    };

    /// <summary>
    /// Keeps only errors mentioning origin or province, so other validation failures of these bare
    /// requests do not disturb the counts.
    /// </summary>
    private static string[] OriginErrors(PrintRequest request) =>
        new ValidationService().ValidateLabelData(request).Errors.Where(e => e.Contains("origin", StringComparison.OrdinalIgnoreCase) || e.Contains("province")).ToArray();

    [Fact]
    public void ValidationRequiresAKnownStateOrProvinceForUsAndCanadaOnStandardAndHarmonized()
    {
        Assert.Empty(OriginErrors(Request(SystemTemplateIds.StandardPeldelin, "USA", "tx")));
        Assert.Empty(OriginErrors(Request(SystemTemplateIds.StandardPeldelin, "MEX", "")));
        Assert.Empty(OriginErrors(Request(SystemTemplateIds.CartonPallet, "USA", "")));
        // Both "US" and "USA" are treated as the United States here. With no subdivision, the
        // harmonized template yields exactly one origin error.
        Assert.Contains("A state or province is required", Assert.Single(OriginErrors(Request(SystemTemplateIds.PeldelinHarmonized2024Us, "US", ""))));
        Assert.Contains("Country of Origin is required", Assert.Single(OriginErrors(Request(SystemTemplateIds.CartonPallet, "", ""))));

        // The job's origin replaces the pack default; alpha-3 and lower case are normalised.
        var job = Request(SystemTemplateIds.StandardPeldelin, "USA", "TX", new StructuredOrigin { CountryCode = "can", SubdivisionCode = "zz" });
        // "zz" is not on the list for Canada, so the job's origin is refused even though the pack
        // default would pass.
        Assert.Contains("controlled origin list", Assert.Single(OriginErrors(job)));
        job.Origin!.SubdivisionCode = "on";
        Assert.Empty(OriginErrors(job));
        var origin = OriginCatalog.ResolvePrintOrigin(job);
        // The lower-case "can" and "on" resolve to the two-letter CA and ON, and DisplayCountry
        // gives the full country name.
        Assert.Equal(("CA", "ON", "CANADA"), (origin.CountryCode, origin.SubdivisionCode, OriginCatalog.DisplayCountry(origin.CountryCode)));

        // The Harmonized label's origin line has no empty state slot when a U.S. pack has no state.
        Assert.Equal("GROWN IN USA", StructuredOriginFormatter.FormatSingleOrigin(new ProductConfiguration { CountryOfOrigin = "USA" }.DefaultOrigin));
    }
}
