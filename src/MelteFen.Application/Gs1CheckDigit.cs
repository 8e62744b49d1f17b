/*
 * Computes and checks the GS1 mod-10 check digit for digit strings such as a GTIN. IsValid splits
 * off the last digit, recomputes it with Calculate and compares the two.
 */
namespace MelteFen.Application;

public static class Gs1CheckDigit
{
    public static string Calculate(string digitsWithoutCheckDigit)
    {
        if (string.IsNullOrWhiteSpace(digitsWithoutCheckDigit) || !digitsWithoutCheckDigit.All(char.IsDigit))
        {
            throw new ArgumentException("Numeric body digits are required.", nameof(digitsWithoutCheckDigit));
        }

        var sum = 0;
        var positionFromRight = 1;

        // Walks from the rightmost body digit, weighting it 3, the next 1, and so on, and the
        // outer % 10 turns a zero remainder into 0 rather than 10. For body "0001234567890" the
        // weighted sum is 85, so the digit is (10 - 5) % 10 = 5, giving "00012345678905".
        for (var index = digitsWithoutCheckDigit.Length - 1; index >= 0; index--)
        {
            var digit = digitsWithoutCheckDigit[index] - '0';
            sum += digit * (positionFromRight % 2 == 1 ? 3 : 1);
            positionFromRight++;
        }

        return ((10 - (sum % 10)) % 10).ToString(System.Globalization.CultureInfo.InvariantCulture);
    }

    public static bool IsValid(string value)
    {
        // The length of at least 2 keeps the body non-empty, and the digit test runs before
        // Calculate, so Calculate never throws from here.
        return !string.IsNullOrWhiteSpace(value)
            && value.Length >= 2
            && value.All(char.IsDigit)
            && string.Equals(
                Calculate(value[..^1]),
                value[^1..],
                StringComparison.Ordinal);
    }
}
