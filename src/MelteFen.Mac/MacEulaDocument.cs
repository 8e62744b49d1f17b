/*
 * Locates, verifies and opens the end-user agreement that ships with the Mac app. DocumentPath is
 * built from the absolute application directory. Validate hashes that PDF with SHA-256 and
 * compares the result with MacEulaPolicy.ExpectedSha256. Open runs Validate first and launches the
 * file only when it passes. ReadText supplies the agreement text from an embedded resource instead
 * of the PDF.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using MelteFen.Application;

namespace MelteFen.Mac;

public sealed class MacEulaDocumentService(string applicationDirectory)
    : IEulaDocumentService
{
    public string DocumentPath { get; } = Path.Combine(
        Path.GetFullPath(applicationDirectory), "Documentation",
        "PELDELIN_Tag_Print_EULA_v1.3.0.pdf");

    public static string ReadText()
    {
        // A missing resource raises IOException rather than returning empty text.
        using var stream = typeof(MacEulaDocumentService).Assembly
            .GetManifestResourceStream("MelteFen.Legal.EulaText")
            ?? throw new IOException(
                "The agreement reader is unavailable. Get a fresh copy of the app.");
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }

    public EulaDocumentValidation Validate()
    {
        const string expected = MacEulaPolicy.ExpectedSha256;
        try
        {
            using var stream = File.OpenRead(DocumentPath);
            // The hash is lowercase hex and is compared by plain string equality, so the expected
            // constant matches only if it is also lowercase.
            var actual = Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
            var valid = actual == expected;
            return new EulaDocumentValidation
            {
                Valid = valid,
                Path = DocumentPath,
                ActualSha256 = actual,
                Message = valid ? "Agreement available."
                    : "The agreement has changed or is damaged. Get a fresh app copy from your provider."
            };
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
        {
            // Read and permission failures produce a result without a hash instead of an
            // exception. Other exception types still propagate.
            return new EulaDocumentValidation
            {
                Path = DocumentPath,
                Message = "The agreement cannot be read. Get a fresh app copy from your provider."
            };
        }
    }

    public EulaDocumentValidation Open()
    {
        var validation = Validate();
        if (!validation.Valid) return validation;
        try
        {
            var start = new ProcessStartInfo("/usr/bin/open")
            {
                UseShellExecute = false
            };
            // The path is passed as one argument with no shell, so spaces or special characters in
            // it are not interpreted.
            start.ArgumentList.Add(DocumentPath);
            using var process = Process.Start(start)
                ?? throw new IOException("PDF viewer did not start.");
            // Waits up to five seconds. A timeout or a nonzero exit code counts as failure, and
            // every exception in this block becomes the same user-facing message.
            if (!process.WaitForExit(5000) || process.ExitCode != 0)
                throw new IOException("PDF viewer did not open.");
            return validation;
        }
        catch (Exception)
        {
            return new EulaDocumentValidation
            {
                Path = DocumentPath,
                Message = "macOS could not open the agreement. Open the included EULA PDF from your download, or contact your provider."
            };
        }
    }
}

public sealed record MacEulaReceipt(
    int Format,
    string Identifier,
    string DocumentSha256,
    string CustomerAuthority,
    string CustomerName,
    DateTimeOffset AcceptedUtc,
    string AppVersion,
    bool AuthorizedRepresentative,
    bool Agreed);
