/*
 * Stores the fixed geometry of one thermal template: plain rectangles for rules, barcodes and
 * blocks, text regions that add font sizing and length limits, and flags and sizes for the date
 * and Voice Pick blocks. GetMajorRegions flattens the regions that are set into one list of
 * rectangles, converting each text region and dropping its text-only settings, so callers can
 * treat every major area as plain geometry.
 */
using System.Collections.Generic;

namespace MelteFen.Domain
{
    /// <summary>Database-backed fixed geometry for one native thermal template.</summary>
    public sealed class LabelTemplateTextRegion
    {
        public string? Name { get; set; }
        public int X { get; set; }
        public int Y { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
        public int FontHeight { get; set; }
        public int PreferredFontWidth { get; set; }
        /// <summary>
        /// MaximumLength and MinimumFontWidth are stored beside the preferred width, but nothing in
        /// this class applies them.
        /// </summary>
        public int MaximumLength { get; set; }
        public int MinimumFontWidth { get; set; }
        /// <summary>
        /// Copies only the name and rectangle into a new region, dropping the font sizes and length
        /// limits. Later changes to the returned object do not affect this text region.
        /// </summary>
        public ZplLayoutRegion ToLayoutRegion() => new ZplLayoutRegion { Name = Name, X = X, Y = Y, Width = Width, Height = Height };
    }
    /// <summary>
    /// Every region is nullable, so a template sets only the regions it uses. Unset flags and font
    /// sizes default to false and 0.
    /// </summary>
    public sealed class LabelTemplateLayout
    {
        public string? TemplateId { get; set; }
        public ZplLayoutRegion? TopRule { get; set; }
        public ZplLayoutRegion? Gs1Barcode { get; set; }
        public LabelTemplateTextRegion? HumanReadable { get; set; }
        public LabelTemplateTextRegion? Product { get; set; }
        public LabelTemplateTextRegion? Pack { get; set; }
        public LabelTemplateTextRegion? Origin { get; set; }
        public ZplLayoutRegion? OriginBox { get; set; }
        public LabelTemplateTextRegion? Company { get; set; }
        public LabelTemplateTextRegion? Location { get; set; }
        public LabelTemplateTextRegion? Source { get; set; }
        public LabelTemplateTextRegion? Extra { get; set; }
        public ZplLayoutRegion? VerticalBarcode { get; set; }
        public ZplLayoutRegion? Qr { get; set; }
        public ZplLayoutRegion? Upc { get; set; }
        public ZplLayoutRegion? DateBlock { get; set; }
        public ZplLayoutRegion? VoiceBlock { get; set; }
        public LabelTemplateTextRegion? Warning { get; set; }
        public bool DateBoxVisible { get; set; }
        public bool DateFilled { get; set; }
        public bool VoiceFilled { get; set; }
        public bool SplitVoice { get; set; }
        public string? DateFormat { get; set; }
        public int QrMagnification { get; set; }
        public int UpcBarcodeHeight { get; set; }
        public int DateFontHeight { get; set; }
        public int DateFontWidth { get; set; }
        public int VoiceFontHeight { get; set; }
        public int VoiceFontWidth { get; set; }
        public int VoiceLeadingFontHeight { get; set; }
        public int VoiceLeadingFontWidth { get; set; }
        public int VoiceValueOffsetY { get; set; }
        public bool VoiceTitleVisible { get; set; }
        public bool DateTextCentered { get; set; }
        public bool DateTextVerticallyCentered { get; set; }

        /// <summary>
        /// Builds a fresh list on each call in a fixed order: top rule, GS1 barcode,
        /// human-readable, product, pack, origin box, origin, company, location, source, extra,
        /// vertical barcode, QR, UPC, date, voice, warning. Null regions are skipped, so a layout
        /// with only Gs1Barcode and Product returns two items, and an empty layout returns an empty
        /// list. Text regions come back as new copies, but plain regions are the very instances the
        /// layout holds, so editing one of those edits the layout.
        /// </summary>
        public IList<ZplLayoutRegion> GetMajorRegions()
        {
            var regions = new List<ZplLayoutRegion>();
            Add(regions, TopRule); Add(regions, Gs1Barcode);
            Add(regions, HumanReadable == null ? null : HumanReadable.ToLayoutRegion());
            Add(regions, Product == null ? null : Product.ToLayoutRegion());
            Add(regions, Pack == null ? null : Pack.ToLayoutRegion());
            // OriginBox is listed before Origin, the reverse of their declaration order.
            Add(regions, OriginBox);
            Add(regions, Origin == null ? null : Origin.ToLayoutRegion());
            Add(regions, Company == null ? null : Company.ToLayoutRegion());
            Add(regions, Location == null ? null : Location.ToLayoutRegion());
            Add(regions, Source == null ? null : Source.ToLayoutRegion());
            Add(regions, Extra == null ? null : Extra.ToLayoutRegion());
            Add(regions, VerticalBarcode); Add(regions, Qr); Add(regions, Upc);
            Add(regions, DateBlock); Add(regions, VoiceBlock);
            Add(regions, Warning == null ? null : Warning.ToLayoutRegion());
            return regions;
        }
        /// <summary>
        /// This shared null filter is what keeps null entries out of the list GetMajorRegions
        /// returns.
        /// </summary>
        private static void Add(ICollection<ZplLayoutRegion> regions, ZplLayoutRegion? region)
        {
            if (region != null) regions.Add(region);
        }
    }
}
