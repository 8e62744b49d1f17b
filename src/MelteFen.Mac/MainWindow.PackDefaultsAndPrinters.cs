/*
 * Builds the pack label-defaults editor and the Mac printer setup page, and copies values between
 * their controls and ProductConfiguration or PrinterConfiguration objects. Pack values come in
 * through LoadPackDefaults, UpdateQrPayloadPresentation adjusts the QR fields to suit the chosen
 * type, and ApplyPackDefaults writes the values back. Printer profiles come from
 * _workspace.Printing, and RefreshPrinterProfiles repopulates the editor and both output pickers
 * while _loadingPrinters keeps selection handlers from reacting. Saving, queue discovery and
 * physical printing run on the thread pool. The _printerBusy and _outputBusy flags, together with
 * a comparison of the saved and edited profile, decide through UpdatePrintButtons whether the test
 * and label print buttons are enabled.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using MelteFen.Application;
using MelteFen.Domain;

namespace MelteFen.Mac;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Returns an expander over the shared pack controls, so their values are filled by
    /// LoadPackDefaults rather than here. It also subscribes the QR type picker, so each selection
    /// change re-runs UpdateQrPayloadPresentation.
    /// </summary>
    private Control PackDefaultsEditor()
    {
        var body = new StackPanel { Spacing = 12 };
        body.Children.Add(Text("Saved values used by Labels and Lot Print. Job overrides affect only the current job.", 13, "#53665C"));
        body.Children.Add(Field("FACILITY / LOCATION", _packLocation));
        body.Children.Add(Text("Used on all three templates. This is separate from growing origin and company name.", 12, "#65766C"));
        body.Children.Add(Field("GRADE", _packGrade));
        body.Children.Add(Text("Optional on Standard PELDELIN. The current Carton and Harmonized workflows do not print this field.", 12, "#65766C"));
        body.Children.Add(Field("CARTON CUSTOMER / DESTINATION", _packCustomer));
        body.Children.Add(Field("CARTON CUSTOMER REFERENCE", _packReference));
        body.Children.Add(Field("SAVED CARTON QR DEFAULT", _packQrType));
        body.Children.Add(Field("CUSTOM QR CONTENT", _packQrPayload));
        body.Children.Add(_qrHelp);
        body.Children.Add(Text("For a retailer or one-off job, use Labels or Lot Print → Optional job details → QR. Those choices do not change this saved default.", 12, "#65766C"));
        _packQrType.SelectionChanged += (_, _) => UpdateQrPayloadPresentation();
        return new Expander { Header = "Label defaults & QR", Content = body, HorizontalAlignment = HorizontalAlignment.Stretch };
    }

    private void LoadPackDefaults(ProductConfiguration? pack)
    {
        _packGrade.Text = pack?.Grade ?? "";
        _packLocation.Text = pack?.LocationText ?? "";
        _packCustomer.Text = pack?.Customer ?? "";
        _packReference.Text = pack?.AdditionalCustomerData ?? "";
        // Normalize is applied both to stored codes here and to picker display text elsewhere, so
        // a stored value and its display label reduce to the same code. An empty code means no QR.
        var current = TwoDimensionalCodeTypes.Normalize(pack?.TwoDimensionalCodeType);
        var options = new List<string> { "None", "GS1 Digital Link", "Custom QR" };
        var currentDisplay = TwoDimensionalCodeTypes.Display(current);
        // A stored code outside the three known ones is added as an extra option showing its raw
        // text, so the picker can still select it and the help explains that it is unsupported.
        if (current != "" && current != "GS1DigitalLink"
            && current != "CustomQr")
        { currentDisplay = current; options.Add(currentDisplay); }
        _packQrType.ItemsSource = options;
        _packQrType.SelectedItem = currentDisplay;
        // The payload is loaded before the presentation update, which blanks it unless the type is
        // Custom QR. A saved payload under another type therefore shows empty and is saved empty
        // on the next apply.
        _packQrPayload.Text = pack?.TwoDimensionalCodeData ?? "";
        UpdateQrPayloadPresentation();
    }

    private void UpdateQrPayloadPresentation()
    {
        var code = TwoDimensionalCodeTypes.Normalize(_packQrType.SelectedItem as string);
        var custom = code == "CustomQr";
        _packQrPayload.IsEnabled = custom;
        _packQrPayload.IsReadOnly = !custom;
        // Clearing the text means ApplyPackDefaults stores empty QR data for every type except
        // Custom QR.
        if (!custom) _packQrPayload.Text = "";
        _qrHelp.Text = custom
            ? "Carton prints this content as a QR code. Preview after saving to check that it fits. Standard and Harmonized do not print QR codes."
            : code == "GS1DigitalLink"
                ? "Carton generates the QR from the case GTIN, current lot and pack date. No manual content is needed."
                : code == "" ? "No QR code will print. QR settings apply only to Carton / Pallet."
                : "This saved QR type is unsupported. Choose None, GS1 Digital Link or Custom QR before saving.";
    }

    private void ApplyPackDefaults(ProductConfiguration pack)
    {
        pack.Grade = _packGrade.Text;
        pack.LocationText = _packLocation.Text;
        pack.Customer = _packCustomer.Text;
        pack.AdditionalCustomerData = _packReference.Text;
        // The normalized code is stored rather than the picker's display text, so "Custom QR" is
        // saved as its code form.
        pack.TwoDimensionalCodeType = TwoDimensionalCodeTypes.Normalize(_packQrType.SelectedItem as string);
        pack.TwoDimensionalCodeData = _packQrPayload.Text;
    }

    /// <summary>
    /// The job's facility, customer and reference boxes show the selected pack's saved values as
    /// watermarks, which hint at the value used when a box is left blank. Customer and reference
    /// are enabled only when the template id is "carton_pallet". The pack! dereference is reached
    /// only after IsNullOrWhiteSpace has returned false, so pack is not null there.
    /// </summary>
    private void UpdateOptionalFieldHelp()
    {
        var pack = _labelPack.SelectedItem as ProductConfiguration;
        var isCartonPallet = (_template.SelectedItem as LabelTemplate)?.TemplateId == "carton_pallet";
        _facility.Watermark = string.IsNullOrWhiteSpace(pack?.LocationText) ? "No saved default" : pack!.LocationText;
        _customer.Watermark = string.IsNullOrWhiteSpace(pack?.Customer) ? "No saved default" : pack!.Customer;
        _reference.Watermark = string.IsNullOrWhiteSpace(pack?.AdditionalCustomerData) ? "No saved default" : pack!.AdditionalCustomerData;
        _customer.IsEnabled = isCartonPallet;
        _reference.IsEnabled = isCartonPallet;
        _optionalFieldHelp.Text = isCartonPallet
            ? "Blank fields use the saved pack values shown above. Edit defaults in Products & packs → Label defaults & QR."
            : "Blank facility uses the saved pack value. Customer and reference apply only to Carton / Pallet and are ignored on this template.";
    }

    /// <summary>
    /// Lays out two cards in a three-column grid whose middle 20-unit column is a gap. It then
    /// wires the handlers and calls RefreshPrinterProfiles last, so the shared controls are
    /// populated before the page is shown.
    /// </summary>
    private Control BuildPrinters()
    {
        var page = Page("Printers", "Set up the Zebra ZD621 connected to this Mac.");
        page.Children.Add(Banner("USB Zebra ZD621 · 203 DPI · 4 × 2-inch labels · Set copies on the Labels page"));
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,20,*") };
        var left = new StackPanel { Spacing = 14 };
        left.Children.Add(Text("Saved printer", 20, "#173D2C", FontWeight.SemiBold));
        left.Children.Add(_printerProfiles);

        var newProfile = Button("New printer profile", false);
        newProfile.Click += (_, _) => LoadPrinterProfile(null);
        left.Children.Add(newProfile);
        left.Children.Add(Field("PRINTER NAME", _printerName));
        left.Children.Add(Field("MAC PRINTER QUEUE", _printerQueue));
        left.Children.Add(Text("Direct ZPL · 203 DPI · 4 × 2 inches\nOnly matching USB ZD621 queues can be selected.", 13, "#65766C"));
        left.Children.Add(_printerActive);
        left.Children.Add(_printerDefault);

        var save = Button("Save printer", true);
        save.Click += async (_, _) => await SaveMacPrinter();
        left.Children.Add(save);
        grid.Children.Add(Card(left));
        var right = new StackPanel { Spacing = 14 };
        right.Children.Add(Text("Connection and test", 20, "#173D2C", FontWeight.SemiBold));
        var refresh = Button("Refresh Mac printers", false);
        refresh.Click += async (_, _) => await RefreshMacQueues();
        right.Children.Add(refresh);
        right.Children.Add(_printerInfo);
        right.Children.Add(Text(
            "Connect and power on the Zebra. Load 4 × 2-inch labels and check the media and ribbon settings on the printer. Save the profile, then print one alignment label.",
            14, "#53665C"));
        // The editing id is read when the button is clicked, so the alignment print targets the
        // profile in the editor at that moment.
        _testPrinter.Click += async (_, _) =>
        {
            var printerId = _editingPrinterId;
            await RunPhysicalPrint(() => _workspace.Printing.PrintAlignment(printerId));
        };
        right.Children.Add(_testPrinter);
        right.Children.Add(Text(
            "Check all four corner boxes and the label orientation. The sample barcode should scan as ZD621. Queue acceptance alone does not confirm a label printed.",
            13, "#65766C"));
        right.Children.Add(_printerResult);
        AddColumn(grid, Card(right), 2);
        page.Children.Add(grid);
        page.Children.Add(PrintQueueCard(null, null, true));
        page.Children.Add(Text("If no Zebra appears, add it in macOS System Settings → Printers & Scanners, then Refresh. This page saves PELDELIN's own profile; it does not change the Mac's default printer.", 13, "#65766C"));
        // While RefreshPrinterProfiles sets ItemsSource and SelectedItem in code, _loadingPrinters
        // is true, so this handler does not reload the editor a second time.
        _printerProfiles.SelectionChanged += (_, _) =>
        {
            if (!_loadingPrinters) LoadPrinterProfile(_printerProfiles.SelectedItem as PrinterConfiguration);
        };
        _printerQueue.SelectionChanged += (_, _) => ShowSelectedQueue();
        _printerName.TextChanged += (_, _) => UpdatePrintButtons();
        _printerActive.IsCheckedChanged += (_, _) => UpdatePrintButtons();
        _printerDefault.IsCheckedChanged += (_, _) => UpdatePrintButtons();
        _labelPrinter.SelectionChanged += (_, _) => UpdatePrintButtons();
        // Lot rows are re-rendered only for user changes; a programmatic repopulation renders them
        // once at the end of RefreshPrinterProfiles.
        _lotPrinter.SelectionChanged += (_, _) =>
        {
            if (!_loadingPrinters) Try(RenderLotRows);
        };
        RefreshPrinterProfiles();
        return Scroll(page);
    }

    /// <summary>
    /// Picks the profile to edit by this priority: the explicit id, then the id being edited, then
    /// the default profile, then the first. Because 0 is not null, a call with 0 skips the editing
    /// id and, if no profile has id 0, falls through to the default.
    /// </summary>
    private void RefreshPrinterProfiles(long? selected = null)
    {
        _loadingPrinters = true;
        try
        {
            var editing = selected ?? _editingPrinterId;
            var printers = _workspace.Printing.Profiles(true);
            _printerProfiles.ItemsSource = printers;
            var profile = printers.FirstOrDefault(p => p.Id == editing)
                          ?? printers.FirstOrDefault(p => p.IsDefault)
                          ?? printers.FirstOrDefault();
            _printerProfiles.SelectedItem = profile;
            // Both output pickers list only active profiles. Each keeps its previous choice by id,
            // or else takes the default active one, then the first, or null if none is active.
            foreach (var output in new[] { _labelPrinter, _lotPrinter })
            {
                var previous = (output.SelectedItem as PrinterConfiguration)?.Id;
                var active = printers.Where(p => p.Active).ToList();
                output.ItemsSource = active;
                output.SelectedItem = active.FirstOrDefault(p => p.Id == previous)
                    ?? active.FirstOrDefault(p => p.IsDefault)
                    ?? active.FirstOrDefault();
            }
            // LoadPrinterProfile runs while the flag is still set, and the finally block clears
            // the flag even if loading throws, so later user selections are handled again.
            LoadPrinterProfile(profile);
        }
        finally
        {
            _loadingPrinters = false;
        }
        UpdatePrintButtons();
        // The lot page may not exist yet when this runs during page construction, so lot rows are
        // rendered only once it does.
        if (_lotPage is not null) Try(RenderLotRows);
    }

    private void LoadPrinterProfile(PrinterConfiguration? profile)
    {
        // An id of 0 marks an unsaved profile. With a null profile the editor gets a default name,
        // both boxes checked, and the first supported discovered queue. An existing profile whose
        // queue is not in _discoveredQueues gets no queue selected.
        _editingPrinterId = profile?.Id ?? 0;
        _printerName.Text = profile?.FriendlyName ?? "Zebra ZD621 USB";
        _printerActive.IsChecked = profile?.Active ?? true;
        _printerDefault.IsChecked = profile?.IsDefault ?? true;
        _printerQueue.SelectedItem = _discoveredQueues.FirstOrDefault(q => q.Name == profile?.WindowsPrinterName)
            ?? (profile is null ? _discoveredQueues.FirstOrDefault(q => q.Supported) : null);
        ShowSelectedQueue();
    }

    private void ShowSelectedQueue()
    {
        var queue = _printerQueue.SelectedItem as MacPrinterQueue;
        // With no queue selected, a saved profile (id above 0) is told its queue is missing, while
        // a new profile is asked to pick one. Otherwise the queue's block reason, if any, replaces
        // the availability note.
        _printerInfo.Text = queue is null
            ? _editingPrinterId > 0 ? "The saved queue is not currently listed. Refresh, or select a replacement and save the profile." : "Select a discovered Zebra queue."
            : $"{queue.DisplayName}\n{queue.Name}\n{queue.BlockReason ?? "Queue available. Physical readiness is checked again when you print."}";
        UpdatePrintButtons();
    }

    /// <summary>
    /// Discovery runs on the thread pool. Afterwards the previously selected queue is reselected by
    /// name, or else the first supported one is chosen. Errors are logged and shown instead of
    /// escaping the async click handler.
    /// </summary>
    private async Task RefreshMacQueues()
    {
        try
        {
            var selectedName = (_printerQueue.SelectedItem as MacPrinterQueue)?.Name;
            _printerInfo.Text = "Looking for Zebra queues…";
            var queues = await Task.Run(_workspace.Printing.Discover);
            _discoveredQueues = queues;
            _printerQueue.ItemsSource = queues;
            _printerQueue.SelectedItem = queues.FirstOrDefault(q => q.Name == selectedName)
                ?? queues.FirstOrDefault(q => q.Supported);
            ShowSelectedQueue();
            SetStatus(queues.Any() ? $"Found {queues.Count} printer queue(s)." : "No Zebra queues found.", false);
        }
        catch (Exception exception)
        {
            _workspace.Diagnostics.Error("Application", "MainWindow.Printers", exception);
            _printerInfo.Text = exception.Message;
            SetStatus(exception.Message, true);
        }
    }

    /// <summary>
    /// Does nothing while a save or print is running, and refuses to save without a discovered
    /// queue. The queue name is stored in WindowsPrinterName.
    /// </summary>
    private async Task SaveMacPrinter()
    {
        if (_printerBusy || _outputBusy) return;
        if (_printerQueue.SelectedItem is not MacPrinterQueue queue) { SetStatus("Select a discovered Zebra queue first.", true); return; }
        var profile = new PrinterConfiguration
        {
            Id = _editingPrinterId,
            FriendlyName = _printerName.Text,
            WindowsPrinterName = queue.Name,
            Active = _printerActive.IsChecked == true,
            IsDefault = _printerDefault.IsChecked == true
        };
        // Setting _printerBusy before the background save disables the test button, because
        // UpdatePrintButtons checks it.
        _printerBusy = true;
        UpdatePrintButtons();
        try
        {
            await Task.Run(() => _workspace.Printing.SaveProfile(profile));
            // Refreshing with the saved id keeps that profile selected and reloads the output
            // pickers, which reflect any change to Active or IsDefault.
            RefreshPrinterProfiles(profile.Id);
            SetStatus("Mac printer profile saved. Use the alignment test after connecting the printer.", false);
        }
        catch (Exception exception)
        {
            _workspace.Diagnostics.Error("Application", "MainWindow.Printers", exception);
            SetStatus(exception.Message, true);
        }
        finally
        {
            _printerBusy = false;
            UpdatePrintButtons();
        }
    }

    /// <summary>
    /// Returns true only when the stored profile exists, is active and matches every editor field.
    /// Any unsaved edit, such as a renamed printer, disables the alignment test until it is saved.
    /// Only the editor's name is trimmed before the comparison.
    /// </summary>
    private bool PrinterEditorSaved()
    {
        var saved = _workspace.Repository.GetPrinter(_editingPrinterId);
        return saved is { Active: true }
            && saved.WindowsPrinterName == (_printerQueue.SelectedItem as MacPrinterQueue)?.Name
            && saved.FriendlyName == _printerName.Text?.Trim()
            && saved.Active == (_printerActive.IsChecked == true)
            && saved.IsDefault == (_printerDefault.IsChecked == true);
    }

    /// <summary>
    /// Recomputes enablement from the license, the busy flags and the current form. For example, a
    /// quantity of 5 gives "Print 5 labels" in production output, "Print 5 DEMO labels" in the
    /// public demo, and "Print 5 development labels" otherwise.
    /// </summary>
    private void UpdatePrintButtons()
    {
        var allowed = _workspace.Owner.CurrentLicense.PrintingAllowed;
        _testPrinter.IsEnabled = allowed && !_outputBusy && !_printerBusy
            && PrinterEditorSaved()
            && (_printerQueue.SelectedItem as MacPrinterQueue)?.BlockReason is null;
        var hasQuantity = TryLabelQuantity(out var quantity);
        _labelQuantity.IsEnabled = !_outputBusy && !_quantityConfirmationOpen;
        _printLabel.Content = hasQuantity
            ? $"Print {quantity:N0}{(_workspace.PublicDemo ? " DEMO" : _workspace.ProductionOutput ? "" : " development")} label{(quantity == 1 ? "" : "s")}"
            : "Print labels";
        // Label printing also needs a pack, a template, a date, a non-blank lot and an active
        // output printer selected.
        var hasLabelData = _labelPack.SelectedItem is ProductConfiguration
            && _template.SelectedItem is LabelTemplate
            && _date.SelectedDate.HasValue && !string.IsNullOrWhiteSpace(_lot.Text);
        _printLabel.IsEnabled = allowed && !_outputBusy && !_quantityConfirmationOpen && hasQuantity && hasLabelData
            && _labelPrinter.SelectedItem is PrinterConfiguration;
    }

    /// <summary>
    /// NumberStyles.None accepts only digits, so "+5", "1,000" and "2.0" fail, while Trim allows
    /// spaces around the number. The value must also lie between 1 and
    /// MacCupsBackend.MaximumQuantity.
    /// </summary>
    private bool TryLabelQuantity(out int quantity) =>
        int.TryParse(_labelQuantity.Text?.Trim(), System.Globalization.NumberStyles.None,
                     System.Globalization.CultureInfo.InvariantCulture, out quantity)
        && quantity >= 1 && quantity <= MacCupsBackend.MaximumQuantity;

    /// <summary>
    /// The _outputBusy flag stops a second print from starting while one runs, and setting it first
    /// lets the button and lot-row refresh show the busy state. The submit delegate runs on the
    /// thread pool, and its outcome message goes to both the printer and lot result areas.
    /// </summary>
    private async Task RunPhysicalPrint(Func<MacPrintOutcome> submit, int quantity = 1)
    {
        if (_outputBusy) return;
        long tracked = 0;
        _outputBusy = true;
        UpdatePrintButtons();
        Try(RenderLotRows);
        _printerResult.Text = $"Checking the printer and submitting {quantity:N0} label{(quantity == 1 ? "" : "s")}…";
        SetStatus(_printerResult.Text, false);
        try
        {
            var outcome = await Task.Run(submit);
            _printerResult.Text = outcome.Message;
            _lotResult.Text = outcome.Message;
            tracked = outcome.JobId;
            // The last-output button is enabled for any returned outcome, whether or not the
            // outcome was accepted.
            _lastLotProofId = outcome.JobId;
            _lastLotProof.IsEnabled = true;
            _lastLotProof.Content = "View last output";
            SetStatus(outcome.Message, !outcome.Accepted);
        }
        catch (Exception exception)
        {
            _workspace.Diagnostics.Error("Application", "MainWindow.Printers", exception);
            _printerResult.Text = exception.Message;
            SetStatus(exception.Message, true);
        }
        finally
        {
            _outputBusy = false;
            UpdatePrintButtons();
            Try(RefreshHistory);
            Try(RenderLotRows);
            if (tracked > 0) SelectQueueJob(tracked);
        }
    }
}
