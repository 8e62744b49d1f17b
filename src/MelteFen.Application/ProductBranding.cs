namespace MelteFen.Application;

/// <summary>Governed product-identity text and asset metadata shared by the app.</summary>
public static class ProductBranding
{
    /// <summary>The exact product name shown in product copy.</summary>
    public const string ProductName = "PELDELIN Tag Print";

    /// <summary>The exact display version shown in product copy.</summary>
    public const string DisplayVersion = "1.4.0";

    /// <summary>The exact company name shown in product copy.</summary>
    public const string CompanyName = "Northwind Harvest LLC";

    /// <summary>The complete visible copyright line.</summary>
    public const string CopyrightLine = "Copyright © 2026 Northwind Harvest LLC. All rights reserved.";

    /// <summary>The plain-text public website displayed to users.</summary>
    public const string WebsiteDisplay = "northwind-harvest.example";

    /// <summary>The exact public website URL used as a link target.</summary>
    public const string WebsiteUrl = "https://northwind-harvest.example";

    /// <summary>The plain-text support address displayed to users.</summary>
    public const string SupportEmail = "contact@northwind-harvest.example";

    /// <summary>The exact support mailto target.</summary>
    public const string SupportEmailUrl = "mailto:" + SupportEmail;

    /// <summary>The complete proprietary notice.</summary>
    public const string ProprietaryNotice = "PELDELIN Tag Print is proprietary software of Northwind Harvest LLC.\r\n\r\nUnauthorized copying, modification, distribution, sublicensing, or use except as authorized by Northwind Harvest LLC is prohibited.";

    /// <summary>
    /// Logical embedded-resource name before each shell composes the local MelteFen namespace.
    /// </summary>
    public const string LogoResourceName = "MelteFen.Resources.TELNENEX.png";
}
