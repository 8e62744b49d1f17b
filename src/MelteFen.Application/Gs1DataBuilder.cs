/*
 * Validates a GTIN, packaging date and lot, then builds the AI 01, AI 13 and AI 10 element string
 * and returns it in four forms: parenthesized printer field data, the plain encoded string (also
 * the expected scan result), and spaced human-readable text.
 */
using MelteFen.Domain;

namespace MelteFen.Application;
public static class Gs1DataBuilder {
    public static Gs1BarcodeData Build(string gtin, DateTime packagingDate, string lotNumber) {
        if (!ValidationService.IsValidGtin14(gtin)) throw new ArgumentException("GTIN must contain exactly 14 numeric digits with a correct check digit.", nameof(gtin));
        if (packagingDate == DateTime.MinValue) throw new ArgumentException("Packaging date is required.", nameof(packagingDate));
        if (!ValidationService.IsValidLotNumber(lotNumber)) throw new ArgumentException("Lot must be 1-20 characters using the supported GS1 characters.", nameof(lotNumber));
        var lot = lotNumber.Trim();
        // Invariant culture keeps the yyMMdd digits on the Gregorian calendar whatever the
        // machine's culture is.
        var yymmdd = packagingDate.ToString("yyMMdd", System.Globalization.CultureInfo.InvariantCulture);
        var encoded = $"01{gtin}13{yymmdd}10{lot}";
        return new Gs1BarcodeData { ZebraModeDFieldData = $"(01){gtin}(13){yymmdd}(10){lot}", EncodedElementData = encoded, ExpectedScannerData = encoded, HumanReadableText = $"(01){gtin} (13){yymmdd} (10){lot}" };
    }
}
