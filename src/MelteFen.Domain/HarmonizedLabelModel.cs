/*
 * Defines the data of the harmonized case label and the evidence records around it.
 * HarmonizedLabelModel holds the separated label fields and derives which retail identifiers to
 * show from whether UPC-A and PLU text is present. HarmonizedGs1Data keeps encoder input, element
 * data, printed text and module count for an EAN/UPC symbol. The Voice Pick types record the
 * gathered evidence and the decision that gates production. IdentifierDisplayMode is the only
 * computed value; everything else is plain storage.
 */
namespace MelteFen.Domain
{
    /// <summary>Canonical separated data for the incomplete harmonized case label.</summary>
    public sealed class HarmonizedLabelModel
    {
        public string? CaseGtin14 { get; set; }
        public string? Lot { get; set; }
        public AiDateValue? Date { get; set; }
        public string? Commodity { get; set; }
        public string? Variety { get; set; }
        public string? PackDescription { get; set; }
        public StructuredOrigin Origin { get; set; }
        public string? ResponsibleParty { get; set; }
        public string? FacilityLocation { get; set; }
        public string? Grade { get; set; }
        public string? UpcA { get; set; }
        public string? Plu { get; set; }
        public string? DemoNotice { get; set; }

        /// <summary>
        /// Creating an empty StructuredOrigin means Origin is not null on a new model, unlike the
        /// other reference fields, although the setter still accepts any value.
        /// </summary>
        public HarmonizedLabelModel() { Origin = new StructuredOrigin(); }

        /// <summary>Derived bounded composition state; no caller-controlled bundle flag exists.</summary>
        public HarmonizedIdentifierDisplayMode IdentifierDisplayMode
        {
            // Recomputed on every read from UpcA and Plu, with null, empty or whitespace-only text
            // counting as absent. For example, UpcA set and Plu of only spaces gives UpcOnly, both
            // non-blank gives UpcAndPlu, and both blank gives Neither. There is no setter, so the
            // mode changes only when those two strings change.
            get
            {
                bool hasUpc = !string.IsNullOrWhiteSpace(UpcA), hasPlu = !string.IsNullOrWhiteSpace(Plu);
                if (hasUpc && hasPlu) return HarmonizedIdentifierDisplayMode.UpcAndPlu;
                if (hasUpc) return HarmonizedIdentifierDisplayMode.UpcOnly;
                if (hasPlu) return HarmonizedIdentifierDisplayMode.PluOnly;
                return HarmonizedIdentifierDisplayMode.Neither;
            }
        }
    }

    /// <summary>Canonical Zebra encoder input and protocol-aligned OCR for EAN/UPC symbols.</summary>
    public sealed class HarmonizedGs1Data
    {
        public string? ZebraModeDFieldData { get; set; }
        public string? EncodedElementData { get; set; }
        public string? HumanReadableText { get; set; }
        public int EncodedModuleCount { get; set; }
    }

    /// <summary>Local bounded evidence preserving the identification-only Voice Pick gate.</summary>
    public sealed class VoicePickEvidenceStatus
    {
        /// <summary>
        /// AuthorityDecision is nullable, so evidence can be recorded before any decision has been
        /// mapped from it.
        /// </summary>
        public StandardsAuthorityResolutionStatus ResolutionStatus { get; set; }
        public VoicePickAuthorityDecision? AuthorityDecision { get; set; }
        public VoicePickAlgorithmAuthorityStatus AlgorithmAuthority { get; set; }
        public VoicePickAlgorithmImplementationStatus AlgorithmImplementation { get; set; }
        public HarmonizedArtworkConsistencyStatus ArtworkConsistency { get; set; }
        public HarmonizedArtworkClarificationStatus ArtworkClarification { get; set; }
        public string? PublishedAlgorithmName { get; set; }
        public string? PublishedAlgorithmParameters { get; set; }
        public string? OfficialBestPracticesVector { get; set; }
        /// <summary>
        /// The CRC16 values are stored as plain ints, and this class does not check that they fit
        /// in 0 to 65535.
        /// </summary>
        public int OfficialBestPracticesCrc16 { get; set; }
        public string? ArtworkSampleInput { get; set; }
        public string? ArtworkVisibleValue { get; set; }
        public string? CalculatorValueWithDate { get; set; }
        public int CalculatorCrc16WithDate { get; set; }
        public string? CalculatorValueWithoutDate { get; set; }
        public int CalculatorCrc16WithoutDate { get; set; }
        public bool ArtworkDisplayedGtinCheckDigitValid { get; set; }
        public string? CorrectedArtworkGtin { get; set; }
        public string? CorrectedArtworkCalculatorValue { get; set; }
        public int CorrectedArtworkCrc16 { get; set; }
        public string? CalculatorSourceCodeStatus { get; set; }
        public string? NewAuthoritativeEvidence { get; set; }
        public string? Conclusion { get; set; }
    }

    /// <summary>Deterministic mapping from approved evidence to production eligibility.</summary>
    public sealed class VoicePickAuthorityDecision
    {
        /// <summary>
        /// Stores each part of one decision as a separate settable field, and nothing here ties
        /// Outcome, Requirement and ProductionEffect together, so the code that builds a decision
        /// must keep them consistent.
        /// </summary>
        public VoicePickAuthorityOutcome Outcome { get; set; }
        public StandardsAuthorityResolutionStatus AuthorityStatus { get; set; }
        public RequirementLevel Requirement { get; set; }
        public VoicePickProductionEffect ProductionEffect { get; set; }
        public bool ExplicitAuthorityPresent { get; set; }
        public string? AuthorityEvidence { get; set; }
    }
}
