/*
 * Renders ZPL to a PDF label at a given DPI and dot size, extracts its raster, and hashes bytes
 * with SHA-256.
 */
using MelteFen.Domain;
using System.Security.Cryptography;

namespace MelteFen.Printing;

public interface IPdfLabelRenderer
{
    PdfLabelDocument Render(string zpl, int dpi, int widthDots, int heightDots);
    byte[] ExtractImmutableRaster(byte[] pdfBytes);
    string Sha256(byte[] bytes);
}
