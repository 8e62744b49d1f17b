/*
 * Converts printer dots to exact decimal inches or millimetres, rejecting a DPI of zero or less;
 * millimetres are inches times 25.4.
 */
using System;
namespace MelteFen.Printing;

public static class PrintUnitConverter
{
    public static decimal DotsToInches(int dots, int printerDpi)
    {
        if (printerDpi <= 0) throw new ArgumentOutOfRangeException(nameof(printerDpi));
        return (decimal)dots / printerDpi;
    }
    public static decimal DotsToMillimeters(int dots, int printerDpi) =>
        DotsToInches(dots, printerDpi) * 25.4m;
}
