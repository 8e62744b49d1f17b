/*
 * How a Windows queue carries output; PrinterQueueCompatibilityPolicy.Method picks from these.
 */
namespace MelteFen.Application;

public enum WindowsPrintMethod
{
    ManufacturerDriver,
    RawPassThrough,
    RemoteDesktopEasyPrint,
    VirtualPrinter,
    Unknown,
    WindowsGraphical
}
