/*
 * Checks, per retailer template, whether each value that would be printed fits its text region,
 * and returns one error per overflowing region instead of letting printing cut the text. Validate
 * picks a branch by template id and hands standard_peldelin wholly to the renderer's own integrity
 * check. The retailer branches build each printed string the same way: commodity/variety joined,
 * pack/organic joined, a "PRODUCT OF" origin with week, and company falling back to grower-packer.
 * Each string goes to one of three checkers: strict single-line fitting, Walmart wrapping, or
 * responsive fitting, all adding the same message.
 */
using MelteFen.Application;
using MelteFen.Domain;

namespace MelteFen.Printing;

/// <summary>
/// Validates retailer values against the exact regions supplied by the selected existing template.
/// </summary>
public sealed class RetailerTemplateTextOverflowValidator
{
    /// <summary>
    /// Returns an empty list, not an exception, when layout or model is null or the id names no
    /// handled template. Ids are matched case-insensitively, and a null id matches none. Errors
    /// come out in region order, one per overflowing region.
    /// </summary>
    public IList<string> Validate(string? templateId, LabelTemplateLayout? layout, LabelModel? model)
    {
        var errors = new List<string>();
        if (layout is null || model is null) return errors;

        // Both Sam's Club ids share one branch and differ only in what fills the Extra region
        // further down.
        bool samsClub = string.Equals(templateId, "sams_club_peldelin", StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(templateId, "sams_club_peldelin_v2", StringComparison.OrdinalIgnoreCase);
        bool walmart = string.Equals(templateId, "walmart_peldelin", StringComparison.OrdinalIgnoreCase);
        bool cartonPallet = string.Equals(templateId, "carton_pallet", StringComparison.OrdinalIgnoreCase);

        // The standard template is settled before any layout region is read; its errors come
        // straight from the renderer's text integrity check.
        if (string.Equals(templateId, "standard_peldelin", StringComparison.OrdinalIgnoreCase))
        {
            foreach (string error in PeldelinFourByTwoZplRenderer.ValidateTextIntegrity(model))
                errors.Add(error);
            return errors;
        }

        if (!samsClub && !walmart && !cartonPallet)
            return errors;

        // Carton/pallet fits every text region responsively; only the GS1 human-readable line
        // keeps the strict single-line check. Its Source text names the customer as destination
        // rather than first source.
        if (cartonPallet)
        {
            Gs1BarcodeData gs1 = Gs1DataBuilder.Build(model.Gtin, model.PackDate, model.LotNumber);
            Check(errors, layout.HumanReadable, gs1.HumanReadableText, "Carton / Pallet");
            CheckResponsive(errors, layout.Product, Join(model.Commodity, model.Variety, "/"), "Carton / Pallet");
            CheckResponsive(errors, layout.Pack, Join(model.PackSize, model.OrganicDesignation, " "), "Carton / Pallet");
            // Example: country USA and pack week 12 give "PRODUCT OF USA WK:12".
            string origin = string.IsNullOrWhiteSpace(model.CountryOfOrigin) ? string.Empty : "PRODUCT OF " + model.CountryOfOrigin;
            if (!string.IsNullOrWhiteSpace(model.PackWeek)) origin += " WK:" + model.PackWeek;
            CheckResponsive(errors, layout.Origin, origin, "Carton / Pallet");
            // The company name wins; the grower-packer is checked only when the company name is
            // blank or whitespace.
            CheckResponsive(errors, layout.Company, string.IsNullOrWhiteSpace(model.CompanyName) ? model.GrowerPacker : model.CompanyName, "Carton / Pallet");
            CheckResponsive(errors, layout.Location, model.LocationText, "Carton / Pallet");
            string source = string.IsNullOrWhiteSpace(model.Customer) ? string.Empty : "CUSTOMER / DESTINATION > " + model.Customer;
            CheckResponsive(errors, layout.Source, source, "Carton / Pallet");
            CheckResponsive(errors, layout.Extra, model.AdditionalCustomerData, "Carton / Pallet");
            return errors;
        }

        // Walmart wraps Company, Source and Extra across lines, while Product, Pack, Origin and
        // Location must fit on one line; this branch has no GS1 human-readable check.
        if (walmart)
        {
            Check(errors, layout.Product, Join(model.Commodity, model.Variety, "/"), "Walmart PELDELIN");
            Check(errors, layout.Pack, Join(model.PackSize, model.OrganicDesignation, " "), "Walmart PELDELIN");
            string origin = string.IsNullOrWhiteSpace(model.CountryOfOrigin) ? string.Empty : "PRODUCT OF " + model.CountryOfOrigin;
            if (!string.IsNullOrWhiteSpace(model.PackWeek)) origin += " WK:" + model.PackWeek;
            Check(errors, layout.Origin, origin, "Walmart PELDELIN");
            CheckWrapped(errors, layout.Company, string.IsNullOrWhiteSpace(model.CompanyName) ? model.GrowerPacker : model.CompanyName, "Walmart PELDELIN");
            Check(errors, layout.Location, model.LocationText, "Walmart PELDELIN");

            // An explicit first-source text is used as-is; otherwise the customer is prefixed with
            // "FIRST SOURCE > ", and with neither the empty string is checked.
            string source = !string.IsNullOrWhiteSpace(model.FirstSourceText)
                ? model.FirstSourceText
                : string.IsNullOrWhiteSpace(model.Customer) ? string.Empty : "FIRST SOURCE > " + model.Customer;
            CheckWrapped(errors, layout.Source, source, "Walmart PELDELIN");
            CheckWrapped(errors, layout.Extra, model.AdditionalCustomerData, "Walmart PELDELIN");
            return errors;
        }

        Gs1BarcodeData gs1Data = Gs1DataBuilder.Build(model.Gtin, model.PackDate, model.LotNumber);
        Check(errors, layout.HumanReadable, gs1Data.HumanReadableText, "Sam's Club");
        Check(errors, layout.Product, Join(model.Commodity, model.Variety, "/"), "Sam's Club");
        Check(errors, layout.Pack, Join(model.PackSize, model.OrganicDesignation, " "), "Sam's Club");
        string samsOrigin = string.IsNullOrWhiteSpace(model.CountryOfOrigin) ? string.Empty : "PRODUCT OF " + model.CountryOfOrigin;
        if (!string.IsNullOrWhiteSpace(model.PackWeek)) samsOrigin += " WK:" + model.PackWeek;
        Check(errors, layout.Origin, samsOrigin, "Sam's Club");
        Check(errors, layout.Company, string.IsNullOrWhiteSpace(model.CompanyName) ? model.GrowerPacker : model.CompanyName, "Sam's Club");
        Check(errors, layout.Location, model.LocationText, "Sam's Club");
        string samsSource = !string.IsNullOrWhiteSpace(model.FirstSourceText)
            ? model.FirstSourceText
            : string.IsNullOrWhiteSpace(model.Customer) ? string.Empty : "FIRST SOURCE > " + model.Customer;
        Check(errors, layout.Source, samsSource, "Sam's Club");
        // The sams_club_peldelin id puts the customer in Extra; the v2 id uses the additional
        // customer data instead.
        string extra = string.Equals(templateId, "sams_club_peldelin", StringComparison.OrdinalIgnoreCase)
            ? model.Customer
            : model.AdditionalCustomerData;
        Check(errors, layout.Extra, extra, "Sam's Club");
        return errors;
    }

    /// <summary>
    /// Regions that are missing or have no positive minimum font width are skipped, so only regions
    /// set up for strict fitting can report an error here. FitTextStrict gets the preferred and
    /// minimum widths plus the maximum length, and only its Overflow flag is read.
    /// </summary>
    private static void Check(ICollection<string> errors, LabelTemplateTextRegion? region, string? value, string templateName)
    {
        if (region is null || region.MinimumFontWidth <= 0) return;
        FittedTemplateText fit = TemplateGeometryMetrics.FitTextStrict(
            region.X,
            region.Y,
            region.FontHeight,
            region.PreferredFontWidth,
            region.MinimumFontWidth,
            region.Width,
            value,
            region.MaximumLength);
        if (fit.Overflow)
        {
            errors.Add(region.Name + " is too long for the selected " + templateName + " template. " +
                       "Shorten this value so the full production text fits; printing will not silently truncate it.");
        }
    }

    /// <summary>
    /// Null regions are skipped; any other region, whatever its minimum width, goes through the
    /// Walmart wrapping fit and fails when that fit reports overflow.
    /// </summary>
    private static void CheckWrapped(ICollection<string> errors, LabelTemplateTextRegion? region, string? value, string templateName)
    {
        if (region is null) return;
        WrappedTemplateText wrapped = WalmartTextLayoutEngine.Fit(region, value);
        if (wrapped.Overflow)
        {
            errors.Add(region.Name + " is too long for the selected " + templateName + " template. " +
                       "Shorten this value so the full production text fits; printing will not silently truncate it.");
        }
    }

    /// <summary>
    /// Works like CheckWrapped but through the responsive fit, which only the carton/pallet branch
    /// uses.
    /// </summary>
    private static void CheckResponsive(ICollection<string> errors, LabelTemplateTextRegion? region, string? value, string templateName)
    {
        if (region is null) return;
        WrappedTemplateText wrapped = WalmartTextLayoutEngine.FitResponsive(region, value);
        if (wrapped.Overflow)
        {
            errors.Add(region.Name + " is too long for the selected " + templateName + " template. " +
                       "Shorten this value so the full production text fits; printing will not silently truncate it.");
        }
    }

    /// <summary>
    /// Drops a blank side: ("APPLES","GALA","/") gives "APPLES/GALA", (" ","GALA") gives "GALA",
    /// and ("APPLES",null) gives "APPLES". When the first is blank the second is returned
    /// unchanged, even if it is whitespace.
    /// </summary>
    private static string Join(string? first, string? second, string separator)
    {
        if (string.IsNullOrWhiteSpace(first)) return second ?? string.Empty;
        if (string.IsNullOrWhiteSpace(second)) return first;
        return first + separator + second;
    }
}
