/*
 * Physical verifier results, and how strongly policy asks for a verifier.
 */
namespace MelteFen.Domain;

public enum PhysicalVerifierStatus
{
    NotTested,
    Passed,
    Failed,
    NotRequiredByCurrentPolicy,
    Recommended
}

public enum VerifierRequirementPolicy
{
    NotRequiredByCurrentPolicy,
    Recommended,
    Required
}
