/*
 * Builds a GS1 Digital Link URI from a GTIN, lot and pack date, checking each input in turn and
 * throwing InvalidOperationException at the first one that fails.
 */
namespace MelteFen.Application;
/// <summary>Generates (01) GTIN / (10) batch-lot GS1 Digital Link URIs with pack date as AI 13.</summary>
public sealed class Gs1DigitalLinkService {
    public const string Resolver = "https://id.gs1.org";

    public string Generate(string gtin14, string lot, DateTime packDate) {
        var gtin = (gtin14 ?? string.Empty).Trim();
        if (gtin.Length != 14 || !gtin.All(char.IsDigit)) throw new InvalidOperationException("GS1 Digital Link requires a GTIN containing exactly 14 digits.");
        var lotValue = (lot ?? string.Empty).Trim();
        if (lotValue.Length == 0 || lotValue.Length > 20) throw new InvalidOperationException("GS1 Digital Link batch / lot must contain 1 through 20 characters.");
        // Allows printable ASCII, space included, except caret, tilde and backslash.
        if (lotValue.Any(static c => c < ' ' || c > '~' || c == '^' || c == '~' || c == '\\')) throw new InvalidOperationException("GS1 Digital Link batch / lot contains a character that is not supported by the label output path.");
        if (packDate == DateTime.MinValue) throw new InvalidOperationException("GS1 Digital Link requires a Pack Date.");

        // Only the lot is percent-escaped, so a lot of 'A 1' becomes /10/A%201, followed by ?13=
        // and the yyMMdd pack date.
        return Resolver + "/01/" + gtin + "/10/" + Uri.EscapeDataString(lotValue) +
            "?13=" + packDate.ToString("yyMMdd", System.Globalization.CultureInfo.InvariantCulture);
    }
}
