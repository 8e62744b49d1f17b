/*
 * Which identifier a basic case label uses: PLU, UPC, or unspecified.
 */
namespace MelteFen.Domain;

public enum BasicCaseIdentifierMode
{
    Unspecified,
    Plu,
    Upc
}
