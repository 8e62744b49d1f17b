namespace MelteFen.Licensing;


/// <summary>The customer app uses only this boundary; it never receives vendor code or keys.</summary>
public sealed record CustomerLicenseStatus(bool Allowed, string Message, Entitlement Entitlement);
