/*
 * Exports ZPL text under a file prefix and returns a string.
 */
namespace MelteFen.Application;

public interface IZplExportService
{
    string Export(string filePrefix, string zpl);
}
