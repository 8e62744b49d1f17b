/*
 * Compares expected barcode text with the text a scanner returned, producing a pass or fail result
 * and a message that points to the first differing character.
 */
using MelteFen.Domain;

namespace MelteFen.Application
{
    /// <summary>Compares expected ZPL with scanner output. Scanner-reported ]C1 is an AIM symbology identifier, not encoded data.</summary>
    public sealed class ScannerComparisonService
    {
        public ScanComparisonResult Compare(string? expected, string? actual)
        {
            string expectedText = expected ?? string.Empty;
            string actualText = actual ?? string.Empty;
            // Only the exact three-character prefix at the start is removed, and the comparison is
            // case-sensitive; for example, expected 0100 and actual ]C10100 compare as equal.
            bool ignored = actualText.StartsWith("]C1", StringComparison.Ordinal);
            string compared = ignored ? actualText.Substring(3) : actualText;
            var result = new ScanComparisonResult { Expected = expectedText, ActualCompared = compared, SymbologyPrefixIgnored = ignored, IsMatch = string.Equals(expectedText, compared, StringComparison.Ordinal) };
            if (result.IsMatch) { result.Message = "PASS - exact match" + (ignored ? " (leading ]C1 ignored)." : "."); return result; }
            // Walks the shared prefix; for ABC against ABX, the loop stops at index 2.
            int length = Math.Min(expectedText.Length, compared.Length); int i = 0; while (i < length && expectedText[i] == compared[i]) { i++; }
            result.FirstDifferenceIndex = i;
            // Reaching the shorter length means one string is a prefix of the other, as with AB
            // against ABC, so there is no differing character to show.
            if (i == length) { result.Message = "FAIL - first difference at zero-based index " + i + " (one value ends here; expected length " + expectedText.Length + ", actual length " + compared.Length + ")."; }
            else { result.Message = "FAIL - first difference at zero-based index " + i + " (expected '" + Display(expectedText[i]) + "', actual '" + Display(compared[i]) + "')."; }
            return result;
        }
        /// <summary>
        /// Shows carriage return, newline and tab as escapes and other control characters as U+
        /// hex, so invisible scanner characters become visible in the message.
        /// </summary>
        private static string Display(char value) { if (value == '\r') { return "\\r"; } if (value == '\n') { return "\\n"; } if (value == '\t') { return "\\t"; } return char.IsControl(value) ? "U+" + ((int)value).ToString("X4") : value.ToString(); }
    }
}
