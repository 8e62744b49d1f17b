/*
 * Describes buyer profiles, the template profiles they point to, and the result of resolving a
 * profile to a renderer. Both printability flags are derived from ProductionAvailability, but they
 * accept different statuses.
 */
using System;
using System.Collections.Generic;

namespace MelteFen.Domain;

public sealed class BuyerProfileDefaults
{
    public BuyerProfileDefaults()
    {
        // Default field names match case-insensitively.
        Fields = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    }

    public string DefaultTemplateId { get; set; }
    public Gs1DateApplicationIdentifier? DefaultDateApplicationIdentifier { get; set; }
    public IDictionary<string, string> Fields { get; private set; }
}

public sealed class TemplateProfile
{
    public string Id { get; set; }
    public string DisplayName { get; set; }
    public string TemplateId { get; set; }
    public string RendererId { get; set; }
    public string RendererVersion { get; set; }
    public ValidationPolicy ValidationPolicy { get; set; }
    public TemplateProvenance Provenance { get; set; }
    public ProductionAvailabilityStatus ProductionAvailability { get; set; }
    /// <summary>
    /// Accepts three statuses, including LegacyProductionAvailable.
    /// </summary>
    public bool IsProductionPrintable { get { return ProductionAvailability == ProductionAvailabilityStatus.ProductionAvailableStrict || ProductionAvailability == ProductionAvailabilityStatus.ProductionAvailableWithStandardsNote || ProductionAvailability == ProductionAvailabilityStatus.LegacyProductionAvailable; } }
}

public sealed class BuyerProfile
{
    public BuyerProfile()
    {
        // Defaults starts non-null, but its setter is public, so a caller can still set it to
        // null.
        Defaults = new BuyerProfileDefaults();
    }

    public string Id { get; set; }
    public string DisplayName { get; set; }
    public string CustomerKey { get; set; }
    public string TemplateProfileId { get; set; }
    public string RendererId { get; set; }
    public ValidationPolicy ValidationPolicy { get; set; }
    public BuyerProfileDefaults Defaults { get; set; }
    public TemplateProvenance Provenance { get; set; }
    public bool LockTemplateSelection { get; set; }
    public string LockedTemplateId { get; set; }
    public bool AllowSupervisorOverride { get; set; }
    public ProductionAvailabilityStatus ProductionAvailability { get; set; }
    /// <summary>
    /// Unlike TemplateProfile, LegacyProductionAvailable does not count here. A buyer profile with
    /// that status is not printable even when its template profile is.
    /// </summary>
    public bool IsProductionPrintable { get { return ProductionAvailability == ProductionAvailabilityStatus.ProductionAvailableStrict || ProductionAvailability == ProductionAvailabilityStatus.ProductionAvailableWithStandardsNote; } }
}

public sealed class BuyerProfileResolution
{
    public BuyerProfile Profile { get; set; }
    public TemplateProfile TemplateProfile { get; set; }
    public LabelTemplate LegacyTemplate { get; set; }
    public string RendererId { get; set; }
    public bool RendererAvailable { get; set; }
    /// <summary>
    /// A stored flag, not derived from Profile or TemplateProfile.
    /// </summary>
    public bool ProductionPrintable { get; set; }
    public string Message { get; set; }
}
