/*
 * Checks a harmonized label's printed geometry and collects each problem it finds as a coded issue
 * instead of throwing. Validate builds a GS1-128 envelope at the GS1 allocation, and a UPC-A
 * envelope from the UPC allocation when the model has a UPC-A value. It then records the text
 * zones the model uses. The envelopes and zones sit on one shared result and pass through
 * allocation containment, safe-bound, pairwise collision and quiet-zone checks, then the GS1
 * dimensional check. Zones must be recorded before the bound and collision checks, because both
 * iterate over the recorded zones.
 */
using System.Drawing;
using System;
using System.Linq;
using MelteFen.Domain;

namespace MelteFen.Printing;

public sealed class HarmonizedGeometryValidator
{
    /// <summary>
    /// Builds the envelopes; it holds no instance state, so one engine serves every Validate call
    /// on this validator.
    /// </summary>
    private readonly SymbolEnvelopeEngine _envelopes = new();

    public HarmonizedGeometryQaResult Validate(
        HarmonizedLabelModel model,
        HarmonizedGs1Data gs1,
        HarmonizedLayoutDefinition layout)
    {
        // Only null arguments throw here, apart from anything the engine throws, such as for an
        // encoded module count of zero or less. Geometry problems become entries in result.Issues
        // instead.
        if (model == null) throw new ArgumentNullException(nameof(model));
        if (gs1 == null) throw new ArgumentNullException(nameof(gs1));
        if (layout == null) throw new ArgumentNullException(nameof(layout));
        var result = new HarmonizedGeometryQaResult();
        // The envelope starts at the allocation's top-left, and its size comes from the encoded
        // module count and the fixed layout constants, not from the allocation's width or height.
        // The allocation is compared only afterwards, by the containment check. Decode and
        // verifier statuses are NotTested because nothing is scanned here.
        result.Gs1Envelope = _envelopes.CreateGs1128(layout.Gs1Allocation.X, layout.Gs1Allocation.Y,
            gs1.EncodedModuleCount, moduleWidthDots:PeldelinHarmonized2024UsLayout.Gs1ModuleWidthDots, barHeightDots:PeldelinHarmonized2024UsLayout.Gs1BarHeightDots, humanReadableHeightDots:PeldelinHarmonized2024UsLayout.Gs1HriHeightDots, printerDpi:PeldelinHarmonized2024UsLayout.Dpi,
            DecodeValidationStatus.NotTested, PhysicalVerifierStatus.NotTested);
        // A blank or whitespace UPC-A leaves UpcEnvelope null, and every later UPC check tests for
        // null and is skipped.
        if (!string.IsNullOrWhiteSpace(model.UpcA))
        {
            // The UPC allocation is copied into a ZplLayoutRegion so the footprint is measured
            // inside it with the layout's bar height, module width and HRI height.
            var upcFootprint = TemplateGeometryMetrics.MeasureUpc(new ZplLayoutRegion
            {
                X = layout.UpcAllocation.X,
                Y = layout.UpcAllocation.Y,
                Width = layout.UpcAllocation.Width,
                Height = layout.UpcAllocation.Height
            }, PeldelinHarmonized2024UsLayout.UpcBarHeightDots, PeldelinHarmonized2024UsLayout.UpcModuleWidthDots, PeldelinHarmonized2024UsLayout.UpcHriHeightDots);
            result.UpcEnvelope = _envelopes.CreateUpcA(upcFootprint, PeldelinHarmonized2024UsLayout.Dpi,
                DecodeValidationStatus.NotTested, PhysicalVerifierStatus.NotTested);
        }
        AddTextZones(result, model, layout);
        // Reports ALLOCATION_OVERFLOW when the computed total reserved rectangle spills even one
        // dot outside the allocation the layout gave that symbol.
        RequireContains(result, "GS1 allocation", layout.Gs1Allocation, result.Gs1Envelope.TotalReservedRectangle);
        if (result.UpcEnvelope != null) RequireContains(result, "UPC allocation", layout.UpcAllocation, result.UpcEnvelope.TotalReservedRectangle);
        ValidateSafeBounds(result, layout.SafeBounds);
        ValidateCollisions(result, model, layout);
        // Only the GS1 envelope's dimensional status becomes an issue; the UPC envelope's status
        // stays on UpcEnvelope.
        if (result.Gs1Envelope.DimensionalConformanceStatus != DimensionalConformanceStatus.Conformant)
        {
            result.Issues.Add(new HarmonizedGeometryIssue { Code="GS1_DIMENSIONS", Message=result.Gs1Envelope.DimensionalMessage });
        }
        return result;
    }

    /// <summary>
    /// Records each text zone under a display name, and that name reappears in issue messages.
    /// Assigning through the indexer overwrites, so a repeated name never throws. Grade and PLU are
    /// recorded only when the model has a value, which keeps absent fields out of the safe-bound
    /// and quiet-zone loops.
    /// </summary>
    private static void AddTextZones(HarmonizedGeometryQaResult result, HarmonizedLabelModel model,
        HarmonizedLayoutDefinition layout)
    {
        result.TextReservedZones["GS1 HRI"] = layout.Gs1HumanReadable;
        result.TextReservedZones["Commodity"] = layout.Commodity;
        result.TextReservedZones["Pack"] = layout.Pack;
        result.TextReservedZones["Origin"] = layout.Origin;
        result.TextReservedZones["Responsible party"] = layout.ResponsibleParty;
        if (!string.IsNullOrWhiteSpace(model.Grade)) result.TextReservedZones["Grade"] = layout.Grade;
        if (!string.IsNullOrWhiteSpace(model.Plu)) result.TextReservedZones["PLU"] = layout.Plu;
        result.TextReservedZones["Date caption"] = layout.DateCaption;
        result.TextReservedZones["Date value"] = layout.DateValue;
        result.TextReservedZones["Voice Pick"] = layout.VoicePick;
        result.TextReservedZones["DEMO notice"] = layout.DemoNotice;
    }

    /// <summary>
    /// Rectangle.Contains needs the whole inner rectangle inside safe, so an overhang on any side
    /// is reported. Each text zone that falls outside yields its own issue, named by its key.
    /// </summary>
    private static void ValidateSafeBounds(HarmonizedGeometryQaResult result, Rectangle safe)
    {
        if (!safe.Contains(result.Gs1Envelope.TotalReservedRectangle))
            Add(result, "GS1_SAFE_BOUNDARY", "GS1 total reserved envelope violates the 15-dot safe boundary.");
        if (result.UpcEnvelope != null && !safe.Contains(result.UpcEnvelope.TotalReservedRectangle))
            Add(result, "UPC_SAFE_BOUNDARY", "UPC total reserved envelope violates the 15-dot safe boundary.");
        foreach (var zone in result.TextReservedZones.Where(z => !safe.Contains(z.Value)))
            Add(result, "TEXT_SAFE_BOUNDARY", zone.Key + " reserved zone violates the 15-dot safe boundary.");
    }

    /// <summary>
    /// Compares only the pairs listed here, not every pair of zones. An optional Grade or PLU with
    /// no model value is passed as Rectangle.Empty, which Check ignores, so that pair yields no
    /// issue.
    /// </summary>
    private static void ValidateCollisions(HarmonizedGeometryQaResult result, HarmonizedLabelModel model, HarmonizedLayoutDefinition layout)
    {
        Check(result, "GS1", result.Gs1Envelope.TotalReservedRectangle, "Commodity", layout.Commodity);
        Check(result, "Commodity", layout.Commodity, "Pack", layout.Pack);
        Check(result, "Pack", layout.Pack, "Divider", layout.Divider);
        Check(result, "Divider", layout.Divider, "Origin", layout.Origin);
        Check(result, "Divider", layout.Divider, "PLU", string.IsNullOrWhiteSpace(model.Plu) ? Rectangle.Empty : layout.Plu);
        Check(result, "Origin", layout.Origin, "Date caption", layout.DateCaption);
        Check(result, "Origin", layout.Origin, "PLU", string.IsNullOrWhiteSpace(model.Plu) ? Rectangle.Empty : layout.Plu);
        Check(result, "Origin", layout.Origin, "Responsible party", layout.ResponsibleParty);
        Check(result, "Responsible party", layout.ResponsibleParty, "Grade", string.IsNullOrWhiteSpace(model.Grade) ? Rectangle.Empty : layout.Grade);
        Check(result, "Responsible party", layout.ResponsibleParty, "PLU", string.IsNullOrWhiteSpace(model.Plu) ? Rectangle.Empty : layout.Plu);
        Check(result, "PLU", string.IsNullOrWhiteSpace(model.Plu) ? Rectangle.Empty : layout.Plu, "Date value", layout.DateValue);
        Check(result, "PLU", string.IsNullOrWhiteSpace(model.Plu) ? Rectangle.Empty : layout.Plu, "Voice Pick", layout.VoicePick);
        Check(result, "Date value", layout.DateValue, "Voice Pick", layout.VoicePick);
        if (result.UpcEnvelope != null)
        {
            Check(result, "UPC", result.UpcEnvelope.TotalReservedRectangle, "Origin", layout.Origin);
            Check(result, "UPC", result.UpcEnvelope.TotalReservedRectangle, "Responsible party", layout.ResponsibleParty);
            Check(result, "UPC", result.UpcEnvelope.TotalReservedRectangle, "Date value", layout.DateValue);
            Check(result, "UPC", result.UpcEnvelope.TotalReservedRectangle, "Voice Pick", layout.VoicePick);
            Check(result, "UPC", result.UpcEnvelope.TotalReservedRectangle, "PLU", string.IsNullOrWhiteSpace(model.Plu) ? Rectangle.Empty : layout.Plu);
        }
        // Every recorded text zone except the GS1 HRI is tested against the GS1 quiet rectangle.
        // That rectangle covers the bars and both quiet zones at bar height only, not the HRI band
        // below.
        foreach (var zone in result.TextReservedZones.Where(z => z.Key != "GS1 HRI"))
        {
            // A zone is reported when the intersection has positive width; rectangles that do not
            // overlap give Rectangle.Empty, whose width is zero.
            if (Rectangle.Intersect(result.Gs1Envelope.QuietZoneRectangle, zone.Value).Width > 0)
                Add(result, "GS1_QUIET_ZONE_INTRUSION", zone.Key + " intrudes into the GS1 quiet-zone/bar envelope.");
            // PLU is left out of the UPC quiet-zone test, though it is still checked above against
            // the UPC total rectangle. This test needs both a positive width and a positive
            // height.
            if (result.UpcEnvelope != null && zone.Key != "PLU")
            {
                if (Rectangle.Intersect(result.UpcEnvelope.QuietZoneRectangle, zone.Value).Width > 0 &&
                    Rectangle.Intersect(result.UpcEnvelope.QuietZoneRectangle, zone.Value).Height > 0)
                    Add(result, "UPC_QUIET_ZONE_INTRUSION", zone.Key + " intrudes into the UPC quiet-zone envelope.");
            }
        }
    }

    private static void RequireContains(HarmonizedGeometryQaResult result, string name, Rectangle allocation, Rectangle actual)
    {
        if (!allocation.Contains(actual))
            Add(result, "ALLOCATION_OVERFLOW", name + " does not contain its calculated reserved footprint.");
    }

    /// <summary>
    /// Reports an overlap only when neither side is empty and the intersection has positive width
    /// and height, so rectangles that merely share an edge pass. Example: (0,0,100,50) and
    /// (90,40,60,30) intersect at (90,40,10,10), and the message reads "by 10x10 dots".
    /// </summary>
    private static void Check(HarmonizedGeometryQaResult result, string firstName, Rectangle first,
        string secondName, Rectangle second)
    {
        if (first.IsEmpty || second.IsEmpty) return;
        var intersection = Rectangle.Intersect(first, second);
        if (intersection.Width > 0 && intersection.Height > 0)
            Add(result, "REGION_INTERSECTION", firstName + " intersects " + secondName + " by " +
                intersection.Width + "x" + intersection.Height + " dots.");
    }

    /// <summary>
    /// Every check appends through here, so issues keep the order in which the checks run, and
    /// repeated codes are all kept.
    /// </summary>
    private static void Add(HarmonizedGeometryQaResult result, string code, string message)
    {
        result.Issues.Add(new HarmonizedGeometryIssue { Code=code, Message=message });
    }
}
