/*
 * Outcome of a dimensional conformance check, or not yet evaluated.
 */
namespace MelteFen.Domain;

public enum DimensionalConformanceStatus
{
    NotEvaluated,
    Conformant,
    Warning,
    NonConformant
}
