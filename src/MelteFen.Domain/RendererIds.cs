/*
 * Renderer identifiers as fixed strings. The legacy ids share the hyphenated suffix -4x2-203-v1.
 * The harmonized id uses underscores and is the same text as
 * SystemTemplateIds.PeldelinHarmonized2024Us.
 */
namespace MelteFen.Domain;

public static class RendererIds
{
    public const string StandardPeldelinLegacy = "peldelin-4x2-203-v1";
    public const string PeldelinBasicCaseLabel = "peldelin-basic-case-label-4x2-203-v1";
    public const string CartonPalletLegacy = "carton-pallet-4x2-203-v1";
    public const string WalmartPeldelinLegacy = "walmart-peldelin-4x2-203-v1";
    public const string SamsClubPeldelinLegacy = "sams-club-peldelin-4x2-203-v1";
    public const string SamsClub2023Legacy = "sams-club-2023-4x2-203-v1";
    public const string SamsClubPeldelinV2Legacy = "sams-club-peldelin-v2-4x2-203-v1";
    public const string PeldelinHarmonized2024Us = "peldelin_harmonized_2024_us";
}
