/*
 * Builds the screen that replaces a customer workspace when license validation fails, and the Lot
 * Print page that turns one lot entry into single-label previews, PDF proofs and prints. A
 * one-second dispatcher timer and window activation both call RefreshWorkspaceAccess, which
 * switches visibility between the workspace shell and the hidden lock page and does one-time
 * cleanup when the workspace first becomes locked. The busy flags (_backupBusy, _customerBusy,
 * _outputBusy, _lotBusy, _printerBusy) gate both pages' buttons. On the lot page, field edits
 * re-render the pack cards unless _refreshingLot is set during code-driven updates, and each card
 * action reads a fresh LotContext when clicked.
 */
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using MelteFen.Domain;
using MelteFen.Application;
using AvaloniaThickness = Avalonia.Thickness;
using AvaloniaFontWeight = Avalonia.Media.FontWeight;
using AvaloniaVerticalAlignment = Avalonia.Layout.VerticalAlignment;
using AvaloniaDispatcherTimer = Avalonia.Threading.DispatcherTimer;
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
namespace MelteFen.Mac;

public sealed partial class MainWindow : Window
{
        /// <summary>
        /// Builds the lock panel around the shared _lock* controls, whose texts and enabled states
        /// RefreshWorkspaceAccess rewrites on every check. Each call adds another Click handler to
        /// the same shared buttons.
        /// </summary>
        private Control BuildLicenseLock()
        {
            var panel = new StackPanel
            {
                Spacing = 22,
                MaxWidth = 720,
                Margin = new AvaloniaThickness(44),
                VerticalAlignment = AvaloniaVerticalAlignment.Center
            };
            panel.Children.Add(Text("GREENVALE FARMS · PELDELIN TAG PRINT", 13, "#53665C"));
            panel.Children.Add(_lockHeading);
            panel.Children.Add(_lockReason);
            panel.Children.Add(Text("Printing, label previews, PDFs, History and editing are unavailable until the license is valid. Your saved data is kept. You can renew the license or save a backup without opening the workspace.", 16, "#334E40"));
            // The label is chosen once, at build time, but the click handler below re-reads
            // IsOffline on every click.
            _lockRenew.Content = _workspace.CustomerLicense.IsOffline
                ? "Apply renewal…"
                : "Open license activation";
            if (_workspace.CustomerLicense.IsOffline)
                panel.Children.Add(Text("Choose the newer signed renewal file supplied by Greenvale Farms. No admin passcode or internet connection is needed.", 14, "#53665C"));
            _lockRenew.Click += async (_, _) =>
            {
                if (_workspace.CustomerLicense.IsOffline)
                {
                    await ActivateCustomer();
                }
                else
                {
                    // The owner page is one control instance, and an Avalonia control can have
                    // only one parent. It is detached from _content before the dialog hosts it,
                    // then returned to _content after the dialog closes.
                    _content.Content = null;
                    var dialog = new Window { Title = "Customer license", Width = 900, Height = 700, Content = _ownerPage, WindowStartupLocation = WindowStartupLocation.CenterOwner };
                    await dialog.ShowDialog(this);
                    dialog.Content = null;
                    _content.Content = _ownerPage;
                    // Re-checks as soon as the dialog closes, so a renewal done there unlocks the
                    // workspace without waiting for the next timer tick.
                    RefreshWorkspaceAccess();
                }
            };
            _lockVerify.Click += async (_, _) => await CheckCustomerLicense(true);
            _lockBackup.Click += async (_, _) => await SaveLockedWorkspaceBackup();
            var quit = Button("Close app");
            // _allowClose is set first so it is already true when Close raises the window's
            // closing events.
            quit.Click += (_, _) => { _allowClose = true; Close(); };
            var support = Button("Export Support Report / Support");
            support.Click += async (_, _) => await SupportPanel.Show(this, _workspace.Paths, _workspace.CustomerLicense);
            panel.Children.Add(support);
            panel.Children.Add(_lockRenew);
            panel.Children.Add(_lockVerify);
            panel.Children.Add(_lockBackup);
            panel.Children.Add(_lockNotice);
            panel.Children.Add(PrintQueueCard());
            panel.Children.Add(quit);
            // Starts hidden; only RefreshWorkspaceAccess makes the lock page visible.
            return new Border { Background = Brush("#F3F6F3"), Child = new ScrollViewer { Content = panel }, IsVisible = false };
        }

        /// <summary>
        /// Polls license access once per second on the UI thread and again whenever the window is
        /// activated. The timer stops when the window closes.
        /// </summary>
        private void StartWorkspaceAccessChecks()
        {
            _workspaceAccessTimer = new AvaloniaDispatcherTimer { Interval = System.TimeSpan.FromSeconds(1) };
            _workspaceAccessTimer.Tick += (_, _) => RefreshWorkspaceAccess();
            Activated += (_, _) => RefreshWorkspaceAccess();
            Closed += (_, _) => _workspaceAccessTimer.Stop();
            _workspaceAccessTimer.Start();
            // The immediate call sets the correct shell or lock visibility without waiting one
            // second for the first tick.
            RefreshWorkspaceAccess();
        }

        private void RefreshWorkspaceAccess()
        {
            // Non-customer workspaces are never locked, and nothing is done before the lock page
            // exists.
            if (!_workspace.IsCustomer || _licenseLockPage is null) return;
            var status = _workspace.CustomerLicense.CheckWorkspaceAccess();
            var locked = !status.Allowed;
            // Logs only when the locked state flips, not on every one-second tick.
            if (locked != _workspaceLocked)
                _workspace.Diagnostics.Info("License", "Workspace access", locked ? "License validation did not permit normal workspace access. Renewal and backup remain available." : "Valid license permits workspace access.");
            // Runs once on the transition into locked. It drops admin access, closes every owned
            // window (a ToArray snapshot, so the loop does not walk the live collection while
            // windows close) and discards the proof key and proof state.
            if (locked && !_workspaceLocked)
            {
                _workspace.CustomerLicense.LockAdmin();
                foreach (var owned in OwnedWindows.ToArray()) owned.Close();
                _proofKey = null;
                InvalidateProof();
                _lockNotice.Text = "Backups contain saved data. Unsaved edits are not included.";
            }
            // These updates run on every check, so visibility and texts follow the latest status
            // even when the state has not changed.
            _workspaceLocked = locked;
            _workspaceShell.IsEnabled = !locked;
            _workspaceShell.IsVisible = !locked;
            _licenseLockPage.IsVisible = locked;
            // Only an entitlement whose Status is exactly "Expired" gets the expiry heading; a
            // null entitlement or any other status gets the generic one.
            _lockHeading.Text = status.Entitlement?.Status == "Expired"
                ? "License expired — workspace locked"
                : "Customer workspace locked";
            // With a customer name, the text is the name, a blank line, then the status message;
            // without one, only the message.
            _lockReason.Text = (status.Entitlement?.CustomerName is { } name ? name + "\n\n" : "")
                + status.Message;
            // Renew, verify and backup are disabled while any operation is busy. Because this runs
            // every second, they re-enable within a second of the flags clearing.
            var idle = !_customerBusy && !_outputBusy && !_lotBusy && !_backupBusy && !_printerBusy;
            _lockRenew.IsEnabled = idle;
            _lockVerify.IsEnabled = idle;
            _lockBackup.IsEnabled = idle;
            // The title is updated only while unlocked in production output; locking does not
            // reset it.
            if (!locked && status.Entitlement is not null && _workspace.ProductionOutput)
                Title = "PELDELIN Tag Print · " + status.Entitlement.CustomerName;
        }

        private async Task SaveLockedWorkspaceBackup()
        {
            try
            {
                // Returns without any message if another operation is already running.
                if (_backupBusy || _customerBusy || _outputBusy || _lotBusy || _printerBusy) return;
                _backupBusy = true;
                // Refreshes straight away so the lock buttons disable before the first await.
                RefreshWorkspaceAccess();
                var backup = await Task.Run(() => _workspace.Backups.CreateBackup());
                // The backup is inspected after it is created, and that inspected result, not the
                // raw path, is what gets exported below.
                var reviewed = await Task.Run(() => _workspace.Backups.Inspect(backup));
                _lockNotice.Text = "Verified backup created on this Mac. Choose where to save another copy.";
                var selected = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
                {
                    Title = "Save customer backup",
                    SuggestedFileName = Path.GetFileName(backup),
                    DefaultExtension = "db",
                    ShowOverwritePrompt = true,
                    FileTypeChoices = new[] { new FilePickerFileType("PELDELIN data backup") { Patterns = new[] { "*.db" } } }
                });
                // If the save picker is cancelled, the backup made on this Mac is kept and its
                // path is reported.
                if (selected is null)
                {
                    _lockNotice.Text = "Verified backup saved on this Mac: " + backup;
                    return;
                }
                // Storage without a local path throws here; the catch below shows the message
                // prefixed with "Backup: ".
                var destination = selected.TryGetLocalPath() ?? throw new InvalidOperationException("Choose a folder on this Mac or a connected drive.");
                await Task.Run(() => _workspace.Backups.Export(reviewed, destination));
                _lockNotice.Text = "Verified backup copy saved: " + destination;
            }
            catch (Exception ex)
            {
                _workspace.Diagnostics.Error("Application", "MainWindow.LicenseLock", ex);
                _lockNotice.Text = "Backup: " + ex.Message;
            }
            finally
            {
                // Always clears the flag and refreshes, so the buttons come back even after a
                // failure.
                _backupBusy = false;
                RefreshWorkspaceAccess();
            }
        }

        private Control BuildLotPrint()
        {
            // The intro and banner text differ for production output, the public demo and
            // development output.
            var page = Page("Lot Print", _workspace.ProductionOutput ? "Enter a lot and pack date, then preview or print one label per pack." : "Enter the lot once, then preview, save a proof or print one marked label per pack.");
            page.Children.Add(Banner(_workspace.ProductionOutput ? "Save a PDF proof or send one label to the selected Zebra. Both are recorded in History." : _workspace.PublicDemo ? "Sample demo · Every PDF and printed label is marked DEMO — NOT FOR PRODUCT USE." : "Development output · Save a PDF proof or send one marked label to the selected Zebra. Both are recorded in History."));
            var controls = new StackPanel { Spacing = 14 };
            // Columns 0, 2 and 4 hold the fields; columns 1 and 3 are 16-pixel gutters. Column 0
            // takes 2 of the 4 star shares, half the remaining width.
            var top = new Grid { ColumnDefinitions = new ColumnDefinitions("2*,16,*,16,*") };
            top.Children.Add(Field("COMPANY", _lotCompany));
            AddColumn(top, Field("LOT / BATCH", _lotNumber), 2);
            AddColumn(top, Field("PACK DATE", _lotDate), 4);
            controls.Children.Add(top);
            var second = new Grid { ColumnDefinitions = new ColumnDefinitions("2*,16,*,16,*") };
            second.Children.Add(Field("COMMODITY", _lotCommodity));
            var clear = Button("New lot / Clear"); clear.Click += (_, _) => ClearLot(); AddColumn(second, clear, 2);
            var refresh = Button("Refresh packs"); refresh.Click += (_, _) => Try(RefreshLotChoices); AddColumn(second, refresh, 4);
            controls.Children.Add(second);
            controls.Children.Add(Field("ZEBRA PRINTER", _lotPrinter));
            controls.Children.Add(Text("Optional job details", 18, "#173D2C", AvaloniaFontWeight.SemiBold));
            var details = new Grid { ColumnDefinitions = new ColumnDefinitions("*,18,*,18,*") };
            var fields = new StackPanel { Spacing = 10 };
            fields.Children.Add(Field("FACILITY / LOCATION", _lotFacility));
            fields.Children.Add(Field("CUSTOMER / DESTINATION", _lotCustomer));
            fields.Children.Add(Field("CUSTOMER REFERENCE", _lotReference));
            fields.Children.Add(Text("Blank entries use pack defaults. Customer and reference apply to Carton / Pallet. Voice Pick and Pack Week are automatic.", 12, "#65766C"));
            details.Children.Add(fields);
            AddColumn(details, _lotUpc, 2);
            AddColumn(details, _lotQr, 4);
            controls.Children.Add(details);
            page.Children.Add(Card(controls));
            page.Children.Add(Text("AVAILABLE PACKS", 12, "#53665C", AvaloniaFontWeight.SemiBold));
            page.Children.Add(_lotCards);
            var resultPanel = new StackPanel { Spacing = 12 };
            resultPanel.Children.Add(_lotResult);
            // Stays disabled until CreateLotProof records a proof id.
            _lastLotProof.IsEnabled = false;
            _lastLotProof.Click += async (_, _) => await ShowHistoryDetails(_lastLotProofId);
            resultPanel.Children.Add(_lastLotProof);
            page.Children.Add(Card(resultPanel));
            page.Children.Add(PrintQueueCard());
            // Changing company rebinds commodities with nothing to keep, so the commodity
            // selection clears and the cards show the choose-a-commodity message.
            _lotCompany.SelectionChanged += (_, _) => { if (!_refreshingLot) Try(() => { BindLotCommodities(null); RenderLotRows(); }); };
            _lotCommodity.SelectionChanged += (_, _) => { if (!_refreshingLot) Try(RenderLotRows); };
            // Every edit re-renders the cards, except during code-driven updates guarded by
            // _refreshingLot.
            foreach (var box in new[] { _lotNumber, _lotFacility, _lotCustomer, _lotReference })
                box.TextChanged += (_, _) => { if (!_refreshingLot) Try(RenderLotRows); };
            _lotDate.SelectedDateChanged += (_, _) => { if (!_refreshingLot) Try(RenderLotRows); };
            _lotQr.Changed += () => { if (!_refreshingLot) Try(RenderLotRows); };
            _lotUpc.Changed += () => { if (!_refreshingLot) Try(RenderLotRows); };
            RefreshLotChoices();
            return Scroll(page);
        }

        /// <summary>
        /// Snapshot of the current entries. With no company selected, CompanyId is null; with no
        /// pack date chosen, PackDate is DateTime.MinValue.
        /// </summary>
        private MacLotContext LotContext() => new()
        {
            CompanyId = (_lotCompany.SelectedItem as LicensedCompany)?.CompanyId,
            Commodity = _lotCommodity.SelectedItem as string,
            LotNumber = _lotNumber.Text,
            PackDate = _lotDate.SelectedDate?.Date ?? DateTime.MinValue,
            Facility = _lotFacility.Text,
            Customer = _lotCustomer.Text,
            Reference = _lotReference.Text,
            QrMode = _lotQr.Mode,
            QrContent = _lotQr.Payload,
            UpcOverride = _lotUpc.Value
        };

        private void RefreshLotChoices()
        {
            // The selections are captured before ItemsSource is replaced, because replacing the
            // items changes the selection.
            var preserveCompany = (_lotCompany.SelectedItem as LicensedCompany)?.CompanyId;
            var preserveCommodity = _lotCommodity.SelectedItem as string;
            // Suppresses the SelectionChanged renders while the lists are rebuilt. The finally
            // resets the flag even if loading the rules throws, and a single render follows.
            _refreshingLot = true;
            try
            {
                var companies = _workspace.LotPrinting.Rules.GetActiveCompanies();
                _lotCompany.ItemsSource = companies;
                _lotCompany.SelectedItem = DevelopmentCompanyService.SelectCompany(companies, preserveCompany);
                // With one company or none, the company picker is disabled.
                _lotCompany.IsEnabled = companies.Count > 1;
                BindLotCommodities(preserveCommodity);
            }
            finally { _refreshingLot = false; }
            RenderLotRows();
        }

        private void BindLotCommodities(string? preserve)
        {
            var commodities = _workspace.LotPrinting.Rules.GetCommodities((_lotCompany.SelectedItem as LicensedCompany)?.CompanyId);
            _lotCommodity.ItemsSource = commodities;
            // The match ignores case. With no match, or a null preserve value, nothing is
            // selected.
            _lotCommodity.SelectedItem = commodities.FirstOrDefault(v => string.Equals(v, preserve, StringComparison.OrdinalIgnoreCase));
        }

        private void ClearLot()
        {
            // Field values come from a cleared context rather than being hard-coded. Company and
            // printer are left as they are.
            var fresh = LotContext();
            fresh.Clear();
            // Stops each field assignment below from triggering its own render; one render runs at
            // the end.
            _refreshingLot = true;
            _lotNumber.Text = fresh.LotNumber;
            _lotDate.SelectedDate = fresh.PackDate;
            _lotCommodity.SelectedIndex = -1;
            _lotFacility.Text = fresh.Facility;
            _lotCustomer.Text = fresh.Customer;
            _lotReference.Text = fresh.Reference;
            _lotQr.Reset();
            _lotUpc.Reset();
            _refreshingLot = false;
            // Unlinks the last proof so its History button cannot open a proof from the previous
            // lot.
            _lastLotProofId = 0;
            _lastLotProof.IsEnabled = false;
            _lotResult.Text = "Ready for a new lot. Optional details were cleared; saved proofs remain in History.";
            RenderLotRows();
            _lotNumber.Focus();
        }

        /// <summary>
        /// Rebuilds every pack card from scratch each call, so enabled states reflect the busy
        /// flags and license at render time only.
        /// </summary>
        private void RenderLotRows()
        {
            _lotCards.Children.Clear();
            var context = LotContext();
            var rows = _workspace.LotPrinting.GetRows(context);
            if (rows.Count == 0)
            {
                // With no rows, the message depends on whether a commodity is chosen yet.
                _lotCards.Children.Add(Card(Text(string.IsNullOrWhiteSpace(context.Commodity) ? "Choose a commodity to see active packs." : "No active packs are available for this company and commodity.", 14, "#65766C")));
                return;
            }
            foreach (var item in rows)
            {
                // Copied into a local per iteration so each card's handlers act on their own pack.
                var packId = item.Pack.Id;
                // A null reason means the pack is ready; any text is the reason it cannot be used.
                var reason = _workspace.LotPrinting.Readiness(context, packId);
                var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,16,130,12,165") };
                var label = new StackPanel { Spacing = 5 };
                label.Children.Add(Text(item.PackName, 17, "#173D2C", AvaloniaFontWeight.SemiBold));
                label.Children.Add(Text(item.Variety + " · " + item.Origin + " · GTIN " + item.Gtin, 13, "#53665C"));
                label.Children.Add(Text(item.TemplateName + (string.IsNullOrWhiteSpace(item.Template?.Source) ? "" : " · " + item.Template.Source), 12, "#65766C"));
                var license = _workspace.Owner.CurrentLicense;
                // A readiness reason takes priority over the license message. Green is used only
                // when the pack is ready and printing is allowed.
                var status = reason ?? (license.PrintingAllowed ? "Ready for one label" : license.Message);
                label.Children.Add(Text(status, 12, reason is null && license.PrintingAllowed ? "#246B43" : "#A03328"));
                grid.Children.Add(label);
                var preview = Button("Preview"); preview.IsEnabled = reason is null && !_lotBusy;
                preview.Click += async (_, _) =>
                {
                    try
                    {
                        // Builds a fresh context at click time, so edits made after the last
                        // render are used. A preview creates no History record.
                        var request = _workspace.LotPrinting.CreateRequest(LotContext(), packId);
                        await ShowProofPreview(_workspace.Printing.PreviewPrint(request), "Printer label preview — no History record", QrSummary(request) + UpcOverrideSummary(request));
                    }
                    catch (Exception ex) { _workspace.Diagnostics.Error("Application", "MainWindow.LotPrint", ex); SetStatus(ex.Message, true); }
                };
                var actions = new StackPanel { Spacing = 8 };
                // Unlike preview, a proof also needs the license to allow printing.
                var proof = Button("Create 1 proof", true); proof.IsEnabled = reason is null && !_lotBusy && _workspace.Owner.CurrentLicense.PrintingAllowed;
                proof.Click += (_, _) => CreateLotProof(packId);
                actions.Children.Add(proof);
                var print = Button("Print 1 label", true);
                // Printing additionally needs no output in progress and a printer configuration
                // selected.
                print.IsEnabled = _workspace.Owner.CurrentLicense.PrintingAllowed && reason is null && !_outputBusy && !_lotBusy && _lotPrinter.SelectedItem is PrinterConfiguration;
                print.Click += async (_, _) => await PrintLotLabel(packId);
                actions.Children.Add(print);
                AddColumn(grid, preview, 2);
                AddColumn(grid, actions, 4);
                _lotCards.Children.Add(Card(grid));
            }
        }

        /// <summary>
        /// Runs synchronously on the UI thread, guarded by _lotBusy. On failure the error is logged
        /// and shown, and the previous proof link stays as it was.
        /// </summary>
        private void CreateLotProof(long packId)
        {
            if (_lotBusy) return;
            _lotBusy = true;
            try
            {
                // The context is read at click time, as in preview.
                var job = _workspace.LotPrinting.CreateProof(LotContext(), packId);
                _lastLotProofId = job.Id;
                _lastLotProof.IsEnabled = true;
                _lotResult.Text = "Proof #" + job.Id + " saved · " + job.PackSize + " · Lot " + job.LotNumber + "\nOne label. Your lot context is retained.";
                RefreshHistory();
                SetStatus("PDF proof #" + job.Id + " recorded in History. No print job was submitted.");
            }
            catch (Exception ex) { _workspace.Diagnostics.Error("Application", "MainWindow.LotPrint", ex); SetStatus(ex.Message, true); }
            finally { _lotBusy = false; Try(RenderLotRows); }
        }
}
