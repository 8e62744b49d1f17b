/*
 * Turns a label model into a ZPL print job for a 4 x 2 inch, 203-dpi case label laid out in fixed
 * dot coordinates. Render validates first: GS1 data width, identifier mode, text integrity and the
 * four-digit voice pick code. It then plans each text field by shrinking its font width until the
 * text fits its region, and only after that writes ZPL commands into a builder.
 * ValidateTextIntegrity calls the same Plan methods as Render, so the errors it lists and the text
 * that is printed come from the same measurements. A separate static class builds an alternative
 * set of layout rectangles that change with identifier mode and grade.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Text;
using MelteFen.Application;
using MelteFen.Domain;

namespace MelteFen.Printing;

public sealed class PeldelinFourByTwoZplRenderer : ILabelTemplateRenderer, ILabelRenderer
{
    /// <summary>
    /// 812 x 406 dots at 203 dpi is exactly 4 x 2 inches (812 / 203 = 4).
    /// </summary>
    public const int WidthDots = 812;
    public const int HeightDots = 406;
    public const int SafeInsetDots = 15;
    /// <summary>
    /// The bars start at x 40, inside the 20-dot allocation edge, while the human-readable line
    /// below still measures from x 20.
    /// </summary>
    public const int BarcodeAllocationX = 20, BarcodeBarsX = 40, BarcodeY = 15, BarcodeHeight = 102, BarcodeAllocationWidth = 772;
    public const int HriX = 20, HriY = 121, HriHeight = 24, HriPreferredWidth = 22, HriMinimumWidth = 18;
    public const int ProductX = 20, ProductY = 149, ProductHeight = 44, ProductPreferredWidth = 32, ProductMinimumWidth = 18, ProductAllocationWidth = 772;
    public const int PackX = 20, PackY = 195, PackHeight = 34, PackPreferredWidth = 25, PackMinimumWidth = 16, PackAllocationWidth = 772;
    public const int DividerX = 20, DividerY = 240, DividerWidth = 772, DividerHeight = 4;
    public const int OriginBoxX = 20, OriginBoxY = 248, OriginBoxWidth = 590, OriginBoxHeight = 42;
    public const int ResponsibleX = 20, ResponsibleY = 296, ResponsibleWidth = 340, ResponsibleHeight = 94;
    public const int PluX = 400, PluY = 326, PluWidth = 230, PluHeight = 36;
    public const int UpcX = 380, UpcY = 309, UpcWidth = 270, UpcHeight = 82, UpcBarHeight = 62;
    public const int DateX = 612, DateCaptionY = 248, DateValueY = 270, DateWidth = 180, DateCaptionHeight = 22, DateValueHeight = 38;
    public const int VoiceX = 660, VoiceY = 316, VoiceWidth = 132, VoiceHeight = 74;
    private const string DemoWarning = "DEMO DATA MUST NOT BE USED IN PRODUCTION";
    public string RendererKey => "peldelin-basic-case-label-4x2-203-v1";
    public string TemplateId => "standard_peldelin";
    public string TemplateVersion => "1";
    /// <summary>
    /// Each read calls Standard() again, so callers get a freshly built layout rather than one
    /// shared instance.
    /// </summary>
    public LabelTemplateLayout Layout => SystemTemplateLayouts.Standard();
    /// <summary>
    /// A new metadata object is built on every read, so changing the returned instance does not
    /// affect later reads.
    /// </summary>
    public LabelTemplate Metadata => new() { TemplateId = TemplateId, Name = "Standard PELDELIN (Basic Case Label)", RendererKey = RendererKey, TemplateVersion = TemplateVersion, Description = "Official-reference-derived PELDELIN Basic Case Label for 4 x 2 inch Zebra output.", IntendedUse = "Canonical PELDELIN Basic Case Label using either bulk PLU or prepack UPC-A identification", Dpi = 203, WidthDots = WidthDots, HeightDots = HeightDots, Active = true, RequiresUpc = false, SupportsQr = false, SupportsVoicePick = true, ValidationStatus = "Canonical Basic Case Label physically accepted", SoftwareLayoutQaStatus = "Passed" };
    public string Render(LabelModel model, int quantity)
    {
        if (model == null) { throw new ArgumentNullException(nameof(model)); }
        // Quantity is limited to 1 to 10000 and becomes the ^PQ copy count at the end of the job.
        if (quantity <= 0 || quantity > 10000) { throw new ArgumentOutOfRangeException(nameof(quantity)); }
        // Build runs before ValidateTextIntegrity, so bad GTIN, date or lot input throws from the
        // builder here instead of becoming a collected message.
        var barcode = Gs1DataBuilder.Build(model.Gtin, model.PackDate, model.LotNumber);
        if (!Gs1BarcodeWidthEstimator.FitsFourInchTemplate(model.LotNumber))
        {
            throw new InvalidOperationException("The GS1-128 data is too wide for the 4-inch Basic Case Label at a 2-dot module width.");
        }
        var mode = ResolveIdentifierMode(model);
        var integrity = ValidateTextIntegrity(model);
        // Every integrity problem is joined into one exception message, so the caller sees all
        // failures at once rather than only the first.
        if (integrity.Count > 0) { throw new InvalidOperationException(string.Join(" ", integrity.ToArray())); }
        var gs1 = PlanGs1HumanReadable(model, barcode);
        var product = PlanProduct(model);
        var pack = PlanPack(model);
        var origin = PlanOrigin(model);
        var responsible = PlanResponsibleParty(model);
        // The PLU plan exists only in PLU mode; in UPC mode it stays null and the null-forgiving
        // use below depends on the same mode check.
        var plu = mode == BasicCaseIdentifierMode.Plu ? PlanPlu(model) : null;
        var voice=Clean(model.VoicePickCode);
        // The voice code is cleaned before the check, so only a result of exactly four digits
        // passes; it is later split into a 2 + 2 pair.
        if (voice.Length != 4 || !voice.All(char.IsDigit)){throw new InvalidOperationException("Voice Pick must resolve to exactly four digits before rendering the Basic Case Label.");}
        // No ZPL is written until every check has passed, so a failed render never returns a
        // partial job.
        var zpl = new StringBuilder();
        zpl.AppendLine("^XA");
        zpl.AppendLine("^PW" + WidthDots.ToString());
        zpl.AppendLine("^LL" + HeightDots.ToString());
        zpl.AppendLine("^LH0,0");
        zpl.AppendLine("^PON");
        zpl.AppendLine("^FX TEMPLATE=standard_peldelin VERSION=1 BASIC_CASE_LABEL^FS");
        // ^BY2 sets a 2-dot module width, which is the width the earlier fit check assumes; ^BC in
        // mode D encodes the data as GS1-128.
        zpl.AppendLine("^FO" + BarcodeBarsX + "," + BarcodeY + "^BY2,3," + BarcodeHeight + "^BCN," + BarcodeHeight + ",N,N,N,D^FD" + barcode.ZebraModeDFieldData + "^FS");
        // The warning is placed to the right of the barcode, so it depends on the barcode's
        // estimated width.
        if(model.IsDemoData)
        {
            AppendDemoWarning(zpl, model);
        }
        // The HRI line is centered in a ^FB block only as wide as the bars, not across the full
        // 772-dot allocation.
        AppendCentered(zpl, HriX, HriY, Gs1UsableWidth(model), HriHeight, gs1.FontWidth, gs1.Text);
        AppendFitted(zpl, product);
        AppendFitted(zpl, pack);
        zpl.AppendLine("^FO" + DividerX + "," + DividerY + "^GB" + DividerWidth + "," + DividerHeight + "," + DividerHeight + ",B,0^FS");
        zpl.AppendLine("^FO" + OriginBoxX + "," + OriginBoxY + "^GB" + OriginBoxWidth + "," + OriginBoxHeight + ",2,B,0^FS");
        AppendFitted(zpl, origin);
        AppendResponsibleParty(zpl, responsible);
        // PLU text and the UPC barcode share one region; exactly one of them is printed, depending
        // on the resolved mode.
        if (mode == BasicCaseIdentifierMode.Plu) { AppendCentered(zpl, PluX, PluY, PluWidth, PluHeight, plu!.FontWidth, plu.Text); }
        else { AppendUpc(zpl, model.Upc); }
        AppendCentered(zpl, DateX, DateCaptionY, DateWidth, DateCaptionHeight, 14, "PACK DATE");
        // The invariant culture keeps month names in English, so March 7 prints as MAR07 whatever
        // the machine locale is.
        AppendCentered(zpl, DateX, DateValueY, DateWidth, DateValueHeight, 28, model.PackDate.ToString("MMMdd", CultureInfo.InvariantCulture).ToUpperInvariant());
        zpl.AppendLine("^FO" + VoiceX + "," + VoiceY + "^GB" + VoiceWidth + "," + VoiceHeight + ",3,B,0^FS");
        // The first two voice digits print small and low and the last two print large, both inside
        // the box drawn on the line above.
        zpl.AppendLine("^FO668,347^A0N,38,23^FD" + voice[..2] + "^FS");
        zpl.AppendLine("^FO718,319^A0N,66,37^FD" + voice.Substring(2,2) + "^FS");
        // ^PQ repeats the whole format as many times as quantity.
        zpl.AppendLine("^PQ" + quantity.ToString() + ",0,1,N");
        zpl.AppendLine("^XZ");
        return zpl.ToString();
    }
    public IList<ZplLayoutRegion> GetLayoutRegions() => Layout.GetMajorRegions();
    /// <summary>
    /// An explicit mode on the model wins. Otherwise the mode is inferred only when exactly one of
    /// PLU or UPC is filled in; both or neither gives Unspecified.
    /// </summary>
    public static BasicCaseIdentifierMode ResolveIdentifierMode(LabelModel model)
    {
        if (model == null) { return BasicCaseIdentifierMode.Unspecified; }
        if (model.BasicCaseIdentifierMode == BasicCaseIdentifierMode.Plu) { return BasicCaseIdentifierMode.Plu; }
        if (model.BasicCaseIdentifierMode == BasicCaseIdentifierMode.Upc) { return BasicCaseIdentifierMode.Upc; }
        var hasPlu = !string.IsNullOrWhiteSpace(model.Plu); var hasUpc = !string.IsNullOrWhiteSpace(model.Upc);
        if (hasPlu && !hasUpc) { return BasicCaseIdentifierMode.Plu; }
        if (hasUpc && !hasPlu) { return BasicCaseIdentifierMode.Upc; }
        return BasicCaseIdentifierMode.Unspecified;
    }
    /// <summary>
    /// Errors are collected instead of thrown, so one call can report every missing or overflowing
    /// field.
    /// </summary>
    public static IList<string> ValidateTextIntegrity(LabelModel model)
    {
        var errors = new List<string>();
        if (model == null) { errors.Add("A label model is required."); return errors; }
        var mode = ResolveIdentifierMode(model);
        // At most one identifier error is added: Unspecified, a bad PLU, or a bad UPC-A check
        // digit.
        if (mode == BasicCaseIdentifierMode.Unspecified) { errors.Add("Select whether the Basic Case Label uses PLU (bulk case) or UPC-A (prepack case). A combined Basic identifier mode is not supported by the official reference."); }
        else if (mode == BasicCaseIdentifierMode.Plu && !ValidationService.IsValidProductionPlu(model.Plu)) { errors.Add("The Basic Case Label PLU mode requires a valid 4- or 5-digit PLU."); }
        else if (mode == BasicCaseIdentifierMode.Upc && !ValidationService.IsValidUpcA((model.Upc ?? string.Empty).Trim())) { errors.Add("The Basic Case Label UPC mode requires a valid 12-digit UPC-A with the correct check digit."); }
        if (string.IsNullOrWhiteSpace(ResponsibleParty(model))) { errors.Add("Responsible Party is required for the Basic Case Label."); }
        CheckPlan(errors, PlanProduct(model), "Commodity / variety");
        CheckPlan(errors, PlanPack(model), "Size / packaging");
        CheckPlan(errors, PlanOrigin(model), "Origin");
        // An overflowing responsible-party plan means none of the three font tiers fit, so the
        // label would otherwise lose text.
        if (PlanResponsibleParty(model).Overflow) { errors.Add("Responsible Party, optional Grade, and location cannot fit the measured Basic Case Label allocation without truncation."); }
        if (mode == BasicCaseIdentifierMode.Plu) { CheckPlan(errors, PlanPlu(model), "PLU"); }
        // An ArgumentException from the GS1 builder adds no message here; Render reaches the
        // builder before validation and throws it there.
        try { CheckPlan(errors, PlanGs1HumanReadable(model, Gs1DataBuilder.Build(model.Gtin, model.PackDate, model.LotNumber)), "GS1 human-readable data"); }
        catch (ArgumentException) { }
        return errors;
    }
    /// <summary>
    /// The text is fitted to the usable barcode width and then centered within that same span,
    /// starting at HriX.
    /// </summary>
    public static FittedTemplateText PlanGs1HumanReadable(LabelModel model, Gs1BarcodeData barcode) => Center(PlanOneLine(HriX, HriY, HriHeight, HriPreferredWidth, HriMinimumWidth, Gs1UsableWidth(model), barcode == null ? string.Empty : barcode.HumanReadableText, 80), HriX, Gs1UsableWidth(model));
    /// <summary>
    /// Commodity and variety are joined as "APPLE / GALA"; if one part is blank, only the other
    /// part is used.
    /// </summary>
    public static FittedTemplateText PlanProduct(LabelModel model) => PlanOneLine(ProductX, ProductY, ProductHeight, ProductPreferredWidth, ProductMinimumWidth, ProductAllocationWidth, Join(model?.Commodity, model?.Variety, " / "), 75);
    public static FittedTemplateText FitDescription(LabelModel model) => PlanProduct(model);
    public static FittedTemplateText PlanPack(LabelModel model) => PlanOneLine(PackX, PackY, PackHeight, PackPreferredWidth, PackMinimumWidth, PackAllocationWidth, model == null ? string.Empty : PackClaimResolver.Resolve(model.PackSize, model.OrganicDesignation), 90);
    /// <summary>
    /// The text is inset 6 dots horizontally and 2 dots vertically inside the origin box. With the
    /// 38-dot height it fits the 42-dot box, and the usable width is 590 - 12 = 578.
    /// </summary>
    public static FittedTemplateText PlanOrigin(LabelModel model) => PlanOneLine(OriginBoxX + 6, OriginBoxY + 2, DateValueHeight, PackPreferredWidth, PackMinimumWidth, OriginBoxWidth - 12, FormatOrigin(model), 60);
    /// <summary>
    /// HriHeight (24) is passed as the preferred font width here. The text becomes "PLU " plus the
    /// trimmed code and may be at most 12 characters.
    /// </summary>
    public static FittedTemplateText PlanPlu(LabelModel model) => Center(PlanOneLine(PluX, PluY, PluHeight, HriHeight, 18, PluWidth, model == null || string.IsNullOrWhiteSpace(model.Plu) ? string.Empty : "PLU " + model.Plu.Trim(), 12), PluX, PluWidth);
    /// <summary>
    /// Each field starts on a new line in the order company, "GRADE x", location. Three font tiers
    /// are tried from largest to smallest, and the first that fits wins.
    /// </summary>
    public static BasicResponsiblePartyTextPlan PlanResponsibleParty(LabelModel model)
    {
        IList<string> fields = new List<string>{ResponsibleParty(model),string.IsNullOrWhiteSpace(model?.Grade)?string.Empty:"GRADE "+model!.Grade!.Trim(),model?.LocationText ?? string.Empty};
        BasicResponsiblePartyTextPlan plan;
        // Tier 1: a width of 18 gives 340 / 18 = 18 characters per line, and 3 lines x 30 + 2 gaps
        // x 1 = 92 dots fits the 94-dot height.
        if(TryPlanResponsible(fields,30,18,1,3,out plan)){return plan;}
        if(TryPlanResponsible(fields,28,PackMinimumWidth,2,3,out plan)){return plan;}
        // Tier 3 allows four lines: 4 x 22 + 3 x 2 = 94 dots, exactly the region height, with 340
        // / 14 = 24 characters per line.
        if(TryPlanResponsible(fields,22,14,2,4,out plan)){return plan;}
        // An overflow plan has no lines, so appending it writes nothing; Render has already thrown
        // through the integrity check by then.
        return new BasicResponsiblePartyTextPlan{Overflow=true};
    }
    /// <summary>
    /// The result is capped at 772 dots, so a very long lot number cannot push the HRI or demo text
    /// past the allocation.
    /// </summary>
    public static int Gs1UsableWidth(LabelModel model) => Math.Min(BarcodeAllocationWidth, Gs1BarcodeWidthEstimator.EstimateWidthDots(model == null ? string.Empty : model.LotNumber));
    public static string FormatOrigin(LabelModel model)
    {
        if (model == null) { return string.Empty; }
        var origin = model.Origin;
        // When no structured origin has a country code, a fresh origin is built from the plain
        // country-of-origin field.
        if (origin == null || string.IsNullOrWhiteSpace(origin.CountryCode))
        { origin = OriginCatalog.Create(model.CountryOfOrigin, string.Empty); }
        var countryCode = OriginCatalog.NormalizeCountryCode(origin.CountryCode);
        var country = OriginCatalog.DisplayCountry(origin.CountryCode).ToUpperInvariant();
        var code = (origin.SubdivisionCode ?? string.Empty).Trim();
        // Subdivision codes are matched without regard to case. An unknown code falls back to the
        // raw code in upper case.
        var subdivision = OriginCatalog.GetSubdivisions(countryCode)
            .FirstOrDefault(option => string.Equals(option.Code, code, StringComparison.OrdinalIgnoreCase));
        var subdivisionDisplay = subdivision == null
            ? code.ToUpperInvariant()
            : subdivision.DisplayName.ToUpperInvariant();
        // Only US and CA origins include the subdivision, giving "GROWN IN <SUBDIVISION>,
        // <COUNTRY>"; all others show only the country, and an empty country gives empty text.
        if ((countryCode == "US" || countryCode == "CA") && subdivisionDisplay.Length > 0)
        {
            return "GROWN IN " + subdivisionDisplay + ", " + country;
        }
        return country.Length == 0 ? string.Empty : "GROWN IN " + country;
    }
    /// <summary>
    /// Font width drops one step at a time from preferred to minimum until the estimated width
    /// fits. Overflow is set when the text is still too wide at the minimum or is longer than
    /// maximumLength.
    /// </summary>
    private static FittedTemplateText PlanOneLine(int x,int y,int height,int preferredWidth,int minimumWidth,int allocationWidth,string value,int maximumLength)
    {
        var text=TemplateGeometryMetrics.CleanText(value); var width=preferredWidth;
        var measured=TemplateGeometryMetrics.EstimateZebraFontZeroWidth(text,width);
        while(width>minimumWidth&&measured>allocationWidth){width--;measured=TemplateGeometryMetrics.EstimateZebraFontZeroWidth(text,width);}
        // Empty text gets a font width of 0 and empty bounds, which CheckPlan reports as a missing
        // field and AppendFitted skips.
        return new FittedTemplateText{Text=text,OriginalText=text,FontWidth=text.Length==0?0:width,Overflow=text.Length>maximumLength||measured>allocationWidth,Bounds=text.Length==0?Rectangle.Empty:new Rectangle(x,y,measured,height)};
    }
    /// <summary>
    /// Shifts the bounds right by half the unused width; for example, 130 dots measured in a
    /// 230-dot region starting at 400 moves x to 450. Zero-width plans are left as they are.
    /// </summary>
    private static FittedTemplateText Center(FittedTemplateText plan,int x,int width){if(plan!=null&&plan.Bounds.Width>0){plan.Bounds=new Rectangle(x+Math.Max(0,(width-plan.Bounds.Width)/2),plan.Bounds.Y,plan.Bounds.Width,plan.Bounds.Height);}return plan;}
    /// <summary>
    /// Fills lines greedily, words are never split, and a single word longer than the per-line
    /// capacity fails the tier at once.
    /// </summary>
    private static bool TryPlanResponsible(IList<string> fields,int height,int width,int gap,int maximumLines,out BasicResponsiblePartyTextPlan plan)
    { var lines=new List<string>();int capacity=Math.Max(1,ResponsibleWidth/width); foreach(var field in fields.Where(x=>!string.IsNullOrWhiteSpace(x))){var line=new List<string>();foreach(var word in Clean(field).Split(new[]{' '},StringSplitOptions.RemoveEmptyEntries)){if(word.Length>capacity){plan=null;return false;}if(line.Count==0)line.Add(word);else if(line[^1].Length+1+word.Length<=capacity)line[^1]+=" "+word;else line.Add(word);}lines.AddRange(line);}int blockHeight=(lines.Count*height)+Math.Max(0,lines.Count-1)*gap;if(lines.Count>maximumLines||blockHeight>ResponsibleHeight){plan=null;return false;}plan=BasicResponsiblePartyTextPlan.Create(lines,height,width,gap);return true;}
    /// <summary>
    /// Each line's y steps by line height plus gap from ResponsibleY, following the spacing checked
    /// during planning.
    /// </summary>
    private static void AppendResponsibleParty(StringBuilder zpl,BasicResponsiblePartyTextPlan plan){for(int i=0;i<plan.Lines.Count;i++){int y=ResponsibleY+i*(plan.LineHeight+plan.LineGap);zpl.AppendLine("^FO"+ResponsibleX+","+y+"^A0N,"+plan.LineHeight+","+plan.FontWidth+"^FD"+plan.Lines[i]+"^FS");}}
    private static void AppendDemoWarning(StringBuilder zpl,LabelModel model)
    {
        // The warning starts 8 dots right of the barcode's usable width and may extend to x 792.
        var x=20+Gs1UsableWidth(model)+8;
        var available=792-x;
        IList<string>? lines=null;
        int size = 10;
        // Font widths 10 down to 6 are tried. For example, 164 dots free at width 10 gives 16
        // characters per line, so the text wraps into three lines of at most six allowed.
        while(size>=6&&lines==null){lines=WrapWords(DemoWarning,Math.Max(1,available/size),6);size--;}        
        // The loop decrements once more after the successful attempt, so this restores the width
        // that actually produced the lines.
        size++;
        // The ^FX line is only a comment inside the ZPL job; the visible warning is the text
        // printed by the fields below.
        if(lines==null) throw new InvalidOperationException("The explicit DEMO warning cannot fit beside the GS1 barcode without overlap.");        zpl.AppendLine("^FX DEMO DATA MUST NOT BE USED IN PRODUCTION^FS");
        // Lines are placed 16 dots apart from y 20, each with a fixed 14-dot height.
        for(int i=0;i<lines.Count;i++)zpl.AppendLine("^FO"+x+","+(20+i*16)+"^A0N,14,"+size+"^FD"+lines[i]+"^FS");
    }
    /// <summary>
    /// Returns null when a word is longer than capacity or the text needs more than maximumLines
    /// lines, so the caller can try a narrower font.
    /// </summary>
    private static IList<string>? WrapWords(string value,int capacity,int maximumLines)
    {
        var lines=new List<string>();
        foreach(var word in value.Split(new[]{' '},StringSplitOptions.RemoveEmptyEntries))
        {
            if(word.Length>capacity) return null;
            if(lines.Count==0) lines.Add(word);
            else if(lines[^1].Length+1+word.Length<=capacity) lines[^1]+=" "+word;
            else if(lines.Count<maximumLines) lines.Add(word);
            else return null;
        }
        return lines;
    }
    private static void AppendUpc(StringBuilder zpl,string upc)
    {
        var footprint=TemplateGeometryMetrics.MeasureUpc(new ZplLayoutRegion{X=UpcX,Y=UpcY,Width=UpcWidth,Height=UpcHeight},UpcBarHeight);
        // Only the first eleven digits are sent; the twelfth digit was checked during validation
        // and UPC-A encoding supplies it. The position comes from the measured footprint, not
        // directly from UpcX and UpcY.
        zpl.AppendLine("^FO"+footprint.AnchorBounds.X+","+footprint.AnchorBounds.Y+"^BY2,2,"+UpcBarHeight+"^BUN,"+UpcBarHeight+",Y,N,Y^FD"+upc.Trim().Substring(0,11)+"^FS");
    }
    /// <summary>
    /// The bounds height is used as the font height, and planned text that is empty is skipped.
    /// </summary>
    private static void AppendFitted(StringBuilder zpl,FittedTemplateText fitted){if(fitted==null||fitted.Text.Length==0)return;zpl.AppendLine("^FO"+fitted.Bounds.X+","+fitted.Bounds.Y+"^A0N,"+fitted.Bounds.Height+","+fitted.FontWidth+"^FD"+fitted.Text+"^FS");}
    /// <summary>
    /// ^FB makes a one-line, centered field block of the given width, so no measured x position is
    /// needed.
    /// </summary>
    private static void AppendCentered(StringBuilder zpl,int x,int y,int width,int height,int fontWidth,string value){if(string.IsNullOrWhiteSpace(value))return;zpl.AppendLine("^FO"+x+","+y+"^A0N,"+height+","+fontWidth+"^FB"+width+",1,0,C,0^FD"+value+"^FS");}
    /// <summary>
    /// Empty text is reported as required and stops there; otherwise only an overflow is reported.
    /// </summary>
    private static void CheckPlan(ICollection<string> errors,FittedTemplateText plan,string name){if(plan==null||plan.Text.Length==0){errors.Add(name+" is required for the Basic Case Label.");return;}if(plan.Overflow){errors.Add(name+" cannot fit the measured Basic Case Label allocation without truncation.");}}
    private static string ResponsibleParty(LabelModel model)
    {
        if (model == null) { return string.Empty; }
        return model.CompanyName ?? string.Empty;
    }
    /// <summary>
    /// When the first part is blank, the second is returned without trimming, and a null becomes an
    /// empty string.
    /// </summary>
    private static string Join(string first,string second,string separator){if(string.IsNullOrWhiteSpace(first))return second??string.Empty;if(string.IsNullOrWhiteSpace(second))return first;return first.Trim()+separator+second.Trim();}
    private static string Clean(string value)=>TemplateGeometryMetrics.CleanText(value);
}
/// <summary>
/// Create copies the given lines into its own list; setting Overflow alone leaves the plan with no
/// lines.
/// </summary>
public sealed class BasicResponsiblePartyTextPlan { public IList<string> Lines { get; } = new List<string>(); public int LineHeight { get; private set; } public int FontWidth { get; private set; } public int LineGap { get; private set; } public bool Overflow { get; set; } public static BasicResponsiblePartyTextPlan Create(IList<string> lines,int lineHeight,int fontWidth,int lineGap){var plan=new BasicResponsiblePartyTextPlan{LineHeight=lineHeight,FontWidth=fontWidth,LineGap=lineGap};foreach(var line in lines)plan.Lines.Add(line);return plan;} }
/// <summary>
/// Describes the label's regions as rectangles instead of writing ZPL. The regions move and resize
/// according to which identifiers are shown and whether a grade is present.
/// </summary>
public static class PeldelinHarmonized2024UsLayout
{
    public const int WidthDots = 812;
    public const int HeightDots = 406;
    public const int Dpi = 203;
    public const int SafeInsetDots = 15;
    public const int Gs1ModuleWidthDots = 2;
    public const int Gs1BarHeightDots = 102;
    public const int Gs1HriHeightDots = 28;
    public const int UpcModuleWidthDots = 3;
    public const int UpcBarHeightDots = 62;
    public const int UpcHriHeightDots = 14;
    /// <summary>
    /// By default both UPC and PLU are shown and there is no grade.
    /// </summary>
    public static HarmonizedLayoutDefinition Create() => Create(HarmonizedIdentifierDisplayMode.UpcAndPlu, false);
    public static HarmonizedLayoutDefinition Create(
        HarmonizedIdentifierDisplayMode mode,
        bool hasGrade)
    {
        var showUpc = mode is HarmonizedIdentifierDisplayMode.UpcOnly or HarmonizedIdentifierDisplayMode.UpcAndPlu;
        var showPlu = mode is HarmonizedIdentifierDisplayMode.PluOnly or HarmonizedIdentifierDisplayMode.UpcAndPlu;
        var combined = showUpc && showPlu;
        // The responsible party narrows as identifiers take space: 290 dots with UPC, 390 with PLU
        // only, and 590 with neither.
        var responsibleWidth = showUpc ? 290 : showPlu ? 390 : 590;
        // With a grade, a 22-dot grade band sits at y 296 and the responsible region starts at 322
        // with height 68; both versions end at y 390.
        var responsibleRect = hasGrade
            ? new Rectangle(20, 322, responsibleWidth, 68)
            : new Rectangle(20, 296, responsibleWidth, 94);
        var identifierRect = showUpc
            ? new Rectangle(315, 248, 339, 143)
            : new Rectangle(425, 296, 215, 94);
        // In combined mode the PLU moves up to y 252, beside the origin, which shrinks to 290 dots
        // wide so the two do not overlap.
        var pluRect = combined
            ? new Rectangle(325, 252, 280, 36)
            : new Rectangle(430, 326, 190, 36);
        return new HarmonizedLayoutDefinition
        {
            WidthDots = WidthDots,
            HeightDots = HeightDots,
            SafeBounds = new Rectangle(SafeInsetDots, SafeInsetDots, 782, 376),
            Gs1Allocation = new Rectangle(20,SafeInsetDots,772,130),
            Gs1HumanReadable = new Rectangle(20,121,772,24),
            Commodity = new Rectangle(20, 149, 600, 43),
            Pack = new Rectangle(20, 195, 772, 40),
            Divider = new Rectangle(20, 240, 772, 4),
            Origin = new Rectangle(20, 248, combined ? 290 : 590, 42),
            ResponsibleParty = responsibleRect,
            Grade = hasGrade ? new Rectangle(20, 296, responsibleWidth, 22) : Rectangle.Empty,
            IdentifierRegion = identifierRect,
            UpcAllocation = new Rectangle(315,309,339,82),
            Plu = pluRect,
            DateCaption = new Rectangle(612, 248, 180, 22),
            DateValue = new Rectangle(612, 270, 180, 38),
            VoicePick = new Rectangle(660, 316, 132, 74),
            DemoNotice = new Rectangle(620, 172, 177, 14)
        };
    }
    /// <summary>
    /// Applies the same 6-dot horizontal and 2-dot vertical inset as the renderer's origin plan:
    /// (20, 248, 590, 42) becomes (26, 250, 578, 38).
    /// </summary>
    public static Rectangle OriginTextAllocation(HarmonizedLayoutDefinition layout)
    {
        return new Rectangle(
            layout.Origin.X + 6,
            layout.Origin.Y + 2,
            layout.Origin.Width - 12,
            layout.Origin.Height - 4);
    }
}
