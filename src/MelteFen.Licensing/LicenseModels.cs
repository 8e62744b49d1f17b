/*
 * Declares immutable positional records for licensing data: an entitlement that lists granted
 * companies, a payload paired with a signature, and three request shapes that each carry an
 * installation id and a nonce.
 */
namespace MelteFen.Licensing;

public sealed record CompanyGrant(
    string Id,
    string Name,
    bool Active,
    bool Released);

/// <summary>
/// Companies is an array, so record equality compares it by reference, not element by element.
/// </summary>
public sealed record Entitlement(
    int Format,
    string Issuer,
    string KeyId,
    string CustomerId,
    string CustomerName,
    string InstallationId,
    long Sequence,
    string Nonce,
    string Status,
    int CompanyLimit,
    DateTimeOffset IssuedUtc,
    DateTimeOffset RecheckUtc,
    DateTimeOffset ValidUntilUtc,
    DateTimeOffset? LicenseExpiresUtc,
    CompanyGrant[] Companies);

public sealed record SignedEntitlement(
    string Payload,
    string Signature);

public sealed record ActivationRequest(
    string Code,
    string InstallationId,
    string DeviceSecret,
    string DeviceName,
    string Nonce);

public sealed record StatusRequest(
    string InstallationId,
    string DeviceSecret,
    string Nonce);

public sealed record RenewalRequest(
    string InstallationId,
    string Nonce);
