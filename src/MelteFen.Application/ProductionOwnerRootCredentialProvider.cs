/*
 * Supplies an owner credential verifier that is built into the program as two Base64 constants,
 * and a fingerprint of it. GetCredential throws unless both constants are non-empty, decodes them
 * into a PBKDF2 credential record and checks its fixed metadata before returning it. The
 * fingerprint class runs that same check, then hashes the version label together with every
 * credential field into a lowercase hex SHA-256 string. As a result, a fingerprint can only be
 * produced from metadata that passed validation.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using MelteFen.Domain;

namespace MelteFen.Application;

public sealed class ProductionOwnerRootCredentialProvider : IOwnerRootCredentialProvider
{
    private const string ProductionSaltBase64 = "";
    private const string ProductionVerifierBase64 = "";

    /// <summary>
    /// Both embedded constants must be non-empty; GetCredential and GetFingerprint throw whenever
    /// this is false.
    /// </summary>
    public bool Provisioned => ProductionSaltBase64.Length > 0 && ProductionVerifierBase64.Length > 0;
    public string VerifierVersion => "TELNENEX-OWNER-VERIFIER-1";

    public OwnerCredential GetCredential()
    {
        if (!Provisioned)
        {
            throw new InvalidOperationException(
                "The Example Farms production Owner verifier has not been provisioned.");
        }
        // The timestamps are fixed at DateTime.MinValue and are not part of the fingerprint
        // material, so they never affect GetFingerprint.
        var credential = new OwnerCredential
        {
            AlgorithmVersion = "PBKDF2-HMAC-SHA1-v1",
            Iterations = 210000,
            Salt = Convert.FromBase64String(ProductionSaltBase64),
            PasswordHash = Convert.FromBase64String(ProductionVerifierBase64),
            CreatedUtc = DateTime.MinValue,
            ModifiedUtc = DateTime.MinValue
        };
        // Decoding alone accepts any length, so this check is what rejects a salt or hash that
        // does not decode to exactly 32 bytes.
        Validate(credential);
        return credential;
    }

    public string GetFingerprint()
    {
        return OwnerRootCredentialFingerprint.Calculate(VerifierVersion, GetCredential());
    }

    internal static void Validate(OwnerCredential value)
    {
        // Every field must match exactly: the algorithm tag compared ordinally, exactly 210000
        // iterations, and non-null 32-byte salt and hash; any mismatch throws.
        if (value is null ||
            !string.Equals(value.AlgorithmVersion, "PBKDF2-HMAC-SHA1-v1", StringComparison.Ordinal) ||
            value.Iterations != 210000 ||
            value.Salt is null || value.Salt.Length != 32 ||
            value.PasswordHash is null || value.PasswordHash.Length != 32)
        {
            throw new InvalidOperationException("The Example Farms Owner verifier metadata is invalid.");
        }
    }
}

public static class OwnerRootCredentialFingerprint
{
    public static string Calculate(string version, OwnerCredential credential)
    {
        if (string.IsNullOrWhiteSpace(version))
        {
            throw new ArgumentException("Verifier version is required.", nameof(version));
        }
        ProductionOwnerRootCredentialProvider.Validate(credential);
        // Each field ends in a newline, giving
        // "version\nPBKDF2-HMAC-SHA1-v1\n210000\n<salt>\n<hash>\n"; changing the version label or
        // any field changes the resulting hash.
        var material =
            version + "\n" +
            credential.AlgorithmVersion + "\n" +
            credential.Iterations.ToString() + "\n" +
            Convert.ToBase64String(credential.Salt) + "\n" +
            Convert.ToBase64String(credential.PasswordHash) + "\n";
        using var sha256 = SHA256.Create();
        // BitConverter yields uppercase pairs joined by hyphens ("AB-3F-..."); stripping the
        // hyphens and lowercasing leaves 64 lowercase hex characters.
        return BitConverter.ToString(sha256.ComputeHash(new UTF8Encoding(false).GetBytes(material)))
            .Replace("-", string.Empty)
            .ToLowerInvariant();
    }
}
