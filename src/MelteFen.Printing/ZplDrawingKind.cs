/*
 * Kinds of ZPL drawing element: fill, stroke, text or barcode.
 */
namespace MelteFen.Printing;

public enum ZplDrawingKind
{
    Fill,
    Stroke,
    Text,
    Barcode
}
