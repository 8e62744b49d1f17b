/*
 * Builds an unsaved copy of a saved Pack for editing, refusing when the source is unsaved or its
 * parent Product is inactive.
 */
using System;
using MelteFen.Domain;

namespace MelteFen.Application;

/// Presentation-neutral clone behavior.
public sealed class PackCloneService
{
    /// <summary>
    /// The copy gets Id 0 to mark it unsaved; GTIN is cleared, voice-pick code and pack week are
    /// nulled, Active and ParentProductActive are forced true, and the other listed fields are
    /// copied from the source.
    /// </summary>
    public ProductConfiguration CreateUnsavedClone(ProductConfiguration source)
    {
        // Null and never-saved sources, meaning Id zero or below, get the same error.
        if (source == null || source.Id <= 0)
            throw new InvalidOperationException("Select a saved Pack to clone.");
        // Parent status is authoritative product metadata, not a property of this Pack.
        if (!source.ParentProductActive) throw new InvalidOperationException("Packs cannot be cloned while the parent Product is inactive.");

        // Create the copy unsaved.
        return new ProductConfiguration
        {
            Id = 0,
            ProductId = source.ProductId,
            PackSize = source.PackSize,
            Gtin = string.Empty,
            CountryOfOrigin = source.CountryOfOrigin,
            DefaultOriginSubdivisionCode = source.DefaultOriginSubdivisionCode,
            VoicePickCode = null,
            OrganicDesignation = source.OrganicDesignation,
            Grade = source.Grade,
            BasicCaseIdentifierMode = source.BasicCaseIdentifierMode,
            LocationText = source.LocationText,
            Customer = source.Customer,
            Upc = source.Upc,
            Plu = source.Plu,
            PackWeek = null,
            TwoDimensionalCodeType = source.TwoDimensionalCodeType,
            TwoDimensionalCodeData = source.TwoDimensionalCodeData,
            AdditionalCustomerData = source.AdditionalCustomerData,
            DefaultTemplateId = source.DefaultTemplateId,
            Active = true,
            ParentProductActive = true
        };
    }
}
