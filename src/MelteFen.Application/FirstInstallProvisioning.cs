/*
 * A plain result object holding counts, the database path and the licensed company identity that a
 * first-install provisioning run reports back.
 */
namespace MelteFen.Application;

public sealed class FirstInstallProvisioningResult
{
    public string DatabasePath { get; set; }
    public int ProductsInserted { get; set; }
    public int PacksInserted { get; set; }
    public int InactiveProducts { get; set; }
    public int InactivePacks { get; set; }
    public int SourceRowsAccountedFor { get; set; }
    public string LicensedCompanyId { get; set; }
    public string LicensedCompanyName { get; set; }
}
