using MelteFen.Application;
using MelteFen.Domain;

namespace MelteFen.Mac;

/// <summary>
/// The name uses the job timestamp converted to this machine's local time zone.
/// </summary>
public static class MacFileNaming
{
    /// <summary>Suggested file name for a history job's stored proof, by the PDF label naming rules.</summary>
    public static string StoredProofPdf(PrintJob job) =>
        PdfLabelFileNameBuilder.Build(new LabelModel { LotNumber = job.LotNumber, Variety = job.Variety, PackSize = job.PackSize }, job.TimestampUtc.ToLocalTime());
}
