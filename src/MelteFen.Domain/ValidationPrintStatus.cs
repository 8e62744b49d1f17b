namespace MelteFen.Domain;

/// <summary>
/// Status strings for validation print events, covering submission and physical check results.
/// Failed and PhysicalFailed are the same text, so a string comparison cannot tell them apart.
/// </summary>
public static class ValidationPrintStatus
{
    public const string ValidationOnly = "ValidationOnly";
    public const string PendingSubmission = "PendingSubmission";
    public const string Submitted = "Submitted";
    public const string Failed = "Failed";
    public const string PhysicalPending = "Pending";
    public const string PhysicalPassed = "Passed";
    public const string PhysicalFailed = "Failed";
    public const string PhysicalNotRecorded = "NotRecorded";
}
