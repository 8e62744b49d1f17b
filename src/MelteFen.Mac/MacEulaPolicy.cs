/*
 * Fixed EULA metadata for the Mac build: a contact address, the identifier of the applicable text,
 * and its expected SHA-256 hex digest.
 */
namespace MelteFen.Mac;

public static class MacEulaPolicy
{
    public const string ContactEmail = "contact@northwind-harvest.example";

    public const string ApplicableIdentifier =
        "MelteFen-EULA-1.3.0-mac-contact-2026-10-11";

    public const string ExpectedSha256 =
        "fe4ef4a07965b279209372240705a23eccb0f645a0be94fb00775ea1461a6392";
}
