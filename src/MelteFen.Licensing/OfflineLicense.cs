/*
 * Signs and checks customer offline licenses. Sign serializes an OfflineLicense to JSON, signs a
 * fixed label followed by those bytes, and returns both as base64. Verify checks the client
 * configuration and input sizes, decodes and parses the payload, and matches issuer, customer and
 * key id. It then checks the signature over the same label-plus-payload bytes and finally applies
 * ValidatePolicy. An optional admin passcode travels inside the license as a PBKDF2 hash that
 * ValidatePolicy checks for shape.
 */
namespace MelteFen.Licensing;

using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;

public sealed record OfflineAdminCredential(string Algorithm, int Iterations, string Salt, string Hash)
{
    public static OfflineAdminCredential Create(string passcode)
    {
        if (passcode == null || passcode.Length < 10 || passcode.Length > 256)
            throw new ArgumentException("Use an admin passcode of 10–256 characters.");
        // A 32-byte random salt encodes to 44 base64 characters, the exact length Validate later
        // demands of both Salt and Hash.
        var raw = RandomNumberGenerator.GetBytes(32);
        return new("PBKDF2-SHA256", 600000, Convert.ToBase64String(raw), Convert.ToBase64String(Rfc2898DeriveBytes.Pbkdf2(passcode, raw, 600000, HashAlgorithmName.SHA256, 32)));
    }

    public void Validate()
    {
        // Lengths are checked before decoding, so oversized or truncated values are refused
        // without decoding them, and decoding must still yield exactly 32 bytes.
        if (Algorithm != "PBKDF2-SHA256" || Iterations != 600000 || Salt?.Length != 44 || Hash?.Length != 44 ||
            Convert.FromBase64String(Salt).Length != 32 || Convert.FromBase64String(Hash).Length != 32)
            throw new InvalidDataException("Invalid admin passcode protection.");
    }

    public bool Matches(string passcode)
    {
        // Validating first makes corrupt stored parameters throw instead of quietly failing the
        // comparison.
        Validate();
        // Uses the same 10–256 bounds as Create, so an out-of-range passcode returns false without
        // running 600000 iterations.
        if (passcode == null || passcode.Length is < 10 or > 256) return false;
        var actual = Rfc2898DeriveBytes.Pbkdf2(passcode, Convert.FromBase64String(Salt), Iterations, HashAlgorithmName.SHA256, 32);
        // The comparison time does not depend on where the bytes differ, and finally wipes the
        // derived hash even if decoding the stored one throws.
        try { return CryptographicOperations.FixedTimeEquals(actual, Convert.FromBase64String(Hash)); }
        finally { CryptographicOperations.ZeroMemory(actual); }
    }
}

public sealed record OfflineLicense(
    int Format,
    string Purpose,
    string Issuer,
    string KeyId,
    string CustomerId,
    string CustomerName,
    long Revision,
    int CompanyLimit,
    DateTimeOffset IssuedUtc,
    DateTimeOffset? ExpiresUtc,
    CompanyGrant[] Companies,
    string RecoveryAuthority = null,
    OfflineAdminCredential AdminCredential = null);

public sealed record SignedOfflineLicense(string Payload, string Signature);

/// <summary>
/// Customer-signed local entitlement for air-gapped installs. Fails closed for the
/// exact licensee, signing key, policy dates and configured issuer.
/// </summary>
public static class OfflineLicenses
{
    public const string Purpose = "PELDELIN-CUSTOMER-OFFLINE-V1";
    /// <summary>
    /// The trailing newline is part of the signed prefix, so the same payload signed under another
    /// label will not verify here.
    /// </summary>
    const string V1Label = "PELDELIN-CUSTOMER-OFFLINE-V1\n";

    /// <summary>
    /// The label's UTF-8 bytes come first and the raw JSON bytes follow unchanged.
    /// </summary>
    static byte[] SignedBytes(byte[] payload) => [.. System.Text.Encoding.UTF8.GetBytes(V1Label), .. payload];

    /// <summary>Presented by the app and derived by the vendor from customer configuration.</summary>
    public static string Authority(ClientConfiguration config)
        => LicenseSignatures.Hash(V1Label + config.Issuer + "\n" + config.CustomerId);

    public static SignedOfflineLicense Sign(OfflineLicense license, ECDsa key)
    {
        // Verify checks the decoded bytes as they stand, so nothing has to re-serialize to
        // identical JSON.
        var payload = JsonSerializer.SerializeToUtf8Bytes(license);
        return new(Convert.ToBase64String(payload), Convert.ToBase64String(
            key.SignData(SignedBytes(payload), HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation)));
    }

    public static void ValidateConfiguration(ClientConfiguration config)
    {
        // Offline mode needs an empty service URL, a customer id in dashed GUID form, and 1 to 10
        // named PEM public keys, none containing private key text.
        if (config.Mode != "Offline" || config.LocalTesting || !string.IsNullOrEmpty(config.ServiceUrl) ||
            string.IsNullOrWhiteSpace(config.Issuer) || !Guid.TryParseExact(config.CustomerId, "D", out _) ||
            config.PublicKeys == null || config.PublicKeys.Count is < 1 or > 10 || config.PublicKeys.Any(k =>
                string.IsNullOrWhiteSpace(k.Key) || k.Value == null || !k.Value.StartsWith("-----BEGIN PUBLIC KEY-----") || k.Value.Contains("PRIVATE KEY")))
            throw new InvalidDataException("Invalid offline customer configuration.");
    }

    public static OfflineLicense Verify(SignedOfflineLicense signed, ClientConfiguration config)
    {
        ValidateConfiguration(config);
        // Size caps apply before any base64 decoding or JSON parsing.
        if (signed?.Payload == null || signed.Signature == null || signed.Payload.Length > 500000 || signed.Signature.Length > 256)
            throw new InvalidDataException("Invalid offline license file.");
        var payload = Convert.FromBase64String(signed.Payload);
        var value = JsonSerializer.Deserialize<OfflineLicense>(payload) ?? throw new InvalidDataException("Missing offline license.");
        // The license's KeyId chooses which configured PEM key checks the signature; an unknown id
        // fails here.
        if (value.Format != 1 || value.Purpose != Purpose || value.Issuer != config.Issuer || value.CustomerId != config.CustomerId ||
            value.KeyId == null || !config.PublicKeys.TryGetValue(value.KeyId, out var pem))
            throw new InvalidDataException("This license is not for this customer app.");
        if (!LicenseSignatures.IsSignedBy(pem, SignedBytes(payload), signed.Signature))
            throw new InvalidDataException("The offline license signature is invalid.");
        // Policy checks run only after the signature has been accepted.
        ValidatePolicy(value);
        return value;
    }

    public static void ValidatePolicy(OfflineLicense value)
    {
        value.AdminCredential?.Validate();
        // The allowance counts only unreleased companies. With CompanyLimit 3, four unreleased
        // entries fail, but four entries with one released pass. Company ids must also be unique
        // ignoring case, and no company may be both Released and Active.
        if (value.Format != 1 || value.Purpose != Purpose || string.IsNullOrWhiteSpace(value.Issuer) ||
            string.IsNullOrWhiteSpace(value.KeyId) || !Guid.TryParseExact(value.CustomerId, "D", out _) ||
            string.IsNullOrWhiteSpace(value.CustomerName) || value.CustomerName.Length > 200 || value.Revision < 1 ||
            value.CompanyLimit is < 1 or > 999 || value.IssuedUtc.Year < 2020 ||
            value.ExpiresUtc.HasValue && value.ExpiresUtc <= value.IssuedUtc ||
            value.Companies == null || value.Companies.Length > 10000 || value.Companies.Any(c =>
                c == null || !Guid.TryParseExact(c.Id, "D", out _) || string.IsNullOrWhiteSpace(c.Name) ||
                c.Name.Length > 200 || (c.Released && c.Active)) ||
            value.Companies.Select(c => c.Id.ToLowerInvariant()).Distinct().Count() != value.Companies.Length ||
            value.Companies.Count(c => !c.Released) > value.CompanyLimit ||
            value.RecoveryAuthority != null && (value.RecoveryAuthority.Length != 64 || value.RecoveryAuthority.Any(c => !Uri.IsHexDigit(c))))
            throw new InvalidDataException("Invalid offline license policy. Check the company allowance, assignments and expiry.");
    }
}
