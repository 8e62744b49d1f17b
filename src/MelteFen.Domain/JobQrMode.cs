namespace MelteFen.Domain;

/// <summary>
/// ProductDefault is the zero value and thus the default mode.
/// </summary>
public enum JobQrMode
{
    ProductDefault,
    None,
    MatchMainBarcode,
    DigitalLink,
    Custom
}

/// <summary>Resolved source used for an exactly computed optional 2D symbol.</summary>
public static class OptionalJobDetailSources
{
    /// <summary>
    /// Each value equals its constant's name.
    /// </summary>
    public const string PackDefault = "PackDefault";
    public const string JobOverride = "JobOverride";
    public const string Calculated = "Calculated";
}
