/*
 * Fixed string identifiers for buyer profiles, each prefixed buyer_. Most add a suffix of legacy,
 * harmonized or deferred to the name, and two carry no suffix.
 */
namespace MelteFen.Domain;

public static class BuyerProfileIds
{
    public const string GenericStandardPeldelinLegacy = "buyer_generic_standard_peldelin_legacy";
    public const string Walmart = "buyer_walmart";
    public const string SamsClub = "buyer_sams_club";
    public const string CostcoHarmonized = "buyer_costco_harmonized";
    public const string SyscoHarmonized = "buyer_sysco_harmonized";
    public const string HebHarmonized = "buyer_heb_harmonized";
    public const string WegmansHarmonized = "buyer_wegmans_harmonized";
    public const string AlbertsonsHarmonized = "buyer_albertsons_harmonized";
    public const string AldiHarmonized = "buyer_aldi_harmonized";
    public const string PublixDeferred = "buyer_publix_deferred";
    public const string WholeFoodsDeferred = "buyer_whole_foods_deferred";
    public const string KrogerDeferred = "buyer_kroger_deferred";
}
