/*
 * Holds the values one label is rendered from and derives both the GS1 element string and its
 * human-readable line from Gtin, PackDate and LotNumber. The remaining fields are plain storage
 * for the renderer.
 */
using System;

namespace MelteFen.Domain
{
    /// <summary>Model used to render the required label fields.</summary>
    public sealed class LabelModel
    {
        public bool IsDemoData { get; set; }

        public string? ProductName { get; set; }
        public string? Commodity { get; set; }
        public string? Variety { get; set; }
        public string? Brand { get; set; }
        public string? PackSize { get; set; }
        public string? CountryOfOrigin { get; set; }
        public MelteFen.Domain.StructuredOrigin? Origin { get; set; }
        public string? Gtin { get; set; }
        public string? LotNumber { get; set; }
        public DateTime PackDate { get; set; }
        public string? GrowerPacker { get; set; }
        public string? VoicePickCode { get; set; }
        public VoicePickValueSource VoicePickSource { get; set; }
        public string? OrganicDesignation { get; set; }
        public string? Grade { get; set; }
        public BasicCaseIdentifierMode BasicCaseIdentifierMode { get; set; }
        public string? CompanyName { get; set; }

        public string? LocationText { get; set; }
        public string? Customer { get; set; }
        public string? FirstSourceText { get; set; }
        public string? Upc { get; set; }
        public string? Plu { get; set; }
        public string? PackWeek { get; set; }

        public string? TwoDimensionalCodeType { get; set; }
        public string? TwoDimensionalCodeData { get; set; }
        
        // Additional customer data
        public string? AdditionalCustomerData { get; set; }

        // Human-readable GS1 human-readable string
        public string HumanReadableBarcodeData
        {
            // Uses the same three fields as Gs1ElementString, with each AI in parentheses and a
            // space before the next one. For Gtin 12345678901231 and lot A1, it yields
            // "(01)12345678901231 (13)" followed by the six yyMMdd digits and then " (10)A1".
            get
            {
                return $"(01){Gtin} (13){PackDate:yyMMdd} (10){LotNumber}";
            }
        }

        /// <summary>Gets the GS1 element string used by production rendering and decoders.</summary>
        public string Gs1ElementString
        {
            get
            {
                // Nothing checks Gtin length here, and a null Gtin or LotNumber just leaves that
                // element empty instead of failing. The lot comes last, where a variable-length
                // element can end without a separator. An unset PackDate (DateTime's default)
                // formats as 010101.
                return $"01{Gtin}13{PackDate:yyMMdd}10{LotNumber}";
            }
        }
    }
}
