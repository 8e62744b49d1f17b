/*
 * Describes where one barcode sits on the label. It holds separate rectangles for the bars or
 * modules, the quiet zone, the optional human-readable text and the whole reserved area, plus the
 * size in both dots and millimetres and the conformance, decode and verifier statuses.
 */
using System.Drawing;

namespace MelteFen.Domain;

public sealed class SymbolEnvelope
{
    public SymbolType SymbolType { get; set; }
    public int X { get; set; }
    public int Y { get; set; }
    public Rectangle BarsOrModulesRectangle { get; set; }
    public Rectangle QuietZoneRectangle { get; set; }
    /// <summary>
    /// Nullable, so a symbol can have no human-readable area.
    /// </summary>
    public Rectangle? HumanReadableRectangle { get; set; }
    public Rectangle TotalReservedRectangle { get; set; }
    public int ModuleWidthDots { get; set; }
    public decimal ModuleWidthMillimeters { get; set; }
    public int BarcodeHeightDots { get; set; }
    public decimal BarcodeHeightMillimeters { get; set; }
    public int PrinterDpi { get; set; }
    public SymbolOrientation Orientation { get; set; }
    public int QuietZoneXMultiples { get; set; }
    public DimensionalConformanceStatus DimensionalConformanceStatus { get; set; }
    public DecodeValidationStatus DecodeValidationStatus { get; set; }
    public PhysicalVerifierStatus PhysicalVerifierStatus { get; set; }
    public string DimensionalTarget { get; set; }
    public string DimensionalMessage { get; set; }
}
