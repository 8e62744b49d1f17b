/*
 * Records and checks a customer's acceptance of the EULA as a JSON receipt in a "legal" subfolder
 * of the given directory. ReadReceipt returns a receipt only when the document service validates
 * the document and every stored field matches the expected format, identifier, document hash and
 * this customer's authority, with both confirmations set. Accepted re-runs that check on each
 * access. Accept checks both confirmations and the document, then writes a fresh receipt through a
 * uniquely named temporary file that is flushed to disk and moved over the receipt.
 */
using System.Text.Json;
using MelteFen.Application;

namespace MelteFen.Mac;

/// <summary>Accepted-EULA receipt.</summary>
public sealed class MacEulaAcceptanceService
{
    private readonly string _authority;
    private readonly string _name;
    private readonly IEulaDocumentService _document;

    public string ReceiptPath { get; }

    public MacEulaAcceptanceService(string directory, string authority, string name, IEulaDocumentService document)
    {
        // Authority is what a stored receipt is matched against, so a blank value is rejected
        // here; name is not checked.
        if (string.IsNullOrWhiteSpace(authority))
            throw new ArgumentException("Customer identity is required.");
        // The directory is resolved to a full path once, so later working-directory changes do not
        // move the receipt.
        ReceiptPath = Path.Combine(Path.GetFullPath(directory), "legal", "eula-acceptance.json");
        _authority = authority;
        _name = name;
        _document = document ?? throw new ArgumentNullException(nameof(document));
    }

    public MacEulaReceipt? ReadReceipt()
    {
        // An invalid document makes even an otherwise matching receipt count as not accepted.
        if (!_document.Validate().Valid) return null;
        try
        {
            // A missing or unreadable file or malformed JSON lands in the catch and yields null; a
            // JSON literal null fails the Format check.
            MacEulaReceipt? receipt = JsonSerializer.Deserialize<MacEulaReceipt>(File.ReadAllText(ReceiptPath));
            return receipt?.Format == 1 &&
                receipt.Identifier == "MelteFen-EULA-1.3.0-mac-contact-2026-10-11" &&
                receipt.DocumentSha256 == MacEulaPolicy.ExpectedSha256 &&
                receipt.CustomerAuthority == _authority && receipt.AuthorizedRepresentative && receipt.Agreed &&
                receipt.AcceptedUtc > DateTimeOffset.UnixEpoch
                    ? receipt : null;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
        {
            return null;
        }
    }

    public bool Accepted => ReadReceipt() is not null;

    public void Accept(bool authorized, bool agreed, string appVersion)
    {
        if (!authorized || !agreed) throw new InvalidOperationException("Both confirmations are required.");
        EulaDocumentValidation validation = _document.Validate();
        if (!validation.Valid) throw new InvalidOperationException(validation.Message);
        MacEulaReceipt receipt = new(
            1,
            "MelteFen-EULA-1.3.0-mac-contact-2026-10-11",
            MacEulaPolicy.ExpectedSha256,
            _authority, _name, DateTimeOffset.UtcNow, appVersion, true, true);
        Directory.CreateDirectory(Path.GetDirectoryName(ReceiptPath)!);
        // A random suffix plus FileMode.CreateNew means this write never opens an existing file.
        string temp = ReceiptPath + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            using (FileStream stream = new(temp, new FileStreamOptions
            {
                Mode = FileMode.CreateNew,
                Access = FileAccess.Write,
                UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite,
            }))
            {
                JsonSerializer.Serialize(stream, receipt, new JsonSerializerOptions { WriteIndented = true });
                // Flushing to disk before the move keeps a crash from leaving a partly written
                // receipt in place.
                stream.Flush(true);
            }
            // After a successful move the temp path is gone, so the finally block only removes a
            // leftover file from a failed write or move.
            File.Move(temp, ReceiptPath, true);
        }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }
}
