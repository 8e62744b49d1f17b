/*
 * Handles the main window's owner controls, proof export and print-queue tracking. Slow workspace
 * calls run through Task.Run, and their results or exception messages are written back to controls
 * after the await; buttons are disabled for the call and re-enabled in finally. QueueTracker holds
 * the state of one queue window. A generation counter on the main window lets a newer refresh make
 * older in-flight results be dropped, and the closed flag does the same once the window has
 * closed. A DispatcherTimer repeats the refresh while polling is set, and closing is refused while
 * a read or print is under way.
 */
using System;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using MelteFen.Application;
using MelteFen.Domain;

namespace MelteFen.Mac;

public sealed partial class MainWindow : Window
{
    private async void CheckQueue(Button check, TextBlock queueStatus, long id)
    {
        // Disabling the button stops a second check from starting while CheckJob is still running
        // off the UI thread.
        check.IsEnabled = false;
        try
        {
            queueStatus.Text = await Task.Run(() => _workspace.Printing.CheckJob(id));
        }
        catch (Exception ex) { _workspace.Diagnostics.Error("Application", "MainWindow.History", ex); queueStatus.Text = ex.Message; }
        finally { check.IsEnabled = true; }
    }

    private async void ExportHistoryDocument(PrintJob job, Window dialog)
    {
        try
        {
            // The stored proof bytes are written as they are, so the saved file is the recorded
            // proof and the label is not produced again.
            var proof = MacHistoryEvidence.GetStoredProof(job);
            var selected = await dialog.StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
            {
                Title = "Save original PDF",
                SuggestedFileName = "Tag_Mac_Proof_" + job.Id + ".pdf",
                DefaultExtension = "pdf",
                ShowOverwritePrompt = true,
                FileTypeChoices = new[] { new FilePickerFileType("PDF document") { Patterns = new[] { "*.pdf" } } }
            });
            // A cancelled picker returns null, so nothing is written and no status is shown.
            if (selected is null) return;
            // The licence check runs only after a target has been picked and before the file is
            // opened; when CustomerLicense is null the check is skipped.
            _workspace.CustomerLicense?.RequireOutput();
            using (var stream = await selected.OpenWriteAsync())
            {
                // Truncating first means a shorter proof cannot leave trailing bytes from the file
                // it overwrites.
                stream.SetLength(0);
                await stream.WriteAsync(proof);
            }
            SetStatus("Original proof #" + job.Id + " saved without regenerating the label.");
        }
        catch (Exception ex) { _workspace.Diagnostics.Error("Application", "MainWindow.History", ex); SetStatus(ex.Message, true); }
    }

    private async Task InspectBackup(string path)
    {
        // Exceptions from Inspect reach the awaiting caller, and _reviewedBackup is then left
        // unchanged.
        _reviewedBackup = await Task.Run(() => _workspace.Backups.Inspect(path));
    }

    private async void CheckOwnerKeychain(Button check)
    {
        // The busy flag blocks a second check and also pauses the OwnerTimerTick refreshes until
        // finally clears it.
        if (_ownerBusy) return;
        _ownerBusy = true;
        check.IsEnabled = false;
        try
        {
            var assessment = await Task.Run(() => _workspace.Owner.CheckKeychainAccess());
            SetStatus(assessment.Message, assessment.State == OwnerSecurityState.Configured);
            RefreshOwner(true);
        }
        catch (Exception ex) { _workspace.Diagnostics.Error("Application", "MainWindow.Owner", ex); SetStatus(ex.Message, true); }
        finally { _ownerBusy = false; check.IsEnabled = true; }
    }

    private async void UnlockOwner(object? _, RoutedEventArgs __)
    {
        await UnlockOwner();
    }

    private async void OnKeyDown(object? _, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        // The key is marked handled before the await, so Enter does not also go to other handlers.
        e.Handled = true;
        await UnlockOwner();
    }

    private async void LockOwner(object? _, RoutedEventArgs __)
    {
        // Confirmation is asked only when licence or company edits are unsaved; if the user
        // declines, the owner stays unlocked.
        if ((LicenseDirty || CompanyDirty) && !await ConfirmDiscard()) return;
        _workspace.Owner.Lock();
        RefreshOwner(true);
        SetStatus("Owner controls locked.");
    }

    private async void SaveLicense(object? _, RoutedEventArgs __)
    {
        await SaveLicense();
    }

    private async void LoadLicense(object? _, RoutedEventArgs __)
    {
        // With no unsaved licence edits the licence loads at once; otherwise it loads only after
        // the discard is confirmed.
        if (!LicenseDirty || await ConfirmDiscard()) Try(LoadLicense);
    }

    private void LicenseTermChanged(object? _, SelectionChangedEventArgs __)
    {
        // Only the Expiring term enables the expiry field; a null selection disables it.
        _licenseExpiry.IsEnabled = _licenseTerm.SelectedItem is LicenseTermType t && t == LicenseTermType.Expiring;
    }

    private void OwnerTimerTick(object? _, EventArgs __)
    {
        // Timer refreshes are skipped while an owner or backup operation runs, so they never
        // overlap one.
        if (!_ownerBusy && !_backupBusy)
            Try(() => RefreshOwner(false));
    }

    private void StopOwnerTimer(object? _, EventArgs __)
    {
        _ownerTimer.Stop();
    }

    /// <summary>
    /// For example, with prior "A" and saved "B", only a supported queue named "A" matches; with
    /// prior null, "B" is used.
    /// </summary>
    private static bool IsPreferredQueue(MacPrinterQueue q, string? prior, string? saved) => q.Supported && q.Name == (prior ?? saved);

    private sealed class QueueTracker
    {
        public bool reading, closed;
        public MainWindow main = null!;
        public long? fixedId;
        public Button refresh = null!;
        public TextBlock remaining = null!, summary = null!, detail = null!;
        public bool polling;
        public string? lastError;
        public Window owner = null!;
        public StackPanel panel = null!;
        public DispatcherTimer timer = null!;

        public async Task RefreshAsync()
        {
            // Each call takes a new number from the shared counter. If call 1 gets 5 and call 2
            // gets 6, call 1 sees 5 ≠ 6 when it finishes and drops its result, leaving the UI to
            // call 2.
            var generation = ++main._queueRequestGeneration;
            var jobId = fixedId ?? (main._latestQueueJob > 0 ? (long?)main._latestQueueJob : null);
            // With no job to track, the window hides after 250 ms, and reading and the button are
            // left untouched.
            if (jobId == null) { DispatcherTimer.RunOnce(new System.Action(owner.Hide), System.TimeSpan.FromMilliseconds(250)); return; }
            reading = true;
            refresh.IsEnabled = false;
            if (polling) { summary.Text = "Checking Mac queue…"; detail.Text = "Refreshing this job. Printing remains locked."; }
            try
            {
                var id = jobId.Value;
                var track = await Task.Run(() => main._workspace.Printing.TrackJob(id));
                if (closed || generation != main._queueRequestGeneration) return;
                // ApplyQueueTrack's return value decides whether the timer keeps polling.
                polling = main.ApplyQueueTrack(track, remaining, summary, detail);
                lastError = null;
            }
            catch (Exception ex)
            {
                if (closed || generation != main._queueRequestGeneration) return;
                // polling is not changed on failure, so a tracker that was already polling keeps
                // retrying on each tick.
                main._workspace.Diagnostics.Warning("Printing", "The customer app is still reading CUPS status. No additional print request was sent.", "prnt.queue.retry");
                summary.Text = "Still checking print queue…";
                detail.Text = "No new print request was sent. The owner can run the job checker or wait for confirmation.";
                remaining.Text = "Recheck pending";
                // When not polling, this replaces the retry text just set with the raw error.
                if (!polling) { summary.Text = "Queue check still waiting for CUPS"; detail.Text = ex.Message; }
                lastError = ex.Message;
            }
            finally
            {
                if (!closed && generation == main._queueRequestGeneration)
                {
                    reading = false;
                    // The refresh button stays disabled while the printer is busy.
                    refresh.IsEnabled = !main._printerBusy;
                }
            }
        }

        public async void RefreshClicked(object? _, RoutedEventArgs __)
        {
            await RefreshAsync();
        }

        public async void ResumeClicked(object? _, RoutedEventArgs __)
        {
            // Resume is ignored during a read or a print or output operation, and it uses the same
            // job fallback as RefreshAsync.
            if (reading || main._printerBusy || main._outputBusy) return;
            await main.OpenSafety(owner, fixedId ?? (main._latestQueueJob <= 0 ? null : (long?)main._latestQueueJob));
        }

        public async void TimerTick(object? _, EventArgs __)
        {
            if (panel.IsEffectivelyVisible && polling)
                await RefreshAsync();
        }

        public async void OnQueueSelectionChanged()
        {
            // Polling is turned on even when the panel is hidden, so the timer refreshes once the
            // panel is visible.
            polling = true;
            if (panel.IsEffectivelyVisible)
            {
                panel.BringIntoView();
                await RefreshAsync();
            }
        }

        public async void Attached(object? _, VisualTreeAttachmentEventArgs __)
        {
            // Attaching starts polling and refreshes at once; Detached stops only the timer.
            timer.Start();
            await RefreshAsync();
        }

        public void Detached(object? _, VisualTreeAttachmentEventArgs __)
        {
            timer.Stop();
        }

        public void Closed(object? _, EventArgs __)
        {
            // Setting closed makes any in-flight RefreshAsync drop its result and skip resetting
            // its controls.
            closed = true;
            timer.Stop();
            main.QueueSelectionChanged -= OnQueueSelectionChanged;
        }

        public void Closing(object? _, WindowClosingEventArgs e)
        {
            // Closing is cancelled while a read is pending or the printer is busy.
            if (reading || main._printerBusy)
                e.Cancel = true;
        }
    }
}
