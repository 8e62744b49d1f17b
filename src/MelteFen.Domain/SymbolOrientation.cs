/*
 * Symbol rotation in 90-degree steps from normal.
 */
namespace MelteFen.Domain;

public enum SymbolOrientation
{
    Normal,
    Rotated90,
    Rotated180,
    Rotated270
}
