/*
 * Runs one scrolling window for moving data to a replacement Mac. The user activates the Mac,
 * using a code online or a signed renewal file for an offline client, then chooses and inspects a
 * backup database, then restores, resumes or cancels through MacCustomerRecoveryService. Every
 * action runs through Work, which lets only one operation run at a time through _busy, logs
 * failures into the status line and ends with Refresh. Refresh sets what is visible and enabled
 * from the client's activation, the busy flag, the stored review, the confirm checkbox and whether
 * an interrupted recovery is pending on disk.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.Styling;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using MelteFen.Infrastructure;
using MelteFen.Licensing;

namespace MelteFen.Mac;

public sealed class CustomerRecoveryWindow : Window
{
    private readonly string _directory;
    /// <summary>
    /// Stays null when the factory throws in the constructor; Work then returns without running
    /// anything, and Refresh leaves most actions disabled.
    /// </summary>
    private readonly CustomerLicenseClient? _client;
    /// <summary>
    /// Stays null when the factory or the service constructor throws.
    /// </summary>
    private readonly MacCustomerRecoveryService? _service;
    private readonly TextBlock _reason = Text("");
    private readonly TextBlock _status = Text("");
    private readonly TextBlock _details = Text("Choose the backup you saved from your previous Mac.");
    private readonly TextBlock _license = Text("");
    private readonly TextBox _code = new() { Watermark = "Customer activation code", PasswordChar = '●', MaxLength = 128 };
    private readonly TextBox _file = new() { IsReadOnly = true, Watermark = "No backup selected" };
    private readonly CheckBox _confirm = new() { Content = "Replace this Mac's data with the reviewed backup. Keep the original files and disable printers." };
    private readonly Button _activate = Button("Activate replacement Mac"), _check = Button("Check license online"), _choose = Button("Choose backup…"), _restore = Button("Restore reviewed backup"), _resume = Button("Finish interrupted recovery"), _cancel = Button("Cancel before replacement"), _open = Button("Return to app");
    /// <summary>
    /// Holds the result of the last successful Inspect. Choosing a new backup clears it, and so
    /// does a finished restore, so restore stays disabled until the current file has passed
    /// inspection.
    /// </summary>
    private CustomerRecoveryReview? _review;
    /// <summary>
    /// True while a Work action is running. It blocks a second action, choosing a file, returning
    /// to the app and closing the window.
    /// </summary>
    private bool _busy;

    public CustomerRecoveryWindow(string directory, Func<CustomerLicenseClient> factory, Action<Window> open, string? reason = null)
    {
        _directory = directory;
        Title = reason is null ? "PELDELIN Tag Print · Move to another Mac" : "PELDELIN Tag Print · Restore your data";
        Width = 920; Height = 800; MinWidth = 760; MinHeight = 660;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Background = new SolidColorBrush(Color.Parse("#F3F6F3"));
        FontFamily = new FontFamily("Inter"); FontSize = 15;
        StackPanel panel = new() { Margin = new Thickness(32), Spacing = 16 };
        panel.Children.Add(new TextBlock { Text = reason is null ? "Move to another Mac" : "Restore your data", FontSize = 28, FontWeight = FontWeight.Bold, TextWrapping = TextWrapping.Wrap });
        panel.Children.Add(Text("On your old Mac, use Support → Save a backup and copy that file to your replacement Mac. Install your customer app on the replacement Mac, then open this screen there to choose and restore the backup. Your company allowance stays the same."));
        if (reason is not null) { _reason.Text = "Your saved workspace could not open. Contact sales@vendor.example if you are unsure which backup to use.\n" + reason; panel.Children.Add(_reason); }
        // A failure here is logged and shown in the status line instead of stopping the window
        // from opening, so the user still sees the guidance text and the support button.
        try { _client = factory(); _service = new MacCustomerRecoveryService(directory, _client); }
        catch (Exception error) { MacDiagnosticLog.Current?.Error("Recovery", "Customer recovery", error); _status.Text = error.Message + " Your data has not been replaced. Unlock the login Keychain and reopen the app; contact support if activation is damaged. No credentials are erased by recovery."; }
        // An offline client reuses the activate and check buttons to apply a renewal file and to
        // verify the local license.
        if (_client?.IsOffline == true) { _activate.Content = "Apply renewal…"; _check.Content = "Verify offline license"; panel.Children.Add(Text("Apply a newer signed renewal from your provider without an admin passcode, including after expiration. Your current data stays in place until you separately confirm a recovery.")); }
        Button support = Button("Export Support Report / Support"); support.Click += async (_, _) => await SupportPanel.Show(this, new(directory), _client); panel.Children.Add(support);
        panel.Children.Add(_license); panel.Children.Add(_code); panel.Children.Add(_activate); panel.Children.Add(_check); panel.Children.Add(_file); panel.Children.Add(_choose); panel.Children.Add(_details);
        panel.Children.Add(Text("Restoring replaces the data on THIS Mac with the selected backup; it does not combine the two copies. A safety copy keeps the original files. Your current license and company limits remain in effect. Check and enable your printer again afterward. No labels are printed by restoring."));
        panel.Children.Add(_confirm); panel.Children.Add(_restore); panel.Children.Add(_resume); panel.Children.Add(_cancel); panel.Children.Add(_status); panel.Children.Add(_open);
        if (_client?.LocalTesting == true) panel.Children.Add(Text("Local preview: the license service is available on this Mac only. Transfers are tested with separate local workspaces. A real second Mac will need the hosted licensing service."));
        Content = new ScrollViewer { Content = panel };
        _confirm.IsCheckedChanged += (_, _) => Refresh();
        // The code box is emptied before the code is used, so the code does not stay on screen
        // even if activation throws. Offline, closing the picker returns with the status
        // unchanged. A picked file with no local path throws, and Work reports that error.
        _activate.Click += async (_, _) => await Work(async () => { string code = _code.Text ?? ""; _code.Text = ""; if (_client!.IsOffline) { IReadOnlyList<IStorageFile> files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions { Title = "Apply signed renewal", AllowMultiple = false, FileTypeFilter = [new FilePickerFileType("PELDELIN license"){ Patterns=["*.ptilicense"] }] }); if (files.Count==0) return; _client.ApplySignedRenewalFile(files[0].TryGetLocalPath() ?? throw new InvalidOperationException("Download the license file to this Mac first.")); } else await _client.ActivateAsync(code, Environment.MachineName); _status.Text = "This Mac is activated. Choose the customer's backup."; });
        _check.Click += async (_, _) => await Work(async () => { await _client!.RequireRecoveryAsync(); _status.Text = "Customer license verified."; });
        // The picker runs outside Work, so _busy is checked here by hand. Closing the picker keeps
        // the earlier review. Inside Work, the review and the checkbox are reset before
        // inspecting, so a failed inspection leaves nothing to restore. For example, an
        // UnassignedProducts of 3 adds the line "3 products belong to companies that are no longer
        // active".
        _choose.Click += async (_, _) => { if (_busy) return; IReadOnlyList<IStorageFile> files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions { Title = "Choose a customer backup from this or the old Mac", AllowMultiple = false, FileTypeFilter = [new FilePickerFileType("PELDELIN customer backup"){ Patterns = ["*.db"] }] }); if (files.Count == 0) return; string? path = files[0].TryGetLocalPath(); await Work(async () => { _review = null; _confirm.IsChecked = false; _file.Text = path; if (path is null) throw new InvalidOperationException("Download the backup to this Mac before selecting it."); _review = await Task.Run(() => _service!.Inspect(path)); _details.Text = _review.Summary + "\nCustomer identity and database integrity verified." + (_review.UnassignedProducts > 0 ? $"\n{_review.UnassignedProducts} products belong to companies that are no longer active. Their data will be kept; printing for them stays blocked." : ""); _status.Text = _client!.IsOffline ? "Review complete. Confirm replacement to recover using this Mac’s valid offline license." : "Review complete. Confirm replacement to recover. A fresh online license check is required when you proceed."; }); };
        // The review and the checkbox are read before the background call, so changes made while
        // it runs do not affect it. On success, both are cleared, so a second restore needs a new
        // inspection and confirmation.
        _restore.Click += async (_, _) => await Work(async () => { CustomerRecoveryReview review = _review!; bool confirmed = _confirm.IsChecked == true; _status.Text = await Task.Run(() => _service!.RecoverAsync(review, confirmed)); _review = null; _confirm.IsChecked = false; _reason.IsVisible = false; _details.Text = "Recovery completed. Open the app, check your data, then reconnect the printer."; });
        // The confirm checkbox also serves as the confirmation for finishing a pending recovery,
        // and it is unchecked afterwards.
        _resume.Click += async (_, _) => await Work(async () => { bool confirmed = _confirm.IsChecked == true; _status.Text = await Task.Run(() => _service!.ResumeAsync(confirmed)); _confirm.IsChecked = false; _reason.IsVisible = false; });
        // Cancel is synchronous and is wrapped in a completed task so it gets Work's busy guard
        // and error reporting.
        _cancel.Click += async (_, _) => await Work(() => { _service!.Cancel(); _status.Text = "Recovery canceled before replacement. The original data remains in place."; return Task.CompletedTask; });
        // The caller's callback receives this window and decides what returning to the app means.
        _open.Click += (_, _) => { if (!_busy) open(this); };
        // An activated client is checked again when the window opens, inside Work, so a failure
        // shows in the status line.
        Opened += async (_, _) => { if (_client?.Activated == true) await Work(() => _client.CheckAsync(true)); };
        // Closing is refused while an action runs, so an operation in progress is not abandoned.
        // The client is disposed only once the window has closed.
        Closing += (_, e) => { if (_busy) e.Cancel = true; };
        Closed += (_, _) => _client?.Dispose();
        Refresh();
    }
    /// <summary>
    /// Returns silently when busy or when there is no client. The finally block clears _busy and
    /// refreshes even after a failure, so the buttons never stay locked.
    /// </summary>
    private async Task Work(Func<Task> action) { if (_busy || _client is null) return; _busy = true; Refresh(); try { await action(); } catch (Exception error) { MacDiagnosticLog.Current?.Error("Recovery", "Customer recovery", error); _status.Text = "Recovery has not completed: " + error.Message; } finally { _busy = false; Refresh(); } }
    private void Refresh()
    {
        // Read from the directory on each refresh, so a recovery interrupted in an earlier session
        // blocks choosing, restoring and returning to the app.
        bool pending = MacCustomerRecoveryService.HasPending(new(_directory));
        CustomerLicenseStatus? status = _client?.Evaluate();
        _license.Text = status?.Entitlement is null ? "Activate this Mac before reviewing a customer backup." : $"{status.Entitlement.CustomerName} · {status.Entitlement.CompanyLimit} company allowance · Unlimited Macs\n{status.Message}";
        _code.IsVisible = _client is not null && !_client.IsOffline && !_client.Activated;
        // Stays visible for an offline client even after activation, because renewal files can be
        // applied at any time.
        _activate.IsVisible = _client?.IsOffline == true || _client?.Activated != true;
        _activate.IsEnabled = !_busy; _check.IsEnabled = !_busy && _client?.Activated == true; _choose.IsEnabled = !_busy && !pending && _client?.Activated == true;
        // For example, with a review stored but the checkbox unticked, restore stays disabled.
        // With a pending recovery it stays disabled even after confirming, and resume is offered
        // instead.
        _restore.IsEnabled = !_busy && !pending && _review is not null && _confirm.IsChecked == true;
        // Resume also requires the checkbox to be ticked. Cancel is enabled only when the service
        // reports it can still cancel.
        _confirm.IsEnabled = !_busy; _resume.IsVisible = pending; _resume.IsEnabled = !_busy && _client?.Activated == true && _confirm.IsChecked == true; _cancel.IsVisible = pending; _cancel.IsEnabled = !_busy && _service?.CanCancel == true; _open.IsEnabled = !_busy && !pending && _client is not null;
        // A pending recovery replaces any review summary in the details line, so the resume
        // instructions take priority.
        if (pending) _details.Text = "An interrupted recovery is preserved. Confirm replacement and choose Finish interrupted recovery. Original files remain protected; the normal app stays closed until recovery finishes.";
    }
    /// <summary>
    /// Shared factory for wrapping text blocks, so all helper text has the same wrapping and
    /// colour.
    /// </summary>
    private static TextBlock Text(string value) => new() { Text = value, TextWrapping = TextWrapping.Wrap, Foreground = new SolidColorBrush(Color.Parse("#173D2C")) };
    private static Button Button(string value) => new() { Content = value, Padding = new Thickness(14, 10), HorizontalAlignment = HorizontalAlignment.Left };
}
