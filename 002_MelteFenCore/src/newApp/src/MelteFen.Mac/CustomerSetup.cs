using System.Text.Json;
using MelteFen.Licensing;

namespace MelteFen.Mac;

public sealed record CustomerSetupDocument(int Format, SignedOfflineLicense License, JsonElement? Catalog);
public sealed record CustomerProviderTrust(int Format, string Issuer, Dictionary<string, string> PublicKeys)
{
    public void Validate()
    {
        if (Format != 1) throw new InvalidDataException("Unsupported provider trust format.");
        OfflineLicenses.ValidateConfiguration(new ClientConfiguration("", Issuer, PublicKeys, false, "Offline", Guid.Empty.ToString(), null));
    }
}
public sealed record ReviewedCustomerSetup(CustomerSetupDocument Document, ClientConfiguration Configuration, OfflineLicense License, int Products, int Packs)
{
    public override string ToString() => License.CustomerName;
}
