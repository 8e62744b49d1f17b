/*
 * Rebuilds where each label element will land, in printer dots, then checks that layout against
 * the safe boundary, each element's allocated rectangle, overlaps and minimum clearances. Validate
 * first fills the result's element list: from fixed coordinates and the renderer's planning
 * methods for the standard template, or from the layout regions and shared fitting and measuring
 * helpers for retailer templates. The three checking passes then only read that list and append
 * failures; the clearance pass also records each measurement. Each element carries a kind, an
 * optional allocation and parent, and a flag for taking part in collision and text-clearance
 * checks; barcode sub-parts and text inside a box opt out, so only outer footprints are compared.
 */
using System.Drawing;
using MelteFen.Application;
using MelteFen.Domain;

namespace MelteFen.Printing;

/// <summary>
/// Builds the resolved element geometry of a template from the same regions and field limits consumed by ZPL, then
/// checks bounds, allocations, collisions and clearances against the 15-dot safe boundary.
/// </summary>
public sealed class TemplateGeometryValidator
{
    /// <summary>
    /// Throws on a null layout or model. Any id other than standard_peldelin (case-insensitive),
    /// including null, takes the retailer path. The build must run before the checks, which read
    /// only result.Elements.
    /// </summary>
    public TemplateGeometryValidationResult Validate(string templateId, LabelTemplateLayout layout, LabelModel model)
    {
        if (layout is null) throw new ArgumentNullException(nameof(layout));
        if (model is null) throw new ArgumentNullException(nameof(model));
        var result = new TemplateGeometryValidationResult { TemplateId = templateId };

        if (string.Equals(templateId, "standard_peldelin", StringComparison.OrdinalIgnoreCase))
            BuildStandard(result, model);
        else
            BuildRetailer(result, layout, model);

        // Failures accumulate in pass order: bounds and allocations, then collisions, then
        // clearances, and no failure stops a later pass.
        ValidateBoundsAndAllocations(result);
        ValidateCollisions(result);
        ValidateClearances(result);
        return result;
    }

    /// <summary>
    /// Positions here are fixed dot coordinates for the standard layout, not read from the template
    /// layout. Only the GS1 width, the text extents, the Responsible Party line count and the
    /// identifier choice depend on the model.
    /// </summary>
    private static void BuildStandard(TemplateGeometryValidationResult result, LabelModel model)
    {
        // The barcode width is estimated from the lot number and allocated 772 dots from x 20, so
        // a lot number that widens the symbol past x 792 fails the allocation check.
        int gs1Width = Gs1BarcodeWidthEstimator.EstimateWidthDots(model.LotNumber);
        Add(result, "GS1 barcode including quiet zones", "GS1", new Rectangle(20, 15, gs1Width, 102), new Rectangle(20, 15, 772, 102));
        Gs1BarcodeData gs1Data = Gs1DataBuilder.Build(model.Gtin, model.PackDate, model.LotNumber);
        FittedTemplateText gs1Human = PeldelinFourByTwoZplRenderer.PlanGs1HumanReadable(model, gs1Data);
        // The human-readable line's allocation width comes from the renderer, so it follows
        // whatever width the renderer leaves for that line.
        int humanWidth = PeldelinFourByTwoZplRenderer.Gs1UsableWidth(model);
        AddFitted(result, "GS1 human-readable text", gs1Human, new Rectangle(20, 121, humanWidth, 24), null);
        AddFitted(result, "Commodity / variety", PeldelinFourByTwoZplRenderer.PlanProduct(model), new Rectangle(20, 149, 772, 44), null);
        AddFitted(result, "Size / packaging", PeldelinFourByTwoZplRenderer.PlanPack(model), new Rectangle(20, 195, 772, 34), null);
        Add(result, "Horizontal divider", "Rule", new Rectangle(20, 240, 772, 4), null);

        var originBox = new Rectangle(20, 248, 590, 42);
        Add(result, "Grown In origin box", "Box", originBox, null);
        FittedTemplateText origin = PeldelinFourByTwoZplRenderer.PlanOrigin(model);
        // The origin text sits inside the box with a 6-dot inset and is kept out of collisions,
        // since it would otherwise intersect its own box.
        AddFitted(result, "Structured Grown In origin", origin, new Rectangle(26, 250, 578, 38), "Grown In origin box", collision: false);

        BasicResponsiblePartyTextPlan party = PeldelinFourByTwoZplRenderer.PlanResponsibleParty(model);
        for (int line = 0; line < party.Lines.Count; line++)
        {
            AddZebraText(result,
                name: "Responsible Party line " + (line + 1),
                x: 20,
                y: 296 + line * (party.LineHeight + party.LineGap),
                height: party.LineHeight,
                nominalWidth: party.FontWidth,
                value: party.Lines[line],
                allocation: new Rectangle(20, 296, 340, 94),
                parent: null);
        }

        // Either the PLU or the UPC is placed, and neither for any other mode.
        BasicCaseIdentifierMode mode = PeldelinFourByTwoZplRenderer.ResolveIdentifierMode(model);
        if (mode == BasicCaseIdentifierMode.Plu)
        {
            AddFitted(result, "PLU", PeldelinFourByTwoZplRenderer.PlanPlu(model), new Rectangle(400, 326, 230, 36), null);
        }
        else if (mode == BasicCaseIdentifierMode.Upc)
        {
            // The UPC is measured in a fixed 270×82 region with a 62-dot bar height, and only its
            // total footprint is added.
            UpcTemplateFootprint footprint = TemplateGeometryMetrics.MeasureUpc(new ZplLayoutRegion { X = 380, Y = 309, Width = 270, Height = 82 }, 62);
            Add(result, "UPC total occupied footprint", "UPC total", footprint.TotalBounds,
                new Rectangle(380, 309, 270, 82));
        }

        // Pack Date and Voice Pick are added as whole blocks without allocations, so they take
        // part in collisions and clearances but not in the allocation check.
        Add(result, "Pack Date block", "Allocation", new Rectangle(612, 248, 180, 60), null);
        Add(result, "Voice Pick block", "Box", new Rectangle(660, 316, 132, 74), null);
    }

    /// <summary>
    /// Top rule, vertical barcode, origin box, QR, UPC and voice title are added only when the
    /// layout has them. A null text region is skipped inside the Add*Text helpers.
    /// </summary>
    private static void BuildRetailer(TemplateGeometryValidationResult result, LabelTemplateLayout layout, LabelModel model)
    {
        if (layout.TopRule is not null)
            Add(result, "Top rule", "Rule", Rect(layout.TopRule), null);

        if (layout.VerticalBarcode is not null)
            Add(result, "Reserved vertical barcode region", "Reserved", Rect(layout.VerticalBarcode), null);

        int gs1Width = Gs1BarcodeWidthEstimator.EstimateWidthDots(model.LotNumber);
        // The GS1 symbol keeps the layout's origin and height but takes its estimated width, with
        // the layout region as allocation, so an over-wide symbol shows up as an allocation
        // failure.
        Add(result, "GS1 barcode including quiet zones", "GS1", new Rectangle(layout.Gs1Barcode.X, layout.Gs1Barcode.Y, gs1Width, layout.Gs1Barcode.Height), Rect(layout.Gs1Barcode));
        Gs1BarcodeData gs1Data = Gs1DataBuilder.Build(model.Gtin, model.PackDate, model.LotNumber);
        AddText(result, "GS1 human-readable text", layout.HumanReadable, gs1Data.HumanReadableText, null);

        // carton_pallet lays out all text responsively, walmart_peldelin wraps Company, First
        // source and Additional data, and other ids use single-line fitting. The strings and these
        // fitting choices match RetailerTemplateTextOverflowValidator.
        bool responsive = string.Equals(layout.TemplateId, "carton_pallet", StringComparison.OrdinalIgnoreCase);
        if (responsive)
            AddResponsiveText(result, "Product", layout.Product, TemplateGeometryMetrics.Join(model.Commodity, model.Variety, "/"));
        else
            AddText(result, "Product", layout.Product, TemplateGeometryMetrics.Join(model.Commodity, model.Variety, "/"), null);

        if (responsive)
            AddResponsiveText(result, "Pack", layout.Pack, TemplateGeometryMetrics.Join(model.PackSize, model.OrganicDesignation, " "));
        else
            AddText(result, "Pack", layout.Pack, TemplateGeometryMetrics.Join(model.PackSize, model.OrganicDesignation, " "), null);

        string origin = string.IsNullOrWhiteSpace(model.CountryOfOrigin) ? string.Empty : "PRODUCT OF " + model.CountryOfOrigin;
        if (!string.IsNullOrWhiteSpace(model.PackWeek)) origin += " WK:" + model.PackWeek;
        if (layout.OriginBox is not null)
            Add(result, "Origin box", "Box", Rect(layout.OriginBox), null);
        // Outside the responsive path, origin text inside an origin box is parented to it and kept
        // out of collisions; without a box it collides like any other text.
        if (responsive)
            AddResponsiveText(result, "Origin", layout.Origin, origin);
        else
            AddText(result, "Origin", layout.Origin, origin, layout.OriginBox is null ? null : "Origin box", collision: layout.OriginBox is null);

        bool wrapped = string.Equals(layout.TemplateId, "walmart_peldelin", StringComparison.OrdinalIgnoreCase);
        if (responsive)
            AddResponsiveText(result, "Company", layout.Company, string.IsNullOrWhiteSpace(model.CompanyName) ? model.GrowerPacker : model.CompanyName);
        else if (wrapped)
            AddWrappedText(result, "Company", layout.Company, string.IsNullOrWhiteSpace(model.CompanyName) ? model.GrowerPacker : model.CompanyName);
        else
            AddText(result, "Company", layout.Company, string.IsNullOrWhiteSpace(model.CompanyName) ? model.GrowerPacker : model.CompanyName, null);
        if (responsive)
            AddResponsiveText(result, "Location", layout.Location, model.LocationText);
        else
            AddText(result, "Location", layout.Location, model.LocationText, null);
        // Carton/pallet names the customer as destination. Other templates prefer explicit
        // first-source text, then "FIRST SOURCE > " plus the customer, and an empty result adds no
        // element.
        string source = responsive
            ? string.IsNullOrWhiteSpace(model.Customer) ? string.Empty : "CUSTOMER / DESTINATION > " + model.Customer
            : !string.IsNullOrWhiteSpace(model.FirstSourceText)
                ? model.FirstSourceText
                : string.IsNullOrWhiteSpace(model.Customer) ? string.Empty : "FIRST SOURCE > " + model.Customer;
        if (responsive)
            AddResponsiveText(result, "Customer / Destination", layout.Source, source);
        else if (wrapped)
            AddWrappedText(result, "First source", layout.Source, source);
        else
            AddText(result, "First source", layout.Source, source, null);
        // Only sams_club_peldelin puts the customer in the extra region; every other template uses
        // the additional customer data.
        string extra = string.Equals(layout.TemplateId, "sams_club_peldelin", StringComparison.OrdinalIgnoreCase)
            ? model.Customer
            : model.AdditionalCustomerData;
        if (responsive)
            AddResponsiveText(result, "Additional/customer data", layout.Extra, extra);
        else if (wrapped)
            AddWrappedText(result, "Additional/customer data", layout.Extra, extra);
        else
            AddText(result, "Additional/customer data", layout.Extra, extra, null);

        // The QR is measured only when both its region and data exist. Anchor, symbol and quiet
        // zone are checked for bounds and allocation but opt out of collisions; only the total
        // footprint collides and is found by the clearance pass.
        if (layout.Qr is not null && !string.IsNullOrWhiteSpace(model.TwoDimensionalCodeData))
        {
            QrTemplateFootprint footprint = TemplateGeometryMetrics.MeasureQr(layout.Qr, model.TwoDimensionalCodeData, layout.QrMagnification);
            Add(result, "QR field origin anchor", "QR anchor", footprint.AnchorBounds, null, collisionEnvelope: false);
            Add(result, "QR symbol", "QR", footprint.SymbolBounds, Rect(layout.Qr), "QR total occupied footprint", collisionEnvelope: false);
            Add(result, "QR required quiet zone", "QR quiet zone", footprint.QuietZoneBounds, Rect(layout.Qr), "QR total occupied footprint", collisionEnvelope: false);
            Add(result, "QR total occupied footprint", "QR total", footprint.TotalBounds, Rect(layout.Qr));
        }

        // The UPC follows the same pattern: its parts are checked against the UPC region, but only
        // the total footprint collides and gets clearances.
        if (layout.Upc is not null && !string.IsNullOrWhiteSpace(model.Upc))
        {
            UpcTemplateFootprint footprint = TemplateGeometryMetrics.MeasureUpc(layout.Upc, layout.UpcBarcodeHeight);
            Add(result, "UPC field origin anchor", "UPC anchor", footprint.AnchorBounds, null, collisionEnvelope: false);
            Add(result, "UPC data bars", "UPC bars", footprint.DataBarsBounds, Rect(layout.Upc), "UPC total occupied footprint", collisionEnvelope: false);
            Add(result, "UPC guard-bar envelope", "UPC guards", footprint.GuardBarsBounds, Rect(layout.Upc), "UPC total occupied footprint", collisionEnvelope: false);
            Add(result, "UPC required quiet zones", "UPC quiet zones", footprint.QuietZoneBounds, Rect(layout.Upc), "UPC total occupied footprint", collisionEnvelope: false);
            Add(result, "UPC human-readable text", "UPC text", footprint.HumanReadableBounds, Rect(layout.Upc), "UPC total occupied footprint", collisionEnvelope: false);
            Add(result, "UPC total occupied footprint", "UPC total", footprint.TotalBounds, Rect(layout.Upc));
        }

        // The label sits 23 dots above the date block and 10 in. AddFixedText takes height before
        // width, so "PACK DATE" is 9 × 16 = 144 dots wide and 20 high.
        AddFixedText(result, "Pack Date label", layout.DateBlock.X + 10, layout.DateBlock.Y - 23, 20, 16, "PACK DATE", null);
        // The element is named Pack Date box either way because the clearance pass looks it up by
        // that name; only its kind shows whether it is drawn.
        Add(result, "Pack Date box", layout.DateBoxVisible ? "Box" : "Allocation", Rect(layout.DateBlock), null);
        // Centred dates sit halfway down the block: block height 60 and font height 30 give Y +
        // 15, and a font taller than the block clamps the offset to 0. Otherwise the text starts
        // 13 dots down.
        int dateY = layout.DateTextVerticallyCentered
            ? layout.DateBlock.Y + Math.Max(0, (layout.DateBlock.Height - layout.DateFontHeight) / 2)
            : layout.DateBlock.Y + 13;
        // Fitted at x 0 first because centring needs the fitted width. The date uses the layout's
        // format, upper-cased, with 8 as the maximum length and the block width less 28 as the
        // space.
        FittedTemplateText dateFit = TemplateGeometryMetrics.FitText(
            0,
            dateY,
            layout.DateFontHeight,
            layout.DateFontWidth,
            layout.DateBlock.Width - 28,
            model.PackDate.ToString(layout.DateFormat).ToUpperInvariant(),
            8);
        // The real x is applied afterwards. For a block at X 600 and width 180 with fitted width
        // 120, centred text starts at 600 + 30 = 630; otherwise it starts at X + 14.
        int dateEmittedX = layout.DateTextCentered
            ? layout.DateBlock.X + (layout.DateBlock.Width - dateFit.Bounds.Width) / 2
            : layout.DateBlock.X + 14;
        dateFit.Bounds = new Rectangle(dateEmittedX, dateFit.Bounds.Y, dateFit.Bounds.Width, dateFit.Bounds.Height);
        // The allocation matches the emitted field: the whole block when centred, else the block
        // inset 14 left and 13 down, 28 narrower and one font height tall.
        Rectangle datePrintField = layout.DateTextCentered
            ? Rect(layout.DateBlock)
            : new Rectangle(layout.DateBlock.X + 14, layout.DateBlock.Y + 13, layout.DateBlock.Width - 28, layout.DateFontHeight);
        // Kept out of collisions because it lies inside its own box.
        AddFitted(result, "Pack Date value", dateFit, datePrintField, "Pack Date box", collision: false);

        Add(result, "Voice Pick block", layout.VoiceFilled ? "Box" : "Allocation", Rect(layout.VoiceBlock), null);
        // A blank voice pick code is measured as "N/A".
        string voice = string.IsNullOrWhiteSpace(model.VoicePickCode) ? "N/A" : model.VoicePickCode;
        if (layout.VoiceTitleVisible)
        {
            AddFixedText(result, "Voice Pick title", layout.VoiceBlock.X + 14, layout.VoiceBlock.Y + 5, 17, 13, "VOICE PICK", null, "Voice Pick block", collision: false);
        }
        // The split layout puts all but the last two characters in the left half with the leading
        // font, and the last two in the right half starting at the block centre. Codes of two
        // characters or fewer use the single-value path.
        if (layout.SplitVoice && voice.Length > 2)
        {
            // Each half is the block width less 32, halved: width 132 gives 50 dots.
            int half = (layout.VoiceBlock.Width - 32) / 2;
            // The leading text moves down by the difference in font heights so both parts end on
            // the same line: heights 40 and 28 shift it 12 dots.
            int y = layout.VoiceBlock.Y + layout.VoiceValueOffsetY + (layout.VoiceFontHeight - layout.VoiceLeadingFontHeight);
            // A leading font width of 0 or less falls back to the main voice font width.
            int leadingWidth = layout.VoiceLeadingFontWidth > 0 ? layout.VoiceLeadingFontWidth : layout.VoiceFontWidth;
            FittedTemplateText leading = TemplateGeometryMetrics.FitText(layout.VoiceBlock.X + 12, y, layout.VoiceLeadingFontHeight, leadingWidth, half, voice.Substring(0, voice.Length - 2), 4);
            FittedTemplateText last = TemplateGeometryMetrics.FitText(layout.VoiceBlock.X + layout.VoiceBlock.Width / 2, layout.VoiceBlock.Y + layout.VoiceValueOffsetY, layout.VoiceFontHeight, layout.VoiceFontWidth, half, voice.Substring(voice.Length - 2), 2);
            AddFitted(result, "Voice Pick leading digits", leading, new Rectangle(layout.VoiceBlock.X + 12, y, half, layout.VoiceLeadingFontHeight), "Voice Pick block", collision: false);
            AddFitted(result, "Voice Pick trailing digits", last, new Rectangle(layout.VoiceBlock.X + layout.VoiceBlock.Width / 2, layout.VoiceBlock.Y + layout.VoiceValueOffsetY, half, layout.VoiceFontHeight), "Voice Pick block", collision: false);
        }
        else
        {
            // A single value is inset 15 dots on each side and fitted with 6 as the maximum
            // length.
            FittedTemplateText fit = TemplateGeometryMetrics.FitText(
                layout.VoiceBlock.X + 15,
                layout.VoiceBlock.Y + layout.VoiceValueOffsetY,
                layout.VoiceFontHeight,
                layout.VoiceFontWidth,
                layout.VoiceBlock.Width - 30,
                voice,
                6);
            AddFitted(result, "Voice Pick value", fit, new Rectangle(layout.VoiceBlock.X + 15, layout.VoiceBlock.Y + layout.VoiceValueOffsetY, layout.VoiceBlock.Width - 30, layout.VoiceFontHeight), "Voice Pick block", collision: false);
        }
    }

    /// <summary>
    /// Elements with zero or negative width or height are skipped in both checks.
    /// Rectangle.Contains needs the whole bounds inside, so one dot past the safe boundary fails.
    /// Elements without an allocation get only the safe-boundary check.
    /// </summary>
    private static void ValidateBoundsAndAllocations(TemplateGeometryValidationResult result)
    {
        Rectangle safe = TemplateGeometryMetrics.SafeBounds;
        foreach (TemplateRenderedElement element in result.Elements)
        {
            if (element.Bounds.Width <= 0 || element.Bounds.Height <= 0)
                continue;
            if (!safe.Contains(element.Bounds))
                result.Failures.Add(element.Name + " violates the 15-dot safe boundary: " + Describe(element.Bounds) + ".");
            if (element.Allocation.HasValue && !element.Allocation.Value.Contains(element.Bounds))
                result.Failures.Add(element.Name + " exceeds its allocated rectangle " + Describe(element.Allocation.Value) + " with actual bounds " + Describe(element.Bounds) + ".");
        }
    }

    /// <summary>
    /// Compares each unordered pair of colliding, sized elements once. Only an overlap with
    /// positive area counts: [0,0 10x10] and [10,0 10x10] share an edge, intersect with width 0 and
    /// pass.
    /// </summary>
    private static void ValidateCollisions(TemplateGeometryValidationResult result)
    {
        var eligible = result.Elements
            .Where(x => x.CollisionEnvelope && x.Bounds.Width > 0 && x.Bounds.Height > 0)
            .ToList();
        for (int i = 0; i < eligible.Count; i++)
        {
            for (int j = i + 1; j < eligible.Count; j++)
            {
                Rectangle intersection = Rectangle.Intersect(eligible[i].Bounds, eligible[j].Bounds);
                if (intersection.Width > 0 && intersection.Height > 0)
                {
                    result.Failures.Add(eligible[i].Name + " intersects " + eligible[j].Name + " by " + intersection.Width + "x" + intersection.Height + " dots.");
                }
            }
        }
    }

    /// <summary>
    /// Footprints are looked up by exact name, and a clearance whose element is absent is skipped.
    /// Text clearances compare the QR and UPC totals with each colliding Text element other than
    /// the footer, so parented text inside boxes is not measured.
    /// </summary>
    private static void ValidateClearances(TemplateGeometryValidationResult result)
    {
        TemplateRenderedElement? qr = Find(result, "QR total occupied footprint");
        TemplateRenderedElement? upc = Find(result, "UPC total occupied footprint");
        TemplateRenderedElement? date = Find(result, "Pack Date box");
        TemplateRenderedElement? voice = Find(result, "Voice Pick block");
        TemplateRenderedElement? footer = Find(result, "Software/physical status footer");

        AddClearance(result, "QR to UPC", qr, upc, TemplateGeometryMetrics.QrToUpcClearanceDots);
        AddClearance(result, "QR to Pack Date", qr, date, TemplateGeometryMetrics.QrToDateVoiceClearanceDots);
        AddClearance(result, "QR to Voice Pick", qr, voice, TemplateGeometryMetrics.QrToDateVoiceClearanceDots);
        AddClearance(result, "UPC to footer", upc, footer, TemplateGeometryMetrics.UpcToFooterClearanceDots);

        if (qr is not null)
            foreach (TemplateRenderedElement text in result.Elements.Where(x => x.CollisionEnvelope && x.Kind == "Text" && x.Name != "Software/physical status footer"))
                AddClearance(result, "QR to text: " + text.Name, qr, text, TemplateGeometryMetrics.QrToTextClearanceDots);
        if (upc is not null)
            foreach (TemplateRenderedElement text in result.Elements.Where(x => x.CollisionEnvelope && x.Kind == "Text" && x.Name != "Software/physical status footer"))
                AddClearance(result, "UPC to text: " + text.Name, upc, text, TemplateGeometryMetrics.UpcToTextClearanceDots);
    }

    /// <summary>
    /// Each measured pair is recorded in Clearances whether or not it passes. A failure message is
    /// added when the measurement's Passed is false.
    /// </summary>
    private static void AddClearance(TemplateGeometryValidationResult result, string name, TemplateRenderedElement? first, TemplateRenderedElement? second, int required)
    {
        if (first is null || second is null)
            return;
        int actual = TemplateGeometryMetrics.RectangleClearance(first.Bounds, second.Bounds);
        var measurement = new TemplateClearanceMeasurement { Name = name, FirstElement = first.Name, SecondElement = second.Name, ActualDots = actual, RequiredDots = required };
        result.Clearances.Add(measurement);
        if (!measurement.Passed)
            result.Failures.Add(name + " clearance is " + actual + " dots; at least " + required + " dots is required.");
    }

    private static TemplateRenderedElement? Find(TemplateGeometryValidationResult result, string name)
    {
        return result.Elements.FirstOrDefault(x => string.Equals(x.Name, name, StringComparison.Ordinal));
    }

    /// <summary>
    /// Regions with a positive minimum font width use strict fitting between preferred and minimum
    /// width; others use plain fitting at the preferred width. The region itself becomes the
    /// allocation.
    /// </summary>
    private static void AddText(TemplateGeometryValidationResult result, string name, LabelTemplateTextRegion? region, string value, string? parent, bool collision = true)
    {
        if (region is null)
            return;
        FittedTemplateText fit = region.MinimumFontWidth > 0
            ? TemplateGeometryMetrics.FitTextStrict(region.X, region.Y, region.FontHeight, region.PreferredFontWidth, region.MinimumFontWidth, region.Width, value, region.MaximumLength)
            : TemplateGeometryMetrics.FitText(region.X, region.Y, region.FontHeight, region.PreferredFontWidth, region.Width, value, region.MaximumLength);
        AddFitted(result, name, fit, Rect(region), parent, collision);
    }

    /// <summary>
    /// Each wrapped line becomes its own element under the same name, all sharing the region as
    /// allocation, so every line is bounds-checked and collides separately.
    /// </summary>
    private static void AddWrappedText(TemplateGeometryValidationResult result, string name, LabelTemplateTextRegion? region, string value)
    {
        if (region is null)
            return;
        WrappedTemplateText wrapped = WalmartTextLayoutEngine.Fit(region, value);
        foreach (FittedTemplateText line in wrapped.Lines)
            AddFitted(result, name, line, Rect(region), null);
    }

    /// <summary>
    /// Works like AddWrappedText but through the responsive fit used for carton/pallet.
    /// </summary>
    private static void AddResponsiveText(TemplateGeometryValidationResult result, string name, LabelTemplateTextRegion? region, string value)
    {
        if (region is null)
            return;
        WrappedTemplateText wrapped = WalmartTextLayoutEngine.FitResponsive(region, value);
        foreach (FittedTemplateText line in wrapped.Lines)
            AddFitted(result, name, line, Rect(region), null);
    }

    /// <summary>
    /// A null fit or empty text adds nothing, so an empty value never causes bound, collision or
    /// clearance failures.
    /// </summary>
    private static void AddFitted(TemplateGeometryValidationResult result, string name, FittedTemplateText fitted, Rectangle allocation, string? parent, bool collision = true)
    {
        if (fitted is null || fitted.Text.Length == 0)
            return;
        Add(result, name, "Text", fitted.Bounds, allocation, parent, collision);
    }

    /// <summary>
    /// Width is the fixed per-character width times the length of the text.
    /// </summary>
    private static void AddFixedText(TemplateGeometryValidationResult result, string name, int x, int y, int height, int width, string value, Rectangle? allocation, string? parent = null, bool collision = true)
    {
        if (string.IsNullOrEmpty(value))
            return;
        Add(result, name, "Text", new Rectangle(x, y, width * value.Length, height), allocation, parent, collision);
    }

    /// <summary>
    /// Width comes from EstimateZebraFontZeroWidth for the actual text rather than from a fixed
    /// per-character width.
    /// </summary>
    private static void AddZebraText(TemplateGeometryValidationResult result, string name, int x, int y, int height, int nominalWidth, string value, Rectangle? allocation, string? parent, bool collision = true)
    {
        if (string.IsNullOrEmpty(value))
            return;
        Add(result, name, "Text", new Rectangle(x, y, TemplateGeometryMetrics.EstimateZebraFontZeroWidth(value, nominalWidth), height), allocation, parent, collision);
    }

    private static void Add(TemplateGeometryValidationResult result, string name, string kind, Rectangle bounds, Rectangle? allocation, string? parent = null, bool collisionEnvelope = true)
    {
        result.Elements.Add(new TemplateRenderedElement { Name = name, Kind = kind, Bounds = bounds, Allocation = allocation, ParentName = parent, CollisionEnvelope = collisionEnvelope });
    }

    private static Rectangle Rect(ZplLayoutRegion region) => new(region.X, region.Y, region.Width, region.Height);
    private static Rectangle Rect(LabelTemplateTextRegion region) => new(region.X, region.Y, region.Width, region.Height);
    private static string Clean(string value, int maximum) => TemplateGeometryMetrics.CleanText(value, maximum);
    private static string JoinDash(string first, string second) => TemplateGeometryMetrics.Join(first, second, " - ");
    /// <summary>
    /// Formats as "[x,y wxh]", for example "[20,15 772x102]".
    /// </summary>
    private static string Describe(Rectangle rectangle) => "[" + rectangle.X + "," + rectangle.Y + " " + rectangle.Width + "x" + rectangle.Height + "]";
}
