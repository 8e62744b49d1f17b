/*
 * Decides what QR content a print job carries and draws it into the ZPL label output. Resolve maps
 * the request's QrMode to a JobQrResolution. Product default defers to TwoDimensionalCodePolicy,
 * and None yields an empty override. The remaining modes, allowed only with the carton_pallet
 * template, build a GS1 string, a Digital Link URL or checked custom text, and trial-encode it
 * against the carton/pallet QR region so that content too large fails while the job is being set
 * up. AddToLabel measures again and inserts one filled box per horizontal run of dark modules
 * before the label's final ^XZ.
 */
using MelteFen.Domain;
using MelteFen.Printing;
using ZXing;
using ZXing.Common;
using ZXing.QrCode.Internal;
using System.Text;

namespace MelteFen.Application;

/// <summary>
/// OverridesProduct tells AddToLabel whether to draw this code, and HasCode is true only when Data
/// is non-empty.
/// </summary>
public sealed class JobQrResolution
{
    public string Data { get; init; } = string.Empty;
    public string Description { get; init; }
    public bool IsGs1 { get; init; }
    public bool OverridesProduct { get; init; }

    public bool HasCode =>
        !string.IsNullOrEmpty(Data);
}

public static class JobQrCodeService
{
    public static JobQrResolution Resolve(PrintRequest request)
    {
        if (request == null || request.ProductConfiguration == null)
            throw new InvalidOperationException("Select a product and pack before choosing QR content.");
        if (!Enum.IsDefined(request.QrMode))
            throw new InvalidOperationException("Choose a supported QR option.");

        var pack = request.ProductConfiguration;
        if (request.QrMode == JobQrMode.ProductDefault)
        {
            var productResolution = TwoDimensionalCodePolicy.Resolve(
                request.TemplateId, pack.TwoDimensionalCodeType, pack.TwoDimensionalCodeData,
                pack.Gtin, request.LotNumber?.Trim(), request.PackDate.Date);
            // OverridesProduct stays false here, so AddToLabel returns the label unchanged for
            // product-default jobs.
            return new JobQrResolution { Data = productResolution.Data ?? string.Empty, Description = "Product default" };
        }
        // None sets OverridesProduct with empty Data, and AddToLabel draws nothing for it.
        if (request.QrMode == JobQrMode.None)
            return new JobQrResolution { OverridesProduct = true, Description = "No QR for this job" };
        if (!string.Equals(request.TemplateId, "carton_pallet", StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("This QR option needs the Carton / Pallet template. Choose that template, Product default, or No QR for this job.");

        string data; string description; bool isGs1 = false;
        switch (request.QrMode)
        {
            case JobQrMode.MatchMainBarcode:
                data = Gs1DataBuilder.Build(pack.Gtin, request.PackDate, request.LotNumber).ExpectedScannerData;
                description = "Match main barcode — GS1 QR";
                isGs1 = true;
                break;
            case JobQrMode.DigitalLink:
                // The Digital Link URL keeps isGs1 false, so Encode does not set the GS1 format
                // hint for it.
                data = new Gs1DigitalLinkService().Generate(pack.Gtin, request.LotNumber?.Trim(), request.PackDate);
                description = "GS1 Digital Link QR";
                break;
            default:
                data = request.QrContent;
                if (string.IsNullOrWhiteSpace(data))
                    throw new InvalidOperationException("Enter the custom QR text or URL for this job, or choose another QR option.");
                // Content with leading or trailing whitespace is rejected rather than trimmed, so
                // the encoded text is exactly what was entered.
                if (data != data.Trim())
                    throw new InvalidOperationException("Remove spaces at the beginning or end of the custom QR content. Nothing will be trimmed silently.");
                // Only printable ASCII from space (32) to tilde (126) is allowed, up to 512
                // characters.
                if (data.Length > 512 || data.Any(c => c < 32 || c > 126))
                    throw new InvalidOperationException("Use one line of up to 512 standard keyboard characters for custom QR content. Control characters and non-ASCII text are not supported.");
                description = "Custom QR text or URL";
                break;
        }

        var value = new JobQrResolution { Data = data, Description = description, IsGs1 = isGs1, OverridesProduct = true };
        // Measure is called only so that oversized content throws here; its result is discarded.
        Measure(value, SystemTemplateLayouts.CartonPallet().Qr);
        return value;
    }

    public static BitMatrix Encode(JobQrResolution value)
    {
        if (value == null || !value.HasCode) throw new InvalidOperationException("QR content is required.");
        // The margin is a 4-module quiet zone at error-correction level L; requesting a 1x1 size
        // gets the matrix back at one cell per module.
        var hints = new Dictionary<EncodeHintType, object> { { EncodeHintType.MARGIN, 4 }, { EncodeHintType.ERROR_CORRECTION, ErrorCorrectionLevel.L } };
        if (value.IsGs1) hints[EncodeHintType.GS1_FORMAT] = true;
        return new MultiFormatWriter().encode(value.Data, BarcodeFormat.QR_CODE, 1, 1, hints);
    }

    private static (BitMatrix Matrix, int Module, int X, int Y) Measure(JobQrResolution value, ZplLayoutRegion allocation)
    {
        if (allocation == null) throw new InvalidOperationException("This template has no QR area.");
        var matrix = Encode(value);
        // The module is the largest whole dot size that fits both ways, capped at 5. For example,
        // a 29x29 matrix (21 modules plus margins) in a 200x180 region gives min(6, 6), capped to
        // 5. The X offset is then (200 - 145) / 2 = 27.
        var module = Math.Min(5, Math.Min(allocation.Width / matrix.Width, allocation.Height / matrix.Height));
        if (module < 3) throw new InvalidOperationException("The QR content is too long for this label's QR area at a safe size. Use a shorter URL or retailer value; the code will not be truncated or squeezed.");
        return (matrix, module, allocation.X + (allocation.Width - matrix.Width * module) / 2, allocation.Y + (allocation.Height - matrix.Height * module) / 2);
    }

    public static string AddToLabel(string zpl, JobQrResolution value, ZplLayoutRegion allocation)
    {
        if (!value.OverridesProduct || !value.HasCode) return zpl;
        var (matrix, module, originX, originY) = Measure(value, allocation);
        var sb = new StringBuilder();
        for (var y = 0; y < matrix.Height; y++)
        {
            for (var x = 0; x < matrix.Width;)
            {
                // Each row is scanned for runs of consecutive dark modules, and each run becomes
                // one box.
                if (!matrix[x, y]) { x++; continue; }
                var start = x; while (x < matrix.Width && matrix[x, y]) x++;
                // The box thickness equals its height, so the ^GB draws a solid black bar; for
                // example, a 3-module run at module 5 becomes ^GB15,5,5.
                sb.Append("^FO").Append(originX + start * module).Append(',').Append(originY + y * module).Append("^GB").Append((x - start) * module).Append(',').Append(module).Append(',').Append(module).Append(",B,0^FS\n");
            }
        }
        // The boxes go before the last ^XZ so that they stay inside the label format.
        var end = zpl.LastIndexOf("^XZ", StringComparison.Ordinal);
        if (end < 0) throw new InvalidOperationException("The label output is incomplete.");
        return zpl.Insert(end, sb.ToString());
    }
}
