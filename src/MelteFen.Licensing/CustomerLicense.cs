namespace MelteFen.Licensing;

/// <summary>What a customer copy trusts: the offline signed license, or the online service.</summary>
public sealed record ClientConfiguration(
    string ServiceUrl,
    string Issuer,
    IReadOnlyDictionary<string, string> PublicKeys,
    bool LocalTesting,
    string Mode,
    string CustomerId,
    SignedOfflineLicense? BundledLicense);

/// <summary>Protected anti-rollback and trusted-clock state; null from Load when nothing is stored yet.</summary>
public interface ILicenseClientStore
{
    LicenseClientState? Load();
    void Save(LicenseClientState state);
}

/// <summary>A license refusal whose message is shown to the user.</summary>
public sealed class LicenseAccessException(string message) : Exception(message);

/// <summary>The customer app uses only this boundary; it never receives vendor code or keys.</summary>
public sealed record CustomerLicenseStatus(bool Allowed, string Message, Entitlement Entitlement);
