/*
 * Decides the 2D code payload a label gets and recognizes known demo configurations.
 * AuthorityForTemplate gives four template ids the administrator-defined authority. For every
 * other template, or a type that normalizes to blank, Resolve returns empty type and data.
 * Otherwise Resolve either generates a GS1 Digital Link QR payload or passes a Custom QR payload
 * through. DemoDataPolicy compares product name, marker text and code data with fixed demo values.
 */
using System;

namespace MelteFen.Application;

public sealed class TwoDimensionalPayloadResolution
{
    public TwoDimensionalPayloadAuthority Authority { get; set; }
    public string Type { get; set; }
    public string Data { get; set; }
}

public static class DemoDataPolicy
{
    public const string KnownDemoProductName = "DEMO Seedless Watermelon";
    public const string KnownDemoMarker = "DEMO VALIDATION DATA";
    public const string KnownDemoPlu = "DEMO-PLU";

    /// <summary>
    /// True when the product name matches ignoring case, or when additional customer data equals
    /// the marker and the trimmed code data starts with "DEMO"; a null configuration is never demo.
    /// </summary>
    public static bool IsKnownDemoConfiguration(MelteFen.Domain.ProductConfiguration configuration)
    {
        if (configuration == null)
            return false;

        bool knownProduct = string.Equals(
            configuration.ProductName,
            KnownDemoProductName,
            StringComparison.OrdinalIgnoreCase);

        bool knownDemoMarkerData =
            string.Equals(
                configuration.AdditionalCustomerData,
                KnownDemoMarker,
                StringComparison.OrdinalIgnoreCase) &&
            !string.IsNullOrWhiteSpace(configuration.TwoDimensionalCodeData) &&
            configuration.TwoDimensionalCodeData.Trim().StartsWith(
                "DEMO",
                StringComparison.OrdinalIgnoreCase);

        return knownProduct || knownDemoMarkerData;
    }

    public static bool AllowsDevelopmentPlu(MelteFen.Domain.ProductConfiguration configuration)
    {
        // Both conditions are needed: a demo configuration alone does not allow the development
        // PLU, and neither does the PLU alone.
        return IsKnownDemoConfiguration(configuration) &&
               string.Equals(
                   configuration.Plu,
                   KnownDemoPlu,
                   StringComparison.OrdinalIgnoreCase);
    }
}

public static class TwoDimensionalCodePolicy
{
    public static TwoDimensionalPayloadAuthority AuthorityForTemplate(string templateId)
    {
        // These four ids are compared ignoring case; any other id, including null, has no
        // authoritative payload rule.
        if (string.Equals(templateId, "carton_pallet", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(templateId, "walmart_peldelin", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(templateId, "sams_club_peldelin", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(templateId, "sams_club_peldelin_v2", StringComparison.OrdinalIgnoreCase))
        {
            return TwoDimensionalPayloadAuthority.AdministratorDefinedLegacyExtension;
        }

        return TwoDimensionalPayloadAuthority.NoAuthoritativePayloadRule;
    }

    public static TwoDimensionalPayloadResolution Resolve(
        string templateId,
        string configuredType,
        string configuredData)
    {
        // For callers without job data, this passes a null GTIN and lot and DateTime.MinValue
        // through to the full overload.
        return Resolve(templateId, configuredType, configuredData, null, null, DateTime.MinValue);
    }

    public static TwoDimensionalPayloadResolution Resolve(
        string templateId,
        string configuredType,
        string configuredData,
        string gtin,
        string lot,
        DateTime packDate)
    {
        TwoDimensionalPayloadAuthority authority = AuthorityForTemplate(templateId);
        string normalizedType = TwoDimensionalCodeTypes.Normalize(configuredType);
        // The empty result keeps the computed authority, so callers can tell an unsupported
        // template from a blank type.
        if (authority != TwoDimensionalPayloadAuthority.AdministratorDefinedLegacyExtension ||
            string.IsNullOrWhiteSpace(normalizedType))
        {
            return new TwoDimensionalPayloadResolution
            {
                Authority = authority,
                Type = string.Empty,
                Data = string.Empty
            };
        }

        // The generated case reports its own authority, forces the type to QR and ignores
        // configuredData.
        if (normalizedType == "GS1DigitalLink")
        {
            return new TwoDimensionalPayloadResolution
            {
                Authority = TwoDimensionalPayloadAuthority.GeneratedGs1DigitalLink,
                Type = "QR",
                Data = new Gs1DigitalLinkService().Generate(gtin, lot, packDate)
            };
        }

        // Any other normalized type throws instead of silently producing no code.
        if (normalizedType != "CustomQr")
            throw new InvalidOperationException("Select None, GS1 Digital Link, or Custom QR.");

        if (string.IsNullOrWhiteSpace(configuredData))
            throw new InvalidOperationException("Custom QR requires a manual URL or payload.");

        // The configured payload is passed through untrimmed.
        return new TwoDimensionalPayloadResolution
        {
            Authority = authority,
            Type = "QR",
            Data = configuredData
        };
    }
}
