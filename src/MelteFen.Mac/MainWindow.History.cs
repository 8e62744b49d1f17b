/*
 * Builds and maintains the History page: a list of recorded print jobs with search, date and
 * dropdown filters, paging, details and CSV export. RefreshHistory reads a snapshot through
 * MacHistoryReset and picks the current or all jobs. It then rebinds the dropdown choices and
 * hands off to ApplyHistoryFilters. That method filters through _historyView into _visibleHistory
 * and resets to the first page, and RenderHistoryPage turns that page into list items. The
 * _loadingHistory flag stops filtering while the dropdowns are rebound. The selected job ID is
 * carried through a refresh, so the selection survives when the job is still on the first page.
 */
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using MelteFen.Application;
using MelteFen.Domain;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace MelteFen.Mac;

public sealed partial class MainWindow
{
    /// <summary>
    /// Wires the shared field controls to their handlers and ends with one RefreshHistory, so the
    /// page opens populated; calling it again would attach a second set of handlers to the same
    /// controls.
    /// </summary>
    Control BuildHistory()
    {
        var page = Page("History", "Search recorded jobs, inspect original details and export the current filtered view.");
        // The banner wording depends on ProductionOutput, because only then do submitted jobs mean
        // labels were sent to a real printer.
        page.Children.Add(Banner(_workspace.ProductionOutput
            ? "PDF proofs are saved files. Submitted jobs have been sent to the printer; check the printer to confirm output."
            : "“PDF proof” and “Development proof” are PDF only. “Submitted” means the Mac queue accepted a label; physical output is not confirmed."));
        var recovery = Button("Print outcome & recovery");
        recovery.Click += async (_, _) => await OpenSafety();
        var historyActions = new WrapPanel { Orientation = Orientation.Horizontal };
        recovery.Margin = new(0, 0, 12, 8);
        _clearPrintHistory.Margin = new(0, 0, 12, 8);
        historyActions.Children.Add(recovery);
        historyActions.Children.Add(_clearPrintHistory);
        page.Children.Add(historyActions);
        _clearPrintHistory.Click += async (_, _) => await ClearPrintHistory();
        page.Children.Add(_historyPeriod);
        page.Children.Add(_showClearedHistory);
        // Toggling cleared history swaps the whole job set, so it needs a full refresh rather than
        // just refiltering.
        _showClearedHistory.IsCheckedChanged += (_, _) => Try(RefreshHistory);
        var panel = new StackPanel { Spacing = 14 };
        // The star column takes the remaining width for the search box; AddColumn places items in
        // columns 2, 4 and 6, skipping the 12-pixel gap columns.
        var grid = new Grid { ColumnDefinitions = new("*,12,135,12,125,12,105") };
        grid.Children.Add(_historySearch);
        AddColumn(grid, _historyDetails, 2);
        AddColumn(grid, _historyExport, 4);
        var refresh = Button("Refresh");
        refresh.Click += (_, _) => Try(RefreshHistory);
        AddColumn(grid, refresh, 6);
        panel.Children.Add(grid);
        var row = new Grid { ColumnDefinitions = new("*,12,*,12,*,12,*") };
        row.Children.Add(Field("FROM DATE (LOCAL)", _historyFrom));
        AddColumn(row, Field("TO DATE (LOCAL)", _historyTo), 2);
        AddColumn(row, Field("COMPANY", _historyCompany), 4);
        AddColumn(row, Field("PRODUCT", _historyProduct), 6);
        panel.Children.Add(row);
        var row2 = new Grid { ColumnDefinitions = new("*,12,*,12,*,12,120") };
        row2.Children.Add(Field("TEMPLATE", _historyTemplate));
        AddColumn(row2, Field("STATUS", _historyStatus), 2);
        AddColumn(row2, Field("PRINTER / DESTINATION", _historyPrinter), 4);
        var clear = Button("Clear filters");
        clear.Click += (_, _) => ClearHistoryFilters();
        AddColumn(row2, clear, 6);
        panel.Children.Add(row2);
        panel.Children.Add(_historyCount);
        page.Children.Add(Card(panel));
        page.Children.Add(_historyEmpty);
        page.Children.Add(_historyList);
        var paging = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12 };
        paging.Children.Add(_historyPrevious); paging.Children.Add(_historyNext);
        page.Children.Add(paging);
        // Paging passes selection 0, so no row is selected on the new page; RenderHistoryPage then
        // adopts whatever index MacHistoryPage.Create reports.
        _historyPrevious.Click += (_, _) => { _historyPageIndex--; RenderHistoryPage(0); };
        _historyNext.Click += (_, _) => { _historyPageIndex++; RenderHistoryPage(0); };
        page.Children.Add(Text("Select a record to view its original company, product, lot, date, output and optional details. CSV includes all records matching these filters across every page, using permanent record IDs.", 12, "#65766C"));
        _historyDetails.IsEnabled = false; _historyExport.IsEnabled = false;
        _historyDetails.Click += async (_, _) => await ShowHistoryDetails(SelectedHistoryId);
        _historyExport.Click += async (_, _) => await ExportHistoryCsv();
        _historySearch.TextChanged += (_, _) => ApplyHistoryFilters();
        _historyFrom.SelectedDateChanged += (_, _) => ApplyHistoryFilters();
        _historyTo.SelectedDateChanged += (_, _) => ApplyHistoryFilters();
        // Every dropdown change refilters, but ApplyHistoryFilters ignores these events while
        // _loadingHistory is set.
        foreach (var combo in HistoryCombos()) combo.SelectionChanged += (_, _) => ApplyHistoryFilters();
        _historyList.SelectionChanged += (_, _) => _historyDetails.IsEnabled = SelectedHistoryId > 0;
        RefreshHistory();
        return Scroll(page);
    }

    /// <summary>
    /// Each list item carries its PrintJob in Tag; 0 stands for no selection and is what Details
    /// and refresh treat as nothing to restore.
    /// </summary>
    long SelectedHistoryId => (_historyList.SelectedItem as ListBoxItem)?.Tag is PrintJob job ? job.Id : 0;
    ComboBox[] HistoryCombos() =>
        [_historyCompany, _historyProduct, _historyTemplate, _historyStatus, _historyPrinter];
    static ComboBox HistoryChoice() => new() { HorizontalAlignment = HorizontalAlignment.Stretch, MinHeight = 38 };

    void RefreshHistory()
    {
        // The selection is captured before the list is rebuilt, because rebinding and refiltering
        // replace the items.
        var selected = SelectedHistoryId;
        _historySnapshot = new MacHistoryReset(_workspace).Read();
        _historyJobs = _showClearedHistory.IsChecked == true ? _historySnapshot.All : _historySnapshot.Current;
        _historyPeriod.Text = "Current history: " + _historySnapshot.Current.Count +
            " records · Next job #" + _historySnapshot.NextNumber +
            (_historySnapshot.State.ClearedUtc is { } c ? " · Cleared " + c.ToLocalTime().ToString("g") : "");
        // The show-cleared option is visible only when the snapshot holds archived keys, and Clear
        // is enabled only when current records exist.
        _showClearedHistory.IsVisible = _historySnapshot.State.ArchivedKeys.Count > 0;
        _clearPrintHistory.IsEnabled = _historySnapshot.Current.Count > 0;
        // Setting ItemsSource and SelectedItem raises SelectionChanged; the flag keeps those
        // events from filtering against half-rebound dropdowns, and the single filter pass happens
        // afterwards.
        _loadingHistory = true;
        try
        {
            BindHistoryChoice(_historyCompany, _historyView.Values(_historyJobs, j => j.HistoricalCompanyName));
            BindHistoryChoice(_historyProduct, _historyView.Values(_historyJobs, j => j.ProductName));
            BindHistoryChoice(_historyTemplate, _historyView.Values(_historyJobs, j => j.TemplateName));
            BindHistoryChoice(_historyStatus, _historyView.Values(_historyJobs, j => j.Status));
            BindHistoryChoice(_historyPrinter, _historyView.Values(_historyJobs, j => j.PrinterName));
        }
        finally { _loadingHistory = false; }
        ApplyHistoryFilters(selected);
    }

    /// <summary>
    /// The choices are rebuilt with "All" first, and the prior choice is kept if it still appears,
    /// matched without regard to case; for example, a prior "printed" selects "Printed" in the new
    /// list. Otherwise the choice falls back to "All".
    /// </summary>
    static void BindHistoryChoice(ComboBox combo, IList<string> values)
    {
        var prior = combo.SelectedItem as string;
        var items = new List<string> { "All" };
        items.AddRange(values);
        combo.ItemsSource = items;
        combo.SelectedItem = items.FirstOrDefault(s => string.Equals(s, prior, StringComparison.OrdinalIgnoreCase)) ?? "All";
    }

    /// <summary>
    /// Each dropdown value is passed on as its selected string, including "All".
    /// </summary>
    HistoryFilterCriteria HistoryCriteria() => new()
    {
        SearchText = _historySearch.Text,
        FromLocalDate = _historyFrom.SelectedDate,
        ToLocalDate = _historyTo.SelectedDate,
        Company = _historyCompany.SelectedItem as string,
        Product = _historyProduct.SelectedItem as string,
        Template = _historyTemplate.SelectedItem as string,
        Status = _historyStatus.SelectedItem as string,
        Printer = _historyPrinter.SelectedItem as string
    };

    void ApplyHistoryFilters() => ApplyHistoryFilters(SelectedHistoryId);

    void ApplyHistoryFilters(long selected)
    {
        if (_loadingHistory) return;
        var criteria = HistoryCriteria();
        // A From date later than the To date yields an empty list without calling the filter; the
        // empty-state text then explains the reversed range.
        var reversed = criteria.FromLocalDate is { } from && criteria.ToLocalDate is { } to && from.Date > to.Date;
        _visibleHistory = reversed ? [] : _historyView.Filter(_historyJobs, criteria);
        // Any filter change starts again at the first page.
        _historyPageIndex = 0;
        RenderHistoryPage(selected, reversed);
    }

    void RenderHistoryPage(long selected, bool reversed = false)
    {
        var page = MacHistoryPage.Create(_visibleHistory, _historyPageIndex);
        _historyPageIndex = page.PageIndex;
        _historyPrevious.IsEnabled = page.PageIndex > 0;
        // Next is enabled only when a later page exists; for example, index 0 of 3 pages enables
        // it, and index 2 does not.
        _historyNext.IsEnabled = page.PageIndex + 1 < page.PageCount;
        var items = new List<ListBoxItem>();
        foreach (var job in page.Items)
        {
            var line = new StackPanel { Spacing = 5, Margin = new(8, 10) };
            var grid = new Grid { ColumnDefinitions = new("*,16,180") };
            grid.Children.Add(Text(HistoryJobLabel(job) + " · " + job.ProductName + " · " + job.PackSize, 15, "#173D2C", FontWeight.SemiBold));
            AddColumn(grid, Text(job.Status, 12, "#53665C", FontWeight.SemiBold), 2);
            line.Children.Add(grid);
            line.Children.Add(Text(OperatorDisplayFormatting.LocalDateTime(job.TimestampUtc) + " · Lot " + job.LotNumber + " · GTIN " + job.Gtin + " · Qty " + job.Quantity, 13, "#53665C"));
            line.Children.Add(Text(Recorded(job.HistoricalCompanyName) + " · " + job.TemplateName + " · " + job.PrinterName, 12, "#65766C"));
            items.Add(new() { Content = line, Tag = job, HorizontalContentAlignment = HorizontalAlignment.Stretch });
        }
        _historyList.ItemsSource = items;
        // The prior selection is restored only if that job is on this page; otherwise the
        // selection becomes null.
        _historyList.SelectedItem = items.FirstOrDefault(r => ((PrintJob)r.Tag!).Id == selected);
        // For example, 12 matches out of 40 jobs reads "12 of 40 records match" followed by the
        // page description.
        _historyCount.Text = _visibleHistory.Count + " of " + _historyJobs.Count + " records match · " + page.Description;
        // The reversed-range message takes priority, then the no-history-at-all message, then the
        // generic no-match text.
        _historyEmpty.Text = reversed ? "From date must be on or before To date."
            : _historyJobs.Count == 0 ? "No history yet. Create a PDF proof or print a label to start."
            : "No History records match the current filters.";
        _historyEmpty.IsVisible = _visibleHistory.Count == 0;
        _historyExport.IsEnabled = _visibleHistory.Count > 0;
        _historyDetails.IsEnabled = SelectedHistoryId > 0;
    }

    /// <summary>
    /// The label comes from the snapshot; "Record #" plus the ID is used when no snapshot has been
    /// read or the snapshot gives no label.
    /// </summary>
    string HistoryJobLabel(PrintJob job) =>
        _historySnapshot?.Label(job) ?? "Record #" + job.Id;
    /// <summary>
    /// The job is looked up by ID among all snapshot jobs, including cleared ones, so cleared
    /// records still get their snapshot label.
    /// </summary>
    string HistoryJobLabel(long id) =>
        _historySnapshot?.All.FirstOrDefault(j => j.Id == id) is { } job
            ? HistoryJobLabel(job)
            : "Record #" + id;

}
