/*
 * Builds the setup checklist shown before printing. It checks the owner credential, license,
 * licensed company, products, packs and default printer in turn, and each check appends one item
 * with status text, a completion flag, a destination and an action label. The constructor throws
 * unless the repository also implements the licensing interface. The closing Ready to Print item
 * is the AND of the six earlier flags and is appended last.
 */
namespace MelteFen.Application;

public sealed class SetupChecklistService
{
    private readonly IApplicationRepository _repository;
    private readonly ILicensingRepository _licensing;
    private readonly IPrinterInspector? _inspector;
    public SetupChecklistService(IApplicationRepository repository, IPrinterInspector? inspector)
    { _repository = repository ?? throw new ArgumentNullException(nameof(repository)); _licensing = repository as ILicensingRepository ?? throw new ArgumentException("Licensing persistence is required.", nameof(repository)); _inspector = inspector; }

    public SetupChecklistSnapshot Evaluate()
    {
        var result = new SetupChecklistSnapshot();
        var owner = _licensing.GetOwnerCredential() is not null;
        Add(result, "Owner security", owner ? "Configured" : "Needs setup", owner, SetupDestination.OwnerControls, owner ? "Review Owner" : "Configure Owner");
        // License state is evaluated at the current UTC time on each call, so the result can
        // change between calls even when no data changes.
        var license = new LicensingService(_licensing).Evaluate(DateTime.UtcNow);
        Add(result, "License", license.PrintingAllowed ? "Active" : "Needs attention", license.PrintingAllowed, SetupDestination.OwnerControls, "Review License");
        var company = _licensing.GetLicensedCompanies(false).Any(x => x.Active && !x.SlotReleased);
        Add(result, "Licensed Company", company ? "Configured" : "None", company, SetupDestination.OwnerControls, company ? "Manage Companies" : "Add Company");
        // Products and packs count only when their licensed company is active and its slot is not
        // released, and packs also need an active parent product.
        var products = _repository.GetProducts(false).Where(x => x.Active && x.LicensedCompanyActive && !x.LicensedCompanySlotReleased).ToList().Count > 0;
        Add(result, "Products", products ? "Configured" : "None", products, SetupDestination.Products, products ? "View Products" : "Add Product");
        var packs = _repository.GetProductConfigurations(false).Any(x => x.Active && x.ParentProductActive && x.LicensedCompanyActive && !x.LicensedCompanySlotReleased);
        Add(result, "Packs", packs ? "Configured" : "None", packs, SetupDestination.Products, packs ? "View Packs" : "Add Pack");
        var printer = HasReadyPrinter();
        Add(result, "Printer", printer ? "Ready" : "Needs setup", printer, SetupDestination.Printers, printer ? "Review Printer" : "Configure Printer");
        result.ReadyToPrint = owner && license.PrintingAllowed && company && products && packs && printer;
        Add(result, "Ready to Print", result.ReadyToPrint ? "Ready" : "Not ready", result.ReadyToPrint, SetupDestination.PrintLabels, "Open Print Labels");
        return result;
    }

    private bool HasReadyPrinter()
    {
        var printer = _repository.GetPrinters(false).FirstOrDefault(x => x.Active && x.IsDefault);
        // Only the first active default printer is considered. It must have a positive DPI and the
        // Zebra ZPL type, compared case-insensitively.
        if (printer is null || printer.Dpi <= 0 || !string.Equals(printer.PrinterType, "Zebra ZPL", StringComparison.OrdinalIgnoreCase)) return false;
        // Without an inspector, a correct configuration alone is treated as ready.
        if (_inspector is null) return true;
        // Any exception from inspection or classification is caught and reported as not ready, and
        // a non-empty blocking reason also fails the check.
        try
        {
            var diagnostic = _inspector.Inspect(printer.WindowsPrinterName);
            if (diagnostic is null || !diagnostic.IsInstalled || diagnostic.IsOffline || diagnostic.IsPaused) return false;
            var classification = PrinterQueueCompatibilityPolicy.Classify(printer.WindowsPrinterName, diagnostic.DriverName);
            return string.IsNullOrWhiteSpace(PrinterQueueCompatibilityPolicy.BlockingReason(classification, printer.Dpi));
        }
        catch { return false; }
    }

    private static void Add(SetupChecklistSnapshot snapshot, string name, string status, bool complete, SetupDestination destination, string action)
        => snapshot.Items.Add(new SetupChecklistItem { Name = name, Status = status, Complete = complete, Destination = destination, ActionText = action });
}
