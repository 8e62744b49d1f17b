/*
 * Barcode symbologies named here: GS1-128, UPC-A and QR.
 */
namespace MelteFen.Domain;

public enum SymbolType
{
    Gs1128,
    UpcA,
    Qr
}
