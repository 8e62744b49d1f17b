/*
 * Template profile ids, each prefixed template_. Six of the seven extend a SystemTemplateIds value
 * with a legacy or reference suffix: carton_pallet becomes template_carton_pallet_reference.
 */
namespace MelteFen.Domain;

public static class TemplateProfileIds
{
    public const string StandardPeldelinLegacy = "template_standard_peldelin_legacy";
    public const string CartonPalletReference = "template_carton_pallet_reference";
    public const string WalmartReference = "template_walmart_peldelin_reference";
    public const string SamsClubReference = "template_sams_club_peldelin_reference";
    public const string SamsClub2023Legacy = "template_sams_club_2023_legacy";
    public const string SamsClubV2Reference = "template_sams_club_peldelin_v2_reference";
    public const string PeldelinHarmonized2024Us = "template_peldelin_harmonized_2024_us";
}
