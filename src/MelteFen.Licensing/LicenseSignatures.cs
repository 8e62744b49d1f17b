namespace MelteFen.Licensing;

using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

/// <summary>Hashes, tokens and the provider signature on online entitlements.</summary>
public static class LicenseSignatures
{
    /// <summary>
    /// Prefixed to the payload before signing. It differs from the offline label, so a signature
    /// over one kind of license never verifies as the other.
    /// </summary>
    const string EntitlementLabel = "PELDELIN-CUSTOMER-ONLINE-V1\n";

    /// <summary>Lowercase hex SHA-256 of the UTF-8 text (64 characters).</summary>
    public static string Hash(string value) => Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(value)));

    /// <summary>64 hex characters from 32 random bytes.</summary>
    public static string RandomToken() => Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(32));

    /// <summary>Verifies a provider-signed entitlement for this configuration; throws on any mismatch.</summary>
    public static Entitlement Verify(SignedEntitlement signed, ClientConfiguration configuration)
    {
        if (signed?.Payload == null || signed.Signature == null)
            throw new InvalidDataException("Invalid license response.");
        var payload = Convert.FromBase64String(signed.Payload);
        // Malformed base64 throws FormatException from the line above, not InvalidDataException.
        var value = JsonSerializer.Deserialize<Entitlement>(payload) ?? throw new InvalidDataException("Missing license response.");
        // The payload's own KeyId picks the verifying key, but only from keys in this
        // configuration.
        if (value.Format != 1 || value.Issuer != configuration.Issuer || value.KeyId == null ||
            !configuration.PublicKeys.TryGetValue(value.KeyId, out var pem))
            throw new InvalidDataException("This license response is not for this customer app.");
        if (!IsSignedBy(pem, [.. Encoding.UTF8.GetBytes(EntitlementLabel), .. payload], signed.Signature))
            throw new InvalidDataException("The license response signature is invalid.");
        return value;
    }

    /// <summary>True when the base64 signature is the P-256 key's ECDSA SHA-256 (IEEE P1363) signature of the bytes.</summary>
    public static bool IsSignedBy(string pem, byte[] signedBytes, string signature)
    {
        using var ecdsa = ECDsa.Create();
        ecdsa.ImportFromPem(pem);
        // Keys other than 256-bit are refused. A P1363 signature for P-256 is 64 bytes, which is
        // 88 base64 characters.
        return ecdsa.KeySize == 256 && ecdsa.VerifyData(signedBytes,
            Convert.FromBase64String(signature), HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
    }
}
