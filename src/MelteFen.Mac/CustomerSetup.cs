/*
 * Reads a provider trust file, which holds an issuer and public keys, and then customer setup
 * files whose signed offline license is verified against that trust. Each setup may carry a
 * starter catalog, which is checked against the verified license's customer, authority and granted
 * companies. CustomerSetupStore keeps reviewed setups in one folder per customer id. Each folder
 * is built under a temp name and moved into place, and listing re-reads and re-verifies every
 * stored setup. Callers load the trust first, then Read a file into a ReviewedCustomerSetup, and
 * then Import it once the user confirms.
 */
using System.Text.Json;
using MelteFen.Domain;
using MelteFen.Licensing;

namespace MelteFen.Mac;

public sealed record CustomerSetupDocument(int Format, SignedOfflineLicense License, JsonElement? Catalog);
public sealed record CustomerProviderTrust(int Format, string Issuer, Dictionary<string, string> PublicKeys)
{
    public void Validate()
    {
        if (Format != 1) throw new InvalidDataException("Unsupported provider trust format.");
        // License configuration validation is reused with a fixed customer id and no license, so
        // only the issuer and public keys are checked.
        OfflineLicenses.ValidateConfiguration(new ClientConfiguration("", Issuer, PublicKeys, false, "Offline", Guid.Empty.ToString(), null));
    }
}
public sealed record ReviewedCustomerSetup(CustomerSetupDocument Document, ClientConfiguration Configuration, OfflineLicense License, int Products, int Packs)
{
    /// <summary>
    /// List entries display as the licensed customer name.
    /// </summary>
    public override string ToString() => License.CustomerName;
}

/// <summary>Provider trust and provider-signed customer setup files (*.ptisetup) for the common customer app.</summary>
public static class CommonCustomerSetup
{
    public static CustomerProviderTrust ReadTrust(string path)
    {
        var trust = JsonSerializer.Deserialize<CustomerProviderTrust>(File.ReadAllText(path)) ?? throw new InvalidDataException("Missing provider trust.");
        trust.Validate();
        return trust;
    }

    public static ReviewedCustomerSetup Read(string path, CustomerProviderTrust trust)
    {
        var document = JsonSerializer.Deserialize<CustomerSetupDocument>(File.ReadAllText(path));
        // A null document also fails, since its Format compares as null, not 1.
        if (document?.Format != 1 || document.License?.Payload == null) throw new InvalidDataException("Unsupported customer setup file.");
        // The customer named by the license selects the configuration; Verify then proves the whole license.
        var claimed = JsonSerializer.Deserialize<OfflineLicense>(Convert.FromBase64String(document.License.Payload))?.CustomerId;
        // The claimed id comes from the payload before verification; when it is absent an empty id
        // is passed and Verify decides.
        var configuration = new ClientConfiguration("", trust.Issuer, trust.PublicKeys, false, "Offline", claimed ?? "", document.License);
        var license = OfflineLicenses.Verify(document.License, configuration);
        // The catalog is checked against the verified license's customer id and companies, not
        // against the claimed id.
        var catalog = document.Catalog is { } c ? CustomerProductCatalog.Check(c.Deserialize<CustomerProductCatalog>(), license.CustomerId,
            OfflineLicenses.Authority(configuration), license.Companies) : null;
        // With no catalog, both counts are 0.
        return new(document, configuration, license, catalog?.Products.Length ?? 0, catalog?.Packs.Length ?? 0);
    }

    public static string Workspace(string home, ClientConfiguration configuration)
        => Path.Combine(home, "Library/Application Support", "PELDELIN Tag Print Customer " + configuration.CustomerId);
}

/// <summary>Reviewed customer setups, one folder per customer; a customer's first setup is never replaced.</summary>
public sealed class CustomerSetupStore(string directory, CustomerProviderTrust trust)
{
    private const string SetupFile = "setup.ptisetup", CatalogFile = "customer-products.json";

    public ReviewedCustomerSetup Import(ReviewedCustomerSetup review, bool confirmed)
    {
        // Nothing is written until the caller confirms the reviewed customer name and company
        // allowance.
        if (!confirmed) throw new InvalidOperationException("Confirm the customer name and company allowance first.");
        string folder = Folder(review);
        // If the customer's folder exists, nothing is written and the incoming review is returned,
        // so the stored first setup stays unchanged.
        if (Directory.Exists(folder)) return review;
        // Files are written into a sibling temp folder and moved in whole; if the move throws, for
        // example because the folder appeared meanwhile, finally deletes the temp.
        string temp = folder + "." + Guid.NewGuid().ToString("N") + ".tmp";
        Directory.CreateDirectory(temp);
        try
        {
            // The full document, signed license included, is stored so List can verify it again
            // later.
            File.WriteAllText(Path.Combine(temp, SetupFile), JsonSerializer.Serialize(review.Document));
            if (review.Document.Catalog is { } catalog) File.WriteAllText(Path.Combine(temp, CatalogFile), catalog.GetRawText());
            Directory.Move(temp, folder);
        }
        finally { if (Directory.Exists(temp)) Directory.Delete(temp, true); }
        return review;
    }

    /// <summary>Stored setups that still verify against the provider trust.</summary>
    public ReviewedCustomerSetup[] List()
    {
        if (!Directory.Exists(directory)) return [];
        List<ReviewedCustomerSetup> rows = [];
        foreach (string folder in Directory.GetDirectories(directory))
        {
            // Any exception drops that folder from the list, including a bad payload or a failed
            // verification.
            try { rows.Add(CommonCustomerSetup.Read(Path.Combine(folder, SetupFile), trust)); }
            catch (Exception) { } // not offered: unreadable, or no longer signed by a trusted key
        }
        return [.. rows.OrderBy(r => r.License.CustomerName)];
    }

    /// <summary>
    /// The path is built only from whether the setup carries a catalog; the file's presence is not
    /// checked.
    /// </summary>
    public string? CatalogPath(ReviewedCustomerSetup setup) => setup.Document.Catalog is null ? null : Path.Combine(Folder(setup), CatalogFile);

    private string Folder(ReviewedCustomerSetup setup) => Path.Combine(directory, setup.License.CustomerId);
}

/// <summary>A provider's starter catalog for one customer: products, and packs naming their product by its Id in this file.</summary>
public sealed partial record CustomerProductCatalog(int Format, string CustomerId, string Authority, Product[] Products, ProductConfiguration[] Packs)
{
    public static CustomerProductCatalog Read(string path, string customerId, string authority, CompanyGrant[] companies)
        => Check(JsonSerializer.Deserialize<CustomerProductCatalog>(File.ReadAllText(path)), customerId, authority, companies);

    internal static CustomerProductCatalog Check(CustomerProductCatalog? catalog, string customerId, string authority, CompanyGrant[] companies)
    {
        // Rejects duplicate product ids and packs whose ProductId matches no product; for example,
        // products A and A give 1 distinct id for 2 entries.
        if (catalog?.Format != 1 || catalog.Products == null || catalog.Packs == null || catalog.Products.Any(p => p == null) ||
            catalog.Products.Select(p => p.Id).Distinct().Count() != catalog.Products.Length ||
            catalog.Packs.Any(k => k == null || !catalog.Products.Any(p => p.Id == k.ProductId)))
            throw new InvalidDataException("Invalid starter catalog.");
        // Both values must equal the license's exactly, using ordinal string comparison.
        if (catalog.CustomerId != customerId || catalog.Authority != authority)
            throw new InvalidDataException("This starter catalog is not for this customer.");
        // Every product's LicensedCompanyId must appear among the license's company grants.
        if (catalog.Products.Any(p => !companies.Any(c => c.Id == p.LicensedCompanyId)))
            throw new InvalidDataException("The starter catalog names a company that this license does not grant.");
        return catalog;
    }
}
