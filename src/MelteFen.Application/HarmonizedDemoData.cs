/*
 * Builds fixed demo label models, each wrapped in a record with an id and a display name, and
 * looks them up by id. Every call to All or Find builds fresh models from the Base and WorstCase
 * factories, so changes to a returned model do not reach later calls. The bulk_plu, prepack_upc
 * and upc_plu entries are looked up by id in the evidence service, which compares their rendered
 * GS1 data with fixed strings, so their GTIN, date and lot must stay as they are.
 */
using MelteFen.Domain;

namespace MelteFen.Application;

public sealed class HarmonizedDemoRecord
{
    public string Id { get; set; }
    public string DisplayName { get; set; }
    public HarmonizedLabelModel Model { get; set; }

    /// <summary>
    /// Falls back from display name to id to an empty string, so lists that call ToString never
    /// show null.
    /// </summary>
    public override string ToString()
    {
        return DisplayName ?? Id ?? string.Empty;
    }
}

public static class HarmonizedDemoData
{
    public static IList<HarmonizedDemoRecord> All()
    {
        return new List<HarmonizedDemoRecord>
        {
            Record("bulk_plu", "Bulk produce / PLU only", Base(
                Gs1DateApplicationIdentifier.PackagingDate13,
                "260829",
                "DEMO-PLU-42",
                null,
                "3421")),
            Record("prepack_upc", "Prepacked produce / UPC only", Base(
                Gs1DateApplicationIdentifier.PackagingDate13,
                "260829",
                "DEMO-UPC-42",
                "000000000017",
                null)),
            Record("upc_plu", "Consumer item / UPC + PLU", Base(
                Gs1DateApplicationIdentifier.PackagingDate13,
                "260829",
                "DEMO-BOTH-42",
                "000000000017",
                "3421")),
            Record("worst_case", "Worst-case measured data", WorstCase()),
            Record("ai13", "AI 13 packaging / harvest date", Base(
                Gs1DateApplicationIdentifier.PackagingDate13,
                "261231",
                "12345678901234567890",
                "000000000017",
                "99999")),
            Record("ai15", "AI 15 best-before date", Base(
                Gs1DateApplicationIdentifier.BestBeforeDate15,
                "270115",
                "12345678901234567890",
                "000000000017",
                "99999"))
        };
    }

    /// <summary>
    /// Matches the trimmed id ignoring case, so " BULK_PLU " finds bulk_plu. Returns null for a
    /// blank id or when nothing matches.
    /// </summary>
    public static HarmonizedDemoRecord? Find(string id)
    {
        if (string.IsNullOrWhiteSpace(id))
        {
            return null;
        }

        return All().FirstOrDefault(x =>
            string.Equals(x.Id, id.Trim(), StringComparison.OrdinalIgnoreCase));
    }

    public static HarmonizedLabelModel Base(
        Gs1DateApplicationIdentifier ai,
        string date,
        string lot,
        string? upc,
        string? plu)
    {
        return new HarmonizedLabelModel
        {
            CaseGtin14 = "00012345678905",
            Lot = lot,
            Date = new AiDateValue
            {
                ApplicationIdentifier = ai,
                ValueYyMmDd = date
            },
            Commodity = "WATERMELON",
            Variety = "SEEDLESS",
            PackDescription = "45 COUNT ORGANIC",
            Origin = new StructuredOrigin
            {
                CountryCode = "US",
                SubdivisionCode = "TX"
            },
            ResponsibleParty = "DEMO INTEGRITY FAMILY FARMS LLC",
            Grade = string.Empty,
            UpcA = upc,
            Plu = plu,
            DemoNotice = "DEMO - NOT FOR PRODUCT USE"
        };
    }

    /// <summary>
    /// Fills the text fields with longer values than Base, including a 20-character lot, a full
    /// subdivision name instead of a two-letter code, a non-empty grade and both UPC and PLU, with
    /// an AI 15 date.
    /// </summary>
    public static HarmonizedLabelModel WorstCase()
    {
        return new HarmonizedLabelModel
        {
            CaseGtin14 = "00012345678905",
            Lot = "12345678901234567890",
            Date = new AiDateValue
            {
                ApplicationIdentifier = Gs1DateApplicationIdentifier.BestBeforeDate15,
                ValueYyMmDd = "271231"
            },
            Commodity = "EXTRA LARGE SEEDLESS WATERMELON",
            Variety = "PREMIUM RED FLESH SEEDLESS",
            PackDescription = "45 COUNT ORGANIC RETURNABLE CASE CONFIGURATION",
            Origin = new StructuredOrigin
            {
                CountryCode = "US",
                SubdivisionCode = "CALIFORNIA"
            },
            ResponsibleParty =
                "DEMO INTERNATIONAL PRODUCE COOPERATIVE LLC",
            Grade = "U.S. NO. 1",
            UpcA = "000000000017",
            Plu = "99999",
            DemoNotice = "DEMO - NOT FOR PRODUCT USE"
        };
    }

    private static HarmonizedDemoRecord Record(
        string id,
        string name,
        HarmonizedLabelModel model)
    {
        return new HarmonizedDemoRecord
        {
            Id = id,
            DisplayName = name,
            Model = model
        };
    }
}
