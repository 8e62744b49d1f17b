/*
 * Sorts a Windows printer queue into a compatibility class from its driver name and queue name,
 * then turns that class into blocking messages and print-method labels. Classify runs first, and
 * BlockingReason, WindowsGraphicalBlockingReason, Method, MethodDisplay and Display each take its
 * result. A class that a switch does not list falls to that switch's default arm. Matching is a
 * case-insensitive substring test, and the first check that matches wins.
 */
using MelteFen.Domain;

namespace MelteFen.Application;

public enum PrinterQueueCompatibility
{
    LikelyCompatible,
    RawPassthrough,
    OptionControlledDriver,
    Unverified,
    UnsupportedRawZpl,
    Unsupported
}

/// <summary>Classifies a Windows printer queue by its driver for raw ZPL and Windows/PDF output.</summary>
public static class PrinterQueueCompatibilityPolicy
{
    public static PrinterQueueCompatibility Classify(string queueName, string? driverName)
    {
        // A null driver becomes empty, so null, empty and whitespace-only drivers all return
        // Unverified on the next line.
        string driver = (driverName ?? string.Empty).Trim();
        if (driver.Length == 0) return PrinterQueueCompatibility.Unverified;
        // This check runs before the Zebra one, so a redirected queue keeps UnsupportedRawZpl even
        // with a ZDesigner driver. Here the queue name is tested, not the driver.
        if (Has(driver, "Remote Desktop Easy Print") || Has(queueName, "(redirected")) return PrinterQueueCompatibility.UnsupportedRawZpl;
        // This check runs before the Zebra check, so a driver name holding both texts counts as
        // raw pass-through.
        if (Has(driver, "Generic / Text Only")) return PrinterQueueCompatibility.RawPassthrough;
        if (Has(driver, "ZDesigner") || Has(driver, "Zebra")) return PrinterQueueCompatibility.OptionControlledDriver;
        // Any named driver that matches none of these checks falls through to Unverified.
        if (Has(driver, "PDF") || Has(driver, "XPS") || Has(driver, "OneNote") || Has(driver, "Fax")) return PrinterQueueCompatibility.Unsupported;
        return PrinterQueueCompatibility.Unverified;
    }

    /// <summary>
    /// Only the exact values 203 and 300 pass; 600, for example, returns false.
    /// </summary>
    public static bool IsSupportedRawPhysicalDpi(int dpi) => dpi is 203 or 300;

    /// <summary>
    /// Returns null when raw ZPL may print. The three raw-capable classes still need a supported
    /// DPI: a Zebra driver at 600 DPI gets the resolution message. Unverified uses the default arm.
    /// </summary>
    public static string? BlockingReason(PrinterQueueCompatibility compatibility, int dpi) => compatibility switch
    {
        PrinterQueueCompatibility.RawPassthrough or PrinterQueueCompatibility.OptionControlledDriver or PrinterQueueCompatibility.LikelyCompatible =>
            IsSupportedRawPhysicalDpi(dpi) ? null : "Set the printer profile to the printer's physical resolution (203 or 300 DPI).",
        PrinterQueueCompatibility.UnsupportedRawZpl => "This queue cannot pass raw ZPL (Remote Desktop Easy Print or redirected printer). Use a locally installed Zebra queue.",
        PrinterQueueCompatibility.Unsupported => "This queue is not a label printer. Select a Zebra ZPL printer queue.",
        _ => "The printer driver could not be verified for raw ZPL. Use a Zebra (ZDesigner) or Generic / Text Only queue."
    };

    /// <summary>
    /// Only RawPassthrough and Unsupported block Windows/PDF output. Every other class,
    /// UnsupportedRawZpl and Unverified included, returns null here.
    /// </summary>
    public static string? WindowsGraphicalBlockingReason(PrinterQueueCompatibility compatibility) => compatibility switch
    {
        PrinterQueueCompatibility.RawPassthrough => "A Generic / Text Only queue cannot print Windows / PDF output. Use the printer's manufacturer driver.",
        PrinterQueueCompatibility.Unsupported => "This queue is not a label printer. Select the label printer's Windows queue.",
        _ => null
    };

    /// <summary>
    /// Unverified falls to the default arm and maps to Unknown.
    /// </summary>
    public static WindowsPrintMethod Method(PrinterQueueCompatibility compatibility) => compatibility switch
    {
        PrinterQueueCompatibility.RawPassthrough => WindowsPrintMethod.RawPassThrough,
        PrinterQueueCompatibility.OptionControlledDriver or PrinterQueueCompatibility.LikelyCompatible => WindowsPrintMethod.ManufacturerDriver,
        PrinterQueueCompatibility.UnsupportedRawZpl => WindowsPrintMethod.RemoteDesktopEasyPrint,
        PrinterQueueCompatibility.Unsupported => WindowsPrintMethod.VirtualPrinter,
        _ => WindowsPrintMethod.Unknown
    };

    /// <summary>
    /// Labels come from Method's result, so they follow any change to that mapping.
    /// </summary>
    public static string MethodDisplay(PrinterQueueCompatibility compatibility) => Method(compatibility) switch
    {
        WindowsPrintMethod.RawPassThrough => "Raw pass-through",
        WindowsPrintMethod.ManufacturerDriver => "Manufacturer driver",
        WindowsPrintMethod.RemoteDesktopEasyPrint => "Remote Desktop Easy Print",
        WindowsPrintMethod.VirtualPrinter => "Virtual printer",
        _ => "Unknown"
    };

    public static string Display(PrinterQueueCompatibility compatibility) => compatibility switch
    {
        PrinterQueueCompatibility.LikelyCompatible => "Likely compatible",
        PrinterQueueCompatibility.RawPassthrough => "Raw pass-through",
        PrinterQueueCompatibility.OptionControlledDriver => "Zebra driver (pass-through option)",
        PrinterQueueCompatibility.UnsupportedRawZpl => "Cannot pass raw ZPL",
        PrinterQueueCompatibility.Unsupported => "Unsupported",
        _ => "Unverified"
    };

    /// <summary>
    /// A null value returns false instead of throwing.
    /// </summary>
    private static bool Has(string? value, string part) => value is not null && value.Contains(part, StringComparison.OrdinalIgnoreCase);
}
