/*
 * Turns a requested Voice Pick authority outcome plus evidence text into a decision record. Only
 * non-blank evidence can yield a non-blocking result. A resolved outcome becomes Resolved,
 * Required and NonBlocking. The explicit unresolved-non-blocking outcome becomes Unresolved,
 * Optional and NonBlocking. Any other request, and any request without evidence, falls back to
 * UnresolvedRequiredAndBlocking.
 */
using MelteFen.Domain;

namespace MelteFen.Application;

public sealed class PeldelinVoicePickAuthorityPolicy
{
    public VoicePickAuthorityDecision Resolve(VoicePickAuthorityOutcome requestedOutcome,
        string? authoritativeEvidence)
    {
        // Whitespace-only evidence counts as none, so it always leads to the blocking fallback.
        var hasEvidence = !string.IsNullOrWhiteSpace(authoritativeEvidence);
        var resolved = hasEvidence
            && (requestedOutcome is VoicePickAuthorityOutcome.ResolvedArtworkExplained
                or VoicePickAuthorityOutcome.ResolvedCurrentPublishedAlgorithmGoverns);
        if (resolved)
            return Decision(requestedOutcome, StandardsAuthorityResolutionStatus.Resolved,
                RequirementLevel.Required, VoicePickProductionEffect.NonBlocking, true,
                authoritativeEvidence);

        var explicitlyOptional = hasEvidence
            && requestedOutcome == VoicePickAuthorityOutcome
                .UnresolvedNonBlockingByExplicitAuthority;
        // The fallback replaces the requested outcome, sets explicit authority to false, and still
        // keeps the supplied evidence text.
        return explicitlyOptional
            ? Decision(requestedOutcome, StandardsAuthorityResolutionStatus.Unresolved,
                RequirementLevel.Optional, VoicePickProductionEffect.NonBlocking,
                true, authoritativeEvidence)
            : Decision(VoicePickAuthorityOutcome.UnresolvedRequiredAndBlocking,
                StandardsAuthorityResolutionStatus.Unresolved, RequirementLevel.Required,
                VoicePickProductionEffect.Blocking, false, authoritativeEvidence);
    }

    /// <summary>
    /// Null evidence is stored as an empty string, so AuthorityEvidence is never null.
    /// </summary>
    private static VoicePickAuthorityDecision Decision(VoicePickAuthorityOutcome outcome,
        StandardsAuthorityResolutionStatus authorityStatus, RequirementLevel requirement,
        VoicePickProductionEffect productionEffect, bool explicitAuthority,
        string? authorityEvidence) => new()
    {
        Outcome = outcome,
        AuthorityStatus = authorityStatus,
        Requirement = requirement,
        ProductionEffect = productionEffect,
        ExplicitAuthorityPresent = explicitAuthority,
        AuthorityEvidence = authorityEvidence ?? string.Empty
    };
}
