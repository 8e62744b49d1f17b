/*
 * Checks a rendered ZPL string for a template against fixed label commands and against barcode
 * geometry from TemplateGeometryMetrics. Failure messages are added to the result instead of
 * thrown, so one call reports every problem found. It checks the required fixed tokens first, then
 * the template marker, then QR and UPC commands where the layout and model call for them. Last,
 * every field origin must fall inside the safe bounds.
 */
using System.Text.RegularExpressions;
using MelteFen.Domain;

namespace MelteFen.Printing;

/// <summary>Validates nonproduction ZPL for the active template before proof capture.</summary>
public sealed class TemplateZplValidator
{
    /// <summary>
    /// Only unsigned digit pairs match, and every ^FO in the string is captured, barcode anchors
    /// included.
    /// </summary>
    private static readonly Regex OriginPattern = new(@"\^FO(?<x>\d+),(?<y>\d+)", RegexOptions.Compiled);
    /// <summary>
    /// Matches only the ^BQN,2 form; Match returns the first occurrence.
    /// </summary>
    private static readonly Regex QrPattern = new(@"\^BQN,2,(?<m>\d+)", RegexOptions.Compiled);

    public TemplateZplValidationResult Validate(LabelTemplate template, LabelTemplateLayout layout, LabelModel model, string zpl)
    {
        ArgumentNullException.ThrowIfNull(template);
        ArgumentNullException.ThrowIfNull(layout);
        var result = new TemplateZplValidationResult { TemplateId = template.TemplateId };
        // Tokens are compared as exact, case-sensitive substrings, so spacing or parameter changes
        // in the renderer fail here.
        Require(result, zpl, "^PW812", "Label width command ^PW812 is missing.");
        Require(result, zpl, "^LL406", "Label length command ^LL406 is missing.");
        Require(result, zpl, "^BC", "GS1 ^BC command is missing.");
        Require(result, zpl, "^PQ1,0,1,N", "Proof render must contain ^PQ1.");
        // The standard template is exempt from the marker; any other must carry its exact id and
        // version, such as TEMPLATE=x VERSION=3.
        if (!string.Equals(template.TemplateId, "standard_peldelin", StringComparison.OrdinalIgnoreCase))
        {
            Require(result, zpl, $"^FX TEMPLATE={template.TemplateId} VERSION={template.TemplateVersion}^FS", "Stable template marker is missing or incorrect.");
        }
        // A QR is expected only when the layout has a QR area and the model has code data;
        // otherwise any ^BQ fails.
        if (layout.Qr is not null && !string.IsNullOrWhiteSpace(model.TwoDimensionalCodeData))
        {
            Require(result, zpl, "^BQ", "Supported QR template did not emit ^BQ.");
            var footprint = TemplateGeometryMetrics.MeasureQr(layout.Qr, model.TwoDimensionalCodeData!, layout.QrMagnification);
            var magnification = QrPattern.Match(zpl);
            // A missing match also fails, because the computed magnification cannot be compared.
            if (!magnification.Success || Convert.ToInt32(magnification.Groups["m"].Value) != footprint.Magnification)
            {
                result.Failures.Add("QR magnification does not match its calculated footprint.");
            }
            // The ^BY reset, the anchor origin and the QR command must appear next to each other
            // in this order.
            var expectedPosition = $"^BY2,3,1^FO{footprint.AnchorBounds.X},{footprint.AnchorBounds.Y}^BQN,2,{footprint.Magnification}";
            Require(result, zpl, expectedPosition, "QR does not reset ^BY or use the calibrated field-origin anchor.");
        }
        else if (zpl.Contains("^BQ", StringComparison.Ordinal))
        {
            result.Failures.Add("Template emitted an unexpected ^BQ command.");
        }
        // The standard template decides UPC from the renderer's identifier mode; other templates
        // need a UPC layout area and a UPC value.
        if (string.Equals(template.TemplateId, "standard_peldelin", StringComparison.OrdinalIgnoreCase)
            ? PeldelinFourByTwoZplRenderer.ResolveIdentifierMode(model) == BasicCaseIdentifierMode.Upc
            : layout.Upc is not null && !string.IsNullOrWhiteSpace(model.Upc))
        {
            Require(result, zpl, "^BU", "UPC-enabled template did not emit ^BU.");
            // The UPC transaction owns its module width and ^BY command. Match the
            // rendered values exactly.
            Require(result, zpl, $"^BY2,2,{layout.UpcBarcodeHeight}^BUN,{layout.UpcBarcodeHeight}", "UPC module width or height does not match its calculated footprint.");
            var footprint = TemplateGeometryMetrics.MeasureUpc(layout.Upc!, layout.UpcBarcodeHeight);
            // The UPC FO coordinate is the calibrated bar/quiet-zone origin.
            Require(result, zpl, $"^FO{footprint.AnchorBounds.X},{footprint.AnchorBounds.Y}^BY2,2,{layout.UpcBarcodeHeight}", "UPC field origin does not match its calibrated bars/quiet-zone footprint.");
        }
        else if (zpl.Contains("^BU", StringComparison.Ordinal))
        {
            result.Failures.Add("Template emitted an unexpected ^BU command.");
        }
        var safe = TemplateGeometryMetrics.SafeBounds;
        // Right and Bottom are exclusive: an origin whose x equals safe.Right fails.
        foreach (Match match in OriginPattern.Matches(zpl))
        {
            var x = Convert.ToInt32(match.Groups["x"].Value);
            var y = Convert.ToInt32(match.Groups["y"].Value);
            if (x < safe.Left || x >= safe.Right || y < safe.Top || y >= safe.Bottom)
            {
                result.Failures.Add($"ZPL field origin ({x},{y}) is outside the 15-dot safe boundary.");
            }
        }
        return result;
    }

    private static void Require(TemplateZplValidationResult result, string zpl, string token, string failure)
    {
        // A null zpl counts as missing every token.
        if (zpl is null || !zpl.Contains(token, StringComparison.Ordinal)) result.Failures.Add(failure);
    }
}
