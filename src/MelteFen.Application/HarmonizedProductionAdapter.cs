/*
 * Converts a legacy LabelModel into a HarmonizedLabelModel. It copies identifiers and text, always
 * uses AI 13 with the pack date formatted as yyMMdd, and leaves grade and demo notice empty.
 */
using MelteFen.Domain;

namespace MelteFen.Application;

public sealed class HarmonizedProductionAdapter
{
    public HarmonizedLabelModel Adapt(LabelModel legacy)
    {
        if (legacy is null)
        {
            throw new ArgumentNullException(nameof(legacy));
        }

        return new HarmonizedLabelModel
        {
            CaseGtin14 = legacy.Gtin,
            Lot = legacy.LotNumber,
            Date = new AiDateValue
            {
                ApplicationIdentifier = Gs1DateApplicationIdentifier.PackagingDate13,
                ValueYyMmDd = legacy.PackDate.ToString("yyMMdd")
            },
            Commodity = legacy.Commodity,
            Variety = legacy.Variety,
            PackDescription = PackClaimResolver.Resolve(legacy.PackSize, legacy.OrganicDesignation),
            Origin = legacy.Origin is null
                ? OriginCatalog.Create(legacy.CountryOfOrigin, string.Empty)
                : OriginCatalog.Clone(legacy.Origin),
            ResponsibleParty = legacy.CompanyName,
            FacilityLocation = legacy.LocationText,
            Grade = string.Empty,
            UpcA = legacy.Upc,
            Plu = legacy.Plu,
            DemoNotice = string.Empty
        };
    }
}
