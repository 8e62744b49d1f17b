/*
 * Declares contracts for validating and opening the EULA document, rendering a diagnostic label by
 * kind, and exporting a hardware test session report.
 */
using MelteFen.Domain;

namespace MelteFen.Application
{
    public interface IEulaDocumentService
    {
        string DocumentPath { get; }
        EulaDocumentValidation Validate();
        EulaDocumentValidation Open();
    }

    public interface IDiagnosticLabelRenderer
    {
        string Render(DiagnosticLabelKind kind);
    }

    public interface IHardwareTestReportService
    {
        string Export(HardwareTestSession session);
    }
}
