/*
 * Builds the backup card on the Support page and the separate restore page, and runs backup
 * creation off the UI thread. Both pages share the backup list, the reviewed backup and a busy
 * flag, and UpdateBackupButtons turns these, plus any pending restore, into button states and
 * notices. Every backup action first passes RequireBackupReady, which refuses to run while another
 * operation is busy or edits are unsaved. Saving a backup creates a local copy, inspects it, then
 * exports it to a path the user picks. Restoring needs ShowRestorePage and a reviewed backup
 * before the restore button is enabled.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using MelteFen.Application;
using MelteFen.Domain;
using MelteFen.Licensing;
using MelteFen.Printing;

namespace MelteFen.Mac;

public sealed partial class MainWindow : Window
{
    private Control _backupsPage;
    /// <summary>
    /// Must be non-null for restore to be enabled; it is cleared when the page opens and on every
    /// selection change, so only a freshly reviewed backup can be restored.
    /// </summary>
    private MacBackupInfo _reviewedBackup;
    /// <summary>
    /// True only while BackupWork runs; it makes RequireBackupReady throw and disables the restore
    /// and cancel buttons.
    /// </summary>
    private bool _backupBusy;
    private TextBlock _lastBackupDate;
    /// <summary>
    /// When this callback is null, the move action throws and asks the user to reopen the app.
    /// </summary>
    public Action<MainWindow> OpenCustomerRecovery { get; set; }
    private Control BuildBackupSection()
    {
        var panel = new StackPanel { Spacing = 12 };
        panel.Children.Add(Text("Your backups", 21, "#173D2C"));

        // Kept in a field so RefreshBackups and the failure path of CreateBackup can rewrite the
        // reminder text.
        _lastBackupDate = Text(BackupReminder.Describe(_workspace.Paths), 14, "#53665C");
        panel.Children.Add(_lastBackupDate);
        panel.Children.Add(Text("Save your products, GTINs, printer settings and print history. Keep a copy on another drive at least once a week and after important changes. Save your license file separately.", 14, "#53665C"));
        var save = Button("Save a backup…", true);
        save.Click += async (_, _) => await CreateBackup();
        panel.Children.Add(save);

        // These shared controls appear only while a restore is pending, as set by
        // UpdateBackupButtons.
        panel.Children.Add(_supportRestoreNotice);
        panel.Children.Add(_supportPendingRestore);
        _supportPendingRestore.Click += (_, _) => Try(ShowRestorePage);

        var advanced = new StackPanel { Spacing = 12 };
        advanced.Children.Add(Text("Use these options only when bringing back saved data or setting up a replacement Mac. For help, contact sales@labelvendor.example.", 14, "#53665C"));
        var restoreButton = Button("Restore from backup…", false);
        restoreButton.Click += (_, _) => Try(ShowRestorePage);
        // Demo workspaces get a disabled restore button and an explanation instead of hiding the
        // option.
        restoreButton.IsEnabled = !_workspace.PublicDemo;
        advanced.Children.Add(restoreButton);
        if (_workspace.PublicDemo)
            advanced.Children.Add(Text("Customer backup restoration is available in your licensed workspace. The demo cannot import customer data.", 14, "#53665C"));
        if (_workspace.IsCustomer)
        {
            var move = Button("Move to another Mac…", false);
            move.Click += (_, _) => Try(() =>
            {
                RequireBackupReady();
                if (OpenCustomerRecovery is null) throw new InvalidOperationException("Reopen the app to access this option.");
                // Set only after both checks pass, so a busy or dirty window or a missing callback
                // leaves the close flag unchanged.
                _allowClose = true;
                OpenCustomerRecovery(this);
            });
            advanced.Children.Add(move);
        }
        panel.Children.Add(new Expander { Header = "Advanced recovery options", IsExpanded = false, HorizontalAlignment = HorizontalAlignment.Stretch, Content = advanced });
        // Re-reads the reminder and list each time the card enters the visual tree, so returning
        // to Support shows current data.
        panel.AttachedToVisualTree += (_, _) => RefreshBackups();
        return Card(panel);
    }

    private void ShowRestorePage()
    {
        RequireBackupReady();
        // Dropping the previous review forces a new review each time the restore page opens.
        _reviewedBackup = null;
        RefreshBackups();
        _content.Content = _backupsPage;
    }

    private Control BuildBackups()
    {
        var panel = Page("Restore from backup", "Bring back an earlier copy of your data on this Mac.");
        var back = Button("Back to Support", false);
        back.Click += (_, _) => _content.Content = _supportPage;
        panel.Children.Add(back);

        var main = new StackPanel { Spacing = 14, MaxWidth = 860, HorizontalAlignment = HorizontalAlignment.Stretch };
        main.Children.Add(Text("Restoring replaces your current products, packs, printer settings and history with the selected backup. A safety copy is saved first. Your license, company allowance, admin passcode and print-safety records are kept.", 15, "#334E40"));
        var choose = Button("Choose backup file…", true);
        choose.Click += async (_, _) => await ChooseBackup();
        main.Children.Add(choose);
        var savedPanel = new StackPanel { Spacing = 12 };
        savedPanel.Children.Add(Field("SAVED BACKUPS", _backupList));
        var row = new WrapPanel { Orientation = Orientation.Horizontal };
        var reviewSelected = Button("Review selected backup", false);
        var refresh = Button("Refresh list", false);
        reviewSelected.Margin = new Thickness(0, 0, 12, 0);
        reviewSelected.Click += async (_, _) => { if (_backupList.SelectedItem is MacBackupInfo info) await ReviewBackup(info.Path); };
        refresh.Click += (_, _) => Try(() => RefreshBackups());
        row.Children.Add(reviewSelected);
        row.Children.Add(refresh);
        savedPanel.Children.Add(row);
        main.Children.Add(new Expander { Header = "Backups saved on this Mac", IsExpanded = false, HorizontalAlignment = HorizontalAlignment.Stretch, Content = savedPanel });
        // Any selection change invalidates the earlier review and disables restore until the new
        // selection is reviewed.
        _backupList.SelectionChanged += (_, _) =>
        {
            _reviewedBackup = null;
            _backupDetails.Text = "Choose a backup to review before restoring.";
            UpdateBackupButtons();
        };
        main.Children.Add(_backupDetails);
        main.Children.Add(Text((_workspace.IsCustomer ? "Use a backup from this Mac and a valid customer license. For data from another Mac, return to Support and choose Advanced recovery options → Move to another Mac. " : "Unlock Owner controls to restore. ") + "You will review a confirmation before anything is replaced. The app then closes; reopen it to finish.", 14, "#53665C"));
        main.Children.Add(_restoreBackup);
        _restoreBackup.Click += async (_, _) => await ScheduleRestore();
        main.Children.Add(_backupPending);
        main.Children.Add(_cancelRestore);
        // Runs synchronously through Try rather than BackupWork, so the busy flag is not set
        // during the cancel.
        _cancelRestore.Click += (_, _) => Try(() =>
        {
            RequireBackupReady();
            _workspace.Backups.CancelPending();
            RefreshBackups();
            RefreshOwner(true);
            SetStatus("Scheduled restore canceled. The current data was kept.");
        });
        panel.Children.Add(Card(main));
        RefreshBackups();
        return Scroll(panel);
    }

    private void RefreshBackups(string select = null)
    {
        if (_lastBackupDate is not null) _lastBackupDate.Text = BackupReminder.Describe(_workspace.Paths);
        // An explicit path wins over the current selection; CreateBackup passes its new local path
        // so that backup gets selected. If no listed path matches, the first backup is selected,
        // and an empty list leaves nothing selected.
        var previous = select ?? (_backupList.SelectedItem as MacBackupInfo)?.Path;
        var backups = _workspace.Backups.ListBackups();
        _backupList.ItemsSource = backups;
        _backupList.SelectedItem = backups.FirstOrDefault(b => b.Path == previous) ?? backups.FirstOrDefault();
        UpdateBackupButtons();
    }

    private void UpdateBackupButtons()
    {
        // The null-conditional and the comparison with true treat a missing backup service as
        // having no pending restore.
        var waiting = _workspace.Backups?.HasPendingRestore == true;
        // Restore needs all four conditions: not busy, nothing pending, a reviewed backup, and
        // CanRestore.
        _restoreBackup.IsEnabled = !_backupBusy && !waiting && _reviewedBackup is not null && _workspace.CanRestore;
        _supportRestoreNotice.Text = waiting ? "A restore is waiting to finish. Reopen the app or review it below." : "";
        _supportRestoreNotice.IsVisible = waiting;
        _supportPendingRestore.IsVisible = waiting;
        _cancelRestore.IsVisible = waiting;
        _cancelRestore.IsEnabled = !_backupBusy && _workspace.CanRestore;
        _backupPending.Text = waiting ? "A restore is scheduled. New output and owner changes are paused. Reopen the app to apply it, or unlock Owner controls and cancel it here." : _workspace.Owner.IsUnlocked ? "Owner controls are unlocked. Review a backup before scheduling a restore." : "Unlock Owner controls to restore. You can still create, review and copy backups while locked or while the license is expired.";
        // For customers, this replaces the owner-oriented text set on the line above.
        if (_workspace.IsCustomer) _backupPending.Text = waiting ? "A restore is scheduled. Reopen the app to apply it or cancel it here." : _workspace.CanRestore ? "" : "A valid customer license is required to restore. You can still create and save backups.";
        // Hides the notice when the text is empty, for example for a customer with a valid license
        // and nothing pending.
        _backupPending.IsVisible = !string.IsNullOrWhiteSpace(_backupPending.Text);
    }

    private void RequireBackupReady()
    {
        // Throws instead of returning false, so callers wrapped in Try or a catch show the message
        // as status.
        if (_backupBusy || _outputBusy || _printerBusy || _lotBusy || _ownerBusy || _customerBusy) throw new InvalidOperationException("Wait for the current operation before working with backups.");
        if (ProductDirty || PackDirty || CompanyDirty || LicenseDirty) throw new InvalidOperationException("Save or reload your unsaved edits before backing up or restoring.");
    }

    private async Task BackupWork(Func<Task> work)
    {
        RequireBackupReady();
        _backupBusy = true;
        // Disabling the whole window blocks other clicks during the work; the finally block
        // re-enables it and refreshes the buttons even when the work throws.
        IsEnabled = false;
        try { await work(); }
        finally { IsEnabled = true; _backupBusy = false; UpdateBackupButtons(); }
    }

    private async Task CreateBackup()
    {
        // Declared outside the try so the catch can tell whether a local copy was created before
        // the failure.
        string local = null;
        try
        {
            RequireBackupReady();
            var file = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
            {
                Title = "Save a backup",
                SuggestedFileName = "PELDELIN_Backup_" + DateTime.Now.ToString("yyyy-MM-dd_HHmmss") + ".db",
                DefaultExtension = "db",
                ShowOverwritePrompt = true,
                FileTypeChoices = [new FilePickerFileType("PELDELIN data backup") { Patterns = ["*.db"] }]
            });
            // A canceled picker returns silently without an error status.
            if (file is null) return;
            // Storage items without a local path are rejected before any backup work starts.
            var destination = file.TryGetLocalPath() ?? throw new InvalidOperationException("Choose a folder on this Mac or a connected drive.");
            // The create, inspect and export steps run on the thread pool in that order; local is
            // assigned inside the lambda, so it stays null if CreateBackup itself fails.
            await BackupWork(() => Task.Run(() =>
            {
                local = _workspace.Backups.CreateBackup();
                var info = _workspace.Backups.Inspect(local);
                _workspace.Backups.Export(info, destination);
            }));
            // Passing the local path selects the new backup in the list.
            RefreshBackups(local);
            SetStatus("Backup saved and verified: " + destination + ". Keep a copy on another drive to protect against losing this Mac.");
        }
        catch (Exception ex)
        {
            _workspace.Diagnostics.Error("Backup/Restore", "Save backup", ex);
            // The reminder is refreshed on failure too, because a local copy may already exist
            // even though the export failed.
            if (_lastBackupDate is not null) _lastBackupDate.Text = BackupReminder.Describe(_workspace.Paths);
            // The hint about the local copy is added only when CreateBackup returned a path before
            // the failure.
            SetStatus("Backup not saved to the chosen location: " + ex.Message + (local is null ? "" : " A verified local copy is still available under Support → Advanced recovery options → Restore from backup → Backups saved on this Mac."), true);
        }
    }
}
