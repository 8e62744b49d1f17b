/*
 * Runs the History tab and the label-job form of the main window. It clears current print history
 * behind a confirmation dialog, resets and reapplies the history filters, and exports the visible
 * records to CSV. It also shows a read-only detail dialog for one print job and builds the print
 * request from the label form's controls. All of this works through the shared _workspace
 * (repository, printing journal, diagnostics, optional license) and through window fields such as
 * _visibleHistory, _loadingHistory and _overridesPackId. Failures in the async handlers are logged
 * and reported through SetStatus rather than thrown to the caller.
 */
using System.IO;
using System.Threading;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using MelteFen.Application;
using MelteFen.Domain;

namespace MelteFen.Mac;

public sealed partial class MainWindow
{
    /// <summary>
    /// Reads the current records first and opens the dialog only when there is at least one.
    /// RequireBackupReady is called once before that read and again after the dialog closes, so its
    /// check is repeated after the user may have spent time in the dialog.
    /// </summary>
    private async Task ClearPrintHistory()
    {
        try
        {
            RequireBackupReady();
            var history = new MacHistoryReset(_workspace);
            var reviewed = history.Read();
            // With nothing to clear, no dialog opens; the list is refreshed so it matches what was
            // just read.
            if (reviewed.Current.Count == 0)
            {
                RefreshHistory();
                return;
            }
            var dialog = new Window
            {
                Title = "Clear print history?",
                Width = 610,
                Height = 420,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Background = Brush("#F3F6F3")
            };
            var root = new StackPanel { Margin = new Thickness(28), Spacing = 16 };
            root.Children.Add(Text("Clear print history?", 24, "#173D2C"));
            // The count shown here comes from the same snapshot that is later passed to Clear, so
            // the number confirmed is the number of records cleared.
            root.Children.Add(Text($"Clear all {reviewed.Current.Count} current records for all companies on this Mac, including records hidden by filters? The history count returns to zero and the next visible job number starts at 1.", 15, "#334E40"));
            root.Children.Add(Text("Older entries remain available through Show cleared history. Permanent record IDs, saved labels and unresolved print outcomes are kept. This does not cancel a queued job, resend labels or clear a print-recovery warning.", 14, "#53665C"));
            var confirm = new CheckBox { Content = "Clear the current list and restart visible numbering at 1." };
            root.Children.Add(confirm);
            var row = new WrapPanel { Orientation = Orientation.Horizontal };
            var yes = Button("Clear history and reset", primary: true);
            var keep = Button("Keep history");
            // The clear button starts disabled, and the handler below keeps it in step with the
            // checkbox both ways: unchecking disables it again.
            yes.IsEnabled = false;
            yes.Margin = new Thickness(0, 0, 12, 0);
            confirm.IsCheckedChanged += (_, _) => yes.IsEnabled = confirm.IsChecked == true;
            yes.Click += (_, _) => dialog.Close(true);
            keep.Click += (_, _) => dialog.Close(false);
            row.Children.Add(yes);
            row.Children.Add(keep);
            root.Children.Add(row);
            dialog.Content = Scroll(root);
            // ShowDialog<bool> returns the value passed to Close, so only the clear button yields
            // true; closing the window any other way gives the default false and nothing is
            // cleared.
            if (!await dialog.ShowDialog<bool>(this))
            {
                return;
            }
            RequireBackupReady();
            // Clear receives the snapshot reviewed in the dialog, the flag true and a fresh GUID
            // in "D" form (hyphenated, 36 characters).
            history.Clear(reviewed, true, Guid.NewGuid().ToString("D"));
            // The cleared-history toggle is unchecked before the refresh, and the filters are
            // reset after it.
            _showClearedHistory.IsChecked = false;
            RefreshHistory();
            ClearHistoryFilters();
            QueueSelectionChanged?.Invoke();
            SetStatus("History cleared. The next job starts at 1. Earlier records and print recovery remain available.", false);
        }
        catch (Exception ex)
        {
            // Any failure lands here, including a failed readiness check before or after the
            // dialog.
            _workspace.Diagnostics.Error("History", "Clear history view", ex);
            SetStatus("History was not cleared: " + ex.Message, true);
        }
    }

    /// <summary>
    /// _loadingHistory is raised while the search box, dates and combos are reset, and the finally
    /// block lowers it even if a setter throws. ApplyHistoryFilters then runs once, after all the
    /// controls are reset.
    /// </summary>
    private void ClearHistoryFilters()
    {
        _loadingHistory = true;
        try
        {
            _historySearch.Text = "";
            _historyFrom.SelectedDate = null;
            _historyTo.SelectedDate = null;
            foreach (var combo in HistoryCombos())
            {
                // Selection is set by the string "All", so each combo from HistoryCombos needs an
                // item equal to that string.
                combo.SelectedItem = "All";
            }
        }
        finally
        {
            _loadingHistory = false;
        }
        ApplyHistoryFilters();
    }

    /// <summary>
    /// Does nothing when no history rows are visible, so the picker never opens for an empty
    /// export.
    /// </summary>
    private async Task ExportHistoryCsv()
    {
        if (_visibleHistory.Count == 0)
        {
            return;
        }

        // The list is copied before the picker is awaited, so the title, the file and the status
        // message all use the same rows even if _visibleHistory changes meanwhile.
        var snapshot = _visibleHistory.ToList();
        try
        {
            var file = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
            {
                Title = "Export " + snapshot.Count + " matching History record" + (snapshot.Count == 1 ? "" : "s"),
                SuggestedFileName = "PELDELIN_Mac_History_" + DateTime.Today.ToString("yyyy-MM-dd") + ".csv",
                DefaultExtension = "csv",
                ShowOverwritePrompt = true,
                FileTypeChoices = [new FilePickerFileType("CSV file") { Patterns = ["*.csv"] }]
            });
            if (file is null)
            {
                return;
            }
            // The license check runs only after a file is chosen and only when CustomerLicense is
            // set; cancelling the picker skips it.
            _workspace.CustomerLicense?.RequireOutput();
            // The 3-byte UTF-8 preamble is prepended to the CSV text, so the file starts with a
            // byte-order mark.
            var bytes = System.Text.Encoding.UTF8.GetPreamble()
                .Concat(System.Text.Encoding.UTF8.GetBytes(_historyCsv.BuildCsv(snapshot)))
                .ToArray();
            using (var stream = await file.OpenWriteAsync())
            {
                // Truncates the target first; overwriting a longer existing file without this
                // would leave its old trailing bytes after the new content.
                stream.SetLength(0);
                await stream.WriteAsync(bytes);
            }
            // The plural suffix follows the count: 1 gives "1 History record exported.", 3 gives
            // "3 History records exported."
            SetStatus(snapshot.Count + " History record" + (snapshot.Count == 1 ? "" : "s") + " exported.", false);
        }
        catch (Exception ex)
        {
            _workspace.Diagnostics.Error("Application", "MainWindow.History", ex);
            SetStatus(ex.Message, true);
        }
    }

    /// <summary>
    /// Ignores ids of zero or less. Otherwise it loads the job and fills a dialog with fixed
    /// sections, adding the proof image, the Mac submission section and the proof-save button only
    /// when their conditions hold.
    /// </summary>
    private async Task ShowHistoryDetails(long id)
    {
        if (id <= 0)
        {
            return;
        }

        PrintJob? job;
        // Disposed only after the dialog closes.
        Bitmap? proofImage = null;
        try
        {
            // A missing record becomes an exception, which the outer catch turns into a status
            // message.
            job = _workspace.Repository.GetPrintJob(id)
                  ?? throw new InvalidOperationException("This History record is no longer available. Refresh History.");
            var dialog = new Window
            {
                Title = HistoryJobLabel(job),
                Width = 840,
                Height = 820,
                MinWidth = 680,
                MinHeight = 560,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Background = Brush("#F3F6F3")
            };
            var page = Page(HistoryJobLabel(job), "Read-only information captured when this record was created.");
            page.Children.Add(Banner(job.Status == "Development proof"
                ? "Development proof · No physical print was submitted."
                : "Original status: " + job.Status));
            var pdfIntegrity = MacHistoryEvidence.PdfIntegrity(job);
            // The image is rendered only when a stored proof is exportable and its integrity reads
            // exactly "Verified".
            if (MacHistoryEvidence.CanExportStoredProof(job) && pdfIntegrity == "Verified")
            {
                try
                {
                    using var imageStream = new MemoryStream(_workspace.PdfRenderer.ExtractImmutableRaster(
                        MacHistoryEvidence.GetStoredProof(job)));
                    proofImage = new Bitmap(imageStream);
                    page.Children.Add(Card(new Image { Source = proofImage, Stretch = Stretch.Uniform, MaxHeight = 340 }));
                }
                catch (Exception ex)
                {
                    _workspace.Diagnostics.Error("Application", "MainWindow.History", ex);
                    page.Children.Add(Text("Stored image could not be displayed: " + ex.Message, 13, "#A03328"));
                }
            }
            AddHistorySection(page, "Job",
                ("Permanent record ID", Recorded(job.Id.ToString())),
                ("Local timestamp", OperatorDisplayFormatting.LocalDateTime(job.TimestampUtc)),
                ("User", job.WindowsUser),
                ("Status", job.Status),
                ("Quantity", Recorded(job.Quantity.ToString())));
            AddHistorySection(page, "Company / Product",
                ("Company at time of record", job.HistoricalCompanyName),
                ("Responsible party", job.GrowerPacker),
                ("Product", job.ProductName),
                ("Commodity", job.Commodity),
                ("Variety", job.Variety),
                ("Brand", job.Brand),
                ("Pack / Size", job.PackSize));
            AddHistorySection(page, "Traceability",
                ("Case GTIN-14", job.Gtin),
                ("Lot / Batch", job.LotNumber),
                ("Pack date", OperatorDisplayFormatting.Date(job.PackDate)),
                ("Origin country", string.IsNullOrWhiteSpace(job.OriginCountryCode) ? job.CountryOfOrigin : job.OriginCountryCode),
                ("Origin subdivision", job.OriginSubdivisionCode),
                ("Voice Pick", job.VoicePickCode));
            AddHistorySection(page, "Optional details",
                ("Facility / Location", job.FacilityLocationSnapshot),
                ("Facility source", OptionalJobDetailsService.FriendlySource(job.FacilityLocationSource)),
                ("Customer / Destination", job.CustomerDestinationSnapshot),
                ("Customer source", OptionalJobDetailsService.FriendlySource(job.CustomerDestinationSource)),
                ("Customer reference", job.AdditionalCustomerReferenceSnapshot),
                ("Reference source", OptionalJobDetailsService.FriendlySource(job.AdditionalCustomerReferenceSource)),
                ("Pack Week", job.PackWeekSnapshot),
                ("Pack Week source", OptionalJobDetailsService.FriendlySource(job.PackWeekSource)));
            AddHistorySection(page, "Template / Immutable output",
                ("Template", job.TemplateName),
                ("Template version", job.TemplateVersion),
                ("Output format", OutputFormats.Resolve(job)),
                ("Stored PDF integrity", pdfIntegrity),
                ("Stored PDF SHA-256", job.StoredPdfSha256));
            AddHistorySection(page, "Printer / Destination",
                ("Destination", job.PrinterName),
                ("Queue", job.PrinterWindowsQueue),
                ("Output language", job.PrinterOutputLanguage),
                ("Delivery method", job.PrinterPrintMethod),
                ("Physical resolution", job.PrinterPhysicalDpi is { } hardwareDpi ? hardwareDpi + " DPI" : null),
                ("Label size", job.PrinterLabelWidthInches is { } width && job.PrinterLabelHeightInches is { } height ? width.ToString("0.##") + " × " + height.ToString("0.##") + " in" : null),
                ("Driver", job.PrinterDriverName));
            // The Mac submission section, queue check and queue card appear only when the printing
            // journal holds an entry for this job id.
            var macDelivery = _workspace.Printing.Journal.Get(job.Id);
            if (macDelivery is not null)
            {
                var safety = _workspace.Printing.Safety.Get(MacPrintSafety.Key(job));
                AddHistorySection(page, "Mac printer submission",
                    ("Verified printed count", safety.VerifiedPrintedQuantity?.ToString() ?? "Not recorded"),
                    ("Mac queue job", macDelivery.CupsRequestId),
                    ("Submission result", macDelivery.Message),
                    ("Sent ZPL SHA-256", macDelivery.ZplSha256),
                    ("Sent ZPL integrity", MacPrintingService.Hash(job.ZplPayload ?? "") == macDelivery.ZplSha256 ? "Verified" : "FAILED integrity check"),
                    ("Physical output", job.Status is "Confirmed Printed" or "Confirmed Not Printed" or "Confirmed Partially Printed" ? job.Status : "Not confirmed"));
                var queueStatus = Text("", 13, "#53665C");
                var checkQueue = Button("Check Mac queue status");
                checkQueue.Click += (_, _) => CheckQueue(checkQueue, queueStatus, job.Id);
                page.Children.Add(checkQueue);
                page.Children.Add(queueStatus);
                page.Children.Add(PrintQueueCard(job.Id, dialog, allowRecovery: true));
            }
            AddHistorySection(page, "Historical lineage",
                ("Created as reprint", job.IsReprint ? "Yes" : "No"),
                ("Original job", Recorded(job.OriginalPrintJobId?.ToString())),
                ("Reason", job.ReprintReason),
                ("Error", job.ErrorMessage));
            // Row 0 takes the remaining height for the scrolling page and row 1 sizes to the
            // buttons, so the buttons stay in view while the page scrolls.
            var root = new Grid { RowDefinitions = new RowDefinitions("*,Auto") };
            root.Children.Add(Scroll(page));
            var command = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 12,
                Margin = new Thickness(28, 12),
                HorizontalAlignment = HorizontalAlignment.Right
            };
            if (MacHistoryEvidence.CanExportStoredProof(job))
            {
                var exportProof = Button("Save stored proof PDF");
                // The button appears whenever a stored proof is exportable but is enabled only
                // when integrity is "Verified".
                exportProof.IsEnabled = pdfIntegrity == "Verified";
                exportProof.Click += async (_, _) =>
                {
                    try
                    {
                        // The proof bytes are read before the picker opens, so a read failure is
                        // reported without a dialog appearing.
                        var pdfBytes = MacHistoryEvidence.GetStoredProof(job);
                        // The picker comes from the detail dialog's StorageProvider, not the main
                        // window's.
                        var pdfFile = await dialog.StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
                        {
                            Title = "Save stored label proof",
                            SuggestedFileName = MacFileNaming.StoredProofPdf(job),
                            DefaultExtension = "pdf",
                            ShowOverwritePrompt = true,
                            FileTypeChoices = [new FilePickerFileType("PDF proof") { Patterns = ["*.pdf"] }]
                        });
                        if (pdfFile is null)
                        {
                            return;
                        }
                        _workspace.CustomerLicense?.RequireOutput();
                        // As with the CSV export, the license check follows the file choice, and
                        // the stream is truncated before writing.
                        await using var stream = await pdfFile.OpenWriteAsync();
                        stream.SetLength(0);
                        await stream.WriteAsync(pdfBytes);
                    }
                    catch (Exception exception)
                    {
                        _workspace.Diagnostics.Error("Application", "MainWindow.History", exception);
                        SetStatus(exception.Message, true);
                    }
                };
                command.Children.Add(exportProof);
            }
            var close = Button("Close");
            close.Click += (_, _) => dialog.Close();
            command.Children.Add(close);
            Grid.SetRow(command, 1);
            root.Children.Add(command);
            dialog.Content = root;
            // Awaiting here keeps the finally block from disposing the proof bitmap while the
            // dialog still shows it.
            await dialog.ShowDialog(this);
        }
        catch (Exception ex)
        {
            _workspace.Diagnostics.Error("Application", "MainWindow.History", ex);
            SetStatus(ex.Message, true);
        }
        finally
        {
            proofImage?.Dispose();
        }
    }

    /// <summary>
    /// Null, empty and whitespace-only values all display as "Not recorded".
    /// </summary>
    private static string Recorded(string? value) =>
        string.IsNullOrWhiteSpace(value) ? "Not recorded" : value;

    /// <summary>
    /// Each label and value pair becomes a row in a grid with a 180-pixel label column, a 16-pixel
    /// gap and the value in the rest; values are selectable so they can be copied.
    /// </summary>
    private static void AddHistorySection(
        StackPanel page, string title, params (string Label, string? Value)[] values)
    {
        var section = new StackPanel { Spacing = 10 };
        section.Children.Add(Text(title, 18, "#173D2C", FontWeight.SemiBold));
        foreach (var (label, value) in values)
        {
            var row = new Grid { ColumnDefinitions = new ColumnDefinitions("180,16,*") };
            row.Children.Add(Text(label, 12, "#65766C"));
            AddColumn(row, new SelectableTextBlock
            {
                Text = Recorded(value),
                TextWrapping = TextWrapping.Wrap,
                FontSize = 13,
                Foreground = Brush("#334E40")
            }, 2);
            section.Children.Add(row);
        }
        page.Children.Add(Card(section));
    }


    /// <summary>
    /// Throws InvalidOperationException unless a pack, a template and a pack date are all selected;
    /// RefreshJobDetails relies on this to show the message in the QR panel.
    /// </summary>
    private PrintRequest CreateLabelRequest()
    {
        if (_labelPack.SelectedItem is not ProductConfiguration pack
            || _template.SelectedItem is not LabelTemplate template
            || _date.SelectedDate is null)
        {
            throw new InvalidOperationException("Select a product, pack, template and pack date.");
        }

        var request = _workspace.CreateRequest(
            pack.Id,
            template.TemplateId,
            _lot.Text,
            _date.SelectedDate.Value,
            _facility.Text,
            _customer.Text,
            _reference.Text);
        // The QR and UPC overrides are copied onto the request after the workspace creates it from
        // the form text fields.
        request.QrMode = _labelQr.Mode;
        request.QrContent = _labelQr.Payload;
        request.UpcOverride = _labelUpc.Value;
        return request;
    }

    private void RefreshJobDetails()
    {
        if (_workspace is null)
        {
            return;
        }

        // The UPC preview needs only the selected pack, so it updates even when the rest of the
        // form is incomplete.
        _labelUpc.Preview(_labelPack.SelectedItem as ProductConfiguration);
        try
        {
            // Only InvalidOperationException and ArgumentException are shown in the QR panel; any
            // other exception propagates to the caller.
            _labelQr.Preview(CreateLabelRequest());
        }
        catch (InvalidOperationException exception)
        {
            _labelQr.ShowMessage(exception.Message);
        }
        catch (ArgumentException exception)
        {
            _labelQr.ShowMessage(exception.Message);
        }
    }

    private void ResetOverridesForChangedPack()
    {
        // Uses 0 when no pack is selected. Overrides are reset only when this id differs from
        // _overridesPackId, so reselecting the same pack keeps them.
        var packId = (_labelPack.SelectedItem as ProductConfiguration)?.Id ?? 0;
        if (packId != _overridesPackId)
        {
            _overridesPackId = packId;
            _labelQr.Reset();
            _labelUpc.Reset();
        }
        RefreshJobDetails();
    }

    private static string QrSummary(PrintRequest request)
    {
        var resolved = JobQrCodeService.Resolve(request);
        if (!resolved.HasCode)
        {
            return "No QR code on this label.";
        }

        // The description and expected scan data are joined with newlines, and the GS1 identifier
        // note is added only for GS1 codes.
        return resolved.Description + "\nExpected QR scan: " + resolved.Data + (resolved.IsGs1
            ? "\nA scanner may also report the GS1 QR identifier ]Q3."
            : "");
    }
    /// <summary>
    /// Returns an empty string when there is no override, so callers can append the result
    /// unconditionally; otherwise the text starts with a newline.
    /// </summary>
    private static string UpcOverrideSummary(PrintRequest request)
    {
        if (!JobUpcOverrideService.HasOverride(request))
        {
            return "";
        }
        return "\nPrivate-label UPC: " + JobUpcOverrideService.Resolve(request) + " · job override";
    }
}
