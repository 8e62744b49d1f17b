/*
 * Produces the Voice Pick value for a label. When the template supports Voice Pick, the GTIN-14
 * and lot are checked and the code comes from PeldelinVoicePickCodeService; otherwise, an empty
 * value with source None is returned. The DateTime overload formats the pack date and delegates to
 * the string overload. The static helpers check a four-digit value and map a source to a display
 * name.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using MelteFen.Domain;

namespace MelteFen.Application
{
    /// <summary>Safe resolved Voice Pick output.</summary>
    public sealed class VoicePickResolution
    {
        public string? Value { get; set; }

        public VoicePickValueSource Source { get; set; }
    }

    /// <summary>Resolves PELDELIN-calculated Voice Pick codes; manual values are ignored.</summary>
    public sealed class VoicePickPolicyService
    {
        public const string LegacyOverrideValidationMessage = "Legacy Voice Pick overrides are ignored; Voice Pick is calculated automatically.";

        private readonly PeldelinVoicePickCodeService _calculator = new PeldelinVoicePickCodeService();

        private static readonly Regex FourDigits = new Regex("^[0-9]{4}$", RegexOptions.Compiled | RegexOptions.CultureInvariant);

        /// <summary>
        /// Formats the date as a two-digit year, month and day with the invariant culture; a
        /// missing date reaches the calculator as null.
        /// </summary>
        public VoicePickResolution Resolve(string templateId, bool supported, string? storedOverride, string? gtin, string? lotNumber, DateTime? packDate)
        {
            string? yyMmDd = packDate.HasValue ? packDate.Value.ToString("yyMMdd", CultureInfo.InvariantCulture) : null;
            return Resolve(templateId, supported, storedOverride, gtin, lotNumber, yyMmDd);
        }

        public VoicePickResolution Resolve(string templateId, bool supportsVoicePick, string? legacyOverride, string? gtin14, string? lot, string? optionalDateYyMmDd)
        {
            // Unsupported templates return before any validation, so an invalid GTIN or lot is not
            // reported in that case.
            if (!supportsVoicePick)
            {
                return new VoicePickResolution { Value = string.Empty, Source = VoicePickValueSource.None };
            }

            // Failures throw InvalidOperationException instead of returning a result; the GTIN
            // check runs first and reuses the ValidationService message.
            if (!ValidationService.IsValidGtin14(gtin14))
            {
                throw new InvalidOperationException(ValidationService.DescribeGtin14Error(gtin14));
            }

            // This uses IsNullOrEmpty, not IsNullOrWhiteSpace, so a lot made only of spaces
            // reaches the calculator.
            if (string.IsNullOrEmpty(lot))
            {
                throw new InvalidOperationException("Lot / batch number is required to calculate Voice Pick.");
            }

            string calculated = _calculator.ComputePublishedCalculatorValue(gtin14, lot, optionalDateYyMmDd);
            return new VoicePickResolution { Value = calculated, Source = VoicePickValueSource.Calculated };
        }

        public static bool IsValidLegacyOverride(string? value)
        {
            // Requires four ASCII digits 0-9; leading or inner spaces and signs fail the match.
            return !string.IsNullOrWhiteSpace(value) && FourDigits.IsMatch(value);
        }

        public static string SourceDisplayName(VoicePickValueSource source)
        {
            switch (source)
            {
                case VoicePickValueSource.Calculated: return "Calculated";
                case VoicePickValueSource.LegacyOverride: return "Legacy Override";
                // Covers None and any other value.
                default: return "Not resolved";
            }
        }
    }
}
