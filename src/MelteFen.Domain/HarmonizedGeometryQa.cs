/*
 * Holds the data that a harmonized label render passes around: a layout of named dot rectangles,
 * the results of a geometry QA check and of a production-readiness check, and the policy and
 * request objects that feed readiness. These are plain containers. The only logic is NamedRegions,
 * which flattens the layout into labelled rectangles, and the Passed and HasBlockers flags, which
 * are worked out from each result's issue list every time they are read. Collections are created
 * in constructors and have private setters, so callers add to them rather than replace them.
 */
using System;
using System.Collections.Generic;
using System.Drawing;

namespace MelteFen.Domain;

public sealed class HarmonizedLayoutDefinition
{
    public int WidthDots { get; set; }
    public int HeightDots { get; set; }
    public Rectangle SafeBounds { get; set; }
    public Rectangle Gs1Allocation { get; set; }
    public Rectangle Gs1HumanReadable { get; set; }
    public Rectangle Commodity { get; set; }
    public Rectangle Pack { get; set; }
    public Rectangle Divider { get; set; }
    public Rectangle Origin { get; set; }
    public Rectangle ResponsibleParty { get; set; }
    public Rectangle Grade { get; set; }
    public Rectangle IdentifierRegion { get; set; }
    public Rectangle UpcAllocation { get; set; }
    public Rectangle Plu { get; set; }
    public Rectangle DateCaption { get; set; }
    public Rectangle DateValue { get; set; }
    public Rectangle VoicePick { get; set; }
    public Rectangle DemoNotice { get; set; }

    /// <summary>
    /// Returns twelve label/rectangle pairs in a fixed order, built afresh on each call, so
    /// changing the returned list does not change the layout. SafeBounds, UpcAllocation, Plu and
    /// the two separate date rectangles are not listed on their own; the date appears once, as the
    /// union of caption and value.
    /// </summary>
    public IList<KeyValuePair<string, Rectangle>> NamedRegions()
    {
        return new List<KeyValuePair<string, Rectangle>>
        {
            Pair("GS1", Gs1Allocation),
            Pair("GS1 HRI", Gs1HumanReadable),
            Pair("Commodity", Commodity),
            Pair("Pack", Pack),
            Pair("Divider", Divider),
            Pair("Origin", Origin),
            Pair("Responsible party", ResponsibleParty),
            Pair("Grade", Grade),
            Pair("UPC/PLU", IdentifierRegion),
            Pair("Date", Rectangle.Union(DateCaption, DateValue)),
            Pair("Voice Pick", VoicePick),
            Pair("DEMO notice", DemoNotice)
        };
    }

    private static KeyValuePair<string, Rectangle> Pair(string name, Rectangle bounds)
    {
        return new KeyValuePair<string, Rectangle>(name, bounds);
    }
}

public sealed class HarmonizedGeometryIssue
{
    public string Code { get; set; }
    public string Message { get; set; }
}

public sealed class HarmonizedGeometryQaResult
{
    public HarmonizedGeometryQaResult()
    {
        // Zone names match case-insensitively, so "GS1" and "gs1" are the same key. Calling Add
        // with both throws, while the indexer overwrites the first.
        TextReservedZones = new Dictionary<string, Rectangle>(StringComparer.OrdinalIgnoreCase);
        Issues = new List<HarmonizedGeometryIssue>();
    }

    public SymbolEnvelope Gs1Envelope { get; set; }
    public SymbolEnvelope UpcEnvelope { get; set; }
    public IDictionary<string, Rectangle> TextReservedZones { get; private set; }
    public IList<HarmonizedGeometryIssue> Issues { get; private set; }
    /// <summary>
    /// Computed on each read, so any issue added later turns this to false. An empty issue list
    /// counts as passed.
    /// </summary>
    public bool Passed { get { return Issues.Count == 0; } }
}

public sealed class HarmonizedRenderResult
{
    public HarmonizedLabelModel Model { get; set; }
    public HarmonizedGs1Data Gs1Data { get; set; }
    public string ComputedVoicePick { get; set; }
    public VoicePickEvidenceStatus VoicePickEvidence { get; set; }
    public PreflightResult Preflight { get; set; }
    public HarmonizedGeometryQaResult GeometryQa { get; set; }
    public HarmonizedLayoutDefinition Layout { get; set; }
    public string Zpl { get; set; }
    public HarmonizedReadinessResult ProductionReadiness { get; set; }
    /// <summary>
    /// Stored on its own; nothing here derives it from ProductionReadiness or from
    /// ProductionBlocker.
    /// </summary>
    public bool ProductionPrintable { get; set; }
    public string ProductionBlocker { get; set; }
}

public sealed class HarmonizedRendererReadinessPolicy
{
    public SoftwareQaStatus SoftwareQaStatus { get; set; }
    public CorePhysicalValidationStatus CorePhysicalValidationStatus { get; set; }
    public StandardsAuthorityResolutionStatus VoicePickAuthorityStatus { get; set; }
    public RequirementLevel VoicePickRequirement { get; set; }
    public VoicePickProductionEffect VoicePickProductionEffect { get; set; }
    public UpcDimensionalPolicyStatus UpcDimensionalPolicyStatus { get; set; }
    public VerifierRequirementPolicy VerifierRequirementPolicy { get; set; }
    public PhysicalVerifierStatus PhysicalVerifierStatus { get; set; }
}

public sealed class HarmonizedProductionReadinessRequest
{
    public HarmonizedRendererReadinessPolicy RendererPolicy { get; set; }
    public BuyerProfile BuyerProfile { get; set; }
    public BuyerHarmonizedEvidenceStatus BuyerEvidenceStatus { get; set; }
    public bool BuyerProfileProductionEnabled { get; set; }
    public bool UseCanonicalTemplateProfile { get; set; }
    public HarmonizedLabelModel Model { get; set; }
    public HarmonizedOriginScenario OriginScenario { get; set; }
}

public sealed class HarmonizedReadinessIssue
{
    public HarmonizedReadinessIssueSeverity Severity { get; set; }
    public string Code { get; set; }
    public string Message { get; set; }
}

public sealed class HarmonizedReadinessResult
{
    public HarmonizedReadinessResult()
    {
        Issues = new List<HarmonizedReadinessIssue>();
    }

    public HarmonizedReadinessState State { get; set; }
    public IList<HarmonizedReadinessIssue> Issues { get; private set; }
    /// <summary>
    /// Only Blocker severity counts. A result that holds only lesser issues reports false, and so
    /// does an empty list.
    /// </summary>
    public bool HasBlockers
    {
        get
        {
            foreach (HarmonizedReadinessIssue issue in Issues)
            {
                if (issue.Severity == HarmonizedReadinessIssueSeverity.Blocker)
                {
                    return true;
                }
            }
            return false;
        }
    }
}

public sealed class HarmonizedPhysicalEvidenceImpact
{
    public HarmonizedPhysicalEvidenceImpact()
    {
        RetainedEvidenceSamples = new List<string>();
        SamplesRequiringPhysicalRetest = new List<string>();
    }

    public bool GeometryChanged { get; set; }
    public string EvidenceVersion { get; set; }
    public IList<string> RetainedEvidenceSamples { get; private set; }
    public IList<string> SamplesRequiringPhysicalRetest { get; private set; }
}
