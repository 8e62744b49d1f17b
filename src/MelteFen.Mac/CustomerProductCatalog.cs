/*
 * Seeds a customer workspace with the products and packs read from a catalog file, at most once,
 * guarded by a repository setting.
 */
using MelteFen.Domain;
using MelteFen.Licensing;

namespace MelteFen.Mac;

public sealed partial record CustomerProductCatalog
{
    /// <summary>Loads the starter catalog once into a fresh customer workspace (MacCustomer.Catalog = pending); otherwise does nothing.</summary>
    public static void Apply(DevelopmentWorkspace workspace, string? catalogPath, Entitlement entitlement)
    {
        // Runs only while the setting is exactly "pending"; a missing setting reads as "" and is
        // skipped.
        if (catalogPath is null || workspace.Repository.GetSetting("MacCustomer.Catalog", "") != "pending") return;
        // Relies on the workspace already holding a customer license.
        var catalog = Read(catalogPath, entitlement.CustomerId, workspace.CustomerLicense!.ServiceAuthority, entitlement.Companies);
        Dictionary<long, long> saved = [];
        foreach (Product product in catalog.Products)
        {
            // File ids are not kept. Each product is saved as new with Id 0, and the id the
            // repository returns is recorded against its file id.
            long key = product.Id;
            product.Id = 0;
            saved[key] = workspace.Repository.SaveProduct(product);
        }
        foreach (ProductConfiguration pack in catalog.Packs)
        {
            pack.Id = 0;
            // Packs point at the new product ids; a pack whose product is not in the file throws
            // KeyNotFoundException.
            pack.ProductId = saved[pack.ProductId];
            workspace.Repository.SaveProductConfiguration(pack);
        }
        // The setting is set to applied only after every save, so a failure partway leaves it
        // pending.
        workspace.Repository.SetSetting("MacCustomer.Catalog", "applied");
    }
}
