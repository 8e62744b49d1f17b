/*
 * Data fields tracked for requirement checks, from case GTIN-14 to SSCC-18.
 */
namespace MelteFen.Domain;

public enum RequiredDataField
{
    CaseGtin14,
    Lot,
    Date,
    Commodity,
    PackDescription,
    Origin,
    ResponsibleParty,
    VoicePick,
    Upc,
    Plu,
    Sscc18
}
