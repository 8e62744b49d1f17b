/*
 * Stores a print job as a JSON snapshot with its status, deriving a remaining quantity and display
 * text; a second record logs a status change.
 */
using System.Text.Json;
namespace MelteFen.Mac;
public sealed record PrintSafetyRecord(string JobKey, long OriginalJobId, string Fingerprint, string Status, string SnapshotJson, string SubmissionJson, int Revision, string ParentJobKey, int? VerifiedPrintedQuantity = null)
{
    public MelteFen.Domain.PrintJob Job => JsonSerializer.Deserialize<MelteFen.Domain.PrintJob>(SnapshotJson)!;
    /// <summary>
    /// Non-retryable statuses leave zero; a missing verified count counts as zero only for
    /// "Confirmed Not Printed", otherwise throws, so quantity 10 with 4 verified leaves 6.
    /// </summary>
    public int RemainingQuantity => MacPrintSafety.Retryable(Status) ? (Job.Quantity - (VerifiedPrintedQuantity ?? (Status == "Confirmed Not Printed" ? 0 : throw new InvalidDataException("The verified print count is missing. Contact support.")))) : 0;
    public override string ToString() => Display;
    public string Display => $"#{OriginalJobId} · {Status} · {Job.TimestampUtc.ToLocalTime():g} · {Job.ProductName}";
}
public sealed record PrintResolutionEvent(string EventId, string JobKey, string PreviousStatus, string NewStatus, string TimestampUtc, string Reason, string Operator);
