using System;

namespace MelteFen.Domain
{
    /// <summary>Completed or failed print audit row.</summary>
    public sealed class PrintJob
    {
        /// <summary>Local audit identifier.</summary>
        public long Id { get; set; }
        /// <summary>UTC print timestamp.</summary>
        public DateTime TimestampUtc { get; set; }
        /// <summary>Windows user who initiated printing.</summary>
        public string? WindowsUser { get; set; }
        /// <summary>Product configuration identifier associated with the job.</summary>
        public long ProductConfigurationId { get; set; }
        /// <summary>Product name.</summary>
        public string? ProductName { get; set; }
        /// <summary>Commodity name.</summary>
        public string? Commodity { get; set; }
        /// <summary>Variety value.</summary>
        public string? Variety { get; set; }
        /// <summary>Brand or distribution value.</summary>
        public string? Brand { get; set; }
        /// <summary>Pack size value.</summary>
        public string? PackSize { get; set; }
        /// <summary>Country or multiple-source origin text.</summary>
        public string? CountryOfOrigin { get; set; }
        /// <summary>Normalized ISO 3166-1 alpha-2 country code for controlled origin output.</summary>
        public string? OriginCountryCode { get; set; }
        /// <summary>UN/ECE/CEFACT 3166-2 subdivision code when a country is known.</summary>
        public string? OriginSubdivisionCode { get; set; }
        /// <summary>GTIN applied to the label.</summary>
        public string? Gtin { get; set; }
        /// <summary>Lot applied to the label.</summary>
        public string? LotNumber { get; set; }
        /// <summary>Pack date applied to the label.</summary>
        public DateTime PackDate { get; set; }
        /// <summary>Grower or packer text.</summary>
        public string? GrowerPacker { get; set; }
        /// <summary>Voice Pick code; not an IFCO ID.</summary>
        public string? VoicePickCode { get; set; }
        /// <summary>Quantity printed in the transaction.</summary>
        public int Quantity { get; set; }
        /// <summary>Printer used for the transaction.</summary>
        public long PrinterId { get; set; }
        /// <summary>Friendly printer name snapshot.</summary>
        public string? PrinterName { get; set; }
        /// <summary>Windows queue snapshot.</summary>
        public string? PrinterWindowsQueue { get; set; }
        /// <summary>Output language snapshot.</summary>
        public string? PrinterOutputLanguage { get; set; }
        /// <summary>Print method snapshot.</summary>
        public string? PrinterPrintMethod { get; set; }
        /// <summary>Physical DPI snapshot.</summary>
        public int? PrinterPhysicalDpi { get; set; }
        /// <summary>Physical label width in inches snapshot.</summary>
        public decimal? PrinterLabelWidthInches { get; set; }
        /// <summary>Physical label height in inches snapshot.</summary>
        public decimal? PrinterLabelHeightInches { get; set; }
        /// <summary>Windows driver name snapshot.</summary>
        public string? PrinterDriverName { get; set; }
        /// <summary>
        /// Template identity is stored on the row, like the printer snapshots above, and is not
        /// only referenced.
        /// </summary>
        public string? TemplateId { get; set; }
        public string? TemplateName { get; set; }
        public string? TemplateVersion { get; set; }
        /// <summary>Printed or Failed.</summary>
        public string? Status { get; set; }
        public bool IsReprint { get; set; }
        /// <summary>
        /// Nullable link back to the source row. It is read together with IsReprint and
        /// ReprintReason, which this class doesn't keep in step.
        /// </summary>
        public long? OriginalPrintJobId { get; set; }
        public string? ReprintReason { get; set; }
        /// <summary>ZPL only when explicitly enabled.</summary>
        public string? ZplPayload { get; set; }
        /// <summary>Safe error summary.</summary>
        public string? ErrorMessage { get; set; }
        /// <summary>
        /// Each snapshot value is paired with the source it came from, matching
        /// OptionalJobDetailsSnapshot; write each value together with its source.
        /// </summary>
        public string? CustomerDestinationSnapshot { get; set; }
        public string? CustomerDestinationSource { get; set; }
        public string? AdditionalCustomerReferenceSnapshot { get; set; }
        public string? AdditionalCustomerReferenceSource { get; set; }
        public string? FacilityLocationSnapshot { get; set; }
        public string? FacilityLocationSource { get; set; }
        public string? PackWeekSnapshot { get; set; }
        public string? PackWeekSource { get; set; }
        public string? OutputFormatSnapshot { get; set; }
        /// <summary>
        /// The PDF bytes and StoredPdfSha256 sit side by side; change one only together with the
        /// other.
        /// </summary>
        public byte[]? StoredPdfPayload { get; set; }
        public string? StoredPdfSha256 { get; set; }

        /// <summary>Historical audit alias retained for existing views and exports.</summary>
        public string HistoricalCompanyName => GrowerPacker ?? string.Empty;
    }

    /// <summary>Result of a completed history cleanup operation.</summary>
    public sealed class HistoryCleanupResult
    {
        /// <summary>Impact that was applied.</summary>
        public HistoryCleanupImpact? Impact { get; set; }
        /// <summary>Backup path when one was created.</summary>
        public string? BackupPath { get; set; }
        /// <summary>True if full-deletion VACUUM completed.</summary>
        public bool SpaceReclaimed { get; set; }
    }

    /// <summary>Printer profile safe for cleanup listings.</summary>
    public sealed class UnusedPrinterProfileInfo
    {
        public long Id { get; set; }
        public string? PrinterName { get; set; }
        public string? WindowsQueue { get; set; }
        public string? OutputLanguage { get; set; }
        /// <summary>
        /// Non-nullable here, while PrintJob.PrinterPhysicalDpi is nullable, so copying a job
        /// snapshot back turns a missing DPI into zero.
        /// </summary>
        public int PhysicalDpi { get; set; }
        public bool Active { get; set; }
        public bool IsDefault { get; set; }
        public DateTime? LastUsedUtc { get; set; }
        /// <summary>
        /// Derived only from Active; IsDefault has no effect on this text.
        /// </summary>
        public string Status => Active ? "Active" : "Inactive";
    }
}
