/*
 * Holds the fixed identity of the shipped license agreement, checks its installed PDF against a
 * SHA-256 digest before opening it, and records acceptance in an application setting.
 * EulaDocumentService resolves the PDF path under the application directory, and Open runs
 * Validate first, launching the file only when it exists, can be read and matches the digest.
 * EulaAcceptanceService reads the license record and the unreleased licensed companies. It
 * compares a stored record from the setting named by EulaPolicy.AcceptanceSettingKey against the
 * current identifier, effective date and installation id. Accept stores its snapshot through
 * Serialize and GetStatus reads it back through Parse, so the two formats must change together.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using MelteFen.Domain;

namespace MelteFen.Application;

/// Centralized factual data for the shipped End User License Agreement. This service performs no
/// network access and reads no secret, token, password, or encrypted credential.
public static class EulaPolicy
{
    /// <summary>
    /// This identifier is part of the setting key and must also equal the stored identifier, so
    /// changing it leaves earlier acceptances unmatched and GetStatus reports Accepted false.
    /// </summary>
    public const string ApplicableIdentifier = "MelteFen-EULA-1.3.0";
    public const string DisplayVersion = "1.3.0";
    public const string EffectiveDateText = "September 19, 2026";
    /// <summary>
    /// GetStatus compares this value ordinally with the stored EffectiveDate, so its exact text
    /// matters.
    /// </summary>
    public const string EffectiveDateStorage = "2026-09-19";
    public const string FileName = "PELDELIN_Tag_Print_EULA_v1.3.0.pdf";
    /// <summary>
    /// The EulaDocumentService constructor appends this path to the application directory.
    /// </summary>
    public const string RelativePath = "Documentation\\PELDELIN_Tag_Print_EULA_v1.3.0.pdf";
    /// <summary>
    /// Validate compares this value, ignoring case, with the lowercase hex digest of the installed
    /// file, so replacing the PDF requires updating this constant.
    /// </summary>
    public const string ExpectedSha256 = "158d4ed320f0e53c17560d107a7697cdf2336f5795e66246d9de1dec7180686b";
    public const string AcceptanceSettingPrefix = "Legal.EulaAcceptance.";
    /// <summary>
    /// The prefix followed by the identifier gives each agreement identifier its own setting.
    /// </summary>
    public static string AcceptanceSettingKey { get { return AcceptanceSettingPrefix + ApplicableIdentifier; } }
}

/// <summary>
/// One stored acceptance; Serialize writes these six values after a format marker, and the company
/// fields keep the joined ids and names captured when it was accepted.
/// </summary>
public sealed class EulaAcceptanceRecord
{
    public string EulaIdentifier { get; set; }
    public string EffectiveDate { get; set; }
    public DateTime AcceptedUtc { get; set; }
    public string InstallationId { get; set; }
    public string LicensedCompanyIds { get; set; }
    public string LicensedCompanyNames { get; set; }
}

/// <summary>
/// Combines the acceptance result with the current installation and company values; Record is the
/// parsed stored record, or null when none could be read.
/// </summary>
public sealed class EulaAcceptanceStatus
{
    public bool Accepted { get; set; }
    public string EulaIdentifier { get; set; }
    public string InstallationId { get; set; }
    public string LicensedCompanyIds { get; set; }
    public string LicensedCompanyNames { get; set; }
    public EulaAcceptanceRecord Record { get; set; }

    public string CompanyDisplay
    {
        // Blank or whitespace names fall back to a fixed placeholder for display.
        get { return string.IsNullOrWhiteSpace(LicensedCompanyNames) ? "Not yet configured" : LicensedCompanyNames; }
    }
}

/// <summary>
/// Result of Validate or Open; ActualSha256 is filled only when the file was actually hashed.
/// </summary>
public sealed class EulaDocumentValidation
{
    public bool Valid { get; set; }
    public string Path { get; set; }
    public string ActualSha256 { get; set; }
    public string Message { get; set; }
}

/// Resolves and verifies the installed PDF. Opening documentation never changes acceptance.
public sealed class EulaDocumentService : IEulaDocumentService
{
    /// <summary>
    /// Fixed at construction, so every Validate and Open call checks the same file.
    /// </summary>
    private readonly string _documentPath;

    public EulaDocumentService(string applicationDirectory)
    {
        if (string.IsNullOrWhiteSpace(applicationDirectory))
            throw new ArgumentException("An application directory is required.", nameof(applicationDirectory));

        // GetFullPath resolves a relative directory against the current working directory before
        // the agreement's relative path is appended.
        _documentPath = Path.Combine(Path.GetFullPath(applicationDirectory), EulaPolicy.RelativePath);
    }

    public static EulaDocumentService ForInstalledApplication()
    {
        // Uses the app domain's base directory, where the installed application lives.
        return new EulaDocumentService(AppDomain.CurrentDomain.BaseDirectory);
    }

    public string DocumentPath { get { return _documentPath; } }

    public EulaDocumentValidation Validate()
    {
        // A missing file gets its own message here, before the hashing code runs.
        if (!File.Exists(_documentPath))
        {
            return Failure("The End User License Agreement file is unavailable. " +
                           "Repair the PELDELIN Tag Print installation or contact support.");
        }

        try
        {
            string actual;
            // Both the hash object and the stream are disposed when hashing finishes, and the file
            // is streamed rather than loaded whole.
            using (SHA256 sha = SHA256.Create())
            using (FileStream stream = File.OpenRead(_documentPath))
                actual = Hex(sha.ComputeHash(stream));

            // Ignoring case lets the expected constant match whether it is written in upper or
            // lower case.
            if (!string.Equals(actual, EulaPolicy.ExpectedSha256, StringComparison.OrdinalIgnoreCase))
            {
                return new EulaDocumentValidation
                {
                    Valid = false,
                    Path = _documentPath,
                    ActualSha256 = actual,
                    Message = "The End User License Agreement file did not pass its integrity check. " +
                              "Repair the PELDELIN Tag Print installation or contact support."
                };
            }

            return new EulaDocumentValidation
            {
                Valid = true,
                Path = _documentPath,
                ActualSha256 = actual,
                Message = "The End User License Agreement is available."
            };
        }
        catch (Exception ex)
        {
            // Any read or hashing failure, such as a locked or inaccessible file, becomes a failed
            // result with the exception message appended instead of propagating.
            return Failure("The End User License Agreement could not be read. " +
                           "Repair the PELDELIN Tag Print installation or contact support.\r\n\r\n" + ex.Message);
        }
    }

    public EulaDocumentValidation Open()
    {
        // Validating first means an absent, unreadable or mismatching file is never handed to the
        // shell.
        EulaDocumentValidation validation = Validate();
        if (!validation.Valid)
            return validation;

        try
        {
            // UseShellExecute lets the shell open the path with whatever program is associated
            // with PDFs; on success the validation result is returned unchanged.
            Process.Start(new ProcessStartInfo { FileName = _documentPath, UseShellExecute = true });
            return validation;
        }
        catch (Exception ex)
        {
            // A launch failure keeps the verified digest but reports Valid false with the viewer
            // message.
            return new EulaDocumentValidation
            {
                Valid = false,
                Path = _documentPath,
                ActualSha256 = validation.ActualSha256,
                Message = "Windows could not open the End User License Agreement. " +
                          "Confirm that a PDF viewer is installed or contact support.\r\n\r\n" + ex.Message
            };
        }
    }

    private EulaDocumentValidation Failure(string message)
    {
        return new EulaDocumentValidation { Valid = false, Path = _documentPath, Message = message };
    }

    private static string Hex(byte[] bytes)
    {
        // BitConverter gives "AB-01" for bytes 0xAB 0x01; removing dashes and lowercasing yields
        // "ab01".
        return BitConverter.ToString(bytes).Replace("-", string.Empty).ToLowerInvariant();
    }
}

/// Binds durable agreement acceptance to the installation and complete licensed-company snapshot.
public sealed class EulaAcceptanceService
{
    /// <summary>
    /// Stores the serialized acceptance record under EulaPolicy.AcceptanceSettingKey.
    /// </summary>
    private readonly IApplicationRepository _settings;
    /// <summary>
    /// Source of the installation identity and the licensed-company snapshot.
    /// </summary>
    private readonly ILicensingRepository _licensing;

    public EulaAcceptanceService(IApplicationRepository settings, ILicensingRepository licensing)
    {
        if (settings == null)
            throw new ArgumentNullException(nameof(settings));
        if (licensing == null)
            throw new ArgumentNullException(nameof(licensing));

        _settings = settings;
        _licensing = licensing;
    }

    public EulaAcceptanceStatus GetStatus()
    {
        LicenseRecord license = _licensing.GetLicenseRecord();
        // A null license record or null id becomes an empty string, which can never count as
        // accepted.
        string installationId = license == null ? string.Empty : (license.InstallationId ?? string.Empty).Trim();
        // Released slots are dropped, and sorting by name ignoring case keeps the snapshot stable;
        // for example, "beta" (id 7) and "Alpha" (id 3) give ids "3,7" and names "Alpha; beta".
        var companies = _licensing.GetLicensedCompanies(false)
            .Where(x => !x.SlotReleased)
            .OrderBy(x => x.CompanyName, StringComparer.OrdinalIgnoreCase)
            .ToList();

        string companyIds = string.Join(",", companies.Select(x => x.CompanyId ?? string.Empty).ToArray());
        string companyNames = string.Join("; ", companies.Select(x => x.CompanyName ?? string.Empty).ToArray());
        // An absent or malformed setting parses to null, which leaves acceptance false.
        EulaAcceptanceRecord record = Parse(_settings.GetSetting(EulaPolicy.AcceptanceSettingKey, string.Empty));
        // The company snapshot is not part of this comparison, so acceptance depends only on the
        // identifier, effective date and installation id.
        bool accepted = record != null &&
                        string.Equals(record.EulaIdentifier, EulaPolicy.ApplicableIdentifier, StringComparison.Ordinal) &&
                        string.Equals(record.EffectiveDate, EulaPolicy.EffectiveDateStorage, StringComparison.Ordinal) &&
                        !string.IsNullOrWhiteSpace(installationId) &&
                        string.Equals(record.InstallationId, installationId, StringComparison.OrdinalIgnoreCase);

        return new EulaAcceptanceStatus
        {
            Accepted = accepted,
            EulaIdentifier = EulaPolicy.ApplicableIdentifier,
            InstallationId = installationId,
            LicensedCompanyIds = companyIds,
            LicensedCompanyNames = companyNames,
            Record = record
        };
    }

    /// Explicit acceptance time is injectable so persistence and UI commands are deterministic.
    public EulaAcceptanceRecord Accept(DateTime acceptedUtc)
    {
        // Reusing GetStatus makes the record capture exactly the installation id and company
        // snapshot that status currently reports.
        EulaAcceptanceStatus status = GetStatus();
        // Without an installation id GetStatus could never match the stored record, so acceptance
        // is refused rather than stored.
        if (string.IsNullOrWhiteSpace(status.InstallationId))
        {
            throw new InvalidOperationException("The installation license identity is unavailable. " +
                                                "PELDELIN Tag Print cannot record EULA acceptance.");
        }

        var record = new EulaAcceptanceRecord
        {
            EulaIdentifier = EulaPolicy.ApplicableIdentifier,
            EffectiveDate = EulaPolicy.EffectiveDateStorage,
            AcceptedUtc = acceptedUtc.Kind == DateTimeKind.Utc ? acceptedUtc : acceptedUtc.ToUniversalTime(),
            InstallationId = status.InstallationId,
            LicensedCompanyIds = status.LicensedCompanyIds,
            LicensedCompanyNames = status.LicensedCompanyNames
        };

        // Overwrites any earlier record under the same key.
        _settings.SetSetting(EulaPolicy.AcceptanceSettingKey, Serialize(record));
        return record;
    }

    public static string Serialize(EulaAcceptanceRecord record)
    {
        if (record == null)
            throw new ArgumentNullException(nameof(record));

        // Base64 output never contains '|', so encoded fields cannot add separators; the leading
        // "1" is the format marker Parse requires.
        const char separator = '|';
        return string.Join(separator.ToString(), new[]
        {
            "1",
            Encode(record.EulaIdentifier),
            record.EffectiveDate ?? string.Empty,
            record.AcceptedUtc.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture),
            Encode(record.InstallationId),
            Encode(record.LicensedCompanyIds),
            Encode(record.LicensedCompanyNames)
        });
    }

    /// <summary>
    /// Returns null, never throws, for blank text, a wrong field count or marker, an unparsable
    /// timestamp or invalid Base64.
    /// </summary>
    public static EulaAcceptanceRecord Parse(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return null;

        try
        {
            string[] parts = value.Split('|');
            // Exactly seven fields are required: the marker plus the six values Serialize writes.
            if (parts.Length != 7 || parts[0] != "1")
                return null;

            DateTime accepted;
            // AssumeUniversal reads a timestamp without an offset as UTC, and AdjustToUniversal
            // returns it with Kind Utc.
            if (!DateTime.TryParse(parts[3],
                                   CultureInfo.InvariantCulture,
                                   DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal,
                                   out accepted))
            {
                return null;
            }

            return new EulaAcceptanceRecord
            {
                EulaIdentifier = Decode(parts[1]),
                EffectiveDate = parts[2],
                AcceptedUtc = accepted.ToUniversalTime(),
                InstallationId = Decode(parts[4]),
                LicensedCompanyIds = Decode(parts[5]),
                LicensedCompanyNames = Decode(parts[6])
            };
        }
        catch
        {
            // The setting is plain text but deliberately ignorable rather than an authority itself.
            return null;
        }
    }

    /// <summary>
    /// Null becomes an empty string before UTF-8 Base64 encoding, so Decode turns it back into an
    /// empty string rather than null.
    /// </summary>
    private static string Encode(string value)
    {
        return Convert.ToBase64String(Encoding.UTF8.GetBytes(value ?? string.Empty));
    }

    /// <summary>
    /// Malformed Base64 throws FormatException here, which Parse catches and turns into null.
    /// </summary>
    private static string Decode(string value)
    {
        return Encoding.UTF8.GetString(Convert.FromBase64String(value ?? string.Empty));
    }
}
