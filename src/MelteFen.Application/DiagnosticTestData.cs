/*
 * Fixed sample GTIN, lot and pack date for diagnostics, with the scanner output
 * Gs1DataBuilder.Build produces from them.
 */
using System;

namespace MelteFen.Application;

public static class DiagnosticTestData
{
    public const string Gtin = "00012345678905";
    public const string Lot = "DEMO-42";

    public static readonly DateTime PackDate = new DateTime(2026, 8, 27);

    public static string ExpectedScannerOutput
    {
        get { return Gs1DataBuilder.Build(Gtin, PackDate, Lot).ExpectedScannerData; }
    }
}
