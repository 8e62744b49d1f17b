/*
 * Renders the Carton / Pallet template. It uses the shared retailer ZPL frame and changes only how
 * the text fields are placed. The human-readable barcode text is fitted on one line. Product,
 * pack, origin, company, location, customer and extra data go through responsive fitting, which
 * emits each resulting line as its own field within the region.
 */
using System.Text;
using MelteFen.Domain;

namespace MelteFen.Printing;

/// <summary>Carton / Pallet: large product, date and filled split voice-pick fields; variable text fits responsively.</summary>
public sealed class CartonPalletZplRenderer : RetailerTemplateRendererBase
{
    public override string TemplateId => SystemTemplateIds.CartonPallet;
    public override string RendererKey => RendererIds.CartonPalletLegacy;
    /// <summary>
    /// Each read calls SystemTemplateLayouts.CartonPallet() again.
    /// </summary>
    public override LabelTemplateLayout Layout => SystemTemplateLayouts.CartonPallet();
    public override LabelTemplate Metadata
    {
        get
        {
            // Template sets Active from TemplateLaunchPolicy; the final true enables the QR field.
            var template = Template(TemplateId, "Carton / Pallet", RendererKey, "Long-distance warehouse layout with large product, date, and voice-pick fields.", "Physical/Scan Passed on 0.4.4 Geometry; 0.4.5 Fidelity Revision Pending Physical Confirmation", true);
            template.IntendedUse = "Carton and pallet identification";
            return template;
        }
    }

    /// <summary>
    /// Unlike the base version, the customer is prefixed "CUSTOMER / DESTINATION &gt; " and
    /// FirstSourceText is not used; an empty customer leaves the Source region blank.
    /// </summary>
    protected override void AppendTextFields(StringBuilder zpl, LabelModel model, Gs1BarcodeData barcode, LabelTemplateLayout layout)
    {
        Fit(zpl, layout.HumanReadable, barcode.HumanReadableText, false);
        AppendResponsive(zpl, layout.Product, Product(model));
        AppendResponsive(zpl, layout.Pack, Pack(model));
        AppendResponsive(zpl, layout.Origin, OriginWeek(model));
        AppendResponsive(zpl, layout.Company, Company(model));
        AppendResponsive(zpl, layout.Location, model.LocationText);
        AppendResponsive(zpl, layout.Source, string.IsNullOrWhiteSpace(model.Customer) ? string.Empty : "CUSTOMER / DESTINATION > " + model.Customer);
        AppendResponsive(zpl, layout.Extra, model.AdditionalCustomerData);
    }

    private static void AppendResponsive(StringBuilder zpl, LabelTemplateTextRegion? region, string? value)
    {
        // Regions absent from the layout are skipped.
        if (region == null) return;
        // Each fitted line is written at its own bounds, with the line's own length passed as the
        // maximum length.
        foreach (var line in WalmartTextLayoutEngine.FitResponsive(region, value ?? string.Empty).Lines)
            Text(zpl, line.Bounds.X, line.Bounds.Y, line.Bounds.Height, line.FontWidth, line.Text, line.Text.Length);
    }
}
