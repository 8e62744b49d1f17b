/*
 * Fixed parameters for owner verifiers, using PBKDF2 with HMAC-SHA1: 210,000 iterations and
 * 32-byte salt and verifier, plus the owner security states.
 */
namespace MelteFen.Application;

public static class OwnerRootCredentialPolicy
{
    public const string VerifierVersion = "TELNENEX-OWNER-VERIFIER-1";
    public const string Kdf = "PBKDF2-HMAC-SHA1";
    public const int Iterations = 210_000;
    public const int SaltBytes = 32;
    public const int VerifierBytes = 32;
}

public enum OwnerSecurityState
{
    BootstrapRequired,
    Configured,
    RepairRequired,
    InstallationIdentityMismatch,
}
