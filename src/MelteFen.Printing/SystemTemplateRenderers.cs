/*
 * Produces ZPL for four retailer label templates on a 4x2 inch, 203 dpi label and supplies the
 * geometry they rely on. The renderer classes name a template, pick a layout from
 * SystemTemplateLayouts and describe it, leaving output to RetailerTemplateRendererBase; the
 * Walmart one also throws on any overflow diagnostic and draws three fields as wrapped lines from
 * WalmartTextLayoutEngine. TemplateGeometryMetrics cleans text to printable ASCII, sizes text, and
 * measures QR and UPC-A footprints and rectangle gaps in dots. TemplateReferenceLayoutValidator
 * collects layout-arrangement failures as messages, and the remaining classes carry fitted text,
 * footprints and results.
 */
using System.Drawing;
using System.Text;
using System.Text.RegularExpressions;
using MelteFen.Domain;

namespace MelteFen.Printing;

/// <summary>Walmart multi-template renderer. It renders the selected system layout rather than the generic fixed PELDELIN candidate.</summary>
public sealed class WalmartPeldelinZplRenderer : RetailerTemplateRendererBase
{
    /// <summary>
    /// TemplateReferenceLayoutValidator selects its Walmart column rules when it is given this
    /// identifier.
    /// </summary>
    public override string TemplateId => "walmart_peldelin";
    public override string RendererKey => "walmart-peldelin-4x2-203-v1";
    public override LabelTemplateLayout Layout => SystemTemplateLayouts.Walmart();
    public override LabelTemplate Metadata => Template(TemplateId, "Walmart PELDELIN", RendererKey, "Retailer-oriented template requiring final validation against current customer specifications.", "Retailer-specific validation required", true);

    /// <summary>
    /// Runs the retailer overflow validator against this template's layout and joins every
    /// diagnostic into one exception message, so a single failing field is enough to abort and all
    /// problems are reported at once.
    /// </summary>
    protected override void ValidateTemplateSpecificText(LabelModel model)
    {
        var overflowDiagnostics = new RetailerTemplateTextOverflowValidator().Validate(TemplateId, Layout, model);
        if (overflowDiagnostics.Count > 0)
            throw new InvalidOperationException(string.Join(" ", overflowDiagnostics));
    }

    /// <summary>
    /// Single-line fields go through the base Fit helper, while Company, Source and
    /// AdditionalCustomerData go through AppendWrapped so they may span several lines of their
    /// region. Every region is read from the layout argument.
    /// </summary>
    protected override void AppendTextFields(StringBuilder zpl, LabelModel model, Gs1BarcodeData barcode, LabelTemplateLayout layout)
    {
        Fit(zpl, layout.HumanReadable, barcode.HumanReadableText, false);
        Fit(zpl, layout.Product, RetailerTemplateRendererBase.Product(model), false);
        Fit(zpl, layout.Pack, Pack(model), false);
        Fit(zpl, layout.Origin, OriginWeek(model), false);
        AppendWrapped(zpl, layout.Company, Company(model));
        Fit(zpl, layout.Location, model.LocationText, false);
        AppendWrapped(zpl, layout.Source, Source(model));
        AppendWrapped(zpl, layout.Extra, model.AdditionalCustomerData);
    }

    /// <summary>
    /// Draws each line the layout engine produced at its own bounds and font width. When the engine
    /// reports overflow it returns no lines, so an overflowing value draws nothing here, and
    /// neither does an empty one.
    /// </summary>
    private static void AppendWrapped(StringBuilder zpl, LabelTemplateTextRegion region, string value)
    {
        var wrapped = WalmartTextLayoutEngine.Fit(region, value);
        foreach (var line in wrapped.Lines)
            Text(zpl, line.Bounds.X, line.Bounds.Y, region.FontHeight, line.FontWidth, line.Text, line.Text.Length);
    }
}

/// <summary>
/// Adds only identity, layout and metadata; all output comes from RetailerTemplateRendererBase
/// using the SamsClub layout.
/// </summary>
public sealed class SamsClubPeldelinZplRenderer : RetailerTemplateRendererBase
{
    public override string TemplateId => "sams_club_peldelin";
    public override string RendererKey => "sams-club-peldelin-4x2-203-v1";
    public override LabelTemplateLayout Layout => SystemTemplateLayouts.SamsClub();
    public override LabelTemplate Metadata => Template(TemplateId, "Sam's Club PELDELIN", RendererKey, "Original retailer-oriented PELDELIN layout; final customer specification validation is required.", "Retailer-specific validation required", true);
}

/// <summary>
/// Like the other Sam's Club renderers it relies entirely on the base class; the validator checks
/// its layout for a top rule, a boxed origin and no QR region.
/// </summary>
public sealed class SamsClub2023ZplRenderer : RetailerTemplateRendererBase
{
    public override string TemplateId => "sams_club_2023";
    public override string RendererKey => "sams-club-2023-4x2-203-v1";
    public override LabelTemplateLayout Layout => SystemTemplateLayouts.SamsClub2023();
    public override LabelTemplate Metadata => Template(TemplateId, "Sam's Club 2023", RendererKey, "Legacy/specific sparse retailer-layout variant pending current customer requirement verification.", "Legacy retailer-layout variant", false);
}

/// <summary>Deliberately distinct alternate PELDELIN-style layout with a larger QR box.</summary>
public sealed class SamsClubPeldelinV2ZplRenderer : RetailerTemplateRendererBase
{
    /// <summary>
    /// The validator requires this layout's QR region to be wider than the one from
    /// SystemTemplateLayouts.SamsClub().
    /// </summary>
    public override string TemplateId => "sams_club_peldelin_v2";
    public override string RendererKey => "sams-club-peldelin-v2-4x2-203-v1";
    public override LabelTemplateLayout Layout => SystemTemplateLayouts.SamsClubV2();
    public override LabelTemplate Metadata => Template(TemplateId, "Sam's Club PELDELIN v2", RendererKey, "Alternate retailer-oriented PELDELIN layout requiring final customer specification validation.", "Retailer-specific validation required", true);
}

/// <summary>Resolved candidate text, measured advance width, and verified bounding box.</summary>
public sealed class FittedTemplateText
{
    /// <summary>
    /// Text is what gets printed; OriginalText keeps the full cleaned input when FitTextStrict
    /// truncates, while the other fitters set both to the same string.
    /// </summary>
    public string Text { get; set; }
    public int FontWidth { get; set; }
    /// <summary>
    /// Bounds width is FontWidth times the character count, which assumes every character advances
    /// by the same width.
    /// </summary>
    public Rectangle Bounds { get; set; }
    public bool Overflow { get; set; }
    public string OriginalText { get; set; }
}

/// <summary>Wrapped text without overlap between successive lines.</summary>
public sealed class WrappedTemplateText
{
    /// <summary>
    /// Lines stays empty whenever Overflow is set or the input cleans to an empty string, because
    /// both layout-engine methods return before adding lines in those cases.
    /// </summary>
    public IList<FittedTemplateText> Lines { get; private set; }
    public string OriginalText { get; set; }
    public bool Overflow { get; set; }
    public WrappedTemplateText() { Lines = new List<FittedTemplateText>(); }
}

/// <summary>
/// Deterministic fitting for ordinary Zebra proportional fonts. Width per character is preferred;
/// if that width overflows, a smaller width is selected so no fitted string exceeds its region.
/// </summary>
public static class WalmartTextLayoutEngine
{
    /// <summary>
    /// Tries font widths from PreferredFontWidth down to MinimumFontWidth and returns the first
    /// width at which Wrap can place the whole text within the number of lines the region height
    /// allows. For a region 200 dots wide and 60 high with FontHeight 20 and preferred width 10,
    /// there are 3 lines of 20 characters each, so a 45-character text fits at width 10 if its
    /// spaces allow.
    /// </summary>
    public static WrappedTemplateText Fit(LabelTemplateTextRegion region, string value)
    {
        if (region is null) throw new ArgumentNullException(nameof(region));
        // Cleaning strips non-printable and ZPL-prefix characters without a length limit, then
        // Normalize collapses whitespace runs, so MaximumLength is checked against the text as it
        // will print.
        var text = Normalize(TemplateGeometryMetrics.CleanText(value, int.MaxValue));
        var result = new WrappedTemplateText { OriginalText = text };
        if (text.Length == 0) return result;
        // Over-long text is rejected before any width is tried, and no lines are returned.
        if (text.Length > region.MaximumLength) { result.Overflow = true; return result; }
        // Number of whole text lines that fit vertically, at least one; the inner Math.Max also
        // keeps a zero FontHeight from dividing by zero.
        var lines = Math.Max(1, region.Height / Math.Max(1, region.FontHeight));
        for (var width = region.PreferredFontWidth; width >= region.MinimumFontWidth; width--)
        {
            // Characters per line assume a fixed advance of width dots, with at least one so Wrap
            // always makes progress.
            var capacity = Math.Max(1, region.Width / width);
            var chunks = Wrap(text, capacity, lines);
            if (chunks is null) continue;
            // Line spacing spreads the lines over the region height: Height 50 with FontHeight 20
            // gives 2 lines at a 25-dot pitch, while a single line uses FontHeight.
            var pitch = lines == 1 ? region.FontHeight : Math.Max(region.FontHeight, region.Height / lines);
            for (var i = 0; i < chunks.Count; i++)
            {
                var chunk = chunks[i];
                result.Lines.Add(new FittedTemplateText
                {
                    Text = chunk,
                    OriginalText = chunk,
                    FontWidth = width,
                    Bounds = new Rectangle(region.X, region.Y + i * pitch, width * chunk.Length, region.FontHeight)
                });
            }
            // Returns at the largest width that fits, and every line shares that width.
            return result;
        }
        // No width in the range fit the text within the allowed lines.
        result.Overflow = true;
        return result;
    }

    /// <summary>
    /// When a customer variable field is intentionally long, try a single line at a selectable font width first,
    /// then split it over two half-height lines.
    /// </summary>
    public static WrappedTemplateText FitResponsive(LabelTemplateTextRegion region, string value)
    {
        if (region is null) throw new ArgumentNullException(nameof(region));
        var text = Normalize(TemplateGeometryMetrics.CleanText(value, int.MaxValue));
        var result = new WrappedTemplateText { OriginalText = text };
        if (text.Length == 0) return result;
        if (text.Length > region.MaximumLength) { result.Overflow = true; return result; }
        for (var width = region.PreferredFontWidth; width >= region.MinimumFontWidth; width--)
        {
            // Example: 25 characters in a 200-dot region fit at width 8 (200 dots) but not at 9
            // (225), so the loop returns at width 8 when 8 lies in the range.
            if (text.Length * width <= region.Width)
            {
                result.Lines.Add(new FittedTemplateText
                {
                    Text = text,
                    OriginalText = text,
                    FontWidth = width,
                    Bounds = new Rectangle(region.X, region.Y, width * text.Length, region.FontHeight)
                });
                return result;
            }
        }

        var lineHeight = region.Height / 2;
        // Each of the two lines needs at least 16 dots, so a region under 32 dots high overflows
        // without trying any width.
        if (lineHeight < 16) { result.Overflow = true; return result; }
        for (var width = region.PreferredFontWidth; width >= region.MinimumFontWidth; width--)
        {
            var capacity = Math.Max(1, region.Width / width);
            var chunks = Wrap(text, capacity, 2);
            if (chunks is null) continue;
            for (var i = 0; i < chunks.Count; i++)
            {
                var chunk = chunks[i];
                // Each line box is lineHeight tall rather than FontHeight, and starts lineHeight
                // below the previous one.
                result.Lines.Add(new FittedTemplateText
                {
                    Text = chunk,
                    OriginalText = chunk,
                    FontWidth = width,
                    Bounds = new Rectangle(region.X, region.Y + i * lineHeight, width * chunk.Length, lineHeight)
                });
            }
            return result;
        }
        result.Overflow = true;
        return result;
    }

    /// <summary>
    /// Greedy word wrap into at most maximumLines chunks of at most capacity characters, or null
    /// when text remains after the last allowed line. Example with capacity 10: "ALPHA BRAVO
    /// CHARLIE" breaks at the space at index 5 into "ALPHA", then "BRAVO", then "CHARLIE"; with
    /// maximumLines 2, "CHARLIE" is left over and the result is null.
    /// </summary>
    private static IList<string>? Wrap(string text, int capacity, int maximumLines)
    {
        if (text.Length <= capacity) return new List<string> { text };
        var chunks = new List<string>();
        var remaining = text;
        while (remaining.Length > 0 && chunks.Count < maximumLines)
        {
            if (remaining.Length <= capacity) { chunks.Add(remaining); remaining = string.Empty; break; }
            var split = remaining.LastIndexOf(' ', capacity);
            // No space (-1) or a space at index 0 would give no progress, so both fall back to
            // cutting exactly capacity characters, splitting mid-word.
            if (split <= 0) split = capacity;
            chunks.Add(remaining[..split].TrimEnd());
            remaining = remaining[split..].TrimStart();
        }
        // Null tells the callers to try the next narrower font width.
        return remaining.Length == 0 ? chunks : null;
    }

    /// <summary>
    /// Blank input becomes empty; otherwise the text is trimmed and each run of whitespace becomes
    /// a single space.
    /// </summary>
    private static string Normalize(string value) => string.IsNullOrWhiteSpace(value) ? string.Empty : Regex.Replace(value.Trim(), @"\s+", " ");
}

/// <summary>Measured dot bounds for a rendered QR code, including its quiet zone.</summary>
public sealed class QrTemplateFootprint
{
    public int Version { get; set; }
    public int ModuleCount { get; set; }
    public int Magnification { get; set; }
    public int QuietZoneDots { get; set; }
    /// <summary>
    /// Vertical distance from AnchorBounds down to the symbol's top edge; MeasureQr copies
    /// QrFieldOriginVerticalOffsetDots here.
    /// </summary>
    public int FieldOriginVerticalOffsetDots { get; set; }
    /// <summary>One-dot barcode allocation anchor at the exact ^FO origin.</summary>
    public Rectangle AnchorBounds { get; set; }
    /// <summary>
    /// MeasureQr sets QuietZoneBounds and TotalBounds to the same rectangle: the symbol plus four
    /// quiet modules on every side.
    /// </summary>
    public Rectangle QuietZoneBounds { get; set; }
    public Rectangle SymbolBounds { get; set; }
    public Rectangle TotalBounds { get; set; }
}

/// <summary>Measured dot bounds for a rendered UPC-A symbol. Data bars exclude the guard extension.</summary>
public sealed class UpcTemplateFootprint
{
    public int ModuleWidthDots { get; set; }
    public int EncodedModuleCount { get; set; }
    public int QuietZoneModulesPerSide { get; set; }
    public int GuardExtensionDots { get; set; }
    /// <summary>One-dot barcode allocation anchor, distinct from the visible leading quiet zone.</summary>
    public Rectangle AnchorBounds { get; set; }
    /// <summary>
    /// Spans the 95 encoded modules only, starting after the left quiet zone; GuardBarsBounds is
    /// the same rectangle extended downward by GuardExtensionDots.
    /// </summary>
    public Rectangle DataBarsBounds { get; set; }
    /// <summary>UPC-A data bars plus the five-module guard extension.</summary>
    public Rectangle GuardBarsBounds { get; set; }
    public Rectangle QuietZoneBounds { get; set; }
    /// <summary>
    /// Starts at the bottom of the data bars and spans the full width including both quiet zones,
    /// so it overlaps the area of the guard extension.
    /// </summary>
    public Rectangle HumanReadableBounds { get; set; }
    public Rectangle TotalBounds { get; set; }
}

/// <summary>Required and measured edge-to-edge clearance between two rendered elements.</summary>
public sealed class TemplateClearanceMeasurement
{
    public string Name { get; set; }
    public string FirstElement { get; set; }
    public string SecondElement { get; set; }
    public int ActualDots { get; set; }
    public int RequiredDots { get; set; }
    /// <summary>
    /// A gap exactly equal to the requirement passes.
    /// </summary>
    public bool Passed => ActualDots >= RequiredDots;
}

/// <summary>One drawable object in rendered coordinates. Allocation and envelope metadata prevent false overlap errors.</summary>
public sealed class TemplateRenderedElement
{
    public string Name { get; set; }
    public string Kind { get; set; }
    public Rectangle Bounds { get; set; }
    public Rectangle? Allocation { get; set; }
    public string? ParentName { get; set; }
    public bool CollisionEnvelope { get; set; }
}

public sealed class TemplateGeometryValidationResult
{
    public string TemplateId { get; set; }
    /// <summary>
    /// The three lists are created in the constructor and cannot be replaced, only filled.
    /// </summary>
    public IList<TemplateRenderedElement> Elements { get; }
    public IList<TemplateClearanceMeasurement> Clearances { get; }
    public IList<string> Failures { get; }
    /// <summary>
    /// Passed is derived on each read from Failures, so adding one failure message is enough to
    /// fail the result.
    /// </summary>
    public bool Passed => Failures.Count == 0;
    public TemplateGeometryValidationResult()
    {
        Elements = new List<TemplateRenderedElement>();
        Clearances = new List<TemplateClearanceMeasurement>();
        Failures = new List<string>();
    }
}

public sealed class TemplateZplValidationResult
{
    public string TemplateId { get; set; }
    public IList<string> Failures { get; }
    public bool Passed => Failures.Count == 0;
    public TemplateZplValidationResult() => Failures = new List<string>();
}

public sealed class TemplateReferenceLayoutValidationResult
{
    public string TemplateId { get; set; }
    public IList<string> Failures { get; }
    public bool Passed => Failures.Count == 0;
    public TemplateReferenceLayoutValidationResult() => Failures = new List<string>();
}

public sealed class TemplateReferenceLayoutValidator
{
    /// <summary>
    /// Applies shared checks to every template except standard_peldelin, which gets an empty,
    /// passing result, then one rule set picked by case-insensitive template id. Failures
    /// accumulate through Require, so a single call reports every rule that broke; ids without
    /// their own branch get only the shared checks.
    /// </summary>
    public TemplateReferenceLayoutValidationResult Validate(string templateId, LabelTemplateLayout layout)
    {
        if (layout is null) throw new ArgumentNullException(nameof(layout));
        var result = new TemplateReferenceLayoutValidationResult { TemplateId = templateId };
        if (string.Equals(templateId, "standard_peldelin", StringComparison.OrdinalIgnoreCase)) return result;

        // Shared structure checks record a failure and carry on, so later checks still run.
        Require(result, layout.Gs1Barcode is not null && layout.HumanReadable is not null, "Reference structure requires upper GS1 bars and human-readable data.");
        Require(result,
            layout.Product is not null && layout.Pack is not null && layout.DateBlock is not null && layout.VoiceBlock is not null,
            "Reference structure requires product, pack, date, and voice regions.");

        // Carton / Pallet custom structure ---------------------------
        var isCartonPallet = string.Equals(templateId, "carton_pallet", StringComparison.OrdinalIgnoreCase);
        // The voice-fill rule is inverted by template: carton_pallet must have a filled voice
        // field, and every other id that reaches here must not.
        Require(result, isCartonPallet ? layout.VoiceFilled : !layout.VoiceFilled, isCartonPallet ? "Carton / Pallet requires the commercial-reference filled split voice-pick field." : "Physical-reference retailer layouts require open white voice-pick fields.");
        if (isCartonPallet)
        {
            // The upper-right QR cell must register distinctly right of the product column.
            Require(result, layout.Qr is not null && layout.Qr.X > layout.Product!.X + layout.Product.Width, "Carton / Pallet QR must remain in the upper-right beyond the product column.");
            // UPC-A sits in the lower-left/center beneath the source stack.
            Require(result, layout.Qr is not null && layout.Qr.Y < layout.DateBlock!.Y, "Carton / Pallet QR must remain above Pack Date.");
            // Beneath means the UPC top lies below the bottom edge of the source region, and the
            // UPC starts left of the date block's X.
            Require(result, layout.Upc is not null && layout.Upc.X < layout.DateBlock.X && layout.Upc.Y > layout.Source!.Y + layout.Source.Height, "Carton / Pallet UPC must remain lower-left/center beneath the source stack.");
            // Builds the Walmart layout to compare product font heights; the Carton / Pallet value
            // must be strictly greater.
            Require(result, layout.Product.FontHeight > SystemTemplateLayouts.Walmart().Product.FontHeight, "Carton / Pallet product typography must remain stronger than Walmart.");
            // Carton / Pallet does not include the vertical barcode column.
            Require(result, layout.VerticalBarcode is null, "Carton / Pallet must not invent a left vertical barcode.");
            Require(result, layout.DateBoxVisible && !layout.DateFilled, "Carton / Pallet Pack Date must be an outlined white block.");
            // Returns here so none of the retailer branches below apply to carton_pallet.
            return result;
        }

        // Retailer reference assertions -------------------------------------
        if (string.Equals(templateId, "walmart_peldelin", StringComparison.OrdinalIgnoreCase))
        {
            // Right edge of the left column, taken as the farther of the Pack and Extra regions;
            // the QR must start beyond it.
            var extraRight = Math.Max(layout.Pack!.X + layout.Pack.Width, layout.Extra!.X + layout.Extra.Width);
            Require(result,
                layout.Qr is not null && layout.Upc is not null && layout.Qr.X > extraRight && !(layout.Upc.X < layout.Extra.X + layout.Extra.Width),
                "Walmart must preserve distinct left and center columns below the product heading.");
            // The date block must start at least QrToDateVoiceClearanceDots (16) right of the UPC
            // region's right edge; !(a < b) reads as a >= b.
            Require(result, layout.Upc is not null && !(layout.DateBlock!.X < layout.Upc.X + layout.Upc.Width + TemplateGeometryMetrics.QrToDateVoiceClearanceDots), "Walmart must preserve distinct center and right columns.");
            // The UPC top edge must be at or below the QR bottom edge, so touching is allowed.
            Require(result, layout.Qr is not null && layout.Upc is not null && !(layout.Upc.Y < layout.Qr.Y + layout.Qr.Height), "Walmart UPC must remain vertically below its QR.");
            // Centres must lie within 40 dots horizontally: a QR at X 300, width 100 (centre 350)
            // and a UPC at X 280, width 150 (centre 355) differ by 5 and pass.
            Require(result, layout.Qr is not null && layout.Upc is not null && Math.Abs(CenterX(layout.Qr) - CenterX(layout.Upc)) <= 40, "Walmart QR and UPC must remain centered in the middle column.");
            // Reference metadata: physical-reference retailer templates reserve the left vertical-barcode column.
            Require(result, layout.VerticalBarcode is not null, "Walmart must reserve the physical-reference left vertical-barcode region until its payload is proven.");
            Require(result, layout.DateBoxVisible && !layout.DateFilled, "Walmart Pack Date must remain an outlined white block.");
        }
        else if (string.Equals(templateId, "sams_club_peldelin", StringComparison.OrdinalIgnoreCase))
        {
            // Builds the Walmart layout so the Sam's Club composition can be compared against it.
            var walmart = SystemTemplateLayouts.Walmart();
            Require(result, layout.Qr is not null && layout.Upc is not null && !(layout.Upc.Y < layout.Qr.Y + layout.Qr.Height), "Sam's Club PELDELIN UPC must remain below its center QR.");
            Require(result, layout.DateBoxVisible && !layout.DateFilled, "Sam's Club PELDELIN Pack Date must remain an outlined white block.");
            Require(result, layout.DateBlock!.X >= layout.Upc!.X + layout.Upc.Width + TemplateGeometryMetrics.QrToDateVoiceClearanceDots, "Sam's Club PELDELIN center symbols must remain isolated from the right blocks.");
            // Passes when at least one of QR X, date block X or voice block width differs from
            // Walmart; only a match on all three fails.
            Require(result,
                layout.Qr!.X != walmart.Qr.X || layout.DateBlock.X != walmart.DateBlock.X || layout.VoiceBlock!.Width != walmart.VoiceBlock.Width,
                "Sam's Club PELDELIN composition must remain distinct from Walmart.");
            // Reference metadata: physical-reference retailer templates reserve the left vertical-barcode column.
            Require(result, layout.VerticalBarcode is not null, "Sam's Club PELDELIN must reserve the physical-reference left vertical-barcode region until its payload is proven.");
        }
        else if (string.Equals(templateId, "sams_club_2023", StringComparison.OrdinalIgnoreCase))
        {
            Require(result, layout.TopRule is not null, "Sam's Club 2023 requires its top rule.");
            Require(result, layout.Qr is null, "Sam's Club 2023 must not contain a QR region.");
            Require(result, layout.OriginBox is not null && layout.Upc is not null && layout.Upc.Y > layout.OriginBox.Y, "Sam's Club 2023 requires a boxed origin and lower-center UPC.");
            // Both flags must be false: the date has neither a box nor a fill.
            Require(result, !layout.DateBoxVisible && !layout.DateFilled, "Sam's Club 2023 Pack Date must remain unboxed black text.");
            Require(result, layout.VerticalBarcode is null, "Sam's Club 2023 must not contain a left vertical barcode.");
        }
        else if (string.Equals(templateId, "sams_club_peldelin_v2", StringComparison.OrdinalIgnoreCase))
        {
            var original = SystemTemplateLayouts.SamsClub();
            Require(result, layout.Qr is not null && layout.Upc is not null && !(layout.Upc.Y < layout.Qr.Y + layout.Qr.Height), "Sam's Club PELDELIN v2 UPC must remain below its center QR.");
            // The QR region must be strictly wider than the original Sam's Club one.
            Require(result, layout.Qr!.Width > original.Qr.Width, "Sam's Club PELDELIN v2 QR region must remain larger than the first Sam's Club PELDELIN layout.");
            Require(result, layout.DateBoxVisible && !layout.DateFilled, "Sam's Club PELDELIN v2 Pack Date must remain an outlined white block.");
            // Reference metadata: physical-reference retailer templates reserve the left vertical-barcode column.
            Require(result, layout.VerticalBarcode is not null, "Sam's Club PELDELIN v2 must reserve the physical-reference left vertical-barcode region until its payload is proven.");
        }
        return result;
    }

    /// <summary>
    /// Integer midpoint; odd widths round down.
    /// </summary>
    private static int CenterX(ZplLayoutRegion region) => region.X + region.Width / 2;

    /// <summary>
    /// Failures are appended in call order, so the list order follows the checks above.
    /// </summary>
    private static void Require(TemplateReferenceLayoutValidationResult result, bool condition, string failure)
    {
        if (!condition) result.Failures.Add(failure);
    }
}

/// <summary>
/// Dot-based constants and static measuring helpers that keep no state, so renderers and validators
/// can call them in any order.
/// </summary>
public static class TemplateGeometryMetrics
{
    /// <summary>
    /// 812 by 406 dots is 4 by 2 inches at 203 dots per inch, matching the 4x2-203 renderer keys.
    /// </summary>
    public const int LabelWidthDots = 812;
    public const int LabelHeightDots = 406;
    /// <summary>
    /// SafeBounds insets every edge by this amount, giving 15, 15, 782 by 376.
    /// </summary>
    public const int SafeInsetDots = 15;
    /// <summary>Renderer-controlled ^FO offset; keeps allocation anchors distinct from visible quiet-zone content.</summary>
    public const int QrFieldOriginVerticalOffsetDots = 1;
    /// <summary>QR quiet zone must clear UPC’s five-module guard extensions.</summary>
    public const int QrToUpcClearanceDots = 16;
    /// <summary>
    /// Date and voice blocks reuse the QR-to-UPC clearance of 16 dots.
    /// </summary>
    public const int QrToDateVoiceClearanceDots = QrToUpcClearanceDots;
    public const int QrToTextClearanceDots = 10;
    public const int UpcToFooterClearanceDots = 10;
    public const int UpcToTextClearanceDots = 10;
    /// <summary>
    /// At two dots per module the UPC guard extension is 10 dots and each quiet zone is 18 dots.
    /// </summary>
    public const int UpcModuleWidthDots = 2;
    /// <summary>UPC-A encodes 95 data modules with nine quiet modules on each side.</summary>
    public const int UpcEncodedModules = 95;
    public const int UpcQuietZoneModulesPerSide = 9;
    public const int UpcGuardExtensionModules = 5;
    public const int UpcHumanReadableHeightDots = 9;
    /// <summary>Minimum four-module QR Code Model 2 quiet zone per ISO/IEC 18004.</summary>
    public const int QrQuietZoneModules = 4;
    /// <summary>
    /// The 45 characters that QR alphanumeric mode can encode; any other character ends an
    /// alphanumeric segment.
    /// </summary>
    private const string QrAlphanumericCharacters = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ $%*+-./:";

    /// <summary>Data codewords at QR ECC level L for versions 1 through 10.</summary>
    private static readonly int[] QrDataCodewordsL = { 0, 19, 34, 55, 80, 108, 136, 156, 194, 232, 274 };

    public static Rectangle SafeBounds => new Rectangle(SafeInsetDots, SafeInsetDots, LabelWidthDots - SafeInsetDots * 2, LabelHeightDots - SafeInsetDots * 2);

    /// <summary>
    /// Visual dashed boundary stroke bounds. Rectangle.Inflate must not be used for this, and the
    /// boundary is deliberately artwork only, not barcode/QR allocation geometry.
    /// </summary>
    public static Rectangle PreviewSafeBoundaryStrokeBounds
    {
        // Width and height shrink by one so the right and bottom stroke edges land on the last dot
        // inside SafeBounds, giving 15, 15, 781 by 375.
        get { var b = SafeBounds; return new Rectangle(b.X, b.Y, b.Width - 1, b.Height - 1); }
    }

    /// <summary>
    /// Trims, then keeps only printable ASCII from space to tilde, dropping ^, ~ and backslash; ^
    /// and ~ begin ZPL commands. Non-ASCII letters are removed, so "Café" becomes "Caf", and the
    /// result is cut to maximumLength.
    /// </summary>
    public static string CleanText(string? value, int maximumLength = int.MaxValue)
    {
        // Null, empty and whitespace-only input all give an empty string.
        if (string.IsNullOrWhiteSpace(value)) return string.Empty;
        var sb = new StringBuilder();
        var text = value.Trim();
        for (var i = 0; i < text.Length; i++)
        {
            var c = text[i];
            if (c >= 32 && c <= 126 && c != '^' && c != '~' && c != '\\') sb.Append(c);
        }
        return sb.Length <= maximumLength ? sb.ToString() : sb.ToString(0, maximumLength);
    }

    /// <summary>
    /// Picks one font width for the whole string, never below 8, and truncates to what fits. With
    /// maximumWidth 200, preferredWidth 12 and 30 characters, 200/30 is 6, raised to 8; 200/8
    /// allows 25 characters, so the last five are dropped without setting Overflow, and
    /// OriginalText holds the truncated text.
    /// </summary>
    public static FittedTemplateText FitText(int x, int y, int height, int preferredWidth, int maximumWidth, string? value, int maximumLength)
    {
        var text = CleanText(value, maximumLength);
        if (text.Length == 0) return new FittedTemplateText { Text = string.Empty, OriginalText = string.Empty, FontWidth = 0, Bounds = Rectangle.Empty };
        var width = Math.Min(preferredWidth, Math.Max(8, maximumWidth / text.Length));
        var allowed = Math.Max(1, maximumWidth / width);
        if (text.Length > allowed) text = text.Substring(0, allowed);
        return new FittedTemplateText { Text = text, OriginalText = text, FontWidth = width, Bounds = new Rectangle(x, y, width * text.Length, height) };
    }

    /// <summary>
    /// Chooses the width as FitText does but with a caller-given floor, and it records the cut: the
    /// allowed length is capped by both maximumLength and maximumWidth/width, Overflow is set when
    /// the cleaned text is longer, and OriginalText keeps the full string. Example: 12 characters,
    /// maximumWidth 100, preferred 10, minimum 6 gives 100/12 = 8, so width 8, 12 allowed, no
    /// overflow.
    /// </summary>
    public static FittedTemplateText FitTextStrict(int x, int y, int height, int preferredWidth, int minimumWidth, int maximumWidth, string? value, int maximumLength)
    {
        var full = CleanText(value, int.MaxValue);
        if (full.Length == 0) return new FittedTemplateText { Text = string.Empty, OriginalText = string.Empty, FontWidth = 0, Bounds = Rectangle.Empty };
        var width = Math.Min(preferredWidth, Math.Max(minimumWidth, maximumWidth / full.Length));
        var allowed = Math.Min(maximumLength, Math.Max(1, maximumWidth / width));
        var overflow = full.Length > allowed;
        var text = overflow ? full.Substring(0, allowed) : full;
        return new FittedTemplateText { Text = text, OriginalText = full, FontWidth = width, Overflow = overflow, Bounds = new Rectangle(x, y, width * text.Length, height) };
    }

    /// <summary>
    /// Approximates printed width by summing per-character factors (0.35 for a space, 0.42 narrow,
    /// 0.92 wide, 0.66 otherwise), multiplying by nominalWidth and rounding up: "MI 1" at 10 dots
    /// is 2.11 units, 21.1, returned as 22.
    /// </summary>
    public static int EstimateZebraFontZeroWidth(string? value, int nominalWidth)
    {
        if (string.IsNullOrEmpty(value)) return 0;
        double units = 0;
        foreach (var character in value)
        {
            if (character == ' ') units += 0.35;
            else if (character == 'I' || character == '1' || character == 'i' || character == 'l') units += 0.42;
            else if (character == 'M' || character == 'W' || character == 'm' || character == 'w') units += 0.92;
            else units += 0.66;
        }
        return (int)Math.Ceiling(units * nominalWidth);
    }

    /// <summary>
    /// Returns null for a missing allocation or a blank payload. Otherwise it caps the cleaned
    /// payload at 80 characters, finds the smallest level-L version, and centres the modules plus
    /// quiet zone at the largest magnification up to preferredMagnification, throwing below 3 dots.
    /// Version 2 gives 25 modules plus 8 quiet modules, 33 in all; a 150-dot square allows
    /// magnification 4, a 132-dot total, and 9 dots of margin on each side.
    /// </summary>
    public static QrTemplateFootprint? MeasureQr(ZplLayoutRegion? allocation, string? payload, int preferredMagnification)
    {
        if (allocation is null || string.IsNullOrWhiteSpace(payload)) return null;
        var clean = CleanText(payload, 80);
        var version = SelectQrVersion(clean);
        // Each QR version adds four modules per side to the 21 of version 1.
        var modules = 21 + (version - 1) * 4;
        var totalModules = modules + QrQuietZoneModules * 2;
        // Whole dots per module, limited by the shorter side of the allocation.
        var maxMagnification = Math.Min(allocation.Width / totalModules, allocation.Height / totalModules);
        var magnification = Math.Min(preferredMagnification, maxMagnification);
        if (magnification < 3) throw new InvalidOperationException("QR allocation cannot preserve a practical minimum 3-dot module and four-module quiet zone.");
        var total = totalModules * magnification;
        var quiet = QrQuietZoneModules * magnification;
        // Integer centring: an odd leftover dot goes to the right or bottom.
        var x = allocation.X + (allocation.Width - total) / 2;
        var y = allocation.Y + (allocation.Height - total) / 2;
        var totalBounds = new Rectangle(x, y, total, total);
        var symbolBounds = new Rectangle(x + quiet, y + quiet, modules * magnification, modules * magnification);
        // The anchor is one dot at the symbol's top-left corner, moved up by
        // QrFieldOriginVerticalOffsetDots so it lies above the first module row.
        return new QrTemplateFootprint { Version = version, ModuleCount = modules, Magnification = magnification, QuietZoneDots = quiet, FieldOriginVerticalOffsetDots = QrFieldOriginVerticalOffsetDots, AnchorBounds = new Rectangle(symbolBounds.X, symbolBounds.Y - QrFieldOriginVerticalOffsetDots, 1, 1), QuietZoneBounds = totalBounds, SymbolBounds = symbolBounds, TotalBounds = totalBounds };
    }

    /// <summary>
    /// Uses 2-dot modules and a 9-dot human-readable band.
    /// </summary>
    public static UpcTemplateFootprint? MeasureUpc(ZplLayoutRegion? allocation, int barHeight) => MeasureUpc(allocation, barHeight, UpcModuleWidthDots, UpcHumanReadableHeightDots);

    /// <summary>
    /// Centres the full symbol, quiet zones included, in the allocation. With 2-dot modules the
    /// quiet zones are 18 dots each and the data 190, for a total width of 226; the 10-dot guard
    /// extension exceeds the 9-dot text band, so the total height is barHeight plus 10.
    /// </summary>
    public static UpcTemplateFootprint? MeasureUpc(ZplLayoutRegion? allocation, int barHeight, int moduleWidthDots, int humanReadableHeightDots)
    {
        // A missing allocation yields null, whereas invalid sizes throw.
        if (allocation is null) return null;
        if (moduleWidthDots <= 0) throw new ArgumentOutOfRangeException(nameof(moduleWidthDots));
        if (barHeight <= 0) throw new ArgumentOutOfRangeException(nameof(barHeight));
        if (humanReadableHeightDots < 0) throw new ArgumentOutOfRangeException(nameof(humanReadableHeightDots));
        // UPC-A containment must include the mandatory 9-module left and right quiet zones. The guard bars
        // extend five modules below the data bars.
        var quiet = UpcQuietZoneModulesPerSide * moduleWidthDots;
        var dataWidth = UpcEncodedModules * moduleWidthDots;
        var totalWidth = dataWidth + quiet * 2;
        var guardExtension = UpcGuardExtensionModules * moduleWidthDots;
        var totalHeight = Math.Max(barHeight + guardExtension, barHeight + humanReadableHeightDots);
        var x = allocation.X + (allocation.Width - totalWidth) / 2;
        var y = allocation.Y + (allocation.Height - totalHeight) / 2;
        var dataBars = new Rectangle(x + quiet, y, dataWidth, barHeight);
        var guardBars = new Rectangle(dataBars.X, dataBars.Y, dataBars.Width, barHeight + guardExtension);
        // Only a one-dot field-origin anchor is exempted from edge clearance; deliberate content cannot shortcut it.
        var anchor = new Rectangle(dataBars.X, dataBars.Y, 1, 1);
        // The human-readable band runs the full width, quiet zones included, and starts where the
        // data bars end.
        var human = new Rectangle(x, dataBars.Bottom, totalWidth, humanReadableHeightDots);
        // QuietZoneBounds and TotalBounds are the same rectangle.
        return new UpcTemplateFootprint { ModuleWidthDots = moduleWidthDots, EncodedModuleCount = UpcEncodedModules, QuietZoneModulesPerSide = UpcQuietZoneModulesPerSide, GuardExtensionDots = guardExtension, AnchorBounds = anchor, DataBarsBounds = dataBars, GuardBarsBounds = guardBars, QuietZoneBounds = new Rectangle(x, y, totalWidth, totalHeight), HumanReadableBounds = human, TotalBounds = new Rectangle(x, y, totalWidth, totalHeight) };
    }

    /// <summary>Back-compatible data-bar accessor; protected-space assertions must use the richer UPC footprint.</summary>
    public static Rectangle MeasureUpcBars(ZplLayoutRegion? allocation, int barHeight) => MeasureUpc(allocation, barHeight)!.DataBarsBounds;

    /// <summary>Back-compatible human-readable accessor.</summary>
    public static Rectangle MeasureUpcHumanReadable(ZplLayoutRegion? allocation, int barHeight) => MeasureUpc(allocation, barHeight)!.HumanReadableBounds;

    /// <summary>
    /// Edge-to-edge rectangular clearance. Overlap and touching are both zero; the measurement,
    /// not object centres or allocations, is what is asserted.
    /// </summary>
    public static int RectangleClearance(Rectangle first, Rectangle second)
    {
        var dx = Math.Max(0, Math.Max(second.Left - first.Right, first.Left - second.Right));
        var dy = Math.Max(0, Math.Max(second.Top - first.Bottom, first.Top - second.Bottom));
        if (dx == 0) return dy;
        if (dy == 0) return dx;
        return (int)Math.Floor(Math.Sqrt((double)dx * dx + (double)dy * dy));
    }

    /// <summary>Selects ZXing's smallest symbol version at error-correction level L for this bounded alphanumeric payload.</summary>
    private static int SelectQrVersion(string value)
    {
        // Tries versions 1 to 10 in order and returns the first whose level-L capacity in bits
        // holds the cheapest segmented encoding; the cost is recomputed per version because the
        // count-indicator lengths change at version 10.
        for (var version = 1; version < QrDataCodewordsL.Length; version++)
            if (MinimumQrDataBits(value, version) <= QrDataCodewordsL[version] * 8) return version;
        // Payloads that need more than the version 10 capacity throw here.
        throw new InvalidOperationException("QR payload exceeds the supported software-QA capacity.");
    }

    /// <summary>
    /// A shortest-path pass over string positions: best[i] is the fewest bits to encode the first i
    /// characters, and each reachable position is extended by numeric, alphanumeric and byte
    /// segments of every possible length.
    /// </summary>
    private static int MinimumQrDataBits(string value, int version)
    {
        const int Numeric = 1, Alphanumeric = 2, Byte = 4;
        var best = Enumerable.Repeat(int.MaxValue, value.Length + 1).ToArray();
        best[0] = 0;
        for (var i = 0; i < value.Length; i++)
        {
            // Unreachable prefixes are skipped; position 0 is always reachable and byte mode
            // accepts any character, so every later position becomes reachable.
            if (best[i] == int.MaxValue) continue;
            AddQrSegments(value, version, i, best, Numeric);
            AddQrSegments(value, version, i, best, Alphanumeric);
            AddQrSegments(value, version, i, best, Byte);
        }
        return best[value.Length];
    }

    private static void AddQrSegments(string value, int version, int start, int[] best, int mode)
    {
        // Character-count indicator length for the mode: 10, 9 or 8 bits below version 10 and 12,
        // 11 or 16 from version 10, as QR Code Model 2 defines.
        var count = mode switch
        {
            1 => version < 10 ? 10 : 12,
            2 => version < 10 ? 9 : 11,
            _ => version < 10 ? 8 : 16
        };
        for (var end = start + 1; end <= value.Length; end++)
        {
            var character = value[end - 1];
            // A segment ends at the first character its mode cannot encode; byte mode never
            // breaks.
            if ((mode == 1 && !char.IsDigit(character)) || (mode == 2 && QrAlphanumericCharacters.IndexOf(character) < 0)) break;
            var characters = end - start;
            // Numeric packs three digits into 10 bits, with 7 bits for a trailing pair or 4 for a
            // single digit; alphanumeric packs pairs into 11 bits with 6 for a single; byte uses 8
            // bits each. "12345" costs 10 + 7 = 17 bits.
            var bits = mode switch
            {
                1 => characters / 3 * 10 + (characters % 3 == 2 ? 7 : characters % 3 == 1 ? 4 : 0),
                2 => characters / 2 * 11 + characters % 2 * 6,
                _ => characters * 8
            };
            // Every segment also pays a 4-bit mode indicator plus the count indicator, so "12345"
            // as one numeric segment below version 10 costs 4 + 10 + 17 = 31 bits.
            var cost = best[start] + 4 + count + bits;
            if (cost < best[end]) best[end] = cost;
        }
    }

    /// <summary>
    /// Returns second (or empty for null) when first is blank, first unchanged when second is
    /// blank, and otherwise both joined by separator; neither side is trimmed, and a
    /// whitespace-only second comes back as it is.
    /// </summary>
    public static string Join(string? first, string? second, string separator)
    {
        if (string.IsNullOrWhiteSpace(first)) return second ?? string.Empty;
        if (string.IsNullOrWhiteSpace(second)) return first;
        return first + separator + second;
    }
}
