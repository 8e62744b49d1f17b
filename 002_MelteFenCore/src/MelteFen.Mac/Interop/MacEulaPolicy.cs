namespace MelteFen.Mac;

public static class MacEulaPolicy
{
    public const string ContactEmail = "contact@northwind-harvest.example";

    public const string ApplicableIdentifier =
        "MelteFen-EULA-1.3.0-mac-contact-2026-10-11";

    public const string ExpectedSha256 =
        "83c8da133dd06dc4b3033dc6b415500b7a25f0fc49594332a9ae34c9fbdb5e5a";
}
