/*
 * Models the packaging hierarchy: identifiers, case configurations with their GTIN assignments,
 * SSCC-labelled pallets and what they contain. It also turns an older product configuration into
 * that model. The adapter is the only code with behaviour; the other types are containers whose
 * lists start empty.
 */
using System;
using System.Collections.Generic;

namespace MelteFen.Domain;

public sealed class TradeItemIdentifier
{
    public string Value { get; set; }
    public TradeItemIdentifierType IdentifierType { get; set; }
    public string Owner { get; set; }
    public PackagingLevel PackagingLevel { get; set; }
}

public sealed class GtinAssignment
{
    public TradeItemIdentifier Identifier { get; set; }
    public string AssignedBy { get; set; }
    public DateTime? EffectiveDate { get; set; }
    public string Notes { get; set; }
}

public sealed class CaseConfiguration
{
    public CaseConfiguration()
    {
        IdentifierAssignments = new List<GtinAssignment>();
    }

    public long Id { get; set; }
    public string Description { get; set; }
    public PackagingLevel PackagingLevel { get; set; }
    public int? ConsumerUnitsPerCase { get; set; }
    public IList<GtinAssignment> IdentifierAssignments { get; private set; }
}

public sealed class Sscc
{
    public string Value { get; set; }
    public string Owner { get; set; }
}

public sealed class PalletComposition
{
    public TradeItemIdentifier ContainedGtin { get; set; }
    public string Lot { get; set; }
    public int CaseCount { get; set; }
}

public sealed class Pallet
{
    public Pallet()
    {
        Compositions = new List<PalletComposition>();
    }

    public long Id { get; set; }
    public Sscc Sscc { get; set; }
    public IList<PalletComposition> Compositions { get; private set; }
}

public static class LegacyIdentifierCompatibilityAdapter
{
    /// <summary>
    /// Builds identifiers in the order case GTIN, consumer UPC, PLU. Each is added only if its text
    /// is not null, empty or whitespace, and values are copied as given, without trimming or
    /// checks. Brand becomes the owner of every identifier. A configuration with all three blank
    /// yields an empty list, and a null configuration throws ArgumentNullException.
    /// </summary>
    public static IList<TradeItemIdentifier> FromProductConfiguration(ProductConfiguration configuration)
    {
        if (configuration == null)
        {
            throw new ArgumentNullException("configuration");
        }

        var identifiers = new List<TradeItemIdentifier>();
        if (!string.IsNullOrWhiteSpace(configuration.Gtin))
        {
            // The GTIN is tagged as a case identifier at case level, whereas the UPC and PLU below
            // are tagged at consumer level.
            identifiers.Add(new TradeItemIdentifier { Value = configuration.Gtin, IdentifierType = TradeItemIdentifierType.CaseGtin14, Owner = configuration.Brand, PackagingLevel = PackagingLevel.Case });
        }

        if (!string.IsNullOrWhiteSpace(configuration.Upc))
        {
            identifiers.Add(new TradeItemIdentifier { Value = configuration.Upc, IdentifierType = TradeItemIdentifierType.ConsumerUpc, Owner = configuration.Brand, PackagingLevel = PackagingLevel.Consumer });
        }

        if (!string.IsNullOrWhiteSpace(configuration.Plu))
        {
            identifiers.Add(new TradeItemIdentifier { Value = configuration.Plu, IdentifierType = TradeItemIdentifierType.Plu, Owner = configuration.Brand, PackagingLevel = PackagingLevel.Consumer });
        }

        return identifiers;
    }
}
