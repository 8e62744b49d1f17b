/*
 * Result of checking UPC dimensions against the applicable profile.
 */
namespace MelteFen.Domain;

public enum UpcDimensionalPolicyStatus
{
    NotApplicable,
    PosProfileConformant,
    PosProfileNotMetSupplementalCaseApplicabilityUnresolved,
    ApplicableProfileNotMet
}
