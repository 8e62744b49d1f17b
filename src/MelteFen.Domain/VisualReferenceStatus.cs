/*
 * Kind of visual reference behind a layout, or none.
 */
namespace MelteFen.Domain;

public enum VisualReferenceStatus
{
    OfficialArtwork,
    AcceptedPhysicalReference,
    PELDELINPrintPhysicalReference,
    InternalReference,
    None
}
