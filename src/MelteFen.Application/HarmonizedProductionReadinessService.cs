/*
 * Decides whether the Harmonized renderer and individual print jobs may go to production by
 * collecting blocker and warning issues into a HarmonizedReadinessResult. EvaluateRenderer checks
 * the renderer-wide policy. EvaluateJob copies those issues, adds buyer-profile, preflight and
 * origin checks, and sets the state from the blockers and whether the profile is
 * production-enabled. CurrentRendererPolicy supplies the default policy, and InferOriginScenario
 * can derive an origin scenario from a model.
 */
using MelteFen.Domain;

namespace MelteFen.Application;

public sealed class HarmonizedProductionReadinessService
{
    private readonly HarmonizedPreflightService _preflight;

    public HarmonizedProductionReadinessService()
    {
        _preflight = new HarmonizedPreflightService();
    }

    public HarmonizedRendererReadinessPolicy CurrentRendererPolicy()
    {
        // Only the Voice Pick fields come from another service; QA, physical validation, UPC and
        // verifier statuses are fixed. Under this policy EvaluateRenderer adds the UPC
        // applicability and verifier-recommended warnings.
        var voicePickDecision = new PeldelinVoicePickCodeService()
            .GetEvidenceStatus()
            .AuthorityDecision;

        return new HarmonizedRendererReadinessPolicy
        {
            SoftwareQaStatus = SoftwareQaStatus.Passed,
            CorePhysicalValidationStatus = CorePhysicalValidationStatus.Passed,
            VoicePickAuthorityStatus = voicePickDecision.AuthorityStatus,
            VoicePickRequirement = voicePickDecision.Requirement,
            VoicePickProductionEffect = voicePickDecision.ProductionEffect,
            UpcDimensionalPolicyStatus = UpcDimensionalPolicyStatus.PosProfileNotMetSupplementalCaseApplicabilityUnresolved,
            VerifierRequirementPolicy = VerifierRequirementPolicy.Recommended,
            PhysicalVerifierStatus = PhysicalVerifierStatus.NotTested
        };
    }

    public HarmonizedReadinessResult EvaluateRenderer(HarmonizedRendererReadinessPolicy policy)
    {
        if (policy is null)
        {
            throw new ArgumentNullException(nameof(policy));
        }

        var result = new HarmonizedReadinessResult();

        if (policy.SoftwareQaStatus != SoftwareQaStatus.Passed)
        {
            AddBlocker(result, "SOFTWARE_QA_NOT_PASSED", "Renderer software QA must pass before production use.");
        }

        if (policy.CorePhysicalValidationStatus != CorePhysicalValidationStatus.Passed)
        {
            AddBlocker(result, "CORE_PHYSICAL_VALIDATION_NOT_PASSED", "The required core physical-validation matrix has not passed.");
        }

        // Blocks when the effect is Blocking, or when Voice Pick is required but unresolved. In
        // every other case the artwork clarification warning is added instead, so this check
        // always yields one issue.
        if (policy.VoicePickProductionEffect == VoicePickProductionEffect.Blocking
            || (policy.VoicePickRequirement == RequirementLevel.Required
                && policy.VoicePickAuthorityStatus != StandardsAuthorityResolutionStatus.Resolved))
        {
            AddBlocker(result, "VOICE_PICK_AUTHORITY_UNRESOLVED", "Voice Pick algorithm authority is unresolved.");
        }
        else
        {
            AddWarning(result, "VOICE_PICK_ARTWORK_CLARIFICATION_PENDING", "Voice Pick calculation verified against the published PELDELIN method and official control vector. The PELDELIN Harmonized sample artwork contains an apparent GTIN check-digit inconsistency; external confirmation is pending.");
        }

        // Any other UPC dimensional status adds no issue.
        if (policy.UpcDimensionalPolicyStatus == UpcDimensionalPolicyStatus.ApplicableProfileNotMet)
        {
            AddBlocker(result, "UPC_APPLICABLE_DIMENSIONAL_PROFILE_NOT_MET", "The UPC does not meet a dimensional profile established as applicable to this use.");
        }
        else if (policy.UpcDimensionalPolicyStatus == UpcDimensionalPolicyStatus.PosProfileNotMetSupplementalCaseApplicabilityUnresolved)
        {
            AddWarning(result, "UPC_POS_PROFILE_APPLICABILITY_UNRESOLVED", "Consumer POS UPC-A dimensional profile not met; applicability to the supplemental PELDELIN case-label UPC is not established.");
        }

        // Failed blocks under any verifier policy. A Recommended policy with a status other than
        // Failed or NotTested adds nothing.
        if (policy.PhysicalVerifierStatus == PhysicalVerifierStatus.Failed)
        {
            AddBlocker(result, "FORMAL_VERIFIER_FAILED", "Formal barcode verification failed.");
        }
        else if (policy.VerifierRequirementPolicy == VerifierRequirementPolicy.Required
            && policy.PhysicalVerifierStatus != PhysicalVerifierStatus.Passed)
        {
            AddBlocker(result, "FORMAL_VERIFIER_REQUIRED", "This policy requires a passing formal barcode-verifier result.");
        }
        else if (policy.VerifierRequirementPolicy == VerifierRequirementPolicy.Recommended
            && policy.PhysicalVerifierStatus == PhysicalVerifierStatus.NotTested)
        {
            AddWarning(result, "FORMAL_VERIFIER_RECOMMENDED_NOT_TESTED", "Formal barcode verification is recommended and remains NotTested; no grade is claimed.");
        }

        // This method only ever returns two states; with no blockers it returns
        // ProductionEligibleWithWarnings even when no warning was added.
        result.State = result.HasBlockers
            ? HarmonizedReadinessState.ProductionBlocked
            : HarmonizedReadinessState.ProductionEligibleWithWarnings;
        return result;
    }

    public HarmonizedReadinessResult EvaluateJob(HarmonizedProductionReadinessRequest request)
    {
        if (request is null)
        {
            throw new ArgumentNullException(nameof(request));
        }

        // A null policy on the request falls back to CurrentRendererPolicy. The renderer issues
        // are copied into a new result so the state can be recomputed for the job.
        var rendererResult = EvaluateRenderer(
            request.RendererPolicy ?? CurrentRendererPolicy());
        var result = new HarmonizedReadinessResult();
        foreach (var issue in rendererResult.Issues)
        {
            result.Issues.Add(issue);
        }

        // With no buyer profile, the canonical-template flag decides: if set, the buyer checks are
        // skipped; if not, a blocker is added. The evidence status is taken from the request as
        // given and is not computed with GetBuyerEvidenceStatus.
        if (request.BuyerProfile is null && !request.UseCanonicalTemplateProfile)
        {
            AddBlocker(result, "BUYER_PROFILE_REQUIRED", "A buyer profile is required.");
        }
        else if (request.BuyerProfile is not null)
        {
            if (!string.Equals(request.BuyerProfile.RendererId,
                    PeldelinHarmonized2024UsStandards.TemplateId,
                    StringComparison.OrdinalIgnoreCase))
            {
                AddBlocker(result, "BUYER_RENDERER_MISMATCH", "The buyer profile does not resolve to the canonical Harmonized U.S. renderer.");
            }

            if (request.BuyerEvidenceStatus != BuyerHarmonizedEvidenceStatus
                .SupportsCanonicalHarmonizedUse)
            {
                AddBlocker(result, "BUYER_EVIDENCE_INSUFFICIENT", "Current evidence does not support use of the canonical Harmonized label for this buyer.");
            }
        }

        if (request.Model is null)
        {
            AddBlocker(result, "LABEL_MODEL_REQUIRED", "A label model is required.");
        }
        else
        {
            string computedVoicePick;
            // Only Error-severity preflight issues become blockers, with PREFLIGHT_ added before
            // their codes. Other severities and the computed Voice Pick are dropped.
            var preflight = _preflight.Validate(request.Model, out computedVoicePick);
            foreach (var issue in preflight.Issues.Where(x =>
                x.Severity == PreflightSeverity.Error))
            {
                AddBlocker(result, "PREFLIGHT_" + issue.Code, issue.Message);
            }
        }

        // Runs even when the model is null, using the scenario carried on the request.
        EvaluateOrigin(request.OriginScenario, request.Model, result);

        var productionEnabled = request.BuyerProfile is null
            ? request.UseCanonicalTemplateProfile
            : request.BuyerProfileProductionEnabled;

        if (!productionEnabled)
        {
            AddBlocker(
                result,
                "BUYER_PROFILE_NOT_PRODUCTION_ENABLED",
                "The selected buyer profile is not enabled for production use.");

            // When production is not enabled, only renderer blockers make the state
            // ProductionBlocked; job blockers are still listed but leave it at ValidationOnly.
            // Example: no profile, canonical flag false and a clean renderer give
            // BUYER_PROFILE_REQUIRED and BUYER_PROFILE_NOT_PRODUCTION_ENABLED, with state
            // ValidationOnly.
            result.State = rendererResult.HasBlockers
                ? HarmonizedReadinessState.ProductionBlocked
                : HarmonizedReadinessState.ValidationOnly;
        }
        else
        {
            result.State = result.HasBlockers
                ? HarmonizedReadinessState.ProductionBlocked
                : HarmonizedReadinessState.ProductionEligibleWithWarnings;
        }

        return result;
    }

    /// <summary>
    /// Returns SupportsCanonicalHarmonizedUse only when all three hold: the profile exists, it
    /// names the canonical template id ignoring case, and its provenance has
    /// BuyerSupportedHarmonized authority. Every other case is Unverified.
    /// </summary>
    public BuyerHarmonizedEvidenceStatus GetBuyerEvidenceStatus(BuyerProfile profile)
    {
        if (profile is null)
        {
            return BuyerHarmonizedEvidenceStatus.Unverified;
        }

        if (!string.Equals(profile.RendererId,
                PeldelinHarmonized2024UsStandards.TemplateId,
                StringComparison.OrdinalIgnoreCase))
        {
            return BuyerHarmonizedEvidenceStatus.Unverified;
        }

        if (profile.Provenance is null
            || profile.Provenance.ComplianceAuthorityStatus
                != ComplianceAuthorityStatus.BuyerSupportedHarmonized)
        {
            return BuyerHarmonizedEvidenceStatus.Unverified;
        }

        return BuyerHarmonizedEvidenceStatus.SupportsCanonicalHarmonizedUse;
    }

    /// <summary>
    /// Returns fixed values. The evidence version matches the one in the evidence service's keys,
    /// and the retained samples are the three ids in its documented core matrix.
    /// </summary>
    public HarmonizedPhysicalEvidenceImpact CurrentPhysicalEvidenceImpact()
    {
        return new HarmonizedPhysicalEvidenceImpact
        {
            GeometryChanged = true,
            EvidenceVersion = "0.5.1.2",
            RetainedEvidenceSamples = { "bulk_plu", "prepack_upc", "upc_plu" },
            SamplesRequiringPhysicalRetest = { "harmonized_lower_region_visual_fidelity" }
        };
    }

    /// <summary>
    /// Only Unknown, SingleOriginUs or SingleOriginOtherCountry come back. A trimmed "us" or "USA"
    /// in any case counts as US, and a missing model, origin or country code gives Unknown.
    /// </summary>
    public static HarmonizedOriginScenario InferOriginScenario(HarmonizedLabelModel? model)
    {
        if (model is null || model.Origin is null || string.IsNullOrWhiteSpace(model.Origin.CountryCode))
        {
            return HarmonizedOriginScenario.Unknown;
        }

        var country = model.Origin.CountryCode.Trim();
        if (!string.Equals(country, "US", StringComparison.OrdinalIgnoreCase)
            && !string.Equals(country, "USA", StringComparison.OrdinalIgnoreCase))
        {
            return HarmonizedOriginScenario.SingleOriginOtherCountry;
        }

        return HarmonizedOriginScenario.SingleOriginUs;
    }

    private static void EvaluateOrigin(
        HarmonizedOriginScenario scenario,
        HarmonizedLabelModel? model,
        HarmonizedReadinessResult result)
    {
        // A US scenario passes without looking at the model. The other-country scenario passes
        // only when the model's country code normalizes to MX or CA through OriginCatalog.
        if (scenario == HarmonizedOriginScenario.SingleOriginUs)
        {
            return;
        }

        if (scenario == HarmonizedOriginScenario.SingleOriginOtherCountry && model != null && model.Origin != null)
        {
            var normalized = OriginCatalog.NormalizeCountryCode(model.Origin.CountryCode);
            if (normalized == "MX" || normalized == "CA")
            {
                return;
            }
        }

        // Every case not returned above adds one ORIGIN_SCENARIO_NOT_SUPPORTED blocker, with the
        // message chosen by scenario.
        string message;
        switch (scenario)
        {
            case HarmonizedOriginScenario.MultiOrigin:
                message = "Multi-origin cases are not supported for production.";
                break;
            case HarmonizedOriginScenario.RomaineSpecialized:
                message = "Romaine-specific provenance is not supported for production.";
                break;
            case HarmonizedOriginScenario.MultipleIngredients:
                message = "Multiple-ingredient origin scenarios are not supported for production.";
                break;
            case HarmonizedOriginScenario.SingleOriginOtherCountry:
                message = "Production support currently covers structured single-origin USA, Mexico, and Canada cases only.";
                break;
            default:
                message = "The production origin scenario is unknown or unsupported.";
                break;
        }

        AddBlocker(result, "ORIGIN_SCENARIO_NOT_SUPPORTED", message);
    }

    private static void AddWarning(
        HarmonizedReadinessResult result,
        string code,
        string message)
    {
        result.Issues.Add(new HarmonizedReadinessIssue
        {
            Severity = HarmonizedReadinessIssueSeverity.Warning,
            Code = code,
            Message = message
        });
    }

    private static void AddBlocker(
        HarmonizedReadinessResult result,
        string code,
        string message)
    {
        result.Issues.Add(new HarmonizedReadinessIssue
        {
            Severity = HarmonizedReadinessIssueSeverity.Blocker,
            Code = code,
            Message = message
        });
    }
}
