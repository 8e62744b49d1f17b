namespace MelteFen.Application;

/// <summary>Preflight estimate for the 4x6 default case-label column: AIM ID + data characters + stop + quiet zones, all modules are two dots at 203 DPI.</summary>
public static class Gs1BarcodeWidthEstimator {
    /// <summary>
    /// Estimate: lot "12345" gives 5 lot characters, 21 data characters, 244 modules and 528 dots,
    /// which fits the 732-dot column.
    /// </summary>
    public const int ModuleWidthDots = 2;
    public const int ReservedQuietZoneDots = 40;
    public const int AvailableWidthDots = 732;

    public static int EstimateWidthDots(string lotNumber) {
        var normalized = lotNumber?.Trim() ?? string.Empty;
        // An all-digit lot costs one character per digit pair, rounded up, plus 2. Any other lot,
        // including an empty one, costs one per character plus 1.
        var lotDataCharacters = normalized.Length > 0 && normalized.All(char.IsDigit)
            ? (normalized.Length + 1) / 2 + 2
            : normalized.Length + 1;
        var dataCharacters = 15 + lotDataCharacters + 1;
        var modules = (dataCharacters * 11) + 13;
        return modules * ModuleWidthDots + ReservedQuietZoneDots;
    }

    public static bool FitsFourInchTemplate(string lotNumber) =>
        EstimateWidthDots(lotNumber) <= AvailableWidthDots;
}
