/*
 * Event handlers for the main window. Navigation buttons swap the page shown in `_content`.
 * Selection and text changes on the label inputs invalidate the proof and refresh job details.
 * Window lifecycle events show startup messages, guard closing and dispose resources. Two nested
 * `StackPanel` editors hold a per-job or per-lot QR mode and UPC override; each raises `Changed`
 * when its input moves, and `Preview` shows how the choice resolves against a print request or
 * pack. Closing is checked against busy flags, then a pending automatic update, then unsaved
 * edits, in that order.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Platform.Storage;
using MelteFen.Application;
using MelteFen.Domain;
using MelteFen.Licensing;

namespace MelteFen.Mac;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// The history list is rebuilt before its page becomes visible, and both steps run inside
    /// `Try`.
    /// </summary>
    private void OpenHistory(object? _, Avalonia.Interactivity.RoutedEventArgs __) => Try(() => { RefreshHistory(); _content.Content = _historyPage; });

    private void OpenProducts(object? _, Avalonia.Interactivity.RoutedEventArgs __) => _content.Content = _productsPage;

    /// <summary>
    /// The editor is reloaded only when there are no unsaved company edits, so navigating away and
    /// back keeps them. It reselects the company being edited by id, or passes null when none is
    /// being edited.
    /// </summary>
    private void OpenCompanies(object? _, Avalonia.Interactivity.RoutedEventArgs __) => Try(() => { if (!CompanyDirty) RefreshCompanyEditor(_editingCompany?.CompanyId); _content.Content = _companiesPage; });

    /// <summary>
    /// The page switches at once and the queue list fills in after the asynchronous refresh
    /// completes.
    /// </summary>
    private async void OpenPrinters(object? _, Avalonia.Interactivity.RoutedEventArgs __) { _content.Content = _printersPage; await RefreshMacQueues(); }

    private void OpenAbout(object? _, Avalonia.Interactivity.RoutedEventArgs __) => _content.Content = _aboutPage;

    private void OpenSupport(object? _, Avalonia.Interactivity.RoutedEventArgs __) => _content.Content = _supportPage;

    private void SelectLabelProduct(object? _, SelectionChangedEventArgs __)
    {
        // Packs are filtered to those whose `ProductId` equals the selected product's `Id`; with
        // no product selected, the right-hand side is null.
        _labelPack.ItemsSource = _workspace.Repository.GetProductConfigurations(false).Where(p => p.ProductId == (_labelProduct.SelectedItem as Product)?.Id).ToList();
        _labelPack.SelectedIndex = 0;
        InvalidateProof();
    }

    /// <summary>
    /// The preferred template is applied before the proof is invalidated and the help is updated.
    /// Overrides are reset last, once the rest of the form reflects the new pack.
    /// </summary>
    private void Label_Selection(object? _, SelectionChangedEventArgs __)
    {
        ApplyPreferredLabelTemplate();
        InvalidateProof();
        UpdateOptionalFieldHelp();
        ResetOverridesForChangedPack();
    }

    /// <summary>
    /// These overloads share one body so they can be wired to events with different argument types.
    /// Only this selection form also updates the optional-field help.
    /// </summary>
    private void InvalidateAfterLabelInput(object? _, SelectionChangedEventArgs __)
    {
        InvalidateProof();
        UpdateOptionalFieldHelp();
        RefreshJobDetails();
    }

    private void InvalidateAfterLabelInput(object? _, TextChangedEventArgs __)
    {
        InvalidateProof();
        RefreshJobDetails();
    }

    private void InvalidateAfterLabelSelection(object? _, SelectionChangedEventArgs __)
    {
        InvalidateProof();
        RefreshJobDetails();
    }

    /// <summary>
    /// Parameterless forms serve callers that have no event arguments to pass.
    /// </summary>
    private void InvalidateAfterLabelInput()
    {
        InvalidateProof();
        RefreshJobDetails();
    }

    private void InvalidateAfterOverrideInput()
    {
        InvalidateProof();
        RefreshJobDetails();
    }

    private async void RefreshProductsAfterCompanyChange(object? _, SelectionChangedEventArgs __) => await SelectProduct();

    private async void RefreshPacksAfterProductChange(object? _, SelectionChangedEventArgs __) => await SelectPack();

    private void RefreshLabelProductsAfterFilter(object? _, SelectionChangedEventArgs __)
    {
        // While `_loadingCompanies` is set, the company list is being filled in code, so the
        // reload is skipped for those intermediate selection changes.
        if (!_loadingCompanies) ReloadLabelProducts();
    }

    private async void RefreshPacksAfterCompanyChange(object? _, SelectionChangedEventArgs __) => await SelectProductCompany();

    /// <summary>
    /// When startup reported a restore message, the backups page is opened and the message shown.
    /// The status flag is true while a restore is still pending.
    /// </summary>
    private void Shown(object? _, EventArgs __)
    {
        InvalidateProof();
        ShowBackupReminder();
        RestoreQueueSelection();
        if (_workspace.StartupRestoreMessage is not null)
        {
            _content.Content = _backupsPage;
            SetStatus(_workspace.StartupRestoreMessage, _workspace.Backups.HasPendingRestore);
        }
    }

    private async void CompanyLicenseStartupShown(object? _, EventArgs __) => await CheckCustomerLicense(true);

    /// <summary>
    /// The shutdown entry is logged before the workspace is disposed, because `Diagnostics` is
    /// reached through the workspace.
    /// </summary>
    private void WorkspaceClosed(object? _, EventArgs __)
    {
        _workspace.Diagnostics.Info("Application", "Workspace shutdown", "Workspace closed.");
        _bitmap?.Dispose();
        _workspace.Dispose();
    }

    /// <summary>
    /// `e.Cancel` is set before the first await because the window reads it as soon as this async
    /// void handler yields. If the discard is confirmed, `_allowClose` is set so the second
    /// `Close()` passes the check below without prompting again.
    /// </summary>
    private async void ClosingWindow(object? _, WindowClosingEventArgs e)
    {
        // Any busy flag, or any queue read still outstanding, blocks closing.
        if (_outputBusy || _printerBusy || _lotBusy || _ownerBusy || _backupBusy || _customerBusy || _queueReads > 0)
        {
            e.Cancel = true;
            SetStatus("Wait for the current operation to finish before closing.", true);
            return;
        }
        // If preparing for a pending update fails, the close is cancelled with no status message
        // from this handler.
        if (AutomaticUpdates.Pending && !PrepareForAutomaticUpdate())
        {
            e.Cancel = true;
            return;
        }
        if (_allowClose || (!ProductDirty && !PackDirty && !CompanyDirty && !LicenseDirty)) return;
        e.Cancel = true;
        if (await ConfirmDiscard()) { _allowClose = true; Close(); }
    }

    private IList<MacPrinterQueue> Discover() => _workspace.Printing.Discover();

    /// <summary>
    /// `ToString` returns the label so the combo box displays it as the item text.
    /// </summary>
    private sealed record QrChoice(JobQrMode Mode, string Label)
    {
        public override string ToString() => Label;
    }

    private sealed class JobQrEditor : StackPanel
    {
        private readonly ComboBox _mode = new() { HorizontalAlignment = HorizontalAlignment.Stretch, MinHeight = 38 };
        private readonly TextBox _payload = Input("Retailer inventory value or website URL"), _expected = new() { IsReadOnly = true, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MaxHeight = 115 };
        private readonly TextBlock _help = Text(string.Empty, 12, "#65766C");
        private readonly Expander _scan;
        private readonly bool _forLot;
        public event Action? Changed;
        /// <summary>
        /// Falls back to `ProductDefault` when nothing is selected.
        /// </summary>
        public JobQrMode Mode => (_mode.SelectedItem as QrChoice)?.Mode ?? JobQrMode.ProductDefault;
        /// <summary>
        /// The payload is exposed only in `Custom` mode. Text left in the box from an earlier
        /// custom entry is otherwise ignored.
        /// </summary>
        public string? Payload => Mode == JobQrMode.Custom ? _payload.Text : null;

        public JobQrEditor(bool forLot)
        {
            _forLot = forLot;
            Spacing = 10;
            _mode.ItemsSource = new[] {
                new QrChoice(JobQrMode.ProductDefault, "Use product default"),
                new QrChoice(JobQrMode.None, "No QR for this job"),
                new QrChoice(JobQrMode.MatchMainBarcode, "Match main barcode (GS1 QR)"),
                new QrChoice(JobQrMode.DigitalLink, "GS1 Digital Link QR"),
                new QrChoice(JobQrMode.Custom, "Custom QR text / URL")
            };
            _mode.SelectedIndex = 0;
            Children.Add(Field(forLot ? "QR FOR THIS LOT" : "QR FOR THIS JOB", _mode));
            // Limits custom QR text or URLs to 512 characters.
            _payload.MaxLength = 512;
            Children.Add(_payload);
            Children.Add(_help);
            _scan = new() { Header = "Expected QR scan value", Content = _expected, HorizontalAlignment = HorizontalAlignment.Stretch, IsVisible = false };
            Children.Add(_scan);
            // A mode change rebuilds the help before notifying listeners; payload edits only
            // notify.
            _mode.SelectionChanged += (_, _) => { Present(); Changed?.Invoke(); };
            _payload.TextChanged += (_, _) => Changed?.Invoke();
            Present();
        }

        public void Reset()
        {
            _mode.SelectedIndex = 0;
            _payload.Text = string.Empty;
            _scan.IsExpanded = false;
            Present();
        }

        /// <summary>
        /// The help text is rebuilt from scratch and the scan expander is hidden on each call. That
        /// is why `Preview` and `ShowMessage` call this first: their appended notes do not pile up
        /// across calls.
        /// </summary>
        private void Present()
        {
            _payload.IsVisible = Mode == JobQrMode.Custom;
            _help.Text = Mode switch
            {
                JobQrMode.ProductDefault => "Uses the QR text or URL saved with this pack.",
                JobQrMode.None => "Omits QR for this job without changing the saved product.",
                JobQrMode.MatchMainBarcode => "This job's GTIN, pack date and lot as GS1 QR. This is not a Data Matrix symbol.",
                JobQrMode.DigitalLink => "Automatically creates a GS1 Digital Link URL from the GTIN, lot and pack date. This does not configure a company website or guarantee a working web page.",
                _ => "Prints the exact text or URL entered here. Use the retailer's required inventory value. This changes only this job."
            };
            _help.Text += _forLot ? " Carton / Pallet only. Preview each pack; New lot / Clear resets this choice." : " Carton / Pallet only. Switching packs resets this choice.";
            _scan.IsVisible = false;
        }

        /// <summary>
        /// The request is resolved through `JobQrCodeService`. The expected value is shown only
        /// when a code will print, and notes for "no QR" or GS1 data are appended.
        /// </summary>
        public void Preview(PrintRequest request)
        {
            Present();
            var resolved = JobQrCodeService.Resolve(request);
            _scan.IsVisible = resolved.HasCode;
            _expected.Text = resolved.HasCode ? resolved.Data : string.Empty;
            if (!resolved.HasCode) _help.Text += " No QR will print on the selected template.";
            if (resolved.IsGs1) _help.Text += " Some scanners prefix the value with ]Q3.";
        }

        /// <summary>
        /// Replaces any earlier message with this one under the freshly rebuilt help text.
        /// </summary>
        public void ShowMessage(string text)
        {
            Present();
            _help.Text += "\n" + text;
        }
    }

    private sealed class JobUpcEditor : StackPanel
    {
        private readonly bool _forLot;
        private readonly TextBox _value = Input("Blank uses product default");
        private readonly TextBlock _status = Text(string.Empty, 12, "#65766C");
        public event Action? Changed;
        /// <summary>
        /// Raw text, possibly blank; a blank value means the product default applies.
        /// </summary>
        public string Value => _value.Text;

        public JobUpcEditor(bool forLot)
        {
            _forLot = forLot;
            Spacing = 8;
            Children.Add(Field(forLot ? "UPC OVERRIDE FOR THIS LOT" : "UPC OVERRIDE FOR THIS JOB", _value));
            Children.Add(Text("12-digit UPC-A for private-label packing. Replaces the consumer UPC (or Standard PELDELIN PLU); the case GTIN stays unchanged.", 12, "#65766C"));
            Children.Add(Text(forLot ? "Applies to every pack in this lot. Verify each pack; New lot / Clear resets it." : "Saved UPC stays unchanged. Switching packs clears this override.", 12, "#65766C"));
            Children.Add(_status);
            // Each keystroke previews without a pack, then notifies listeners.
            _value.TextChanged += (_, _) => { Preview(null); Changed?.Invoke(); };
            Preview(null);
        }

        /// <summary>
        /// Clearing the text raises `TextChanged`, which re-previews and raises `Changed`.
        /// </summary>
        public void Reset() => _value.Text = string.Empty;

        /// <summary>
        /// Builds a request carrying only the pack and the override. An `InvalidOperationException`
        /// from `Resolve` is shown in red with its message. Otherwise the text depends on
        /// `HasOverride`: it is "UPC for this job: …", or "Using saved product settings", plus " ·
        /// UPC …" when a saved UPC resolves.
        /// </summary>
        public void Preview(ProductConfiguration? pack)
        {
            var request = new PrintRequest { ProductConfiguration = pack, UpcOverride = Value };
            try
            {
                var upc = JobUpcOverrideService.Resolve(request);
                // The foreground is reset on success because an earlier failure left it red.
                _status.Foreground = Brush("#53665C");
                _status.Text = JobUpcOverrideService.HasOverride(request)
                    ? "UPC for this " + (_forLot ? "lot" : "job") + ": " + upc
                    : "Using saved product settings" + (string.IsNullOrWhiteSpace(upc) ? "." : " · UPC " + upc);
            }
            catch (InvalidOperationException ex)
            {
                _status.Text = ex.Message;
                _status.Foreground = Brush("#A03328");
            }
        }
    }
}
