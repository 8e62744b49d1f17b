/*
 * Maps stored or user-entered 2D-code type strings onto the canonical stored values, and maps
 * those onto display labels.
 */
namespace MelteFen.Application;
/// <summary>Canonical persisted values for the 2D-code family. Display text is deliberately separate from stored identifiers.</summary>
public static class TwoDimensionalCodeTypes {
    public const string None = "";
    public const string LegacyQr = "QR";
    public const string Gs1DigitalLink = "GS1DigitalLink";
    public const string CustomQr = "CustomQr";

    public static string Normalize(string? value) {
        var trimmed = (value ?? string.Empty).Trim();
        if (trimmed.Length == 0 || string.Equals(trimmed, "None", StringComparison.OrdinalIgnoreCase)) return None;
        // The legacy QR value and both custom spellings collapse to CustomQr, so Normalize never
        // returns LegacyQr.
        if (string.Equals(trimmed, LegacyQr, StringComparison.OrdinalIgnoreCase) ||
            string.Equals(trimmed, CustomQr, StringComparison.OrdinalIgnoreCase) ||
            string.Equals(trimmed, "Custom QR", StringComparison.OrdinalIgnoreCase)) return CustomQr;
        if (string.Equals(trimmed, Gs1DigitalLink, StringComparison.OrdinalIgnoreCase) ||
            string.Equals(trimmed, "GS1 Digital Link", StringComparison.OrdinalIgnoreCase)) return Gs1DigitalLink;
        // Unrecognized text comes back trimmed but otherwise unchanged, and Display shows it as
        // None.
        return trimmed;
    }

    public static string Display(string? value) =>
        Normalize(value) switch { Gs1DigitalLink => "GS1 Digital Link", CustomQr => "Custom QR", _ => "None" };
}
