/*
 * Computes the PELDELIN Voice Pick code as a CRC-16 over the exact ASCII bytes of GTIN, lot and
 * optional date, then reduces it to four display digits. GetEvidenceStatus resolves a decision
 * through PeldelinVoicePickAuthorityPolicy and fills a status record. That record mixes fixed
 * explanatory text with CRC and calculator values recomputed on each call from literal sample
 * inputs, so the text vectors can be checked against live results.
 */
using System.Globalization;
using System.Text;
using MelteFen.Domain;

namespace MelteFen.Application;

public sealed class PeldelinVoicePickCodeService
{
    public ushort ComputePublishedCrc16(string gtin14, string lot, string? optionalDateYyMmDd)
    {
        if (gtin14 is null) throw new ArgumentNullException(nameof(gtin14));
        // Authority boundary: validate source strings exactly as supplied.  This is not data
        // normalization, trimming, padding, UPPER/lower-case folding, or a previous check-digit
        // repair: invalid GS1 application data remain capable of producing the displayed value.
        if (gtin14.Length != 14 || !gtin14.All(char.IsDigit)) throw new ArgumentException("GTIN must be exactly 14 digits and is not normalized.", nameof(gtin14));
        // An empty lot throws ArgumentNullException, the same as null.
        if (string.IsNullOrEmpty(lot)) throw new ArgumentNullException(nameof(lot));
        if (lot.Length > 20) throw new ArgumentException("Lot cannot exceed 20 characters.", nameof(lot));
        // Restricting the lot to 0x20 through 0x7E keeps each lot character a single unchanged
        // ASCII byte in the payload.
        if (lot.Any(value => value < 0x20 || value > 0x7E)) throw new ArgumentException("Lot must consist of printable ASCII characters.", nameof(lot));
        // A null or empty date means no date; anything else must be exactly six digits.
        if (!string.IsNullOrEmpty(optionalDateYyMmDd) && (optionalDateYyMmDd.Length != 6 || !optionalDateYyMmDd.All(char.IsDigit))) throw new ArgumentException("Optional date must be exactly six YYMMDD digits and is not normalized.", nameof(optionalDateYyMmDd));
        // No AI, parenthesis or separator is added, so only field order distinguishes GTIN, lot
        // and date bytes.
        var payload = gtin14 + lot + (optionalDateYyMmDd ?? string.Empty);
        // The CRC starts at zero and uses reflected polynomial 0xA001 with no final XOR. Each byte
        // is XORed into the low bits, then shifted right eight times, and the polynomial is XORed
        // in whenever the bit shifted out was 1.
        ushort crc = 0x0000;
        foreach (var value in Encoding.ASCII.GetBytes(payload))
        {
            crc ^= value;
            for (var bit = 0; bit < 8; bit++) crc = (ushort)((crc & 0x0001) != 0 ? (crc >> 1) ^ 0xA001 : crc >> 1);
        }
        return crc;
    }

    /// <summary>
    /// Modulo 10000 keeps the low four decimal digits of a 0 to 65535 CRC and zero-pads them; for
    /// example, 26359 gives "6359" and 42 gives "0042".
    /// </summary>
    public string ComputePublishedCalculatorValue(string gtin14, string lot, string? optionalDateYyMmDd) => (ComputePublishedCrc16(gtin14, lot, optionalDateYyMmDd) % 10000).ToString("0000", CultureInfo.InvariantCulture);

    public VoicePickEvidenceStatus GetEvidenceStatus()
    {
        // The requested outcome is a resolved one and the evidence is non-blank, so the policy
        // returns Resolved, Required, NonBlocking, with explicit authority set.
        var decision = new PeldelinVoicePickAuthorityPolicy().Resolve(
            VoicePickAuthorityOutcome.ResolvedCurrentPublishedAlgorithmGoverns,
            "Approved project evidence: the published PELDELIN method reproduces the official 6359 control vector and produces artwork value 9495 from the GS1-valid GTIN ending in 6. The apparent artwork GTIN check-digit inconsistency awaits PELDELIN/IFPA confirmation.");

        // The sample is computed both with and without the date. The displayed GTIN and the
        // corrected GTIN differ only in the final digit, and IsValidGtin14 reports whether the
        // displayed one passes.
        return new VoicePickEvidenceStatus
        {
            ResolutionStatus = decision.AuthorityStatus,
            AuthorityDecision = decision,
            AlgorithmAuthority = VoicePickAlgorithmAuthorityStatus.PublishedAndReproduced,
            AlgorithmImplementation = VoicePickAlgorithmImplementationStatus.Verified,
            ArtworkConsistency = HarmonizedArtworkConsistencyStatus.ApparentGtinCheckDigitTypo,
            ArtworkClarification = HarmonizedArtworkClarificationStatus.AwaitingPeldelinConfirmation,
            PublishedAlgorithmName = "PELDELIN-published ANSI CRC-16 / embedded calculator computation",
            PublishedAlgorithmParameters = "Exact, case-sensitive ASCII bytes; reflected polynomial 0xA001 (x^16+x^15+x^2+1); initial value 0; no xor-out; GTIN+lot+optional YYMMDD with no AI, parentheses, delimiter, trimming, or case conversion; result modulo 10000 and zero-padded to four digits.",
            OfficialBestPracticesVector = "GTIN 10850510002011 + lot 46587443HG234 => CRC 26359 => Voice Pick 6359 (small 63, large 59).",
            OfficialBestPracticesCrc16 = ComputePublishedCrc16("10850510002011", "46587443HG234", null),
            ArtworkSampleInput = "GTIN 10074130011192; lot 2071231339; date 240322",
            ArtworkVisibleValue = "9495",
            CalculatorValueWithDate = ComputePublishedCalculatorValue("10074130011192", "2071231339", "240322"),
            CalculatorCrc16WithDate = ComputePublishedCrc16("10074130011192", "2071231339", "240322"),
            CalculatorValueWithoutDate = ComputePublishedCalculatorValue("10074130011192", "2071231339", null),
            CalculatorCrc16WithoutDate = ComputePublishedCrc16("10074130011192", "2071231339", null),
            ArtworkDisplayedGtinCheckDigitValid = ValidationService.IsValidGtin14("10074130011192"),
            CorrectedArtworkGtin = "10074130011196",
            CorrectedArtworkCalculatorValue = ComputePublishedCalculatorValue("10074130011196", "2071231339", "240322"),
            CorrectedArtworkCrc16 = ComputePublishedCrc16("10074130011196", "2071231339", "240322"),
            CalculatorSourceCodeStatus = "Published method reproduced internally; no runtime web calculator is used.",
            NewAuthoritativeEvidence = "Approved project evidence resolves the algorithm technically. It does not claim PELDELIN certification or formal PELDELIN/IFPA confirmation of the apparent artwork typo.",
            Conclusion = "Voice Pick calculation verified against the published PELDELIN method and official control vector. The PELDELIN Harmonized sample artwork contains an apparent GTIN check-digit inconsistency; external confirmation is pending."
        };
    }
}
