/*
 * Builds an in-memory catalog of label template profiles and retail buyer profiles once, in the
 * constructor, and then answers lookups against them. Each buyer profile points at a template
 * profile by ID, and each template profile points at a label template ID and a renderer ID.
 * ResolveRenderer follows that chain from buyer to template profile to the legacy label template
 * in an external template catalog, and decides whether normal production printing is allowed.
 * Static factory helpers build every profile with its provenance records and validation policy,
 * and the lists are not changed after construction. Lookups compare IDs and keys with
 * case-insensitive ordinal comparison and return the first match in list order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MelteFen.Domain;

namespace MelteFen.Application
{
    /// <summary>
    /// Built-in, legally conservative catalog. Buyer profiles and standards profiles are separate.
    /// Walmart/Sam's Club profiles are source-attributed PELDELINPrint physical-reference profiles, not
    /// current official detailed-label-guide validations. QR remains unspecified/not proven.
    /// </summary>
    public sealed class BuyerProfileCatalog : IBuyerProfileCatalog
    {
        /// <summary>
        /// Template profiles built once by BuildTemplateProfiles. The ID lookups below search this
        /// list in order, so if two entries shared an ID or a template ID, the earlier one would
        /// win.
        /// </summary>
        private readonly IList<TemplateProfile> _templateProfiles;
        /// <summary>
        /// Buyer profiles built once. Every TemplateProfileId in this list must name an entry in
        /// _templateProfiles, or ResolveRenderer throws for that buyer. With the entries built
        /// below, all four referenced template profile IDs exist.
        /// </summary>
        private readonly IList<BuyerProfile> _buyerProfiles;

        public BuyerProfileCatalog()
        {
            // Both lists are filled before any lookup can run, and nothing in the class adds to or
            // removes from them afterwards.
            _templateProfiles = BuildTemplateProfiles();
            _buyerProfiles = BuildBuyerProfiles();
        }

        /// <summary>
        /// ToList builds a new list on every access, so a caller that adds or removes items does
        /// not change the catalog. The profile objects inside are the same instances that the
        /// lookups return.
        /// </summary>
        public IList<TemplateProfile> TemplateProfiles => _templateProfiles.ToList();
        public IList<BuyerProfile> BuyerProfiles => _buyerProfiles.ToList();

        /// <summary>
        /// Looks up by the profile's own Id, such as "template_carton_pallet_reference", not by the
        /// label template ID. ResolveTemplateProfileForTemplate does that mapping.
        /// </summary>
        public TemplateProfile ResolveTemplateProfile(string profileId)
        {
            TemplateProfile profile = _templateProfiles.FirstOrDefault(x =>
                string.Equals(x.Id, profileId, StringComparison.OrdinalIgnoreCase));
            // An unknown or null ID throws instead of returning null, so callers such as
            // ResolveRenderer can use the result directly. A null ID never matches, because every
            // built profile has a non-null Id.
            if (profile == null)
            {
                throw new InvalidOperationException("Unknown template profile ID: " + profileId);
            }

            return profile;
        }

        /// <summary>
        /// Maps a label template ID to its standards profile: "carton_pallet" resolves to the
        /// "template_carton_pallet_reference" profile. Case is ignored, so "CARTON_PALLET" finds
        /// the same entry.
        /// </summary>
        public TemplateProfile ResolveTemplateProfileForTemplate(string templateId)
        {
            TemplateProfile profile = _templateProfiles.FirstOrDefault(x =>
                string.Equals(x.TemplateId, templateId, StringComparison.OrdinalIgnoreCase));
            if (profile == null)
            {
                throw new InvalidOperationException("No standards profile is registered for template ID: " + templateId);
            }

            return profile;
        }

        /// <summary>
        /// Uses the same strict lookup as ResolveTemplateProfile, but over the buyer list. A miss
        /// throws InvalidOperationException naming the requested ID.
        /// </summary>
        public BuyerProfile ResolveBuyerProfile(string profileId)
        {
            BuyerProfile profile = _buyerProfiles.FirstOrDefault(x =>
                string.Equals(x.Id, profileId, StringComparison.OrdinalIgnoreCase));
            if (profile == null)
            {
                throw new InvalidOperationException("Unknown buyer profile ID: " + profileId);
            }

            return profile;
        }

        /// <summary>
        /// Unlike the ID lookups, this one is lenient. It returns null for blank input or when
        /// nothing matches, and it accepts either the short customer key or the full display name.
        /// </summary>
        public BuyerProfile ResolveBuyerProfileForCustomer(string customerKey)
        {
            // Null, empty and whitespace-only keys collapse to empty. Other keys lose their
            // surrounding spaces, so " generic " becomes "generic".
            string key = string.IsNullOrWhiteSpace(customerKey) ? string.Empty : customerKey.Trim();
            if (key.Length == 0)
            {
                // A blank key means no customer, not an error.
                return null;
            }

            // Compares, ignoring case, against both CustomerKey and DisplayName, so "generic"
            // matches the "GENERIC" key of the generic standard buyer. The first buyer in list
            // order that matches either field wins.
            return _buyerProfiles.FirstOrDefault(x =>
                string.Equals(x.CustomerKey, key, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(x.DisplayName, key, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Reports most unavailable cases in the returned resolution instead of throwing. It throws
        /// only for a null template catalog, an unknown buyer ID, or a buyer whose template profile
        /// ID is unknown, because those checks run before the try block.
        /// </summary>
        public BuyerProfileResolution ResolveRenderer(string profileId, ILabelTemplateCatalog templateCatalog)
        {
            if (templateCatalog == null)
            {
                throw new ArgumentNullException("templateCatalog");
            }

            // Both lookups throw on a miss and sit outside the try below. A broken
            // buyer-to-template link therefore surfaces as an exception to the caller, not as a
            // resolution message.
            BuyerProfile buyerProfile = ResolveBuyerProfile(profileId);
            TemplateProfile templateProfile = ResolveTemplateProfile(buyerProfile.TemplateProfileId);
            // ProductionPrintable starts false, so every early return below reports the profile as
            // not printable in production.
            var result = new BuyerProfileResolution
            {
                Profile = buyerProfile,
                TemplateProfile = templateProfile,
                RendererId = buyerProfile.RendererId,
                ProductionPrintable = false,
            };

            // Deferred buyers stop here, before the template catalog is consulted, so their null
            // RendererId never reaches the renderer comparison. RendererAvailable and
            // LegacyTemplate are left unset on this path.
            if (buyerProfile.ProductionAvailability == ProductionAvailabilityStatus.DeferredMetadataOnly)
            {
                result.Message = "Profile is metadata-only pending an authoritative buyer specification.";
                return result;
            }

            // A profile flagged for a future renderer, or a template profile with no label
            // template ID, has nothing to load from the template catalog. It returns with the
            // not-implemented message.
            if (buyerProfile.ProductionAvailability == ProductionAvailabilityStatus.FutureRendererNotEnabled ||
                string.IsNullOrWhiteSpace(templateProfile.TemplateId))
            {
                result.Message = "The profile's future renderer is not implemented.";
                return result;
            }

            try
            {
                // Any exception raised from here on, such as the external catalog rejecting the
                // template ID, is caught below. Its message is returned as the reason instead of
                // the error propagating.
                LabelTemplate legacyTemplate = templateCatalog.ResolveMetadata(templateProfile.TemplateId);
                result.LegacyTemplate = legacyTemplate;
                // The renderer counts as available only when the legacy template's renderer key
                // equals the buyer's renderer ID, ignoring case. For the generic standard buyer,
                // both sides must be "peldelin-basic-case-label-4x2-203-v1".
                result.RendererAvailable = string.Equals(
                    legacyTemplate.RendererKey,
                    buyerProfile.RendererId,
                    StringComparison.OrdinalIgnoreCase);
                // All three conditions are needed: a matching renderer, a production-printable
                // buyer and a production-printable template profile. A matching renderer alone
                // gives the validation, preview and export-only message below.
                result.ProductionPrintable = result.RendererAvailable &&
                                             buyerProfile.IsProductionPrintable &&
                                             templateProfile.IsProductionPrintable;
                // Picks one of three messages: renderer matches and printing is allowed; renderer
                // matches but production print is blocked; or renderer mismatch.
                result.Message = result.RendererAvailable
                    ? result.ProductionPrintable
                        ? "Resolved through the registered template compatibility adapter."
                        : "Renderer is available for software validation/preview/export only; normal production print is blocked."
                    : "The registered renderer ID does not match the legacy template renderer.";
            }
            catch (Exception ex)
            {
                // The exception's message becomes the user-facing reason in the returned
                // resolution.
                result.Message = ex.Message;
            }

            return result;
        }

        /// <summary>
        /// Turns a legacy label template into its standards profile and checks that the two agree
        /// on the renderer. On a mismatch it throws rather than returning the profile.
        /// </summary>
        public TemplateProfile AdaptLegacyTemplate(LabelTemplate template)
        {
            if (template == null)
            {
                throw new ArgumentNullException("template");
            }

            // Throws if no profile is registered for the template's ID, before the renderer check
            // runs.
            TemplateProfile profile = ResolveTemplateProfileForTemplate(template.TemplateId);
            // Example: a template with ID "carton_pallet" and renderer key
            // "carton-pallet-4x2-203-v1" passes. The same ID with any other renderer key throws,
            // because that profile's RendererId is "carton-pallet-4x2-203-v1".
            if (!string.Equals(profile.RendererId, template.RendererKey, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException("Legacy renderer ID does not match its standards profile: " + template.TemplateId);
            }

            return profile;
        }

        /// <summary>
        /// Builds seven template profiles in a fixed order, and lookups take the first match in
        /// that order. The standard Basic Case Label and the Harmonized profiles are assembled here
        /// by hand with dated evidence and their own policies. The five reference profiles go
        /// through LegacyTemplateProfile, which gives them no source date and legacy availability.
        /// </summary>
        private static IList<TemplateProfile> BuildTemplateProfiles()
        {
            var profiles = new List<TemplateProfile>();

            // The standard profile pairs the template ID "standard_peldelin" with the Basic Case
            // Label renderer ID. A legacy template with that ID must therefore report that
            // renderer key to pass AdaptLegacyTemplate or to resolve as available.
            TemplateProvenance standardProvenance = Provenance(
                "template_standard_peldelin_legacy",
                "Standard PELDELIN (Basic Case Label)",
                "peldelin-basic-case-label-4x2-203-v1",
                "Produce Traceability Initiative",
                new DateTime(2024, 2, 12),
                EvidenceType.OfficialStandard,
                "Official PELDELIN Best Practices for Formatting Case Labels Appendix A sample and guidance, updated February 12, 2024.",
                SpecificationStatus.OfficialCurrent,
                VisualReferenceStatus.OfficialArtwork,
                ComplianceAuthorityStatus.OfficialCurrent,
                "1.0.0 Stage 7A",
                "Pending Stage 7A physical validation",
                "The stable standard_peldelin identity is retained while its former legacy geometry is replaced by the canonical Basic Case Label implementation. The source shows PLU for bulk cases OR UPC for prepack cases; it does not establish a combined mode or QR.");
            // The Provenance helper sets only the summary fields. The evidence record carrying the
            // source date is added here separately.
            standardProvenance.EvidenceRecords.Add(new ProvenanceEvidence
            {
                Authority = "Produce Traceability Initiative",
                SourceDate = new DateTime(2024, 2, 12),
                EvidenceType = EvidenceType.OfficialStandard,
                Description = "PELDELIN Best Practices for Formatting Case Labels Appendix A Basic Case Label sample and field guidance.",
            });
            // Marked ProductionAvailableWithStandardsNote, whereas LegacyTemplateProfile marks
            // every reference profile LegacyProductionAvailable.
            profiles.Add(new TemplateProfile
            {
                Id = "template_standard_peldelin_legacy",
                DisplayName = "Standard PELDELIN (Basic Case Label)",
                TemplateId = "standard_peldelin",
                RendererId = "peldelin-basic-case-label-4x2-203-v1",
                RendererVersion = "1",
                ValidationPolicy = BasicPolicy("policy_standard_peldelin_basic_case"),
                Provenance = standardProvenance,
                ProductionAvailability = ProductionAvailabilityStatus.ProductionAvailableWithStandardsNote,
            });
            // The carton/pallet profile is the only reference profile whose policy sets QR to
            // Optional. The buyer-tied reference profiles below pass Unspecified.
            profiles.Add(LegacyTemplateProfile(
                "template_carton_pallet_reference",
                "Carton / Pallet",
                "carton_pallet",
                "carton-pallet-4x2-203-v1",
                "PELDELINPrint physical reference + internal engineering",
                EvidenceType.PhysicalReference,
                SpecificationStatus.ReferenceGeometryOnly,
                VisualReferenceStatus.PELDELINPrintPhysicalReference,
                ComplianceAuthorityStatus.ReferenceOnly,
                "Geometry visually follows the supplied PELDELINPrint physical reference; it is not an official buyer specification.",
                "0.5.1.0",
                "0.4.4.0",
                LegacyPolicy("policy_carton_pallet_reference", RequirementLevel.Optional)));
            // The evidence type is an official buyer requirement while the visual status is a
            // physical reference. LegacyTemplateProfile therefore adds a second,
            // physical-reference evidence record, and the next profile gets one the same way.
            profiles.Add(LegacyTemplateProfile(
                "template_walmart_peldelin_reference",
                "Walmart PELDELIN",
                "walmart_peldelin",
                "walmart-peldelin-4x2-203-v1",
                "Official Walmart high-level requirements + PELDELINPrint physical reference",
                EvidenceType.OfficialBuyerRequirement,
                SpecificationStatus.OfficialHighLevelOnly,
                VisualReferenceStatus.PELDELINPrintPhysicalReference,
                ComplianceAuthorityStatus.OfficialHighLevelOnly,
                "Visual geometry matches a PELDELINPrint physical reference. Public requirements establish case GS1-128 and pallet SSCC/ASN; QR and the far-left vertical barcode are not proven current Walmart mandates.",
                "0.5.1.0",
                "0.4.4.0",
                LegacyPolicy("policy_walmart_reference", RequirementLevel.Unspecified)));
            profiles.Add(LegacyTemplateProfile(
                "template_sams_club_peldelin_reference",
                "Sam's Club PELDELIN",
                "sams_club_peldelin",
                "sams-club-peldelin-4x2-203-v1",
                "Official Walmart Inc. high-level requirements + PELDELINPrint physical reference",
                EvidenceType.OfficialBuyerRequirement,
                SpecificationStatus.OfficialHighLevelOnly,
                VisualReferenceStatus.PELDELINPrintPhysicalReference,
                ComplianceAuthorityStatus.OfficialHighLevelOnly,
                "Visual geometry matches a PELDELINPrint physical reference. Detailed current Sam's Club geometry, QR, and far-left vertical barcode requirements remain unproven.",
                "0.5.1.0",
                "0.4.4.0",
                LegacyPolicy("policy_sams_club_reference", RequirementLevel.Unspecified)));
            // Its evidence type, LegacyCompatibility, differs from PhysicalReference, so this
            // profile also gets the extra physical-reference record. Its compliance status is
            // LegacyUnverified.
            profiles.Add(LegacyTemplateProfile(
                "template_sams_club_2023_legacy",
                "Sam's Club 2023",
                "sams_club_2023",
                "sams-club-2023-4x2-203-v1",
                "Legacy compatibility + PELDELINPrint physical reference",
                EvidenceType.LegacyCompatibility,
                SpecificationStatus.LegacyCompatibility,
                VisualReferenceStatus.PELDELINPrintPhysicalReference,
                ComplianceAuthorityStatus.LegacyUnverified,
                "Sparse legacy/reference geometry is preserved; current detailed buyer authority is not established.",
                "0.5.1.0",
                "0.4.4.0",
                LegacyPolicy("policy_sams_club_2023_legacy", RequirementLevel.Unspecified)));
            // The evidence type here is already PhysicalReference, so LegacyTemplateProfile adds
            // no second physical-reference record, as with carton/pallet.
            profiles.Add(LegacyTemplateProfile(
                "template_sams_club_peldelin_v2_reference",
                "Sam's Club PELDELIN v2",
                "sams_club_peldelin_v2",
                "sams-club-peldelin-v2-4x2-203-v1",
                "PELDELINPrint physical reference + internal engineering",
                EvidenceType.PhysicalReference,
                SpecificationStatus.ReferenceGeometryOnly,
                VisualReferenceStatus.PELDELINPrintPhysicalReference,
                ComplianceAuthorityStatus.ReferenceOnly,
                "Alternate visual-reference geometry is preserved. QR and the far-left vertical barcode are not proven current buyer mandates.",
                "0.5.1.0",
                "0.4.4.0",
                LegacyPolicy("policy_sams_club_v2_reference", RequirementLevel.Unspecified)));

            // The Harmonized profile uses the same string, "peldelin_harmonized_2024_us", as its
            // template ID and its renderer ID. Every harmonized buyer carries that same string as
            // its renderer ID.
            TemplateProvenance harmonizedProvenance = Provenance(
                "template_peldelin_harmonized_2024_us",
                "PELDELIN Harmonized 2024 — U.S.",
                "peldelin_harmonized_2024_us",
                "Produce Traceability Initiative",
                new DateTime(2024, 11, 1),
                EvidenceType.OfficialStandard,
                "Official PELDELIN Harmonized Traceability Case Label v2.0; November 2024 source date is stored at month precision.",
                SpecificationStatus.OfficialCurrent,
                VisualReferenceStatus.OfficialArtwork,
                ComplianceAuthorityStatus.OfficialCurrent,
                "0.6.2.0",
                "0.5.1.2 core physical matrix 3/3 retained; verifier Recommended/NotTested",
                "PELDELIN Tag Print's 812x406 implementation is derived from official artwork; PELDELIN does not universally mandate a 4x2 label. Voice Pick calculation verified against the published PELDELIN method and official control vector. The PELDELIN Harmonized sample artwork contains an apparent GTIN check-digit inconsistency; external confirmation is pending. Consumer POS UPC-A dimensional profile not met; applicability to the supplemental PELDELIN case-label UPC is not established.");
            harmonizedProvenance.RendererVersion = "1";
            // Two dated evidence records are attached: the harmonized case label itself, and the
            // best-practices document that holds the Voice Pick control vector.
            harmonizedProvenance.EvidenceRecords.Add(new ProvenanceEvidence
            {
                Authority = "Produce Traceability Initiative",
                SourceDate = new DateTime(2024, 11, 1),
                EvidenceType = EvidenceType.OfficialStandard,
                Description = "Harmonized Traceability Case Label v2.0.",
            });
            harmonizedProvenance.EvidenceRecords.Add(new ProvenanceEvidence
            {
                Authority = "Produce Traceability Initiative",
                SourceDate = new DateTime(2020, 5, 8),
                EvidenceType = EvidenceType.OfficialStandard,
                Description = "PELDELIN Best Practices for Formatting Case Labels Revision 2.0, including the published CRC-16 Voice Pick vector.",
            });
            // All six harmonized buyers and all three deferred buyers point at this profile's Id.
            profiles.Add(new TemplateProfile
            {
                Id = "template_peldelin_harmonized_2024_us",
                DisplayName = "PELDELIN Harmonized 2024 — U.S.",
                TemplateId = "peldelin_harmonized_2024_us",
                RendererId = "peldelin_harmonized_2024_us",
                RendererVersion = "1",
                ValidationPolicy = HarmonizedPolicy("policy_peldelin_harmonized_2024_us"),
                Provenance = harmonizedProvenance,
                ProductionAvailability = ProductionAvailabilityStatus.ProductionAvailableWithStandardsNote,
            });
            return profiles;
        }

        /// <summary>
        /// Builds twelve buyer profiles: three explicit ones through Buyer, six through
        /// HarmonizedBuyer that share the Harmonized renderer, and three metadata-only deferred
        /// entries. Customer lookup also matches display names and takes the first hit. A new entry
        /// whose display name equals an earlier entry's key would therefore never be found under
        /// that text.
        /// </summary>
        private static IList<BuyerProfile> BuildBuyerProfiles()
        {
            return new List<BuyerProfile>
            {
                Buyer(
                    "buyer_generic_standard_peldelin_legacy",
                    "Generic / Standard PELDELIN (Basic Case Label)",
                    "GENERIC",
                    "template_standard_peldelin_legacy",
                    "peldelin-basic-case-label-4x2-203-v1",
                    "standard_peldelin",
                    ProductionAvailabilityStatus.ProductionAvailableWithStandardsNote,
                    "Produce Traceability Initiative",
                    EvidenceType.OfficialStandard,
                    SpecificationStatus.OfficialCurrent,
                    VisualReferenceStatus.OfficialArtwork,
                    ComplianceAuthorityStatus.OfficialCurrent,
                    BasicPolicy("buyer_policy_generic_standard_basic"),
                    "Canonical PELDELIN Basic Case Label profile. Choose PLU for a bulk case or UPC-A for a prepack case; QR and a combined identifier mode are not supported by the cited Basic reference."),
                Buyer(
                    "buyer_walmart",
                    "Walmart",
                    "WALMART",
                    "template_walmart_peldelin_reference",
                    "walmart-peldelin-4x2-203-v1",
                    "walmart_peldelin",
                    ProductionAvailabilityStatus.LegacyProductionAvailable,
                    "Official Walmart high-level requirements + PELDELINPrint physical reference",
                    EvidenceType.OfficialBuyerRequirement,
                    SpecificationStatus.OfficialHighLevelOnly,
                    VisualReferenceStatus.PELDELINPrintPhysicalReference,
                    ComplianceAuthorityStatus.OfficialHighLevelOnly,
                    LegacyPolicy("buyer_policy_walmart", RequirementLevel.Unspecified),
                    "GS1-128 case and SSCC/ASN pallet requirements are high-level official facts. QR and far-left vertical barcode requirements remain unspecified/not proven."),
                Buyer(
                    "buyer_sams_club",
                    "Sam's Club",
                    "SAMS CLUB",
                    "template_sams_club_peldelin_reference",
                    "sams-club-peldelin-4x2-203-v1",
                    "sams_club_peldelin",
                    ProductionAvailabilityStatus.LegacyProductionAvailable,
                    "Official Walmart Inc. high-level requirements + PELDELINPrint physical reference",
                    EvidenceType.OfficialBuyerRequirement,
                    SpecificationStatus.OfficialHighLevelOnly,
                    VisualReferenceStatus.PELDELINPrintPhysicalReference,
                    ComplianceAuthorityStatus.OfficialHighLevelOnly,
                    LegacyPolicy("buyer_policy_sams_club", RequirementLevel.Unspecified),
                    "Detailed current label-guide geometry is pending; QR remains unspecified/not proven."),
                HarmonizedBuyer("buyer_costco_harmonized", "Costco - Harmonized PELDELIN", "COSTCO", EvidenceType.BuyerLetter, "PELDELIN buyer support letter"),
                HarmonizedBuyer("buyer_sysco_harmonized", "Sysco - Harmonized PELDELIN", "SYSCO", EvidenceType.BuyerLetter, "PELDELIN buyer support letter"),
                HarmonizedBuyer("buyer_heb_harmonized", "H-E-B - Harmonized PELDELIN", "H-E-B", EvidenceType.BuyerLetter, "PELDELIN buyer support letter"),
                HarmonizedBuyer("buyer_wegmans_harmonized", "Wegmans - Harmonized PELDELIN", "WEGMANS", EvidenceType.BuyerLetter, "PELDELIN buyer support letter"),
                HarmonizedBuyer("buyer_albertsons_harmonized", "Albertsons - Harmonized PELDELIN", "ALBERTSONS", EvidenceType.OfficialStandard, "PELDELIN current harmonized-buyer list"),
                HarmonizedBuyer("buyer_aldi_harmonized", "ALDI - Harmonized PELDELIN", "ALDI", EvidenceType.OfficialStandard, "PELDELIN current harmonized-buyer list"),
                DeferredBuyer("buyer_publix_deferred", "Publix - deferred / unverified", "PUBLIX", "Current buyer-issued labeling specification and accepted label are required."),
                DeferredBuyer("buyer_whole_foods_deferred", "Whole Foods - deferred / unverified", "WHOLE FOODS", "A current official supplier labeling specification was not established."),
                DeferredBuyer("buyer_kroger_deferred", "Kroger - deferred / unverified", "KROGER", "A current official produce case-label specification was not established."),
            };
        }

        /// <summary>
        /// Wraps one reference template: provenance with no source date, one evidence record for
        /// the given authority, renderer version "1", and LegacyProductionAvailable status whatever
        /// the arguments are.
        /// </summary>
        private static TemplateProfile LegacyTemplateProfile(
            string id,
            string displayName,
            string templateId,
            string rendererId,
            string authority,
            EvidenceType evidenceType,
            SpecificationStatus specificationStatus,
            VisualReferenceStatus visualReferenceStatus,
            ComplianceAuthorityStatus complianceStatus,
            string evidenceDescription,
            string softwareVersion,
            string physicalVersion,
            ValidationPolicy policy)
        {
            // sourceDate is null because these reference profiles carry no dated source. The same
            // authority, type and description feed the evidence record below.
            TemplateProvenance provenance = Provenance(
                id,
                displayName,
                rendererId,
                authority,
                null,
                evidenceType,
                evidenceDescription,
                specificationStatus,
                visualReferenceStatus,
                complianceStatus,
                softwareVersion,
                physicalVersion,
                "The 0.4.5 renderer and ZPL are preserved through a compatibility adapter. 0.4.5 fidelity confirmation remains separate from the last completed physical validation.");
            provenance.EvidenceRecords.Add(new ProvenanceEvidence
            {
                Authority = authority,
                EvidenceType = evidenceType,
                Description = evidenceDescription,
            });
            // A separate physical-reference record is added only when the visual status is a
            // physical reference and the main evidence is not already one, so no profile gets two
            // such records. Carton/pallet ends with one record; the official-requirement and
            // legacy-compatibility profiles end with two.
            if (visualReferenceStatus == VisualReferenceStatus.PELDELINPrintPhysicalReference &&
                evidenceType != EvidenceType.PhysicalReference)
            {
                provenance.EvidenceRecords.Add(new ProvenanceEvidence
                {
                    Authority = "PELDELINPrint physical label supplied by the user",
                    EvidenceType = EvidenceType.PhysicalReference,
                    Description = "Visual composition reference only; not buyer compliance authority.",
                });
            }

            return new TemplateProfile
            {
                Id = id,
                DisplayName = displayName,
                TemplateId = templateId,
                RendererId = rendererId,
                RendererVersion = "1",
                ValidationPolicy = policy,
                Provenance = provenance,
                ProductionAvailability = ProductionAvailabilityStatus.LegacyProductionAvailable,
            };
        }

        /// <summary>
        /// Shared builder for every buyer profile except the deferred ones. The notes text is used
        /// three times: as evidence description, as provenance notes, and as the first evidence
        /// record's description.
        /// </summary>
        private static BuyerProfile Buyer(
            string id,
            string displayName,
            string customerKey,
            string templateProfileId,
            string rendererId,
            string defaultTemplateId,
            ProductionAvailabilityStatus availability,
            string authority,
            EvidenceType evidenceType,
            SpecificationStatus specStatus,
            VisualReferenceStatus visualStatus,
            ComplianceAuthorityStatus complianceStatus,
            ValidationPolicy policy,
            string notes)
        {
            // Only ProductionAvailableWithStandardsNote buyers get the pointer text as their
            // physically validated version; LegacyProductionAvailable buyers get an empty string.
            // HarmonizedBuyer overwrites both validated versions afterwards.
            TemplateProvenance provenance = Provenance(
                id,
                displayName,
                rendererId,
                authority,
                null,
                evidenceType,
                notes,
                specStatus,
                visualStatus,
                complianceStatus,
                "0.5.1.0",
                availability == ProductionAvailabilityStatus.ProductionAvailableWithStandardsNote
                    ? "See resolved legacy template profile"
                    : string.Empty,
                notes);
            provenance.EvidenceRecords.Add(new ProvenanceEvidence
            {
                Authority = authority,
                EvidenceType = evidenceType,
                Description = notes,
            });
            // Unlike LegacyTemplateProfile, this adds the physical-reference record whenever the
            // visual status is a physical reference, without checking the evidence type. Among the
            // buyers built here, only the two reference-based retail buyers meet that condition.
            if (visualStatus == VisualReferenceStatus.PELDELINPrintPhysicalReference)
            {
                provenance.EvidenceRecords.Add(new ProvenanceEvidence
                {
                    Authority = "PELDELINPrint physical label supplied by the user",
                    EvidenceType = EvidenceType.PhysicalReference,
                    Description = "Visual fidelity evidence only; retailer mandate not established.",
                });
            }

            // Every profile from this builder defaults to the packaging-date application
            // identifier, leaves template selection unlocked and allows supervisor override.
            // DeferredBuyer does not use this builder and turns the override off.
            return new BuyerProfile
            {
                Id = id,
                DisplayName = displayName,
                CustomerKey = customerKey,
                TemplateProfileId = templateProfileId,
                RendererId = rendererId,
                ValidationPolicy = policy,
                Defaults = new BuyerProfileDefaults
                {
                    DefaultTemplateId = defaultTemplateId,
                    DefaultDateApplicationIdentifier = Gs1DateApplicationIdentifier.PackagingDate13,
                },
                Provenance = provenance,
                LockTemplateSelection = false,
                AllowSupervisorOverride = true,
                ProductionAvailability = availability,
            };
        }

        /// <summary>
        /// Every harmonized buyer shares one template profile ID, one renderer ID and one default
        /// template ID. They differ only in ID, names, customer key and evidence source.
        /// </summary>
        private static BuyerProfile HarmonizedBuyer(string id, string displayName, string customerKey, EvidenceType evidenceType, string evidenceDescription)
        {
            // The policy ID is built from the buyer ID, so "buyer_x_harmonized" gives
            // "buyer_policy_buyer_x_harmonized".
            ValidationPolicy policy = HarmonizedPolicy("buyer_policy_" + id);
            string notes = evidenceDescription +
                "; profile shares the canonical PELDELIN Harmonized 2024 U.S. renderer. No buyer-specific coordinates are stored. " +
                "QR is absent from/forbidden by the canonical renderer; this does not assert a separate buyer prohibition. " +
                "Voice Pick calculation verified against the published PELDELIN method and official control vector. " +
                "The PELDELIN Harmonized sample artwork contains an apparent GTIN check-digit inconsistency; external confirmation is pending.";
            // The authority joins a fixed prefix to the evidence description with " + ". Because
            // availability is ProductionAvailableWithStandardsNote, Buyer fills in the pointer
            // text for the physical version, which is replaced just below.
            BuyerProfile profile = Buyer(
                id,
                displayName,
                customerKey,
                "template_peldelin_harmonized_2024_us",
                "peldelin_harmonized_2024_us",
                "peldelin_harmonized_2024_us",
                ProductionAvailabilityStatus.ProductionAvailableWithStandardsNote,
                "Produce Traceability Initiative + " + evidenceDescription,
                evidenceType,
                SpecificationStatus.BuyerSupportedHarmonized,
                VisualReferenceStatus.OfficialArtwork,
                ComplianceAuthorityStatus.BuyerSupportedHarmonized,
                policy,
                notes);
            // These assignments replace the values Buyer set, so harmonized buyers report the same
            // validated versions as the Harmonized template profile.
            profile.Provenance.LastSoftwareValidatedVersion = "0.6.2.0";
            profile.Provenance.LastPhysicallyValidatedVersion = "0.5.1.2 core physical matrix 3/3 retained; verifier Recommended/NotTested";
            return profile;
        }

        /// <summary>
        /// Builds a metadata-only buyer: null renderer, default-constructed defaults, supervisor
        /// override off, and DeferredMetadataOnly availability. That availability makes
        /// ResolveRenderer return before it touches the template catalog.
        /// </summary>
        private static BuyerProfile DeferredBuyer(string id, string displayName, string customerKey, string reason)
        {
            // Only Id and Notes are set. Every requirement level and collection keeps whatever
            // ValidationPolicy gives it by default.
            var policy = new ValidationPolicy
            {
                Id = "buyer_policy_" + id,
                Notes = "Requirements intentionally remain unspecified.",
            };
            // Passing an empty renderer ID makes Provenance leave RendererVersion empty too.
            TemplateProvenance provenance = Provenance(
                id,
                displayName,
                string.Empty,
                "No current detailed buyer authority established",
                null,
                EvidenceType.Unverified,
                reason,
                SpecificationStatus.DeferredPendingSpecification,
                VisualReferenceStatus.None,
                ComplianceAuthorityStatus.DeferredPendingSpecification,
                "0.5.1.0",
                string.Empty,
                reason);
            provenance.EvidenceRecords.Add(new ProvenanceEvidence
            {
                Authority = "Unverified",
                EvidenceType = EvidenceType.Unverified,
                Description = reason,
            });
            // TemplateProfileId still names the Harmonized profile, because ResolveRenderer
            // resolves the template profile before its deferred check. An unknown ID here would
            // throw instead of returning the metadata-only message.
            return new BuyerProfile
            {
                Id = id,
                DisplayName = displayName,
                CustomerKey = customerKey,
                TemplateProfileId = "template_peldelin_harmonized_2024_us",
                RendererId = null,
                ValidationPolicy = policy,
                Defaults = new BuyerProfileDefaults(),
                Provenance = provenance,
                LockTemplateSelection = false,
                AllowSupervisorOverride = false,
                ProductionAvailability = ProductionAvailabilityStatus.DeferredMetadataOnly,
            };
        }

        /// <summary>
        /// Policy for the five reference template profiles and the two reference-based retail
        /// buyers. Only the QR level varies between callers.
        /// </summary>
        private static ValidationPolicy LegacyPolicy(string id, RequirementLevel qrRequirement)
        {
            // The nested collection initializers call Add on the collections that the new
            // ValidationPolicy already holds. This relies on ValidationPolicy creating those
            // collections itself, since adding to a null collection throws.
            return new ValidationPolicy
            {
                Id = id,
                UpcRequirement = RequirementLevel.Optional,
                PluRequirement = RequirementLevel.Optional,
                QrRequirement = qrRequirement,
                SsccRequirement = RequirementLevel.Unspecified,
                VoicePickRequirement = RequirementLevel.Optional,
                StructuredOriginRequirement = RequirementLevel.Optional,
                MinimumEvidenceStatusToCallOfficial = ComplianceAuthorityStatus.LegacyUnverified,
                Notes = "Compatibility policy only. It does not broaden or block the existing 0.4.5 print workflow.",
                RequiredDataFields =
                {
                    RequiredDataField.CaseGtin14,
                    RequiredDataField.Lot,
                    RequiredDataField.Date,
                },
                AllowedDateApplicationIdentifiers =
                {
                    Gs1DateApplicationIdentifier.PackagingDate13,
                },
            };
        }

        /// <summary>
        /// Stricter than LegacyPolicy: QR is Forbidden, Voice Pick and structured origin are
        /// Required, eight data fields are required, and two date identifiers are allowed.
        /// </summary>
        private static ValidationPolicy BasicPolicy(string id)
        {
            var policy = new ValidationPolicy
            {
                Id = id,
                UpcRequirement = RequirementLevel.Optional,
                PluRequirement = RequirementLevel.Optional,
                QrRequirement = RequirementLevel.Forbidden,
                SsccRequirement = RequirementLevel.Unspecified,
                VoicePickRequirement = RequirementLevel.Required,
                StructuredOriginRequirement = RequirementLevel.Required,
                MinimumEvidenceStatusToCallOfficial = ComplianceAuthorityStatus.OfficialCurrent,
                Notes = "PELDELIN Basic Case Label: GS1 case data, commodity/variety, size/packaging, structured origin, Responsible Party, date, Voice Pick, and exactly one applicable lower identifier (PLU for bulk OR UPC-A for prepack). Grade is optional when required. QR and simultaneous UPC+PLU output are not established by the source.",
            };
            // The eight required fields are added in this fixed order to the collection the policy
            // already holds.
            foreach (RequiredDataField field in new[]
            {
                RequiredDataField.CaseGtin14,
                RequiredDataField.Lot,
                RequiredDataField.Date,
                RequiredDataField.Commodity,
                RequiredDataField.PackDescription,
                RequiredDataField.Origin,
                RequiredDataField.ResponsibleParty,
                RequiredDataField.VoicePick,
            })
            {
                policy.RequiredDataFields.Add(field);
            }

            // Allows both the packaging-date and best-before-date identifiers, whereas
            // LegacyPolicy allows only the packaging date.
            policy.AllowedDateApplicationIdentifiers.Add(Gs1DateApplicationIdentifier.PackagingDate13);
            policy.AllowedDateApplicationIdentifiers.Add(Gs1DateApplicationIdentifier.BestBeforeDate15);
            return policy;
        }

        /// <summary>
        /// The Harmonized rules come from PeldelinHarmonized2024UsStandards. The template profile
        /// and each harmonized buyer call it with their own policy ID.
        /// </summary>
        private static ValidationPolicy HarmonizedPolicy(string id)
        {
            return PeldelinHarmonized2024UsStandards.CreateValidationPolicy(id);
        }

        /// <summary>
        /// Fills only the summary provenance fields; each caller adds its evidence records
        /// afterwards.
        /// </summary>
        private static TemplateProvenance Provenance(
            string id,
            string displayName,
            string rendererId,
            string authority,
            DateTime? sourceDate,
            EvidenceType evidenceType,
            string evidenceDescription,
            SpecificationStatus specStatus,
            VisualReferenceStatus visualStatus,
            ComplianceAuthorityStatus complianceStatus,
            string softwareVersion,
            string physicalVersion,
            string notes)
        {
            // RendererVersion is "1" for any non-blank renderer ID and empty otherwise. Deferred
            // buyers, which pass an empty renderer ID, therefore get an empty version.
            return new TemplateProvenance
            {
                Id = id,
                DisplayName = displayName,
                RendererId = rendererId,
                RendererVersion = string.IsNullOrWhiteSpace(rendererId) ? string.Empty : "1",
                Authority = authority,
                SourceDate = sourceDate,
                EvidenceType = evidenceType,
                EvidenceDescription = evidenceDescription,
                SpecStatus = specStatus,
                VisualReferenceStatus = visualStatus,
                ComplianceAuthorityStatus = complianceStatus,
                LastSoftwareValidatedVersion = softwareVersion,
                LastPhysicallyValidatedVersion = physicalVersion,
                Notes = notes,
            };
        }
    }
}
