namespace MelteFen.Domain;

/// <summary>Operational state labels shared by user-facing status surfaces.</summary>
public static class OperationalState
{
    /// <summary>
    /// Values are uppercase text with spaces; reuse these constants instead of retyping strings.
    /// </summary>
    public const string Ready = "READY";

    public const string ValidationOnly = "VALIDATION ONLY";

    public const string Blocked = "BLOCKED";

    public const string Warning = "WARNING";

    public const string NotConfigured = "NOT CONFIGURED";
}
