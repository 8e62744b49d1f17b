/*
 * Result of a physical observation, or that none applies.
 */
namespace MelteFen.Domain;

public enum PhysicalObservationStatus
{
    NotApplicable,
    NotTested,
    Passed,
    Failed
}
