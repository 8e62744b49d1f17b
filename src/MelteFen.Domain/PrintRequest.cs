/*
 * Gathers what the operator chose for one print transaction, together with template identity,
 * optional overrides and, for a reprint, the original payload and job id. WithJobUpc returns a
 * copy whose product configuration comes from that configuration's own WithJobUpc.
 * OptionalJobDetailsSnapshot pairs each optional text value with a record of its source.
 */
using System;

namespace MelteFen.Domain
{
    /// <summary>User-selected values submitted for one physical transaction.</summary>
    public sealed class PrintRequest
    {
        /// <summary>Selected active company identifier.</summary>
        public string? SelectedLicensedCompanyId { get; set; }
        /// <summary>Product or case configuration.</summary>
        public ProductConfiguration? ProductConfiguration { get; set; }
        /// <summary>Target printer configuration.</summary>
        public PrinterConfiguration? Printer { get; set; }
        /// <summary>Lot number.</summary>
        public string? LotNumber { get; set; }
        /// <summary>Pack date.</summary>
        public DateTime PackDate { get; set; }
        /// <summary>Physical quantity in the transaction.</summary>
        public int Quantity { get; set; }

        public string? TemplateId { get; set; }
        public string? TemplateVersion { get; set; }
        public string? TemplateDisplayName { get; set; }
        /// <summary>
        /// The Original* fields stay null on a new request. OriginalPdfPayload is an array, so a
        /// request and any copy made by WithJobUpc share the same bytes.
        /// </summary>
        public string? OriginalZplPayload { get; set; }
        public string? OriginalOutputFormatSnapshot { get; set; }
        public byte[]? OriginalPdfPayload { get; set; }
        public string? OriginalPdfSha256 { get; set; }
        public long? OriginalPrintJobId { get; set; }
        public string? ReprintReason { get; set; }

        public StructuredOrigin? Origin { get; set; }
        public string? CustomerDestinationOverride { get; set; }
        public string? AdditionalCustomerReferenceOverride { get; set; }
        public string? FacilityLocationOverride { get; set; }
        public JobQrMode QrMode { get; set; }
        public string? QrContent { get; set; }
        public string? UpcOverride { get; set; }
        /// <summary>
        /// MemberwiseClone makes a shallow copy: value fields and strings are copied, while
        /// Printer, Origin, the PDF array and HistoricalOptionalJobDetails stay shared with this
        /// request. Only the copy's ProductConfiguration is reassigned, and when this request's
        /// configuration is null the copy's stays null. Being internal, the method is reachable
        /// only within this assembly.
        /// </summary>
        internal PrintRequest WithJobUpc(string? upc)
        {
            var copy = (PrintRequest)MemberwiseClone();
            copy.ProductConfiguration = ProductConfiguration?.WithJobUpc(upc);
            return copy;
        }
        public string? PackWeekOverride { get; set; }
        public OptionalJobDetailsSnapshot? HistoricalOptionalJobDetails { get; set; }
    }
    /// <summary>Snapshot of optional destination, reference, and Pack Week data attributed to each controlled text source.</summary>
    public sealed class OptionalJobDetailsSnapshot
    {
        public string? CustomerDestination { get; set; }
        public string? CustomerDestinationSource { get; set; }
        public string? AdditionalCustomerReference { get; set; }
        public string? AdditionalCustomerReferenceSource { get; set; }
        public string? FacilityLocation { get; set; }
        public string? FacilityLocationSource { get; set; }
        public string? PackWeek { get; set; }
        public string? PackWeekSource { get; set; }
    }
}
