/*
 * Drives the main window of the public demo workspace through its controls in headless Avalonia,
 * one test per page. The tests cover the Labels, Lot Print, History, Products & packs, Companies,
 * About, Support and Restore pages, plus the full-screen toggle. They rely on small helpers that
 * find input fields by their caption text, read the status line and pump the UI dispatcher. File
 * saves go through a shared temporary folder by presetting the picker's next path before clicking.
 * One test also needs the CUPS host used by the print tests.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using MelteFen.Domain;
using Xunit;
using static MelteFen.Mac.Tests.WindowsTests;

namespace MelteFen.Mac.Tests;

/// <summary>Each page's job in the public sample demo, driven through its controls.</summary>
public class DemoTests
{
    /// <summary>
    /// Each call without a path gets a fresh temporary workspace. Passing a path lets a later
    /// window reopen the same data.
    /// </summary>
    static DevelopmentWorkspace Workspace(string? data = null) => new(data ?? Path.Combine(
        Directory.CreateTempSubdirectory().FullName, PublicDemoWorkspace.FolderName), publicDemo: true);
    static readonly string Out = Directory.CreateTempSubdirectory("demo-out-").FullName;

    /// <summary>
    /// Finds a field by caption. It expects the caption TextBlock and its control to sit together
    /// in a StackPanel, with the control as the second child. A different layout makes First throw.
    /// </summary>
    static T Field<T>(Window w, string label) where T : Control => w.GetLogicalDescendants().OfType<TextBlock>()
        .Where(t => t.Text == label).Select(t => ((StackPanel)t.Parent!).Children[1]).OfType<T>().First();
    static void Type(Window w, string label, string text) { Field<TextBox>(w, label).Text = text; Dispatcher.UIThread.RunJobs(); }
    /// <summary>
    /// The status text is the first child of the Grid that holds the Dismiss button.
    /// </summary>
    static string Status(Window main) => ((TextBlock)((Grid)Find(main, "Dismiss").Parent!).Children[0]).Text ?? "";
    static bool Shows(Window w, string text) => w.GetLogicalDescendants().OfType<TextBlock>().Any(t => t.Text?.Contains(text) == true);
    /// <summary>
    /// Fails unless the window owns exactly one open dialog.
    /// </summary>
    static Window Dialog(Window owner) => Assert.Single(owner.OwnedWindows);
    /// <summary>
    /// Pumps the dispatcher and polls for up to 500 × 10 ms (about 5 s), then asserts the
    /// condition, so a timeout fails the test.
    /// </summary>
    static void Until(Func<bool> done) { for (var i = 0; i < 500 && !done(); i++) { Dispatcher.UIThread.RunJobs(); Thread.Sleep(10); } Assert.True(done()); }
    /// <summary>
    /// Presets the picker's next path before clicking, so the save dialog resolves to a file in Out
    /// without user input.
    /// </summary>
    static string Saved(Window w, string button, string name) { Picker.Next = Path.Combine(Out, name); Click(w, button); return Path.Combine(Out, name); }

    [AvaloniaFact]
    public void LabelsPreviewEachTemplateAndQrModeShowTheGuideAndSaveADemoPdf()
    {
        var main = Show(new MainWindow(Workspace()));
        Click(main, "Generate preview");
        // Generating a preview with no lot entered is refused with a required-field message.
        Assert.Contains("Lot / batch number is required.", Status(main));
        Type(main, "LOT / BATCH", "L2401");
        Type(main, "FACILITY / LOCATION", "Dock 4");
        var preview = main.GetLogicalDescendants().OfType<Image>().Single();
        var template = Field<ComboBox>(main, "LABEL TEMPLATE");
        Assert.Equal(3, template.ItemCount);
        foreach (var item in template.Items.ToList())
        {
            template.SelectedItem = item;
            Click(main, "Template guide");
            Assert.True(Shows(Dialog(main), ((LabelTemplate)item!).Name!));
            Click(Dialog(main), "Close guide");
            Click(main, "Generate preview");
            Assert.Equal("", Status(main));
            Assert.NotNull(preview.Source);
            Assert.True(Shows(main, "Voice Pick") && Shows(main, "Pack Week") && Shows(main, "GTIN  000123456789"));
        }
        Type(main, "CUSTOMER / DESTINATION", "Retailer DC");
        Type(main, "CUSTOMER REFERENCE", "PO 77");
        Type(main, "UPC OVERRIDE FOR THIS JOB", "036000291453");
        Click(main, "Generate preview");
        // The last digit of a UPC-A must match its check digit. Odd positions 0+6+0+2+1+5 = 14 × 3
        // = 42, plus even positions 3+0+0+9+4 = 16, gives 58, so the check digit is 2. That makes
        // ...453 invalid and ...452 valid.
        Assert.StartsWith("UPC override must contain all 12 digits", Status(main));
        Type(main, "UPC OVERRIDE FOR THIS JOB", "036000291452");
        var qr = Field<ComboBox>(main, "QR FOR THIS JOB");
        foreach (var mode in qr.Items.ToList())
        {
            qr.SelectedItem = mode;
            // The QR value is re-entered for every mode, because the field may be replaced when
            // the mode changes.
            main.GetLogicalDescendants().OfType<TextBox>().First(t => t.Watermark == "Retailer inventory value or website URL").Text = "https://example.com/p";
            Click(main, "Generate preview");
            Assert.Equal("", Status(main));
            Assert.True(Shows(main, "Private-label UPC: 036000291452"));
        }
        var pdf = Saved(main, "Save DEMO label PDF", "label.pdf");
        // The PDF is written asynchronously, so the test waits for the final status before reading
        // the file.
        Until(() => Status(main) == "PDF saved. No print job was submitted.");
        Assert.Equal("%PDF", System.Text.Encoding.ASCII.GetString(File.ReadAllBytes(pdf), 0, 4));
        Assert.True(Shows(main, "DEMO label · Not for product use"));
        main.Close();
    }

    [AvaloniaFact]
    public void LotPrintListsReadyPacksPreviewsAndRecordsAProofInHistory()
    {
        var main = Show(new MainWindow(Workspace()));
        Click(main, "Lot Print");
        Field<ComboBox>(main, "COMMODITY").SelectedItem = "TOMATOES";
        Type(main, "LOT / BATCH", "LOT9");
        Assert.True(Shows(main, "Sample 25 lb carton") && Shows(main, "Ready for one label"));
        Click(main, "Preview");
        Assert.True(Shows(Dialog(main), "DEMO label · Not for product use"));
        Click(Dialog(main), "Close");
        Click(main, "Create 1 proof");
        Until(() => Status(main) == "PDF proof #1 recorded in History. No print job was submitted.");
        Click(main, "View last proof");
        Assert.Single(Dialog(main).GetLogicalDescendants().OfType<Image>());
        Assert.True(Shows(Dialog(main), "LOT9"));
        Dialog(main).Close();
        Type(main, "LOT / BATCH", "");
        Assert.True(Shows(main, "Lot / batch number is required."));
        main.Close();
    }

    [AvaloniaFact]
    public void HistoryFiltersPagesShowsDetailsExportsAndClearsItsRecords()
    {
        var workspace = Workspace();
        var company = workspace.Companies.Companies()[0].CompanyId;
        // Creates 101 proofs: the first 100 are tomatoes and the last is watermelon. That makes
        // History show one full page of 100 and a second page of 1, and leaves one watermelon
        // record for the product filter.
        for (var i = 0; i < 101; i++)
        {
            var lot = new MacLotContext { CompanyId = company, Commodity = i < 100 ? "TOMATOES" : "WATERMELON", LotNumber = "L" + i };
            workspace.LotPrinting.CreateProof(lot, workspace.LotPrinting.GetRows(lot)[0].Pack.Id);
        }
        var main = Show(new MainWindow(workspace));
        Click(main, "History");
        var list = main.GetLogicalDescendants().OfType<ListBox>().Single();
        Assert.Equal(100, list.ItemCount);
        Assert.True(Shows(main, "101 of 101 records match · Page 1 of 2"));
        Click(main, "Older records");
        Assert.Equal(1, list.ItemCount);
        // Lots run from L0 to L100, so "L42" matches a single record.
        main.GetLogicalDescendants().OfType<TextBox>().First(t => t.Watermark!.StartsWith("Search")).Text = "L42";
        Dispatcher.UIThread.RunJobs();
        Assert.Equal(1, list.ItemCount);
        Click(main, "Clear filters");
        Field<ComboBox>(main, "PRODUCT").SelectedItem = "DEMO Seedless Watermelon";
        Assert.True(Shows(main, "1 of 101 records match"));
        list.SelectedIndex = 0;
        Click(main, "View details");
        Assert.Single(Dialog(main).GetLogicalDescendants().OfType<Image>());
        Assert.True(Shows(Dialog(main), "Traceability") && Shows(Dialog(main), "Stored PDF integrity"));
        var stored = Saved(Dialog(main), "Save stored proof PDF", "stored.pdf");
        var proof = MacHistoryEvidence.GetStoredProof(workspace.Repository.GetPrintJob(101)!);
        // The save completes asynchronously, so an IOException from a file still being written
        // counts as not yet done.
        Until(() => { try { return proof.SequenceEqual(File.ReadAllBytes(stored)); } catch (IOException) { return false; } });
        Dialog(main).Close();
        var csv = Saved(main, "Export CSV", "history.csv");
        Until(() => Status(main) == "1 History record exported.");
        // One filtered record exports as two lines.
        Assert.Equal(2, File.ReadAllLines(csv).Length);
        Click(main, "Clear print history…");
        Dialog(main).GetLogicalDescendants().OfType<CheckBox>().Single().IsChecked = true;
        Click(Dialog(main), "Clear history and reset");
        // Clearing empties the list. Ticking "Show cleared history" below brings all 101 records
        // back into view.
        Assert.Equal(0, list.ItemCount);
        main.GetLogicalDescendants().OfType<CheckBox>().Single(c => c.Content as string == "Show cleared history").IsChecked = true;
        Assert.True(Shows(main, "101 of 101 records match"));
        main.Close();
    }

    [AvaloniaFact] // Needs the CUPS host of stubs/cups/setup.sh (.ci/run runs it).
    public void HistoryRecoveryRecordsADemoPrintAsConfirmedPrinted()
    {
        var workspace = Workspace();
        var printer = CupsPrintTests.Zebra(workspace);
        var pack = workspace.Repository.GetProductConfigurations(false).First();
        var printed = workspace.Printing.PrintLabels(workspace.CreateRequest(pack.Id, pack.DefaultTemplateId!, "L7", DateTime.Today), printer.Id);
        var main = Show(new MainWindow(workspace));
        Click(main, "History");
        Click(main, "Print outcome & recovery");
        var recovery = Dialog(main);
        // The outcome combo is found by its "Outcome Still Unknown" item. Recording requires the
        // audit note and the confirmation checkbox.
        recovery.GetLogicalDescendants().OfType<ComboBox>().Single(c => c.Items.Contains("Outcome Still Unknown")).SelectedItem = "Confirmed Printed";
        recovery.GetLogicalDescendants().OfType<TextBox>().Single(t => t.Watermark == "Required audit note").Text = "Counted on the line";
        recovery.GetLogicalDescendants().OfType<CheckBox>().Single().IsChecked = true;
        Click(recovery, "Record Outcome");
        Assert.True(Shows(recovery, "Outcome recorded."));
        Assert.Equal(MacPrintSafety.Printed, workspace.Printing.Safety.Get(MacPrintSafety.Key(workspace.Repository.GetPrintJob(printed.JobId)!)).Status);
        recovery.Close();
        main.Close();
    }

    [AvaloniaFact]
    public void ProductsAndPacksSaveNewEntriesForLabelsRefuseBadOnesAndGuardUnsavedEdits()
    {
        var main = Show(new MainWindow(Workspace()));
        Click(main, "Products & packs");
        Click(main, "New product");
        Type(main, "NAME", "DEMO Limes");
        Type(main, "COMMODITY", "LIMES");
        Type(main, "BRAND", "DEMO Sample Farm");
        Click(main, "Save product");
        Assert.Equal("Product saved on this Mac.", Status(main));
        Click(main, "New pack");
        Type(main, "PACK DESCRIPTION", "40 ct");
        Type(main, "CASE GTIN-14", "00012345678920");
        // The state is cleared first, so the first save is refused on the state. This also shows
        // the state check runs before the GTIN check.
        Type(main, "STATE / PROVINCE", "");
        Type(main, "PLU", "4048");
        Field<ComboBox>(main, "PREFERRED LABEL TEMPLATE").SelectedIndex = 2;
        Type(main, "FACILITY / LOCATION", "Packhouse 2");
        Field<ComboBox>(main, "SAVED CARTON QR DEFAULT").SelectedItem = "Custom QR";
        Type(main, "CUSTOM QR CONTENT", "https://example.com/limes");
        Click(main, "Save pack");
        Assert.Equal("Enter a valid state or province code.", Status(main));
        Type(main, "STATE / PROVINCE", "FL");
        Click(main, "Save pack");
        // For GTIN-14, weights 3 and 1 alternate from the right over the first 13 digits. 2×3 + 9
        // + 8×3 + 7 + 6×3 + 5 + 4×3 + 3 + 2×3 + 1 = 91, so the check digit is 9. That makes ...20
        // invalid and ...29 valid.
        Assert.Equal("GTIN must be 14 digits with a valid check digit.", Status(main));
        Type(main, "CASE GTIN-14", "00012345678929");
        Click(main, "Save pack");
        Assert.StartsWith("Pack and label defaults saved.", Status(main));
        Click(main, "Labels");
        Field<ComboBox>(main, "PRODUCT").SelectedItem = Field<ComboBox>(main, "PRODUCT").Items.OfType<Product>().Single(p => p.Name == "DEMO Limes");
        var pack = Assert.IsType<ProductConfiguration>(Field<ComboBox>(main, "PACK / GTIN").SelectedItem);
        Assert.Equal(("00012345678929", "FL", "https://example.com/limes"), (pack.Gtin, pack.DefaultOriginSubdivisionCode, pack.TwoDimensionalCodeData));
        Click(main, "Products & packs");
        Type(main, "PACK DESCRIPTION", "48 ct");
        // With an unsaved pack edit, starting a new pack asks first. "Keep editing" leaves the
        // typed value in place.
        Click(main, "New pack");
        Click(Dialog(main), "Keep editing");
        Assert.Equal("48 ct", Field<TextBox>(main, "PACK DESCRIPTION").Text);
        // Closing the window with unsaved edits raises the same guard; Discard lets it close.
        main.Close();
        Click(Dialog(main), "Discard");
        Assert.False(main.IsVisible);
    }

    [AvaloniaFact]
    public void CompaniesGetALicenseAndAboutShowTheirPages()
    {
        var main = Show(new MainWindow(Workspace()));
        Click(main, "Companies");
        Assert.Equal("DEMO Sample Farm", Field<TextBox>(main, "COMPANY NAME").Text);
        Assert.True(Field<TextBox>(main, "COMPANY NAME").IsReadOnly);
        Click(main, "Get a license");
        Assert.True(Shows(main, "Use PELDELIN Tag Print for your company"));
        Click(main, "About");
        Click(main, "Read license agreement");
        Assert.True(Shows(Dialog(main), "plain agreement shipped with this build"));
        main.Close();
    }

    [AvaloniaFact]
    public void SupportExportsTheReportAndABackupAndTheRestorePageReviewsButNeedsOwnerAuthority()
    {
        var data = Path.Combine(Directory.CreateTempSubdirectory().FullName, PublicDemoWorkspace.FolderName);
        var main = Show(new MainWindow(Workspace(data)));
        Click(main, "Support");
        var report = Saved(main, "Export Support Report", "support.zip");
        Until(() => Shows(main, "Support report saved and verified"));
        using (var zip = System.IO.Compression.ZipFile.OpenRead(report))
            Assert.Equal(["Read me.txt", "diagnostics.json", "manifest.json", "report.json"], zip.Entries.Select(e => e.Name).Order(StringComparer.Ordinal));
        var backup = Saved(main, "Save a backup…", "backup.db");
        Assert.False(Find(main, "Restore from backup…").IsEnabled);
        // Closing while the backup is still being written is refused, and the window stays open
        // until the backup is verified.
        main.Close();
        Assert.Equal("Wait for the current operation to finish before closing.", Status(main));
        Until(() => Status(main).StartsWith("Backup saved and verified"));
        Assert.True(File.Exists(backup));
        main.Close();

        // A restore that could not be applied is still pending: the demo opens on the Restore page.
        Directory.CreateDirectory(Path.Combine(data, "RestoreStaging", "MacPendingRestore"));
        main = Show(new MainWindow(Workspace(data)));
        Assert.StartsWith("Restore was not completed", Status(main));
        Assert.Single(Field<ComboBox>(main, "SAVED BACKUPS").Items);
        Click(main, "Review selected backup");
        Until(() => Status(main) == "Backup reviewed. The current database has not changed.");
        Saved(main, "Choose backup file…", "backup.db");
        Until(() => Shows(main, "backup.db\n"));
        Assert.False(Find(main, "Review and restore…").IsEnabled);
        // The button is disabled, and the click still yields only the Owner-authority refusal, so
        // no restore is scheduled.
        Click(main, "Review and restore…");
        Assert.Equal("Restore not scheduled: Unlock Owner controls before restoring.", Status(main));
        Assert.False(Find(main, "Cancel scheduled restore").IsEnabled);
        Click(main, "Cancel scheduled restore");
        Assert.Equal("Unlock Owner controls before restoring.", Status(main));
        main.Close();
    }

    [AvaloniaFact]
    public void FullScreenButtonAndF11ToggleTheWindowState()
    {
        var main = Show(new MainWindow(Workspace()));
        // The window opens in full screen. The button leaves full screen for Maximized, and F11
        // returns to full screen.
        Assert.Equal(WindowState.FullScreen, main.WindowState);
        Click(main, "Exit full screen");
        Assert.Equal(WindowState.Maximized, main.WindowState);
        main.RaiseEvent(new KeyEventArgs { RoutedEvent = InputElement.KeyDownEvent, Key = Key.F11 });
        Assert.Equal(WindowState.FullScreen, main.WindowState);
        Assert.Equal("Exit full screen", Find(main, "Exit full screen").Content);
        main.Close();
    }
}
