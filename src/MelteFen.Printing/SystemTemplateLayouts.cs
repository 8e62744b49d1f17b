/*
 * Builds the fixed label geometry for the system templates, one factory method per template, each
 * returning a freshly initialised LabelTemplateLayout. Standard takes its coordinates from the
 * basic renderer's constants. CartonPallet and SamsClub2023 place regions with literal dot values.
 * Walmart, SamsClub and SamsClubV2 all go through the private Retailer composition, which differs
 * only by template id and QR size. Every region is made by the Region and Text helpers, so each
 * text field carries its box, font sizing limits and a maximum character count.
 */
using MelteFen.Domain;
using Basic = MelteFen.Printing.PeldelinFourByTwoZplRenderer;

namespace MelteFen.Printing;

/// <summary>
/// Fixed 4 x 2 inch, 203 DPI geometry of the system templates. Each call returns a new instance. The retailer and
/// Carton / Pallet regions keep the 15-dot safe boundary and the clearances that TemplateGeometryValidator and
/// TemplateReferenceLayoutValidator require.
/// </summary>
public static class SystemTemplateLayouts
{
    /// <summary>The Basic Case Label regions, taken from the standard renderer's own constants.</summary>
    public static LabelTemplateLayout Standard() => new()
    {
        TemplateId = SystemTemplateIds.StandardPeldelin,
        Gs1Barcode = Region("GS1-128 barcode", Basic.BarcodeAllocationX, Basic.BarcodeY, Basic.BarcodeAllocationWidth, Basic.BarcodeHeight),
        HumanReadable = Text("GS1 human-readable text", Basic.HriX, Basic.HriY, Basic.BarcodeAllocationWidth, Basic.HriHeight, Basic.HriHeight, Basic.HriPreferredWidth, Basic.HriMinimumWidth, 80),
        Product = Text("Commodity / variety", Basic.ProductX, Basic.ProductY, Basic.ProductAllocationWidth, Basic.ProductHeight, Basic.ProductHeight, Basic.ProductPreferredWidth, Basic.ProductMinimumWidth, 75),
        Pack = Text("Size / packaging", Basic.PackX, Basic.PackY, Basic.PackAllocationWidth, Basic.PackHeight, Basic.PackHeight, Basic.PackPreferredWidth, Basic.PackMinimumWidth, 90),
        OriginBox = Region("Grown In origin box", Basic.OriginBoxX, Basic.OriginBoxY, Basic.OriginBoxWidth, Basic.OriginBoxHeight),
        Origin = Text("Origin", Basic.OriginBoxX + 6, Basic.OriginBoxY + 2, Basic.OriginBoxWidth - 12, Basic.DateValueHeight, Basic.DateValueHeight, Basic.PackPreferredWidth, Basic.PackMinimumWidth, 60),
        Company = Text("Responsible Party", Basic.ResponsibleX, Basic.ResponsibleY, Basic.ResponsibleWidth, Basic.ResponsibleHeight, 30, 18, 14, 90),
        Upc = Region("UPC-A", Basic.UpcX, Basic.UpcY, Basic.UpcWidth, Basic.UpcHeight),
        DateBlock = Region("Pack Date", Basic.DateX, Basic.DateCaptionY, Basic.DateWidth, Basic.DateCaptionHeight + Basic.DateValueHeight),
        VoiceBlock = Region("Voice Pick", Basic.VoiceX, Basic.VoiceY, Basic.VoiceWidth, Basic.VoiceHeight),
        DateFormat = "MMMdd", DateFontHeight = Basic.DateValueHeight, DateFontWidth = 28, DateTextCentered = true,
        UpcBarcodeHeight = Basic.UpcBarHeight, SplitVoice = true, VoiceFontHeight = 66, VoiceFontWidth = 37, VoiceLeadingFontHeight = 38, VoiceLeadingFontWidth = 23
    };

    /// <summary>Text column on the left, QR upper right, UPC lower left beneath the source stack, filled split voice pick.</summary>
    public static LabelTemplateLayout CartonPallet() => new()
    {
        TemplateId = SystemTemplateIds.CartonPallet,
        Gs1Barcode = Region("GS1-128 barcode", 20, 15, 772, 90),
        HumanReadable = Text("GS1 human-readable text", 20, 108, 772, 22, 22, 20, 10, 80),
        Product = Text("Commodity / variety", 20, 134, 440, 50, 50, 30, 12, 40),
        Pack = Text("Size / packaging", 20, 186, 440, 30, 30, 20, 9, 48),
        Origin = Text("Origin", 20, 218, 440, 26, 26, 16, 8, 55),
        Company = Text("Company", 20, 246, 440, 22, 22, 14, 8, 55),
        Location = Text("Location", 20, 270, 440, 20, 20, 14, 8, 55),
        Source = Text("Customer / destination", 20, 292, 440, 20, 20, 14, 8, 55),
        Upc = Region("UPC-A", 20, 322, 230, 69),
        Extra = Text("Additional customer data", 262, 330, 198, 40, 20, 12, 7, 56),
        Qr = Region("QR", 470, 138, 124, 124),
        VoiceBlock = Region("Voice Pick", 612, 138, 180, 110),
        DateBlock = Region("Pack Date", 612, 280, 180, 100),
        QrMagnification = 4, UpcBarcodeHeight = 55,
        DateBoxVisible = true, DateFormat = "MMMdd", DateFontHeight = 70, DateFontWidth = 30, DateTextCentered = true, DateTextVerticallyCentered = true,
        VoiceFilled = true, SplitVoice = true, VoiceValueOffsetY = 10, VoiceFontHeight = 90, VoiceFontWidth = 50, VoiceLeadingFontHeight = 50, VoiceLeadingFontWidth = 30
    };

    /// <summary>Left text column beside the reserved vertical barcode, centered QR over UPC, date and voice on the right.</summary>
    public static LabelTemplateLayout Walmart() => Retailer(SystemTemplateIds.WalmartPeldelin, 120);

    /// <summary>
    /// Same retailer composition with a 112-dot QR: its left edge is 455 - 112 / 2 = 399, so it
    /// spans 399 to 511.
    /// </summary>
    public static LabelTemplateLayout SamsClub() => Retailer(SystemTemplateIds.SamsClubPeldelin, 112);

    /// <summary>Boxed origin, top rule, lower-center UPC, unboxed date and no QR.</summary>
    public static LabelTemplateLayout SamsClub2023() => new()
    {
        TemplateId = SystemTemplateIds.SamsClub2023,
        TopRule = Region("Top rule", 20, 15, 772, 4),
        Gs1Barcode = Region("GS1-128 barcode", 20, 23, 772, 76),
        HumanReadable = Text("GS1 human-readable text", 20, 102, 772, 20, 20, 18, 10, 80),
        Product = Text("Commodity / variety", 20, 126, 772, 34, 34, 26, 12, 48),
        Pack = Text("Size / packaging", 20, 164, 500, 26, 26, 18, 9, 48),
        OriginBox = Region("Origin box", 20, 196, 500, 34),
        Origin = Text("Origin", 26, 200, 488, 26, 26, 16, 8, 55),
        Company = Text("Company", 20, 236, 360, 22, 22, 14, 8, 45),
        Location = Text("Location", 20, 262, 360, 20, 20, 14, 8, 45),
        Source = Text("First source", 20, 286, 360, 20, 20, 14, 8, 45),
        Extra = Text("Additional customer data", 20, 310, 360, 20, 20, 14, 8, 45),
        Upc = Region("UPC-A", 390, 300, 230, 76),
        DateBlock = Region("Pack Date", 630, 196, 162, 60),
        VoiceBlock = Region("Voice Pick", 640, 290, 152, 90),
        UpcBarcodeHeight = 56, DateFormat = "MMMdd", DateFontHeight = 50, DateFontWidth = 26, DateTextCentered = true, DateTextVerticallyCentered = true,
        VoiceTitleVisible = true, VoiceValueOffsetY = 30, VoiceFontHeight = 50, VoiceFontWidth = 24
    };

    /// <summary>The Sam's Club PELDELIN composition with a larger QR region.</summary>
    public static LabelTemplateLayout SamsClubV2() => Retailer(SystemTemplateIds.SamsClubPeldelinV2, 124);

    /// <summary>
    /// Shared layout for the retailer templates. The left column is a 36-dot reserved vertical
    /// barcode (20 to 56) followed by text starting at 64. The QR is centred on x 455, so its
    /// position moves with qrSize: 120 gives 395 to 515, and 124 gives 393 to 517 with its bottom
    /// at 290, 10 dots above the UPC at 300. The vertical barcode ends at 162 + 229 = 391, the
    /// bottom safe boundary.
    /// </summary>
    private static LabelTemplateLayout Retailer(string templateId, int qrSize) => new()
    {
        TemplateId = templateId,
        Gs1Barcode = Region("GS1-128 barcode", 20, 15, 772, 80),
        HumanReadable = Text("GS1 human-readable text", 20, 98, 772, 20, 20, 18, 10, 80),
        Product = Text("Commodity / variety", 20, 122, 772, 34, 34, 26, 12, 48),
        VerticalBarcode = Region("Reserved vertical barcode", 20, 162, 36, 229),
        Pack = Text("Size / packaging", 64, 162, 266, 26, 26, 18, 9, 36),
        Origin = Text("Origin", 64, 192, 266, 22, 22, 16, 8, 40),
        Company = Text("Company", 64, 218, 266, 44, 20, 14, 8, 60),
        Location = Text("Location", 64, 266, 266, 20, 20, 14, 8, 40),
        Source = Text("First source", 64, 290, 266, 44, 20, 14, 8, 60),
        Extra = Text(templateId == SystemTemplateIds.SamsClubPeldelin ? "Customer" : "Additional customer data", 64, 338, 266, 44, 20, 14, 8, 60),
        Qr = Region("QR", 455 - qrSize / 2, 166, qrSize, qrSize),
        Upc = Region("UPC-A", 340, 300, 230, 70),
        DateBlock = Region("Pack Date", 590, 190, 202, 76),
        VoiceBlock = Region("Voice Pick", 590, 282, 202, 100),
        QrMagnification = 4, UpcBarcodeHeight = 56,
        DateBoxVisible = true, DateFormat = "MMMdd", DateFontHeight = 56, DateFontWidth = 30, DateTextCentered = true, DateTextVerticallyCentered = true,
        VoiceTitleVisible = true, VoiceValueOffsetY = 30, VoiceFontHeight = 60, VoiceFontWidth = 40
    };

    /// <summary>
    /// Plain box with no text settings, used for barcodes, boxes, rules and the date and voice
    /// blocks.
    /// </summary>
    private static ZplLayoutRegion Region(string name, int x, int y, int width, int height) => new() { Name = name, X = x, Y = y, Width = width, Height = height };

    /// <summary>
    /// Arguments are positional: box (x, y, width, height), then font height, preferred and minimum
    /// font width, then maximum character length. Swapping the two widths would silently change how
    /// text is fitted.
    /// </summary>
    private static LabelTemplateTextRegion Text(string name, int x, int y, int width, int height, int fontHeight, int preferredFontWidth, int minimumFontWidth, int maximumLength) =>
        new() { Name = name, X = x, Y = y, Width = width, Height = height, FontHeight = fontHeight, PreferredFontWidth = preferredFontWidth, MinimumFontWidth = minimumFontWidth, MaximumLength = maximumLength };
}
