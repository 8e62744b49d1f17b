// Out of the build (see MelteFen.Mac.csproj): the unwired twins of written members. ShowPrintRecovery's callers
// go to OpenSafety and the Labels page saves through SaveProofAsync; these two call core members that exist nowhere.
using Avalonia.Controls;
using Avalonia.Layout;
using MelteFen.Domain;
using MelteFen.Licensing;
namespace MelteFen.Mac;
public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Shows a modal dialog where the operator records the verified physical outcome of a print and
    /// may authorize one new attempt. recordId selects the original job; without it, or when that
    /// job cannot be read, no record is selected.
    /// </summary>
    private async Task ShowPrintRecovery(Window owner = null, long? recordId = null) {
        int proposedCount = 1;
        var dialog = new Window { Title = "Print outcome & recovery", Width = 950, Height = 840, MinWidth = 760, MinHeight = 620, WindowStartupLocation = WindowStartupLocation.CenterOwner, Background = Brush("#F3F6F3") };
        // The dialog cannot close while a backup is running.
        dialog.Closing += (_, e) => {
            if (_backupBusy)
                e.Cancel = true;
        };
        var panel = new StackPanel { Margin = new Thickness(28), Spacing = 14 };
        panel.Children.Add(Text("Print outcome & recovery", 26, "#173D2C"));
        panel.Children.Add(Text("Check the printer, physical labels and Mac queue before deciding. Queue acceptance does not prove physical printing. No choice here sends a label automatically. If only some labels printed, count them and make sure the old queue job and printer buffer cannot produce more. If either is uncertain, keep the outcome unknown.", 15, "#334E40"));
        var jobs = Choice("Display");
        var details = Text("", 14, "#334E40");
        // Index 3, "Outcome Still Unknown", is preselected, so saving without a choice records no
        // final outcome.
        var outcome = new ComboBox { ItemsSource = new[] { "Confirmed Printed", "Confirmed Not Printed", "Confirmed Partially Printed", "Outcome Still Unknown" }, SelectedIndex = 3, HorizontalAlignment = HorizontalAlignment.Stretch };
        NumericUpDown count = new() { Minimum = 1, Maximum = 9999, Increment = 1, FormatString = "0", Value = proposedCount, HorizontalAlignment = HorizontalAlignment.Stretch };
        Control countField = Field("LABELS VERIFIED AS PHYSICALLY PRINTED", count);
        countField.IsVisible = false;
        var reason = Input("What did you check? Describe the result without passwords.");
        reason.MaxLength = 500;
        var confirm = new CheckBox { Content = "I checked the physical labels. For a final outcome, I verified the old queue job and printer cannot print more." };
        var save = Button("Record outcome", true);
        Button retry = Button("Authorize one new print attempt…", false);
        Button queue = Button("Check Mac queue status", false);
        var message = Text("", 14, "#334E40");
        // One-time request id for the save. It is cleared after a save or when the record already
        // has a final outcome, and it is replaced after a retry. The queue button stays enabled
        // only while it is non-empty.
        string requestId = Guid.NewGuid().ToString("D");
        string savedKey = null;
        // Refreshes the text and the control states for a record key. The branches cover: no
        // record; original job missing and not replaced by a retry; an outcome already recorded,
        // which locks every input; and an unknown outcome. In that last case the queue job is
        // selected, and retry is enabled only when the tries assessment is complete.
        Action<string> updateDetail = key => {
            var current = MacPrintSafety.Find(_workspace.Printing.Safety.List(), key);
            var job = _workspace.Repository.GetPrintJob(current?.OriginalJobId ?? 0);
            if (current is null) { details.Text = PrintStrings.NoMatchingPrintRecord; retry.IsEnabled = true; }
            else if (job is null && current.Status != PrintSafetyStatus.ReplacedByExplicitRetry) { details.Text = PrintStrings.OriginalRecordUnavailable; retry.IsEnabled = false; }
            else if (current.Status != MacPrintSafety.UnknownOutcome) { var o = MacPrintSafety.Outcome(current.Status); details.Text = (job is null ? PrintStrings.StatusLine(PrintStrings.PreviousAttemptLabel, PrintStrings.ReplacedRecordSummary) : MacPrintSafety.Describe(job)) + " · Verified outcome: " + (o is null ? PrintStrings.Unknown : MacPrintSafety.OutcomeLabel(o.Value)) + " · " + (PrintStrings.ReasonStatusLine(current.OperatorReason ?? PrintStrings.ReasonUnavailable)); countField.IsVisible = o is MacPhysicalOutcome.Unknown or MacPhysicalOutcome.NotPrinted; outcome.IsEnabled = false; reason.IsEnabled = false; confirm.IsEnabled = false; save.IsEnabled = false; queue.IsEnabled = false; retry.IsEnabled = false; requestId = string.Empty; }
            else { SelectQueueJob(current.OriginalJobId); var recovery = PrintReconciliation.AssessTries(job, _workspace.Printing.FindTries(job)); details.Text = MacPrintSafety.Describe(job) + (recovery.IsComplete ? "" : PrintStrings.QueueMightStillPrint); retry.IsEnabled = recovery.IsComplete; }
        };
        // Shows the count field for Not Printed (1) and Partially Printed (2), and clears any
        // earlier message.
        outcome.SelectionChanged += (_, _) => { countField.IsVisible = outcome.SelectedIndex is 1 or 2; message.Text = ""; };
        count.ValueChanged += (_, _) => message.Text = "";
        // Save looks up the job key through requestId, so the key is null once requestId is empty.
        // Indexes 0, 1 and 2 map to Printed, NotPrinted and PartiallyPrinted; any other index maps
        // to Unknown. The outcome is recorded off the UI thread, and an empty count is sent as 0.
        // After success the details refresh for that key, or for the key of the returned record.
        save.Click += async (_, _) => { try { var key = requestId is { Length: > 0 } ? _workspace.Printing.Safety.ForRequest(requestId)?.JobKey : null; var done = await Task.Run(() => _workspace.Printing.Safety.RecordOutcome(key, outcome.SelectedIndex switch { 0 => MacPhysicalOutcome.Printed, 1 => MacPhysicalOutcome.NotPrinted, 2 => MacPhysicalOutcome.PartiallyPrinted, _ => MacPhysicalOutcome.Unknown }, reason.Text, confirm.IsChecked == true, (int?)((count.Value is { } value) ? value : 0))); requestId = string.Empty; updateDetail(key ?? MacPrintSafety.Key(done)); message.Text = details.Text; } catch (Exception ex) { message.Text = UserFacingMessages.Describe(ex); } };
        queue.Click += async (_, _) => {
            queue.IsEnabled = false;
            try {
                string status = await Task.Run(() => PrintReconciliation.CheckQueue(_workspace.Printing));
                message.Text = status;
                // The backup reminder depends on these two phrases appearing in CheckQueue's
                // status text.
                if (status.Contains("appears again") || status.Contains("Certain physical"))
                    ShowBackupReminder();
            } finally {
                // Re-enabled in finally even after a failure, as long as a request id remains.
                queue.IsEnabled = !string.IsNullOrEmpty(requestId);
            }
        };
        retry.Click += async (_, _) => {
            var current = MacPrintSafety.Find(_workspace.Printing.Safety.List(), savedKey);
            var job = _workspace.Repository.GetPrintJob(current?.OriginalJobId ?? 0);
            // Without a readable job there is nothing to retry. The flag tells the retry whether
            // this pack content type uses the last-pack quantity limit.
            if (job is null) return; bool last = PrintSafetyPolicy.UsesLastPackQuantityLimit(job.Product.PackContentType);
            if (!retry.IsEnabled) return;
            // Disabled before the await, so a second click during the print stops at the check
            // above.
            retry.IsEnabled = false;
            message.Text = "";
            // The retry sends the ids of every known try for the job. On success a new request id
            // is issued and the form resets to Unknown, with the count hidden and the checkbox
            // cleared.
            try { await RunPhysicalPrint(() => _workspace.Printing.RetryVerifiedFailure(savedKey, requestId, last, job.Product.CartonQuantity, _workspace.Printing.FindTries(job).Select(t => t.Id).ToArray()), job.LabelCount); savedKey = MacPrintSafety.Key(job); requestId = Guid.NewGuid().ToString("D"); updateDetail(savedKey); outcome.SelectedIndex = 3; countField.IsVisible = false; confirm.IsChecked = false; message.Text = ""; }
            catch (Exception ex) { message.Text = UserFacingMessages.Describe(ex); retry.IsEnabled = false; }
        };
        panel.Children.Add(Field("ORIGINAL PRINT RECORD (INCLUDING RECORDS RETAINED THROUGH RESTORE)", jobs));
        panel.Children.Add(details);
        panel.Children.Add(queue);
        panel.Children.Add(Field("VERIFIED OUTCOME", outcome));
        panel.Children.Add(countField);
        panel.Children.Add(Text("Confirmed Printed keeps the successful print in History. Confirmed Not Printed permits one separately authorized attempt. Confirmed Partially Printed permits one attempt for only the verified remainder. Still Unknown retains all duplicate and restore protections. Your decision and reason are permanently recorded under this Mac's user name.", 14, "#334E40"));
        panel.Children.Add(reason);
        panel.Children.Add(confirm);
        panel.Children.Add(save);
        panel.Children.Add(retry);
        panel.Children.Add(message);
        // Selects the captured original record.
        savedKey = recordId is { } saved && _workspace.Repository.GetPrintJob(saved) is { } selectedRecord
            ? MacPrintSafety.Key(selectedRecord) : null;
        // Runs before the dialog opens, so the controls start in the state of the selected record.
        updateDetail(savedKey);
        dialog.Content = new ScrollViewer { Content = panel };
        // Modal over the given owner, or over this window when no owner is given.
        await dialog.ShowDialog(owner ?? this);
    }

    /// <summary>
    /// Accepts the current proof into History through a printer operation, then clears the proof so
    /// it cannot be saved twice.
    /// </summary>
    async Task SaveProof()
    {
        if (_proof is null)
            return;
        try
        {
            ClearStatus();
            // Captured locally, so the operation uses this proof even if _proof changes before it
            // runs.
            var proof = _proof;
            await _workspace.PerformPrinterOperation(() => _workspace.Printing.AcceptProof(proof));
            // Proof state is cleared only after AcceptProof returns; on failure it stays, which
            // matches the message that the label remains available.
            InvalidateProof();
            _proofKey = null;
            ReloadRecent();
            RequestRefresh();
            SetStatus("Print saved to History. Its record and proof image are available.", false);
        }
        catch (Exception exception)
        {
            // The log entry carries a local job id only when the service is unavailable.
            _workspace.Diagnostics.Error("Application", "MainWindow", exception, _workspace.ServiceAvailable ? null : _workspace.LocalJob?.JobId);
            // License errors show their own text with "print job" shortened to "print"; every
            // other error gets one generic message.
            var message = exception is LicenseAccessException ? exception.Message.Replace("print job", "print", StringComparison.OrdinalIgnoreCase) : "Unable to save the print to History. The label remains available.";
            SetStatus(message, true);
        }
    }
}
