/*
 * Holds the data for a manual hardware qualification: a session record with printer, label and
 * scanner settings, a checklist of yes/no steps, and the outcome of the last diagnostic
 * submission. Scanner comparison results, GS1 barcode strings and printer queue details are
 * separate records that supply parts of that session. None of these types computes anything, and
 * the session constructor only seeds defaults, so callers fill and read the properties directly.
 */
namespace MelteFen.Domain
{
    /// <summary>Scanner comparison result for hardware diagnostics.</summary>
    public sealed class ScanComparisonResult
    {
        public bool IsMatch { get; set; }
        public bool SymbologyPrefixIgnored { get; set; }
        public int? FirstDifferenceIndex { get; set; }
        public string? Expected { get; set; }
        public string? ActualCompared { get; set; }
        public string? Message { get; set; }
    }

    /// <summary>Manual hardware test checklist.</summary>
    public sealed class HardwareTestChecklist
    {
        public bool PrinterDetected { get; set; }
        public bool FourByTwoLabelsLoaded { get; set; }
        public bool MediaCalibrated { get; set; }
        public bool AlignmentTestPrinted { get; set; }
        public bool AlignmentFullyInsideLabel { get; set; }
        public bool DemoPeldelinLabelPrinted { get; set; }
        public bool BarcodeScanned { get; set; }
        public bool GtinMatched { get; set; }
        public bool PackDateMatched { get; set; }
        public bool LotMatched { get; set; }
        public bool FiveLabelBatchPrinted { get; set; }
        public bool NoSkippedLabels { get; set; }
        public bool OfflinePausedTestCompleted { get; set; }
        public bool ExportedZplSaved { get; set; }
        public bool PhotosTaken { get; set; }
    }

    /// <summary>Hardware test qualification session.</summary>
    public sealed class HardwareTestSession
    {
        /// <summary>
        /// Seeds a new session with fixed defaults: 203 dpi and a 4.0 by 2.0 inch label, which at
        /// that resolution spans 812 by 406 dots. The physical result starts as NotChecked, and the
        /// checklist is a fresh instance with every step false.
        /// </summary>
        public HardwareTestSession()
        {
            // TestDateTime takes the local clock, while LastSubmissionTimestampUtc is kept in UTC,
            // so convert one of them before comparing the two.
            TestDateTime = System.DateTime.Now;
            PrinterModel = "Zebra ZD621";
            Dpi = 203;
            LabelWidthInches = 4.0m;
            LabelHeightInches = 2.0m;
            // The expected scanner output is a fixed string rather than one built from label data,
            // so a caller testing a different label must overwrite it.
            ExpectedScannerOutput = "01000123456789051326082710DEMO-42";
            PhysicalResult = DiagnosticPhysicalResult.NotChecked;
            Checklist = new HardwareTestChecklist();
        }

        public System.DateTime TestDateTime { get; set; }
        public string? PrinterQueueName { get; set; }
        public string? DriverName { get; set; }
        public string? PortName { get; set; }
        public string? ReportedPrinterState { get; set; }
        public string PrinterModel { get; set; }
        public int Dpi { get; set; }
        public decimal LabelWidthInches { get; set; }
        public decimal LabelHeightInches { get; set; }
        public string? ConnectionType { get; set; }
        public string? MediaType { get; set; }
        public string? DarknessSetting { get; set; }
        public string? PrintSpeed { get; set; }
        public string? FirmwareVersion { get; set; }
        public string? ScannerModel { get; set; }
        public HardwareTestChecklist Checklist { get; set; }
        public string ExpectedScannerOutput { get; set; }
        public string? ActualScannerOutput { get; set; }
        public DiagnosticPhysicalResult PhysicalResult { get; set; }
        public string? Notes { get; set; }
        public string? ErrorsEncountered { get; set; }
        public string? AlignmentTestZplPath { get; set; }
        public string? DemoPeldelinZplPath { get; set; }
        /// <summary>
        /// The Last* properties copy one diagnostic attempt's outcome into the session. The
        /// nullable ones stay null until an attempt is recorded, while LastPayloadByteCount starts
        /// at 0, which looks the same as an empty payload.
        /// </summary>
        public DiagnosticLabelKind? LastDiagnosticKind { get; set; }
        public bool? LastAttemptSubmitted { get; set; }
        public int? LastSpoolJobId { get; set; }
        public string? LastSubmissionQueue { get; set; }
        public System.DateTime? LastSubmissionTimestampUtc { get; set; }
        public int LastPayloadByteCount { get; set; }
        public string? LastExportedZplPath { get; set; }
        public string? LastSubmissionError { get; set; }
    }

    /// <summary>GS1 barcode data for diagnostics.</summary>
    public sealed class Gs1BarcodeData
    {
        /// <summary>
        /// Keeps encoder field data, the element string, the printed text and the expected scanner
        /// output as separate strings, so each can be set and checked on its own.
        /// </summary>
        public string? ZebraModeDFieldData { get; set; }
        public string? EncodedElementData { get; set; }
        public string? HumanReadableText { get; set; }
        public string? ExpectedScannerData { get; set; }
    }

    /// <summary>Printer queue diagnostic information.</summary>
    public sealed class PrinterDiagnosticInfo
    {
        /// <summary>
        /// ResolutionDpi is nullable, so an unknown resolution stays distinct from any reported
        /// value.
        /// </summary>
        public int? ResolutionDpi { get; set; }
        public string? QueueName { get; set; }
        public bool IsInstalled { get; set; }
        public bool IsDefault { get; set; }
        public bool IsOffline { get; set; }
        public bool IsPaused { get; set; }
        public string? DriverName { get; set; }
        public string? PortName { get; set; }
        public string? PrintProcessorName { get; set; }
        public string? StatusText { get; set; }
        public string? Detail { get; set; }
    }
}
