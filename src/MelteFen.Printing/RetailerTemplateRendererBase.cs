/*
 * Produces a complete ZPL label for the retailer system templates from a LabelModel and the
 * subclass's layout. Render first checks the quantity, the barcode width and text overflow. It
 * then writes the header, the rule, the GS1-128 barcode, the origin box, the text fields, an
 * optional QR and UPC, the pack date and voice-pick blocks, and the print quantity. Subclasses
 * supply the id, key, layout and metadata, and may override AppendTextFields or the validation.
 */
using System.Globalization;
using System.Text;
using MelteFen.Application;
using MelteFen.Domain;

namespace MelteFen.Printing;

/// <summary>
/// ZPL for the system templates drawn from a <see cref="LabelTemplateLayout"/>: one command group per line, in the
/// regions and with the fitting that TemplateGeometryValidator and TemplateZplValidator check.
/// </summary>
public abstract class RetailerTemplateRendererBase : ILabelTemplateRenderer
{
    public abstract string TemplateId { get; }
    public abstract string RendererKey { get; }
    /// <summary>
    /// Fixed at "1" for every subclass and written into each label's ^FX comment.
    /// </summary>
    public string TemplateVersion => "1";
    public abstract LabelTemplateLayout Layout { get; }
    public abstract LabelTemplate Metadata { get; }

    public IList<ZplLayoutRegion> GetLayoutRegions() => Layout.GetMajorRegions();

    public string Render(LabelModel model, int quantity)
    {
        if (model == null) throw new ArgumentNullException(nameof(model));
        // Accepts 1 to 10000 inclusive: 0 and 10001 both throw.
        if (quantity <= 0 || quantity > 10000) throw new ArgumentOutOfRangeException(nameof(quantity));
        // Read once, so every region comes from one layout object even when the property builds a
        // new one on each call.
        var layout = Layout;
        var barcode = Gs1DataBuilder.Build(model.Gtin, model.PackDate, model.LotNumber);
        // Width is estimated from the lot number alone. The layout must have a Gs1Barcode region,
        // because this line dereferences it.
        if (Gs1BarcodeWidthEstimator.EstimateWidthDots(model.LotNumber) > layout.Gs1Barcode!.Width)
            throw new InvalidOperationException("The GS1-128 data is too wide for the " + Metadata.Name + " template at a 2-dot module width.");
        // Overflow is checked before any ZPL is built, so a field that is too long fails the whole
        // label.
        ValidateTemplateSpecificText(model);

        var zpl = new StringBuilder();
        // ^XA starts the format. ^PW and ^LL set width and length in dots, ^LH0,0 puts the origin
        // at the top left, ^PON prints in normal orientation, and ^FX is a comment naming the
        // template and version.
        zpl.AppendLine("^XA");
        zpl.AppendLine("^PW" + TemplateGeometryMetrics.LabelWidthDots);
        zpl.AppendLine("^LL" + TemplateGeometryMetrics.LabelHeightDots);
        zpl.AppendLine("^LH0,0");
        zpl.AppendLine("^PON");
        zpl.AppendLine("^FX TEMPLATE=" + TemplateId + " VERSION=" + TemplateVersion + "^FS");
        if (layout.TopRule != null) Box(zpl, layout.TopRule, true);
        // The vertical barcode region stays reserved space until its payload is proven.
        var gs1 = layout.Gs1Barcode;
        // Shifted 20 dots right of the region. ^BY2,3 sets a 2-dot module. ^BCN draws Code 128 in
        // mode D (UCC/EAN) with no interpretation line; the human-readable text is a separate
        // field.
        zpl.AppendLine("^FO" + (gs1.X + 20) + "," + gs1.Y + "^BY2,3," + gs1.Height + "^BCN," + gs1.Height + ",N,N,N,D^FD" + barcode.ZebraModeDFieldData + "^FS");
        if (layout.OriginBox != null) Box(zpl, layout.OriginBox, false);
        AppendTextFields(zpl, model, barcode, layout);

        // A null measurement leaves the QR out. ^BQN,2 is QR model 2, "LA," selects error
        // correction level L with automatic input, and the data is cleaned to at most 80
        // characters.
        var qr = TemplateGeometryMetrics.MeasureQr(layout.Qr, model.TwoDimensionalCodeData, layout.QrMagnification);
        if (qr != null)
            zpl.AppendLine("^BY2,3,1^FO" + qr.AnchorBounds.X + "," + qr.AnchorBounds.Y + "^BQN,2," + qr.Magnification + "^FDLA," + TemplateGeometryMetrics.CleanText(model.TwoDimensionalCodeData, 80) + "^FS");
        // Drawn only when the layout has a UPC region and the model has a value. The first 11
        // characters of the trimmed value are sent, and ^BU prints the interpretation line and
        // adds the check digit.
        if (layout.Upc != null && !string.IsNullOrWhiteSpace(model.Upc))
        {
            var upc = TemplateGeometryMetrics.MeasureUpc(layout.Upc, layout.UpcBarcodeHeight)!;
            zpl.AppendLine("^FO" + upc.AnchorBounds.X + "," + upc.AnchorBounds.Y + "^BY2,2," + layout.UpcBarcodeHeight + "^BUN," + layout.UpcBarcodeHeight + ",Y,N,Y^FD" + model.Upc.Trim().Substring(0, 11) + "^FS");
        }

        var date = layout.DateBlock!;
        // The caption sits 23 dots above the block, 10 dots in from its left edge.
        Text(zpl, date.X + 10, date.Y - 23, 20, 16, "PACK DATE", 9);
        if (layout.DateBoxVisible) Box(zpl, date, layout.DateFilled);
        // Vertical centering uses integer division: a block 60 dots high with a 40-dot font puts
        // the text 10 dots below the top. A font taller than the block clamps to 0. Without
        // centering the offset is a fixed 13 dots.
        var dateY = layout.DateTextVerticallyCentered ? date.Y + Math.Max(0, (date.Height - layout.DateFontHeight) / 2) : date.Y + 13;
        // Formatted with the layout's format in the invariant culture and upper-cased, then fitted
        // to 28 dots less than the block width, with at most 8 characters.
        var dateText = TemplateGeometryMetrics.FitText(0, dateY, layout.DateFontHeight, layout.DateFontWidth, date.Width - 28, model.PackDate.ToString(layout.DateFormat, CultureInfo.InvariantCulture).ToUpperInvariant(), 8);
        // Centered from the fitted width: a block 300 wide with text 200 wide starts at date.X +
        // 50.
        var dateX = layout.DateTextCentered ? date.X + (date.Width - dateText.Bounds.Width) / 2 : date.X + 14;
        // Reversed when the block is filled, so the text prints light on the dark fill.
        Text(zpl, dateX, dateY, layout.DateFontHeight, dateText.FontWidth, dateText.Text, 8, layout.DateFilled);

        var voice = layout.VoiceBlock!;
        // A blank voice-pick code prints as "N/A".
        var code = string.IsNullOrWhiteSpace(model.VoicePickCode) ? "N/A" : model.VoicePickCode.Trim();
        Box(zpl, voice, layout.VoiceFilled);
        if (layout.VoiceTitleVisible) Text(zpl, voice.X + 14, voice.Y + 5, 17, 13, "VOICE PICK", 10, layout.VoiceFilled);
        // Codes of more than two characters split: "1234" prints "12" on the left in the smaller
        // leading font and "34" on the right half. Shorter codes use the single-line branch.
        if (layout.SplitVoice && code.Length > 2)
        {
            // Block width less 32 dots of padding, halved: width 400 gives 184.
            var half = (voice.Width - 32) / 2;
            // Moved down by the difference in font height, so the smaller leading part lines up at
            // the bottom with the larger last part.
            var leadingY = voice.Y + layout.VoiceValueOffsetY + (layout.VoiceFontHeight - layout.VoiceLeadingFontHeight);
            // Up to 4 characters; the main font width is used when the layout sets no leading
            // width.
            var leading = TemplateGeometryMetrics.FitText(voice.X + 12, leadingY, layout.VoiceLeadingFontHeight, layout.VoiceLeadingFontWidth > 0 ? layout.VoiceLeadingFontWidth : layout.VoiceFontWidth, half, code.Substring(0, code.Length - 2), 4);
            var last = TemplateGeometryMetrics.FitText(voice.X + voice.Width / 2, voice.Y + layout.VoiceValueOffsetY, layout.VoiceFontHeight, layout.VoiceFontWidth, half, code.Substring(code.Length - 2), 2);
            Text(zpl, leading.Bounds.X, leading.Bounds.Y, leading.Bounds.Height, leading.FontWidth, leading.Text, 4, layout.VoiceFilled);
            Text(zpl, last.Bounds.X, last.Bounds.Y, last.Bounds.Height, last.FontWidth, last.Text, 2, layout.VoiceFilled);
        }
        else
        {
            // Inset 15 dots and 30 dots narrower than the block, with up to 6 characters.
            var value = TemplateGeometryMetrics.FitText(voice.X + 15, voice.Y + layout.VoiceValueOffsetY, layout.VoiceFontHeight, layout.VoiceFontWidth, voice.Width - 30, code, 6);
            Text(zpl, value.Bounds.X, value.Bounds.Y, value.Bounds.Height, value.FontWidth, value.Text, 6, layout.VoiceFilled);
        }

        // ^PQ prints the quantity with no pause, one replicate each and no pause override; ^XZ
        // ends the format.
        zpl.AppendLine("^PQ" + quantity + ",0,1,N");
        zpl.AppendLine("^XZ");
        return zpl.ToString();
    }

    /// <summary>Refuses any value that the template's regions cannot show in full.</summary>
    protected virtual void ValidateTemplateSpecificText(LabelModel model)
    {
        // All overflow messages are joined into one exception.
        var errors = new RetailerTemplateTextOverflowValidator().Validate(TemplateId, Layout, model);
        if (errors.Count > 0) throw new InvalidOperationException(string.Join(" ", errors));
    }

    protected virtual void AppendTextFields(StringBuilder zpl, LabelModel model, Gs1BarcodeData barcode, LabelTemplateLayout layout)
    {
        Fit(zpl, layout.HumanReadable, barcode.HumanReadableText, false);
        Fit(zpl, layout.Product, Product(model), false);
        Fit(zpl, layout.Pack, Pack(model), false);
        Fit(zpl, layout.Origin, OriginWeek(model), false);
        Fit(zpl, layout.Company, Company(model), false);
        Fit(zpl, layout.Location, model.LocationText, false);
        Fit(zpl, layout.Source, Source(model), false);
        // For the SystemTemplateIds.SamsClubPeldelin template the Extra region holds Customer;
        // every other template puts AdditionalCustomerData there.
        Fit(zpl, layout.Extra, string.Equals(TemplateId, SystemTemplateIds.SamsClubPeldelin, StringComparison.OrdinalIgnoreCase) ? model.Customer : model.AdditionalCustomerData, false);
    }

    /// <summary>
    /// Metadata is fixed at 203 dpi, version "1", software QA "Passed", UPC not required and voice
    /// pick supported; only the text, Active and SupportsQr vary.
    /// </summary>
    protected static LabelTemplate Template(string templateId, string name, string rendererKey, string description, string validationStatus, bool supportsQr) => new()
    {
        TemplateId = templateId, Name = name, RendererKey = rendererKey, TemplateVersion = "1", Description = description,
        Dpi = 203, WidthDots = TemplateGeometryMetrics.LabelWidthDots, HeightDots = TemplateGeometryMetrics.LabelHeightDots,
        Active = TemplateLaunchPolicy.IsAvailableForNewPrint(templateId), RequiresUpc = false, SupportsQr = supportsQr, SupportsVoicePick = true,
        ValidationStatus = validationStatus, SoftwareLayoutQaStatus = "Passed"
    };

    /// <summary>One line in its region: strict fitting (as the validators measure it) when the region has a minimum font width.</summary>
    protected static void Fit(StringBuilder zpl, LabelTemplateTextRegion? region, string? value, bool centered)
    {
        if (region == null) return;
        // Regions with a minimum font width use strict fitting, the same measure the validators
        // apply; others use plain fitting.
        var fit = region.MinimumFontWidth > 0
            ? TemplateGeometryMetrics.FitTextStrict(region.X, region.Y, region.FontHeight, region.PreferredFontWidth, region.MinimumFontWidth, region.Width, value, region.MaximumLength)
            : TemplateGeometryMetrics.FitText(region.X, region.Y, region.FontHeight, region.PreferredFontWidth, region.Width, value, region.MaximumLength);
        // Centering uses the fitted width: a region 400 wide with a fit 300 wide starts at X + 50.
        Text(zpl, centered ? region.X + (region.Width - fit.Bounds.Width) / 2 : region.X, region.Y, region.FontHeight, fit.FontWidth, fit.Text, fit.Text.Length);
    }

    protected static void Text(StringBuilder zpl, int x, int y, int fontHeight, int fontWidth, string text, int maximumLength, bool reverse = false)
    {
        var clean = TemplateGeometryMetrics.CleanText(text, maximumLength);
        // Text that is empty after cleaning emits nothing, so blank fields leave no empty ^FD
        // group.
        if (clean.Length == 0) return;
        // ^A0N selects scalable font 0, upright; ^FR reverses the field against what is printed
        // beneath it.
        zpl.AppendLine("^FO" + x + "," + y + "^A0N," + fontHeight + "," + fontWidth + (reverse ? "^FR" : string.Empty) + "^FD" + clean + "^FS");
    }

    private static void Box(StringBuilder zpl, ZplLayoutRegion region, bool filled) =>
        zpl.AppendLine("^FO" + region.X + "," + region.Y + "^GB" + region.Width + "," + region.Height + "," + (filled ? Math.Min(region.Width, region.Height) : 3) + ",B,0^FS");

    protected static string Product(LabelModel model) => TemplateGeometryMetrics.Join(model.Commodity, model.Variety, "/");

    protected static string Pack(LabelModel model) => TemplateGeometryMetrics.Join(model.PackSize, model.OrganicDesignation, " ");

    protected static string OriginWeek(LabelModel model)
    {
        // Origin "USA" with week "5" gives "PRODUCT OF USA WK:5"; with no origin the week still
        // prints, as " WK:5".
        var origin = string.IsNullOrWhiteSpace(model.CountryOfOrigin) ? string.Empty : "PRODUCT OF " + model.CountryOfOrigin;
        return string.IsNullOrWhiteSpace(model.PackWeek) ? origin : origin + " WK:" + model.PackWeek;
    }

    /// <summary>
    /// Company name, else grower/packer, else empty.
    /// </summary>
    protected static string Company(LabelModel model) => string.IsNullOrWhiteSpace(model.CompanyName) ? model.GrowerPacker ?? string.Empty : model.CompanyName;

    /// <summary>
    /// Explicit FirstSourceText wins; otherwise the customer is prefixed "FIRST SOURCE &gt; ", or
    /// the result is empty.
    /// </summary>
    protected static string Source(LabelModel model) =>
        !string.IsNullOrWhiteSpace(model.FirstSourceText) ? model.FirstSourceText : string.IsNullOrWhiteSpace(model.Customer) ? string.Empty : "FIRST SOURCE > " + model.Customer;
}
