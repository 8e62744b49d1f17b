/*
 * Holds data types for backups and restore staging. MacBackupInfo describes one backup file with
 * its hash, counts and display text. MacRestorePlan records the identifiers and hashes of a
 * restore request.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace MelteFen.Mac;

public sealed class MacBackupInfo
{
    public string Path { get; init; }
    public string Sha256 { get; init; }
    public string InstallationId { get; init; }
    public int Products { get; init; }
    public int Packs { get; init; }
    public int History { get; init; }
    public long Bytes { get; init; }
    public DateTime ModifiedUtc { get; init; }
    /// <summary>
    /// The file name is followed by the modified time in local time, using the short "g" date-time
    /// pattern.
    /// </summary>
    public string Display => System.IO.Path.GetFileName(Path) + " · " + ModifiedUtc.ToLocalTime().ToString("g");
    public string Summary =>
        $"{Products} {(Products == 1 ? "product" : "products")} · {Packs} {(Packs == 1 ? "pack" : "packs")} · {History} {(History == 1 ? "History record" : "History records")}";
}

public sealed class MacRestorePlan
{
    public int Format { get; set; } = 1;
    /// <summary>
    /// Each new plan gets its own GUID in hyphenated "D" form.
    /// </summary>
    public string RequestId { get; set; } = Guid.NewGuid().ToString("D");
    public string? SourceName { get; set; }
    public string? SourceSha256 { get; set; }
    public string? PreparedSha256 { get; set; }
    public string? PolicySha256 { get; set; }
    public string? InstallationId { get; set; }
    public string? SafetyBackupPath { get; set; }
    public DateTime StagedUtc { get; set; }
}
