using System;
using System.Globalization;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using MelteFen.Application;
using MelteFen.Domain;
using System.Threading.Tasks;

namespace MelteFen.Mac;

public sealed partial class MainWindow : Window
{
    private Control LabelPrinterControls() {
        var panel = new StackPanel { Spacing = 10 };
        var row = new Grid { ColumnDefinitions = new ColumnDefinitions("*,16,120") };
        row.Children.Add(Field("ZEBRA PRINTER", _labelPrinter));
        AddColumn(row, Field("QUANTITY", _labelQuantity), 2);
        panel.Children.Add(row);
        _labelQuantity.TextChanged += (_, _) => UpdatePrintButtons();
        _printLabel.Click += async (_, _) => {
            if (_outputBusy || _quantityConfirmationOpen) return;
            try {
                if (!TryLabelQuantity(out int quantity))
                    throw new InvalidOperationException("Enter a whole number from 1 to 10,000 labels.");
                if (_labelPack.SelectedItem is not ProductConfiguration pack
                    || _template.SelectedItem is not LabelTemplate template
                    || !_date.SelectedDate.HasValue)
                    throw new InvalidOperationException("Select a pack, template and date.");
                long id = (_labelPrinter.SelectedItem as PrinterConfiguration)?.Id ?? 0;
                var request = CreateLabelRequest();
                request.Quantity = quantity;
                var printerName = (_labelPrinter.SelectedItem as PrinterConfiguration)?.FriendlyName;
                if (!await ConfirmLabelQuantity(request, printerName))
                    return;
                await RunPhysicalPrint(() =>
                    _workspace.Printing.PrintLabels(request, id),
                    quantity);
            } catch (Exception ex) {
                _workspace.Diagnostics.Error("Application", "MainWindow.Printers", ex);
                SetStatus(ex.Message, true);
            }
        }; panel.Children.Add(_printLabel);
        panel.Children.Add(Text("Quantity: 1–10,000 copies. Preview and saved PDF show one label.", 12, "#65766C"));
        panel.Children.Add(Text(_workspace.ProductionOutput
            ? "Set up your Zebra in Printers. Check label stock and preview before printing." : _workspace.PublicDemo
            ? "Set up your Zebra in Printers. Every sample label is clearly marked DEMO." : "Set up a printer in Printers. Physical labels retain a development mark.",
        12, "#65766C"));
        return panel;
    }

    private async Task<bool> ConfirmLabelQuantity(PrintRequest request, string? printer) {
        var level = PrintSafetyPolicy.GetConfirmationLevel(
            request.Quantity,
            PrintSafetyPolicy.DefaultStandardThreshold,
            PrintSafetyPolicy.DefaultCriticalThreshold);
        if (level == PrintConfirmationLevel.None)
            return true;
        _quantityConfirmationOpen = true;
        UpdatePrintButtons();
        try {
            var dialog = new Window { Title = "Confirm label quantity", Width = 570, Height = 430, CanResize = false, WindowStartupLocation = WindowStartupLocation.CenterOwner };
            var body = new StackPanel { Margin = new Thickness(24), Spacing = 16 };
            body.Children.Add(Text("Print " + request.Quantity.ToString("N0") + " labels?", 24, "#173D2C"));
            body.Children.Add(Text(request.ProductConfiguration.PackSize + "\nGTIN " + request.ProductConfiguration.Gtin + "\nLot " + request.LotNumber + " · " + request.PackDate.ToString("d") + "\nPrinter: " + printer + UpcOverrideSummary(request), 15, "#53665C"));
            var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12 };
            var cancel = Button("Cancel", false);
            cancel.IsCancel = true;
            cancel.Click += (_, _) => dialog.Close(false);
            var confirm = Button("Print " + request.Quantity.ToString("N0") + " labels", true);
            confirm.Click += (_, _) => dialog.Close(true);
            if (level == PrintConfirmationLevel.Critical) {
                string expected = request.Quantity.ToString(CultureInfo.InvariantCulture);
                var typed = Input("Type " + expected);
                body.Children.Add(Field("TYPE THE QUANTITY TO CONFIRM", typed));
                confirm.IsEnabled = false;
                typed.TextChanged += (_, _) => confirm.IsEnabled = typed.Text?.Trim() == expected;
            } else {
                body.Children.Add(Text("Check the quantity and label stock before sending this job.", 14, "#53665C"));
            }
            actions.Children.Add(cancel);
            actions.Children.Add(confirm);
            body.Children.Add(actions);
            dialog.Content = Scroll(body);
            return await dialog.ShowDialog<bool>(this);
        } finally {
            _quantityConfirmationOpen = false;
            UpdatePrintButtons();
        }
    }

    private async Task PrintLotLabel(long packId) {
        try {
            var request = _workspace.LotPrinting.CreateRequest(LotContext(), packId);
            long id = (_lotPrinter.SelectedItem as PrinterConfiguration)?.Id ?? 0;
            await RunPhysicalPrint(() => _workspace.Printing.PrintOne(request, id), 1);
        } catch (Exception ex) {
            _workspace.Diagnostics.Error("Application", "MainWindow.Printers", ex);
            SetStatus(ex.Message, true);
        }
    }

    private event Action? QueueSelectionChanged;
    private void SelectQueueJob(long id) { _latestQueueJob = id; QueueSelectionChanged?.Invoke(); }
    private void RestoreQueueSelection() {
        var record = _workspace.Printing.Safety.List()
            .FirstOrDefault(r => System.Text.Json.JsonSerializer.Deserialize<MacPrintEvidence>(r.SubmissionJson)?.QueueTitle is { } title && _workspace.Repository.GetPrintJob(r.OriginalJobId) is { } job && MacPrintSafety.Key(job) == r.JobKey);
        if (record is not null) SelectQueueJob(record.OriginalJobId);
    }

    private bool ApplyQueueTrack(MacTrackedPrint track, TextBlock remaining, TextBlock summary, TextBlock detail) {
        remaining.IsVisible = true;
        summary.Text = $"{HistoryJobLabel(track.JobId)} · {track.Quantity:N0} tags requested\n{track.Printer} · {track.Receipt ?? "No queue receipt"}\n{track.Queue.State}";
        detail.Text = track.Queue.Detail + "\nPhysical outcome: " + track.Outcome;
        return track.Queue.CanCancel;
    }

    private Control PrintQueueCard(long? fixedId = null, Window owner = null, bool allowRecovery = true) {
        owner ??= this;
        var panel = new StackPanel { Spacing = 9 };
        panel.Children.Add(Text(fixedId is null ? "LATEST PRINT JOB" : "PRINT JOB STATUS", 12, "#173D2C"));
        var summary = Text("After printing, this panel shows the requested quantity and Mac queue status.", 14, "#334E40");
        var detail = Text("Queue status does not confirm physical printing. Check the printer and labels.", 13, "#53665C");
        var remainingText = Text("Tags remaining: unavailable — the USB queue does not report physical label counts.", 13, "#53665C");
        remainingText.IsVisible = false;
        var refresh = Button("Refresh status", false);
        var recover = Button("Print outcome & recovery…", false);
        refresh.IsEnabled = false;
        var actions = new WrapPanel { Orientation = Orientation.Horizontal };
        refresh.Margin = new Thickness(0, 0, 8, 8);
        recover.Margin = new Thickness(0, 0, 8, 8);
        actions.Children.Add(refresh);
        if (allowRecovery) actions.Children.Add(recover);
        panel.Children.Add(summary);
        panel.Children.Add(remainingText);
        panel.Children.Add(detail);
        panel.Children.Add(actions);
        DispatcherTimer timer = null;
        bool reading = false, closed = false, polling = true;
        Action apply = null;
        string? lastError = null;
        Action onSelection = () => { lastError = null; polling = true; RefreshUi(); };
        Action<bool> schedule = null;
        Task readAsync = null;

        void RefreshUi() => Dispatcher.UIThread.Post(() => {
            if (closed || TopLevel.GetTopLevel(panel) is null) return;
            if (lastError is not null) {
                polling = false; refresh.IsEnabled = true;
                return;
            }
            apply?.Invoke();
        });
        async Task RefreshTrackedPrintAsync(){if(reading||closed||_printerBusy||_outputBusy||_backupBusy)return;long id=fixedId??_latestQueueJob;if(id==0)return;reading=true;_queueReads++;refresh.IsEnabled=false;try{var p=await Task.Run(()=>_workspace.Printing.TrackJob(id));if(closed||id!=(fixedId??_latestQueueJob))return;polling=ApplyQueueTrack(p,remainingText,summary,detail);lastError=null;}catch(Exception ex){if(!closed){summary.Text=HistoryJobLabel(id)+" · Queue status unavailable";detail.Text=ex.Message;remainingText.IsVisible=true;if(lastError!=ex.Message){_workspace.Diagnostics.Error("Printing","Track queue job",ex,id);lastError=ex.Message;}}}finally{_queueReads--;reading=false;if(!closed)refresh.IsEnabled=true;}}
        schedule = _ => { if (!reading) readAsync = RefreshTrackedPrintAsync(); };
        apply = () => schedule(false);

        refresh.Click += (_, _) => {
            polling = true; refresh.IsEnabled = false;
            schedule?.Invoke(true);
        };
        recover.Click += async (_, _) => {
            await OpenSafety(owner, fixedId);
            RefreshUi();
        };
        timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
        timer.Tick += (_, _) => {
            if (polling) schedule?.Invoke(false);
        };
        QueueSelectionChanged += onSelection;
        panel.AttachedToVisualTree += (_, _) => { closed = false; QueueSelectionChanged -= onSelection; QueueSelectionChanged += onSelection; timer.Start(); RefreshUi(); };
        panel.DetachedFromVisualTree += (_, _) => { closed = true; timer.Stop(); QueueSelectionChanged -= onSelection; };
        owner.Closed += (_, _) => { closed = true; timer.Stop(); QueueSelectionChanged -= onSelection; };
        owner.Closing += (_, e) => {
            if (readAsync is not null && !readAsync.IsCompleted) { e.Cancel = true; schedule?.Invoke(false); }
        };
        return Card(panel);
    }

    public bool UpdateReady(out string reason) {
        reason = _outputBusy || _printerBusy || _lotBusy || _backupBusy || _customerBusy || _ownerBusy || _queueReads > 0
            ? "Finish the current operation before installing an update."
            : ProductDirty || PackDirty || CompanyDirty || LicenseDirty
            ? "Save or reload your unsaved edits before installing an update."
            : _workspace.Backups.HasPendingRestore ? "Finish the pending restore before updating." : null;
        return reason is null;
    }

    public bool PrepareForAutomaticUpdate() {
        if (!UpdateReady(out string reason)) { SetStatus(reason, true); return false; }
        try { _workspace.Backups.CreateBackup(); return true; }
        catch (Exception ex) { _workspace.Diagnostics.Error("Updates", "Safety backup before installation", ex); SetStatus("Update postponed: a verified backup could not be saved. Check storage and folder access, then try again.", true); return false; }
    }

    private void ShowBackupReminder() {
        if (!BackupReminder.Due(BackupReminder.Read(_workspace.Paths), DateTimeOffset.UtcNow)) return;
        SetStatus("Backup reminder: no recent verified backup is recorded. Open Support → Save a backup and keep a copy outside this Mac.", false);
    }

    private async Task ShowTemplateGuide() {
        if (_template.SelectedItem is not LabelTemplate template) {
            SetStatus("Choose a template first.", true);
            return;
        }
        var dialog = new Window { Title = "Template guide", Width = 700, Height = 680, MinWidth = 540, MinHeight = 440, WindowStartupLocation = WindowStartupLocation.CenterOwner, Background = Brush("#F3F6F3") };
        var layout = new Grid { RowDefinitions = new RowDefinitions("*,Auto") };
        var body = Page(template.Name, "Fields and options for this label layout.");
        body.Children.Add(Banner("Preview confirms the current data and layout before printing."));
        AddGuideSection(body, "On every template", "Case GTIN, pack date and lot form the main GS1 barcode. Product commodity/variety and pack description come from Products & packs. Responsible party comes from the product's company. Voice Pick is calculated automatically.");
        bool carton = template.TemplateId == "carton_pallet", standard = template.TemplateId == "standard_peldelin";
        if (carton) {
            AddGuideSection(body, "Carton / Pallet fields", "Optional consumer UPC, facility/location, customer/destination, customer reference and QR. Pack week is calculated from pack date. There is no dedicated PLU or grade area.");
            AddGuideSection(body, "QR for a job", "Under Optional job details on Labels or Lot Print, choose the product default, no QR, Match main barcode (GS1 QR), GS1 Digital Link QR, or custom QR text / URL. Match main barcode uses the job's case GTIN, pack date and lot. Preview and check the expected scan value before printing. These choices do not edit the saved product.");
            AddGuideSection(body, "Saved QR defaults", "Keep a website or other reusable value under Products & packs → Label defaults & QR. Changing products or packs on Labels resets the job QR choice. Lot Print retains it until New lot / Clear. QR is different from Data Matrix; confirm the retailer's required symbol and exact data before production use.");
        } else {
            AddGuideSection(body, "Identifiers", standard
                ? "Choose PLU for bulk cases or UPC-A for prepack cases. Standard shows one of these alternatives, not both. The corresponding identifier must be valid."
                : "UPC, PLU, both or neither may be configured. Supplied identifiers must be valid. Their placement adapts to the selected data.");
            AddGuideSection(body, "Other fields", standard
                ? "Facility/location and grade are optional. Customer/destination, customer reference and QR are not printed on this template."
                : "Facility/location is optional. The current workflow does not print the pack's grade, customer/destination, customer reference or QR on Harmonized labels.");
        }
        AddGuideSection(body, "Origin and saved defaults", "Growing origin belongs to the selected pack; it is not the company address or facility. Standard and Harmonized require a state/province for USA or Canada. Blank optional job fields use the pack defaults. A filled job field overrides its default for that job only, without changing the pack.");
        AddGuideSection(body, "Before output", "Use an active product and pack with a valid case GTIN, lot and pack date. Generate a fresh preview after edits. Readiness checks remain authoritative. Physical label printing uses the saved USB Zebra ZD621 with 4 × 2-inch labels.");
        layout.Children.Add(Scroll(body));
        var close = Button("Close guide", false);
        close.Margin = new Thickness(28, 8, 28, 20);
        close.Click += (_, _) => dialog.Close();
        Grid.SetRow(close, 1);
        layout.Children.Add(close);
        dialog.Content = layout;
        await dialog.ShowDialog(this);
    }

    private static void AddGuideSection(StackPanel body, string title, string description) {
        var section = new StackPanel { Spacing = 7 };
        section.Children.Add(Text(title, 18, "#173D2C", FontWeight.SemiBold));
        section.Children.Add(Text(description, 14, "#53665C"));
        body.Children.Add(Card(section));
    }
    private void OnFullScreenClick(object sender, Avalonia.Interactivity.RoutedEventArgs e){WindowState=WindowState==Avalonia.Controls.WindowState.FullScreen?Avalonia.Controls.WindowState.Normal:Avalonia.Controls.WindowState.FullScreen;}
    private void OnWindowKeyDown(object sender, Avalonia.Input.KeyEventArgs e){if (e.Key==Avalonia.Input.Key.F&&e.KeyModifiers==(Avalonia.Input.KeyModifiers.Control|Avalonia.Input.KeyModifiers.Meta)){WindowState=WindowState==Avalonia.Controls.WindowState.FullScreen?Avalonia.Controls.WindowState.Normal:Avalonia.Controls.WindowState.FullScreen;e.Handled=true;}}
    private void OnOwnerNavigation(object sender, Avalonia.Interactivity.RoutedEventArgs e){ Try(()=>{RefreshOwner(true);_content.Content=_ownerPage;}); }
    private void OnLabelsNavigation(object sender, Avalonia.Interactivity.RoutedEventArgs e){_content.Content=_labelsPage;}
    private void OnLotNavigation(object sender, Avalonia.Interactivity.RoutedEventArgs e){ Try(()=>{RefreshLotChoices();_content.Content=_lotPage;}); }
}
