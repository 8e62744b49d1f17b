using System.Globalization;

namespace MelteFen.Application;

/// <summary>Culture-independent date text for operators, CSV exports and audit messages.</summary>
public static class OperatorDisplayFormatting
{
    /// <summary>
    /// SpecifyKind only relabels the value as UTC, so ToLocalTime also shifts Unspecified input.
    /// </summary>
    public static string LocalDateTime(DateTime utc) =>
        DateTime.SpecifyKind(utc, DateTimeKind.Utc).ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);

    public static string Date(DateTime value) => value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
}
