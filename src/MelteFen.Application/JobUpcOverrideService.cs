/*
 * Lets a print job replace its pack's UPC with a checked 12-digit UPC-A. Resolve returns the
 * pack's UPC when no override is entered and refuses overrides on reprints of a historical job.
 * ForValidation hands the resolved value to WithJobUpc, so validation checks the UPC that will
 * print.
 */
using MelteFen.Domain;

namespace MelteFen.Application;

public static class JobUpcOverrideService
{
    public static bool HasOverride(PrintRequest request)
    {
        return !string.IsNullOrWhiteSpace(request?.UpcOverride);
    }

    public static string Resolve(PrintRequest request)
    {
        if (request == null) throw new ArgumentNullException(nameof(request));
        if (!HasOverride(request)) return request.ProductConfiguration?.Upc;
        if (request.OriginalPrintJobId.HasValue)
            throw new InvalidOperationException("A historical label cannot use a new UPC override. Create a new job to change its UPC.");

        var value = request.UpcOverride.Trim();
        // The digits-only test runs before the UPC-A check, and the trimmed value is what gets
        // returned.
        if (value.Any(c => c < '0' || c > '9') || !ValidationService.IsValidUpcA(value))
            throw new InvalidOperationException("UPC override must contain all 12 digits of a UPC-A, including the correct check digit. Verify the customer's assigned UPC or clear the field to use the product default.");
        return value;
    }

    public static PrintRequest ForValidation(PrintRequest request)
    {
        if (!HasOverride(request)) return request;
        return request.WithJobUpc(Resolve(request));
    }
}
