/*
 * Filters and exports print-job History. HistoryFilterCriteria carries the operator's choices.
 * HistoryViewService.Filter narrows a job sequence by free-text search, an inclusive local-date
 * range and exact-match selections, and Values builds the distinct, sorted choices offered for
 * those selections. HistoryCsvExportService turns jobs into a fully quoted CSV with a fixed header
 * row and one row per job, and Export writes it to a file.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using MelteFen.Domain;

namespace MelteFen.Application;

public sealed class HistoryFilterCriteria
{
    public string SearchText { get; set; }
    public DateTime? FromLocalDate { get; set; }
    public DateTime? ToLocalDate { get; set; }
    public string Company { get; set; }
    public string Product { get; set; }
    public string Template { get; set; }
    public string Status { get; set; }
    public string Printer { get; set; }

    /// <summary>
    /// True when no criterion would narrow the results; SearchText counts as empty only when blank,
    /// while the five selection fields also count "All" as empty.
    /// </summary>
    public bool IsEmpty
    {
        get
        {
            return string.IsNullOrWhiteSpace(SearchText) &&
                   !FromLocalDate.HasValue &&
                   !ToLocalDate.HasValue &&
                   Empty(Company) && Empty(Product) && Empty(Template) && Empty(Status) && Empty(Printer);
        }
    }

    private static bool Empty(string value)
    {
        // Same rule as Neutral in HistoryViewService, so IsEmpty agrees with what Filter actually
        // applies.
        return string.IsNullOrWhiteSpace(value) || string.Equals(value, "All", StringComparison.OrdinalIgnoreCase);
    }
}

/// Local History filtering/distinct values.
public sealed class HistoryViewService
{
    public IList<PrintJob> Filter(IEnumerable<PrintJob> jobs, HistoryFilterCriteria criteria)
    {
        // Null criteria means no filtering, and null jobs give an empty list.
        criteria = criteria ?? new HistoryFilterCriteria();
        IEnumerable<PrintJob> values = jobs ?? Enumerable.Empty<PrintJob>();
        // Search text is trimmed, and whitespace-only search is skipped entirely.
        string search = (criteria.SearchText ?? string.Empty).Trim();
        if (search.Length > 0)
        {
            // A job matches when any of these nine fields contains the text ignoring case; the id
            // is formatted invariantly, so searching "12" matches jobs 12, 112 and 1203.
            values = values.Where(x => Contains(x.Id.ToString(CultureInfo.InvariantCulture), search) ||
                                      Contains(x.ProductName, search) ||
                                      Contains(x.HistoricalCompanyName, search) ||
                                      Contains(x.Gtin, search) ||
                                      Contains(x.LotNumber, search) ||
                                      Contains(x.WindowsUser, search) ||
                                      Contains(x.PrinterName, search) ||
                                      Contains(x.PrinterWindowsQueue, search) ||
                                      Contains(x.TemplateName, search));
        }
        // Both bounds are inclusive and compare whole local calendar days; a job stamped 02:00 UTC
        // on a machine at UTC-5 falls on the previous local day.
        if (criteria.FromLocalDate.HasValue)
            values = values.Where(x => x.TimestampUtc.ToLocalTime().Date >= criteria.FromLocalDate.Value.Date);
        if (criteria.ToLocalDate.HasValue)
            values = values.Where(x => x.TimestampUtc.ToLocalTime().Date <= criteria.ToLocalDate.Value.Date);
        // Blank or "All" skips a selection; otherwise Same requires a full match after trimming
        // and ignoring case, so " north yard " matches "North Yard" but "North" does not.
        if (!Neutral(criteria.Company)) values = values.Where(x => Same(x.HistoricalCompanyName, criteria.Company));
        if (!Neutral(criteria.Product)) values = values.Where(x => Same(x.ProductName, criteria.Product));
        if (!Neutral(criteria.Template)) values = values.Where(x => Same(x.TemplateName, criteria.Template));
        if (!Neutral(criteria.Status)) values = values.Where(x => Same(x.Status, criteria.Status));
        if (!Neutral(criteria.Printer)) values = values.Where(x => Same(x.PrinterName, criteria.Printer));
        // The chained predicates run only here, and the results are materialized once into the
        // returned list.
        return values.ToList();
    }

    public IList<string> Values(IEnumerable<PrintJob> jobs, Func<PrintJob, string> selector)
    {
        // Blank values are dropped and duplicates differing only in case collapse to the first one
        // seen; "b", "B", "a", " " gives "a", "b".
        return (jobs ?? Enumerable.Empty<PrintJob>()).Select(selector).Where(x => !string.IsNullOrWhiteSpace(x))
            .Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>
    /// A null source becomes empty and so never contains a non-empty search.
    /// </summary>
    private static bool Contains(string source, string value) { return (source ?? string.Empty).IndexOf(value, StringComparison.OrdinalIgnoreCase) >= 0; }
    private static bool Same(string left, string right) { return string.Equals((left ?? string.Empty).Trim(), (right ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase); }
    private static bool Neutral(string value) { return string.IsNullOrWhiteSpace(value) || string.Equals(value, "All", StringComparison.OrdinalIgnoreCase); }
}

public sealed class HistoryCsvExportService
{
    /// <summary>
    /// Column order must match the value order in BuildCsv; both lists have 37 entries, so adding a
    /// column means changing both.
    /// </summary>
    public static readonly string[] Headers = new[]
    {
        "Job ID", "Local Timestamp", "Company", "Responsible Party", "Product", "Commodity", "Variety", "Brand", "Pack / Size",
        "Case GTIN-14", "Lot / Batch", "Pack Date", "Country of Origin", "Origin Subdivision", "Customer / Destination",
        "Customer / Destination Source", "Additional Customer Reference", "Additional Customer Reference Source", "Facility / Location",
        "Facility / Location Source", "Pack Week", "Pack Week Source", "Template", "Template Version", "Quantity", "Printer", "Windows Queue",
        "Output Format", "Output Language", "Delivery Method", "Physical DPI", "Label Size", "Status", "Reprint", "Original Job ID", "Reprint Reason", "Windows User"
    };

    /// <summary>
    /// The header row is written even when there are no jobs.
    /// </summary>
    public string BuildCsv(IEnumerable<PrintJob> jobs)
    {
        var builder = new StringBuilder();
        builder.AppendLine(Row(Headers));
        foreach (PrintJob job in jobs ?? Enumerable.Empty<PrintJob>())
        {
            builder.AppendLine(Row(new[]
            {
                job.Id.ToString(CultureInfo.InvariantCulture),
                OperatorDisplayFormatting.LocalDateTime(job.TimestampUtc),
                job.HistoricalCompanyName,
                job.GrowerPacker,
                job.ProductName,
                job.Commodity,
                job.Variety,
                job.Brand,
                job.PackSize,
                job.Gtin,
                job.LotNumber,
                OperatorDisplayFormatting.Date(job.PackDate),
                string.IsNullOrWhiteSpace(job.OriginCountryCode) ? job.CountryOfOrigin : job.OriginCountryCode,
                job.OriginSubdivisionCode,
                job.CustomerDestinationSnapshot,
                OptionalJobDetailsService.FriendlySource(job.CustomerDestinationSource),
                job.AdditionalCustomerReferenceSnapshot,
                OptionalJobDetailsService.FriendlySource(job.AdditionalCustomerReferenceSource),
                job.FacilityLocationSnapshot,
                OptionalJobDetailsService.FriendlySource(job.FacilityLocationSource),
                job.PackWeekSnapshot,
                OptionalJobDetailsService.FriendlySource(job.PackWeekSource),
                job.TemplateName,
                job.TemplateVersion,
                job.Quantity.ToString(CultureInfo.InvariantCulture),
                job.PrinterName,
                job.PrinterWindowsQueue,
                OutputFormats.Resolve(job),
                job.PrinterOutputLanguage,
                job.PrinterPrintMethod,
                job.PrinterPhysicalDpi.HasValue ? job.PrinterPhysicalDpi.Value.ToString(CultureInfo.InvariantCulture) : string.Empty,
                job.PrinterLabelWidthInches.HasValue && job.PrinterLabelHeightInches.HasValue
                    ? job.PrinterLabelWidthInches.Value.ToString("0.##", CultureInfo.InvariantCulture) + " x " +
                      job.PrinterLabelHeightInches.Value.ToString("0.##", CultureInfo.InvariantCulture) + " in"
                    : string.Empty,
                job.Status,
                job.IsReprint ? "Yes" : "No",
                job.OriginalPrintJobId.HasValue ? job.OriginalPrintJobId.Value.ToString(CultureInfo.InvariantCulture) : string.Empty,
                job.ReprintReason,
                job.WindowsUser
            }));
        }
        return builder.ToString();
    }

    public void Export(string path, IEnumerable<PrintJob> jobs)
    {
        if (string.IsNullOrWhiteSpace(path)) throw new ArgumentException("Choose a CSV file path.", nameof(path));
        // Materializing once means the emptiness check and BuildCsv see the same records.
        IList<PrintJob> records = (jobs ?? Enumerable.Empty<PrintJob>()).ToList();
        // An empty export is rejected instead of writing a header-only file.
        if (records.Count == 0) throw new InvalidOperationException("No History records are available to export.");
        // The encoder writes a UTF-8 byte-order mark, and WriteAllText replaces any existing file.
        File.WriteAllText(path, BuildCsv(records), new UTF8Encoding(true));
    }

    /// <summary>
    /// Every cell passes through Cell, so commas inside values never split columns.
    /// </summary>
    private static string Row(IEnumerable<string> values) { return string.Join(",", values.Select(Cell)); }
    private static string Cell(string value)
    {
        string text = value ?? string.Empty;
        string trimmedStart = text.TrimStart();
        // A value whose first non-whitespace character is =, +, - or @ gets a leading apostrophe
        // so spreadsheet programs show it as text instead of evaluating it; "-5" becomes "'-5" and
        // " =A1" becomes "' =A1".
        if (trimmedStart.Length > 0 && "=+-@".IndexOf(trimmedStart[0]) >= 0) text = "'" + text;
        // Every cell is quoted and inner quotes are doubled, so a value of He said "hi" is written
        // as "He said ""hi""".
        return "\"" + text.Replace("\"", "\"\"") + "\"";
    }
}
