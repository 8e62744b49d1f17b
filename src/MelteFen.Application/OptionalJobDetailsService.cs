/*
 * Builds the optional job details printed on one label from a print request, choosing for each
 * field between the job's own value and the pack default, and calculating the pack week. A
 * snapshot already stored on the request is returned unchanged instead of being recomputed. Only
 * the retailer templates get customer, reference and week; every template gets the facility
 * location. Each value is paired with a source tag that FriendlySource turns into operator text.
 */
using System.Globalization;
using MelteFen.Domain;

namespace MelteFen.Application;

/// <summary>Resolves the optional job details of one label: a filled job field overrides the pack default for that job only.</summary>
public sealed class OptionalJobDetailsService
{
    // Templates that print customer/destination, customer reference and "WK:" after the origin.
    private static readonly HashSet<string> RetailerTemplates = new(StringComparer.OrdinalIgnoreCase)
    {
        SystemTemplateIds.CartonPallet, SystemTemplateIds.WalmartPeldelin, SystemTemplateIds.SamsClubPeldelin,
        SystemTemplateIds.SamsClub2023, SystemTemplateIds.SamsClubPeldelinV2
    };

    public OptionalJobDetailsSnapshot Resolve(PrintRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        // Returning the stored snapshot means a later change to the pack cannot alter the details
        // recorded for this job.
        if (request.HistoricalOptionalJobDetails is not null) return request.HistoricalOptionalJobDetails;
        // The pack may be null; each Pick then sees a null default, so only a job override can
        // fill the field.
        var pack = request.ProductConfiguration;
        var result = new OptionalJobDetailsSnapshot();
        (result.FacilityLocation, result.FacilityLocationSource) = Pick(request.FacilityLocationOverride, pack?.LocationText);
        // For any template outside RetailerTemplates, customer, reference and week keep the
        // snapshot's initial values.
        if (UsesPackWeek(request.TemplateId))
        {
            (result.CustomerDestination, result.CustomerDestinationSource) = Pick(request.CustomerDestinationOverride, pack?.Customer);
            (result.AdditionalCustomerReference, result.AdditionalCustomerReferenceSource) = Pick(request.AdditionalCustomerReferenceOverride, pack?.AdditionalCustomerData);
            // ISO 8601 week of the pack date, with no year: a Monday 30 December that starts ISO
            // week 1 gives "1".
            result.PackWeek = CalculatePackWeek(request.PackDate);
            result.PackWeekSource = OptionalJobDetailSources.Calculated;
        }
        return result;
    }

    /// <summary>
    /// Case-insensitive id match; a null id means no retailer fields.
    /// </summary>
    public static bool UsesPackWeek(string? templateId) => templateId is not null && RetailerTemplates.Contains(templateId);

    public static string CalculatePackWeek(DateTime packDate) => ISOWeek.GetWeekOfYear(packDate).ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Unknown tags are shown as they are, and null becomes empty.
    /// </summary>
    public static string FriendlySource(string? source) => source switch
    {
        OptionalJobDetailSources.JobOverride => "Job override",
        OptionalJobDetailSources.PackDefault => "Pack default",
        OptionalJobDetailSources.Calculated => "Calculated",
        _ => source ?? string.Empty
    };

    /// <summary>
    /// Whitespace-only counts as empty, so "  " in a job field does not hide the pack default. The
    /// chosen text is trimmed and paired with its source, and both are null when neither side has
    /// text.
    /// </summary>
    private static (string?, string?) Pick(string? jobOverride, string? packDefault)
    {
        if (!string.IsNullOrWhiteSpace(jobOverride)) return (jobOverride.Trim(), OptionalJobDetailSources.JobOverride);
        if (!string.IsNullOrWhiteSpace(packDefault)) return (packDefault.Trim(), OptionalJobDetailSources.PackDefault);
        return (null, null);
    }
}
