/*
 * Estimates the encoded width in modules from the lot alone, counting the other data as a fixed
 * 15.
 */
namespace MelteFen.Application;

public static class HarmonizedGs1WidthEstimator
{
    public static int EstimateEncodedModuleCount(string lot)
    {
        var normalized = lot ?? string.Empty;
        // Example: a 10-digit lot gives (10+1)/2+2 = 7, so (15+7+1)*11+13 = 266 modules.
        var lotCharacters = normalized.Length > 0 && normalized.All(char.IsDigit)
            ? (normalized.Length + 1) / 2 + 2
            : normalized.Length + 1;
        return (15 + lotCharacters + 1) * 11 + 13;
    }
}
