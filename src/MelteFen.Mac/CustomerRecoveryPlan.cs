/*
 * Holds the data for a customer recovery. The plan keeps identifiers, hashes and a map of original
 * values; the review record carries counts and turns three of them into a one-line summary.
 */
namespace MelteFen.Mac;

public sealed class CustomerRecoveryPlan
{
    public int Format { get; set; } = 1;
    public string Id { get; set; }
    public string CustomerId { get; set; }
    public string InstallationId { get; set; }
    public string SourceHash { get; set; }
    public string TargetFingerprint { get; set; }
    public string? PreparedHash { get; set; }
    public Dictionary<string, string> Originals { get; set; }
}

public sealed record CustomerRecoveryReview(string SourcePath, string SourceHash, string CustomerId,
    string InstallationId, string TargetFingerprint, int Products, int Packs, int History, int UnassignedProducts)
{
    /// <summary>
    /// Only Products, Packs and History appear in this text. UnassignedProducts and the identifiers
    /// are left out. Example: 3, 2, 5 gives "3 products · 2 packs · 5 History records".
    /// </summary>
    public string Summary => $"{Products} products · {Packs} packs · {History} History records";
}
