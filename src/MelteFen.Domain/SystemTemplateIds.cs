/*
 * Snake_case ids for built-in templates. The harmonized id matches
 * RendererIds.PeldelinHarmonized2024Us exactly.
 */
namespace MelteFen.Domain;

public static class SystemTemplateIds
{
    public const string StandardPeldelin = "standard_peldelin";
    public const string CartonPallet = "carton_pallet";
    public const string WalmartPeldelin = "walmart_peldelin";
    public const string SamsClubPeldelin = "sams_club_peldelin";
    public const string SamsClub2023 = "sams_club_2023";
    public const string SamsClubPeldelinV2 = "sams_club_peldelin_v2";
    public const string PeldelinHarmonized2024Us = "peldelin_harmonized_2024_us";
}
