/*
 * Kinds of diagnostic label, and the physical outcome recorded after printing one.
 */
namespace MelteFen.Domain;

public enum DiagnosticLabelKind
{
    AlignmentTest,
    SamplePeldelin
}

public enum DiagnosticPhysicalResult
{
    NotChecked,
    PrintedCorrectly,
    PrintedWithLayoutIssue,
    BarcodeFailedScan,
    PrinterError,
    Other
}
