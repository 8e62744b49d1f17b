/*
 * Voice pick enums: algorithm authority, implementation state, the authority outcome, whether it
 * blocks production, and whether the value was calculated or overridden.
 */
namespace MelteFen.Domain;

public enum VoicePickAlgorithmAuthorityStatus
{
    PublishedAndReproduced
}

public enum VoicePickAlgorithmImplementationStatus
{
    Verified
}

public enum VoicePickAuthorityOutcome
{
    ResolvedArtworkExplained,
    ResolvedCurrentPublishedAlgorithmGoverns,
    UnresolvedRequiredAndBlocking,
    UnresolvedNonBlockingByExplicitAuthority
}

public enum VoicePickProductionEffect
{
    NonBlocking,
    Blocking
}

public enum VoicePickValueSource
{
    None,
    Calculated,
    LegacyOverride
}
