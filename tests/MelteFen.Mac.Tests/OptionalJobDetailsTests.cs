/*
 * Checks how OptionalJobDetailsService resolves optional label fields. A job override beats the
 * pack default, a whitespace-only default resolves to nothing, the template decides which fields
 * apply, and a stored historical snapshot is returned unchanged.
 */
using MelteFen.Application;
using MelteFen.Domain;
using Xunit;

namespace MelteFen.Mac.Tests;

public class OptionalJobDetailsTests
{
    [Fact]
    public void JobOverrideBeatsPackDefaultAndPackWeekIsCalculatedOnlyWhereItPrints()
    {
        // AdditionalCustomerData is whitespace only, so it resolves to null with a null source.
        var pack = new ProductConfiguration { LocationText = "Packhouse 2", Customer = "DEMO CUSTOMER", AdditionalCustomerData = " " };
        var request = new PrintRequest { ProductConfiguration = pack, TemplateId = SystemTemplateIds.CartonPallet, PackDate = new DateTime(2024, 3, 22), FacilityLocationOverride = "Dock 4" };

        var carton = new OptionalJobDetailsService().Resolve(request);
        Assert.Equal(("Dock 4", OptionalJobDetailSources.JobOverride), (carton.FacilityLocation, carton.FacilityLocationSource));
        Assert.Equal(("DEMO CUSTOMER", OptionalJobDetailSources.PackDefault), (carton.CustomerDestination, carton.CustomerDestinationSource));
        Assert.Equal((null, null), (carton.AdditionalCustomerReference, carton.AdditionalCustomerReferenceSource));
        Assert.Equal(("12", OptionalJobDetailSources.Calculated), (carton.PackWeek, carton.PackWeekSource));

        request.TemplateId = SystemTemplateIds.StandardPeldelin;
        // On the standard template the customer override is dropped and no pack week is computed,
        // while the facility override still applies.
        request.CustomerDestinationOverride = "IGNORED";
        var standard = new OptionalJobDetailsService().Resolve(request);
        Assert.Equal("Dock 4", standard.FacilityLocation);
        Assert.Null(standard.CustomerDestination);
        Assert.Null(standard.PackWeek);

        request.HistoricalOptionalJobDetails = new OptionalJobDetailsSnapshot { PackWeek = "11", PackWeekSource = OptionalJobDetailSources.Calculated };
        // A request carrying historical details gets that same snapshot instance back rather than
        // a fresh resolution.
        Assert.Same(request.HistoricalOptionalJobDetails, new OptionalJobDetailsService().Resolve(request));
    }
}
