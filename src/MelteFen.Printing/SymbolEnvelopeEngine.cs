/*
 * Turns a symbol's placement and size in printer dots into SymbolEnvelope records with bars,
 * quiet-zone, human-readable and total reserved rectangles, plus a dimensional conformance
 * verdict. GS1-128 envelopes are computed here from module count and module width. UPC-A and QR
 * envelopes are copied from footprints measured by TemplateGeometryMetrics; the region overloads
 * measure first and then delegate. Each verdict converts dot sizes to physical units through
 * PrintUnitConverter and compares them with the limits in the static fields. Decode and verifier
 * statuses pass through unchanged and do not affect the verdict.
 */
using System.Drawing;
using System;
using MelteFen.Domain;

namespace MelteFen.Printing;

public sealed class SymbolEnvelopeEngine
{
    /// <summary>
    /// Each limit is kept in the unit its method compares in: millimetres for GS1-128 and inches
    /// for UPC-A. The quiet-zone multiple also sizes the GS1-128 quiet zone in dots.
    /// </summary>
    public const int Gs1128QuietZoneXMultiples = 10;
    public static readonly decimal Gs1128HandheldMinimumXMillimeters = 0.250m;
    public static readonly decimal Gs1128HandheldMaximumXMillimeters = 0.750m;
    public static readonly decimal Gs1128HandheldMinimumHeightMillimeters = 12.7m;
    public static readonly decimal UpcMinimumXInches = 0.0104m;
    public static readonly decimal UpcMaximumXInches = 0.0260m;
    public static readonly decimal UpcMinimumBarHeightInches = 0.72m;

    public SymbolEnvelope CreateGs1128(
        int x, int y, int encodedModuleCount, int moduleWidthDots, int barHeightDots,
        int humanReadableHeightDots, int printerDpi,
        DecodeValidationStatus decodeStatus, PhysicalVerifierStatus verifierStatus)
    {
        // Module count, module width and bar height must be positive. An HRI height of zero is
        // allowed and yields no HRI rectangle. A DPI of zero or less throws later, from the unit
        // converter.
        if (encodedModuleCount <= 0) throw new ArgumentOutOfRangeException(nameof(encodedModuleCount));
        if (moduleWidthDots <= 0) throw new ArgumentOutOfRangeException(nameof(moduleWidthDots));
        if (barHeightDots <= 0) throw new ArgumentOutOfRangeException(nameof(barHeightDots));
        if (humanReadableHeightDots < 0) throw new ArgumentOutOfRangeException(nameof(humanReadableHeightDots));
        // Example: a module width of 3 and 100 encoded modules give quietDots 30, bars starting at
        // x+30 with width 300, and a quiet rectangle 360 wide starting at x. The total rectangle
        // adds the HRI height below the bars.
        int quietDots = Gs1128QuietZoneXMultiples * moduleWidthDots;
        var bars = new Rectangle(x + quietDots, y, encodedModuleCount * moduleWidthDots, barHeightDots);
        var quiet = new Rectangle(x, y, bars.Width + quietDots * 2, barHeightDots);
        Rectangle? hri = humanReadableHeightDots == 0 ? null :
            new Rectangle(x, bars.Bottom, quiet.Width, humanReadableHeightDots);
        var total = new Rectangle(x, y, quiet.Width, barHeightDots + humanReadableHeightDots);
        // Only module width and bar height are judged. At 300 dpi, 3 dots is 0.254 mm, inside
        // 0.250-0.750, and 150 dots is 12.7 mm, exactly the minimum, so both pass.
        decimal widthMm = PrintUnitConverter.DotsToMillimeters(moduleWidthDots, printerDpi);
        decimal heightMm = PrintUnitConverter.DotsToMillimeters(barHeightDots, printerDpi);
        bool conformant = widthMm >= Gs1128HandheldMinimumXMillimeters &&
                          widthMm <= Gs1128HandheldMaximumXMillimeters &&
                          heightMm >= Gs1128HandheldMinimumHeightMillimeters;
        return new SymbolEnvelope
        {
            SymbolType = SymbolType.Gs1128,
            X = x,
            Y = y,
            BarsOrModulesRectangle = bars,
            QuietZoneRectangle = quiet,
            HumanReadableRectangle = hri,
            TotalReservedRectangle = total,
            ModuleWidthDots = moduleWidthDots,
            ModuleWidthMillimeters = widthMm,
            BarcodeHeightDots = barHeightDots,
            BarcodeHeightMillimeters = heightMm,
            PrinterDpi = printerDpi,
            Orientation = SymbolOrientation.Normal,
            QuietZoneXMultiples = Gs1128QuietZoneXMultiples,
            DimensionalConformanceStatus = conformant ?
                DimensionalConformanceStatus.Conformant : DimensionalConformanceStatus.NonConformant,
            DecodeValidationStatus = decodeStatus,
            PhysicalVerifierStatus = verifierStatus,
            DimensionalTarget = "PELDELIN GS1-128 attended handheld: X 0.250-0.750 mm; quiet zone 10X; bars at least 12.7 mm",
            DimensionalMessage = conformant ?
                "Envelope meets the modeled attended-handheld dimensional target." :
                "Envelope differs from at least one modeled dimensional target. Existing scan-proven geometry is not changed automatically."
        };
    }

    /// <summary>
    /// Measures the footprint from the allocation and bar height alone, then delegates to the
    /// footprint overload.
    /// </summary>
    public SymbolEnvelope CreateUpcA(ZplLayoutRegion allocation, int barHeightDots,
        int printerDpi, DecodeValidationStatus decodeStatus, PhysicalVerifierStatus verifierStatus)
        => CreateUpcA(TemplateGeometryMetrics.MeasureUpc(allocation, barHeightDots), printerDpi,
            decodeStatus, verifierStatus);

    public SymbolEnvelope CreateUpcA(UpcTemplateFootprint footprint, int printerDpi,
        DecodeValidationStatus decodeStatus, PhysicalVerifierStatus verifierStatus)
    {
        if (footprint == null) throw new ArgumentNullException(nameof(footprint));
        // Millimetres are only reported; the verdict compares inches. Example: at 203 dpi a 2-dot
        // module is about 0.00985 in, below 0.0104, so the envelope is non-conformant, while 3
        // dots, about 0.0148 in, passes the width test. Bar height comes from the data-bars
        // rectangle, and at least 9 quiet-zone modules per side are also required.
        decimal xMm = PrintUnitConverter.DotsToMillimeters(footprint.ModuleWidthDots, printerDpi);
        decimal hMm = PrintUnitConverter.DotsToMillimeters(footprint.DataBarsBounds.Height, printerDpi);
        decimal xIn = PrintUnitConverter.DotsToInches(footprint.ModuleWidthDots, printerDpi);
        decimal hIn = PrintUnitConverter.DotsToInches(footprint.DataBarsBounds.Height, printerDpi);
        bool conformant = xIn >= UpcMinimumXInches && xIn <= UpcMaximumXInches &&
                          hIn >= UpcMinimumBarHeightInches && footprint.QuietZoneModulesPerSide >= 9;
        return new SymbolEnvelope
        {
            SymbolType = SymbolType.UpcA,
            X = footprint.TotalBounds.X,
            Y = footprint.TotalBounds.Y,
            BarsOrModulesRectangle = footprint.DataBarsBounds,
            QuietZoneRectangle = footprint.QuietZoneBounds,
            HumanReadableRectangle = footprint.HumanReadableBounds,
            TotalReservedRectangle = footprint.TotalBounds,
            ModuleWidthDots = footprint.ModuleWidthDots,
            ModuleWidthMillimeters = xMm,
            BarcodeHeightDots = footprint.DataBarsBounds.Height,
            BarcodeHeightMillimeters = hMm,
            PrinterDpi = printerDpi,
            Orientation = SymbolOrientation.Normal,
            QuietZoneXMultiples = footprint.QuietZoneModulesPerSide,
            DimensionalConformanceStatus = conformant ?
                DimensionalConformanceStatus.Conformant : DimensionalConformanceStatus.NonConformant,
            DecodeValidationStatus = decodeStatus,
            PhysicalVerifierStatus = verifierStatus,
            DimensionalTarget = "GS1 UPC-A: X 0.0104-0.0260 in; quiet zone at least 9X; nominal minimum bars 0.72 in",
            DimensionalMessage = conformant ?
                "Envelope meets the modeled UPC-A dimensional target." :
                "Envelope has a dimensional warning separate from decode and verifier evidence; no legacy geometry was changed."
        };
    }

    /// <summary>
    /// Measures the QR footprint in the allocation for the payload and preferred magnification,
    /// then delegates to the footprint overload.
    /// </summary>
    public SymbolEnvelope CreateQr(ZplLayoutRegion allocation, string payload,
        int preferredMagnification, int printerDpi,
        DecodeValidationStatus decodeStatus, PhysicalVerifierStatus verifierStatus)
        => CreateQr(TemplateGeometryMetrics.MeasureQr(allocation, payload, preferredMagnification),
            printerDpi, decodeStatus, verifierStatus);

    public SymbolEnvelope CreateQr(QrTemplateFootprint footprint, int printerDpi,
        DecodeValidationStatus decodeStatus, PhysicalVerifierStatus verifierStatus)
    {
        if (footprint == null) throw new ArgumentNullException(nameof(footprint));
        decimal moduleMm = PrintUnitConverter.DotsToMillimeters(footprint.Magnification, printerDpi);
        decimal symbolHeightMm = PrintUnitConverter.DotsToMillimeters(footprint.SymbolBounds.Height, printerDpi);
        // Magnification is the module size in dots, and whole modules are counted by integer
        // division. So 20 quiet dots at magnification 6 give 3 modules and fail, while 24 give 4
        // and pass. A magnification of zero counts as zero modules instead of dividing by zero,
        // which makes the envelope non-conformant.
        int quietModules = footprint.Magnification == 0 ? 0 : footprint.QuietZoneDots / footprint.Magnification;
        // Only the quiet zone decides QR conformance; module size and symbol height are reported
        // but not judged.
        bool conformant = quietModules >= 4;
        return new SymbolEnvelope
        {
            SymbolType = SymbolType.Qr,
            X = footprint.TotalBounds.X,
            Y = footprint.TotalBounds.Y,
            BarsOrModulesRectangle = footprint.SymbolBounds,
            QuietZoneRectangle = footprint.QuietZoneBounds,
            HumanReadableRectangle = null,
            TotalReservedRectangle = footprint.TotalBounds,
            ModuleWidthDots = footprint.Magnification,
            ModuleWidthMillimeters = moduleMm,
            BarcodeHeightDots = footprint.SymbolBounds.Height,
            BarcodeHeightMillimeters = symbolHeightMm,
            PrinterDpi = printerDpi,
            Orientation = SymbolOrientation.Normal,
            QuietZoneXMultiples = quietModules,
            DimensionalConformanceStatus = conformant ?
                DimensionalConformanceStatus.Conformant : DimensionalConformanceStatus.NonConformant,
            DecodeValidationStatus = decodeStatus,
            PhysicalVerifierStatus = verifierStatus,
            DimensionalTarget = "QR quiet-zone envelope: at least 4 modules on every side",
            DimensionalMessage = conformant ?
                "Envelope reserves the required four-module QR quiet zone." :
                "QR quiet-zone envelope is below the modeled four-module target."
        };
    }
}
