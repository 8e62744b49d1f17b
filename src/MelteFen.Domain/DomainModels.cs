/*
 * Holds the domain records for products and their pack configurations, printers, print delivery
 * types and output formats. Most members are plain settable properties. The logic sits in a few
 * computed values: lifecycle labels, display names, the origin view, and the pack text from
 * PackClaimResolver. Delivery-type strings are always normalized to one of four constants.
 * OutputFormats reads a stored print job and decides which format it holds.
 */
using MelteFen.Domain;

namespace MelteFen.Domain;

public static class PackClaimResolver
{
    /// <summary>
    /// Builds the pack text shown for a configuration by adding the organic designation after the
    /// pack size, unless the pack already mentions it. For example, "40 lb" with "Organic" gives
    /// "40 lb Organic", and "Organic 40 lb" with "organic" stays "Organic 40 lb". Null inputs count
    /// as empty, so two nulls give "".
    /// </summary>
    public static string Resolve(string? packSize, string? organicDesignation)
    {
        var pack = (packSize ?? string.Empty).Trim();
        var organic = (organicDesignation ?? string.Empty).Trim();
        // The case-insensitive containment check stops the designation from being repeated when
        // the pack size already includes it.
        if (string.IsNullOrWhiteSpace(organic) || pack.Contains(organic, StringComparison.OrdinalIgnoreCase)) return pack;
        // Trim drops the leading space when the pack is empty, so null pack with "Organic" gives
        // "Organic".
        return (pack + " " + organic).Trim();
    }
}

public sealed class Product
{
    public long Id { get; set; }
    public string? LicensedCompanyId { get; set; }
    public string? LicensedCompanyName { get; set; }
    public bool LicensedCompanyActive { get; set; }
    public bool LicensedCompanySlotReleased { get; set; }
    public string Name { get; set; } = null!;
    public string? Commodity { get; set; }
    public string? Variety { get; set; }
    public string? Brand { get; set; }
    public bool Active { get; set; } = true;
    /// <summary>
    /// The list is get-only, so callers add to or remove from this instance instead of replacing
    /// it.
    /// </summary>
    public IList<ProductConfiguration> Configurations { get; } = new List<ProductConfiguration>();
    public string LifecycleStatus => Active ? "Active" : "Inactive";
    public override string ToString() => Name ?? string.Empty;
}

public sealed class ProductConfiguration
{
    /// <summary>Returns a copy that uses the given UPC as the case identifier.</summary>
    internal ProductConfiguration WithJobUpc(string upc)
    {
        // Shallow clone. Only Upc and the identifier mode are reassigned on the copy, so the
        // source configuration keeps its own values.
        var copy = (ProductConfiguration)MemberwiseClone();
        copy.Upc = upc;
        copy.BasicCaseIdentifierMode = BasicCaseIdentifierMode.Upc;
        return copy;
    }

    public long Id { get; set; }
    public long ProductId { get; set; }
    public string? LicensedCompanyId { get; set; }
    public string? LicensedCompanyName { get; set; }
    public bool LicensedCompanyActive { get; set; }
    public bool LicensedCompanySlotReleased { get; set; }
    public string ProductName { get; set; } = null!;
    public string? Commodity { get; set; }
    public string? Variety { get; set; }
    public string? Brand { get; set; }
    public string PackSize { get; set; } = null!;
    public string? Gtin { get; set; }
    public string CountryOfOrigin { get; set; } = null!;
    public string? DefaultOriginSubdivisionCode { get; set; }
    public string? GrowerPacker { get; set; }
    public string? VoicePickCode { get; set; }
    public string? OrganicDesignation { get; set; }
    public string? Grade { get; set; }

    public BasicCaseIdentifierMode BasicCaseIdentifierMode { get; set; }
    public string? CompanyName { get; set; }
    public string? LocationText { get; set; }
    public string? Customer { get; set; }
    public string? FirstSourceText { get; set; }
    public string? Upc { get; set; }
    public string? Plu { get; set; }
    public string? PackWeek { get; set; }
    public string? TwoDimensionalCodeType { get; set; }
    public string? TwoDimensionalCodeData { get; set; }
    public string? AdditionalCustomerData { get; set; }
    public string? DefaultTemplateId { get; set; }
    public bool Active { get; set; } = true;
    public bool ParentProductActive { get; set; } = true;
    /// <summary>
    /// The configuration's own flag is checked first. Active=false gives "Inactive" whatever the
    /// parent says, and Active=true with ParentProductActive=false gives "Inactive (product)".
    /// </summary>
    public string LifecycleStatus => !Active ? "Inactive" : (!ParentProductActive ? "Inactive (product)" : "Active");
    /// <summary>
    /// The getter builds a new object on every read, so changing the returned instance does not
    /// persist. FreeText just mirrors CountryOfOrigin. The setter stores only the country and
    /// subdivision codes, and a null value sets both to empty strings.
    /// </summary>
    public StructuredOrigin DefaultOrigin { get => new() { CountryCode = CountryOfOrigin, SubdivisionCode = DefaultOriginSubdivisionCode, FreeText = CountryOfOrigin }; set { CountryOfOrigin = value == null ? string.Empty : value.CountryCode; DefaultOriginSubdivisionCode = value == null ? string.Empty : value.SubdivisionCode; } }
    /// <summary>
    /// Null parts become empty, so a missing pack size still yields "Name - ".
    /// </summary>
    public string DisplayName => (ProductName ?? string.Empty) + " - " + (PackSize ?? string.Empty);
    public string PackDisplayName => PackClaimResolver.Resolve(PackSize, OrganicDesignation);
    public override string ToString() => DisplayName;
}

public sealed class PrinterConfiguration
{
    public long Id { get; set; }
    public string FriendlyName { get; set; } = null!;
    public string WindowsPrinterName { get; set; } = null!;
    /// <summary>
    /// Unset printers default to raw ZPL through a Windows queue.
    /// </summary>
    public string PrinterType { get; set; } = PrinterDeliveryTypes.DirectZplWindowsQueue;
    /// <summary>
    /// These defaults describe a 203 dpi, 4 by 2 inch label, with 9100 as the network port.
    /// </summary>
    public int Dpi { get; set; } = 203;
    public decimal LabelWidthInches { get; set; } = 4m;
    public decimal LabelHeightInches { get; set; } = 2m;
    public bool Active { get; set; } = true;
    public bool IsDefault { get; set; }
    public string? IpAddress { get; set; }
    public int Port { get; set; } = 9100;
    /// <summary>
    /// Falls back to the queue name when FriendlyName is null.
    /// </summary>
    public override string ToString() => FriendlyName ?? WindowsPrinterName ?? string.Empty;
}

/// <summary>Concrete label-print delivery methods. Workflow remains separate from credentials and certification.</summary>
public static class PrinterDeliveryTypes
{
    public const string DirectZplWindowsQueue = "DirectZplWindowsQueue";
    public const string WindowsGraphical = "WindowsGraphical";
    public const string DirectZplNetwork = "DirectZplNetwork";
    public const string RemoteRelay = "RemoteRelay";

    /// <summary>
    /// Matches case-insensitively against three of the types. Anything else, including null, empty
    /// or unknown text, becomes DirectZplWindowsQueue. For example, "remoterelay" becomes
    /// RemoteRelay and "Zebra" becomes DirectZplWindowsQueue.
    /// </summary>
    public static string Normalize(string? value) => string.Equals(value, WindowsGraphical, StringComparison.OrdinalIgnoreCase) ? WindowsGraphical : string.Equals(value, DirectZplNetwork, StringComparison.OrdinalIgnoreCase) ? DirectZplNetwork : string.Equals(value, RemoteRelay, StringComparison.OrdinalIgnoreCase) ? RemoteRelay : DirectZplWindowsQueue;
    /// <summary>
    /// Normalizes first, so unknown values show the Windows-queue label.
    /// </summary>
    public static string Display(string? value) => Normalize(value) switch { WindowsGraphical => "Windows / PDF Printing", DirectZplNetwork => "Direct ZPL — Network", RemoteRelay => "Remote ZPL Relay", _ => "Direct ZPL — Windows Queue" };
}

public static class OutputFormats
{
    public const string Zpl = "ZPL";
    public const string Pdf = "PDF";
    public const string LegacyZpl = "Legacy ZPL";
    public const string Unknown = "Unknown";

    /// <summary>
    /// Prefers the recorded format snapshot. A job without a recognized snapshot but with a
    /// non-blank ZPL payload is classed as LegacyZpl, and everything else, including null, is
    /// Unknown.
    /// </summary>
    public static string Resolve(PrintJob job)
    {
        if (job == null) return Unknown;
        if (string.Equals(job.OutputFormatSnapshot, Zpl, StringComparison.OrdinalIgnoreCase)) return Zpl;
        if (string.Equals(job.OutputFormatSnapshot, Pdf, StringComparison.OrdinalIgnoreCase)) return Pdf;
        if (!string.IsNullOrWhiteSpace(job.ZplPayload)) return LegacyZpl;
        return Unknown;
    }
}
