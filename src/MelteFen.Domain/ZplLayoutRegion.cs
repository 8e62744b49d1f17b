namespace MelteFen.Domain
{
    /// <summary>Starting coordinate and max extents for a single ZPL rendering block.</summary>
    public sealed class ZplLayoutRegion
    {
        /// <summary>Name of the layout region (e.g. header, left_date)</summary>
        public string? Name { get; set; }
        public int X { get; set; }
        public int Y { get; set; }
        /// <summary>
        /// Width and Height are limits, not the drawn size; nothing here checks that they are
        /// positive.
        /// </summary>
        public int Width { get; set; }
        public int Height { get; set; }
    }
}
