/*
 * Reads one print job's status from the local CUPS scheduler over IPP, and stores customer
 * activation state in the macOS Keychain. The job reader opens a connection, builds a request
 * naming the job and the four attributes it wants, sends it, and maps the reply into a
 * MacQueueJob. It frees every native handle in a finally block. The license store serialises
 * LicenseClientState to JSON and keeps it as one generic-password item per directory. Both Load
 * and Save build their lookup dictionary through a shared helper, so they always address the same
 * item.
 */
using System.Runtime.InteropServices;
using System.Text;
using MelteFen.Printing;

namespace MelteFen.Mac;

public sealed record MacQueueJob(int Id, string Title, string PrinterUri, int State);

/// <summary>
/// Each Read call opens and closes its own scheduler connection, so no native state is kept between
/// calls.
/// </summary>
public sealed class MacCupsJobReader : IMacQueueJobReader
{
    private const string Library = "/usr/lib/libcups.2.dylib";

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    private static extern nint httpConnect2(string host, int port, nint addresses, int family, int encryption, int blocking, int milliseconds, nint cancel);
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    private static extern void httpSetTimeout(nint http, double timeout, nint callback, nint data);
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    private static extern void httpClose(nint http);
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    private static extern nint ippNewRequest(int operation);
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    private static extern nint ippAddString(nint ipp, int group, int tag, string name, nint language, string value);
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    private static extern nint ippAddStrings(nint ipp, int group, int tag, string name, int count, nint language,
        [MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.LPStr)] string[] values);
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    private static extern nint cupsDoRequest(nint http, nint request, string resource);
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    private static extern void ippDelete(nint ipp);
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    private static extern int ippGetStatusCode(nint ipp);
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    private static extern nint ippFindAttribute(nint ipp, string name, int tag);
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    private static extern int ippGetCount(nint attribute);
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    private static extern int ippGetInteger(nint attribute, int element);
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    private static extern nint ippGetString(nint attribute, int element, nint language);

    public MacQueueJob? Read(int id)
    {
        // CUPS job ids start at 1, so zero and negative ids are rejected before any native call.
        if (id <= 0) throw new ArgumentOutOfRangeException(nameof(id));
        // This throws only when the process is not on macOS and libcups is also absent at the
        // fixed path. Otherwise the call goes ahead.
        if (!OperatingSystem.IsMacOS() && !File.Exists(Library)) throw new PlatformNotSupportedException("Mac queue status requires macOS.");
        nint http = nint.Zero, request = nint.Zero, response = nint.Zero;
        try
        {
            // The host string is the scheduler's local domain socket path. The connection is
            // blocking, with a 3000 ms connect timeout.
            http = httpConnect2("/private/var/run/cupsd", 631, nint.Zero, 0, 0, 1, 3000, nint.Zero);
            if (http == nint.Zero) throw new InvalidOperationException("The Mac print queue is unavailable. Open Printers & Scanners, then refresh.");
            // Limits each later send or receive to 5 seconds, so a stalled scheduler cannot block
            // Read indefinitely.
            httpSetTimeout(http, 5, nint.Zero, nint.Zero);
            // Operation 9 is IPP Get-Job-Attributes.
            request = ippNewRequest(9);
            if (request == nint.Zero) throw new InvalidOperationException("Could not prepare the queue status request.");
            // Both attributes go into the operation group (1). The job is identified by URI, and
            // the request names the current user.
            Add(request, 69, "job-uri", "ipp://localhost/jobs/" + id);
            Add(request, 66, "requesting-user-name", Environment.UserName);
            // Only these four attributes are asked for, so the reply stays small.
            string[] requested = ["job-id", "job-name", "job-printer-uri", "job-state"];
            if (ippAddStrings(request, 1, 68, "requested-attributes", requested.Length, nint.Zero, requested) == nint.Zero)
                throw new InvalidOperationException("Could not prepare queue status attributes.");
            // cupsDoRequest takes ownership of the request and frees it, whether or not the call
            // succeeds. Clearing the local handle first keeps the finally block from deleting it a
            // second time.
            var supplied = request; request = nint.Zero;
            response = cupsDoRequest(http, supplied, "/");
            if (response == nint.Zero) throw new InvalidOperationException("The Mac queue did not return job status. Refresh before trying again.");
            int status = ippGetStatusCode(response);
            // 1030 (0x0406) is IPP client-error-not-found. A job that no longer exists is reported
            // as null rather than as an error.
            if (status == 1030) return null;
            // IPP success codes occupy 0x0000–0x00FF. Any higher status, such as 0x0400, is
            // surfaced in hex.
            if (status > 255) throw new InvalidOperationException("The Mac queue could not provide job status (IPP " + status.ToString("X4") + "). Check Printers & Scanners.");
            // The tags ask for integer (33) and enum (35) values for the numbers, and name (66)
            // and uri (69) values for the texts. The response must stay alive until all four reads
            // finish, because the strings are copied out of its memory.
            return new(Number(response, "job-id", 33), Text(response, "job-name", 66),
                Text(response, "job-printer-uri", 69), Number(response, "job-state", 35));
        }
        finally
        {
            // Frees in reverse order of creation. Each handle is checked for zero, because any
            // earlier step may have thrown before it was set.
            if (request != nint.Zero) ippDelete(request);
            if (response != nint.Zero) ippDelete(response);
            if (http != nint.Zero) httpClose(http);
        }
    }
    private static void Add(nint request, int tag, string name, string value)
    {
        if (ippAddString(request, 1, tag, name, nint.Zero, value) == nint.Zero)
            throw new InvalidOperationException("Could not prepare queue status attributes.");
    }
    /// <summary>
    /// Requires exactly one value, so a missing attribute or a multi-valued one both throw. Number
    /// and Text can then always read element 0.
    /// </summary>
    private static nint Attribute(nint response, string name, int tag)
    {
        nint attribute = ippFindAttribute(response, name, tag);
        if (attribute == nint.Zero || ippGetCount(attribute) != 1)
            throw new InvalidOperationException("The Mac queue returned incomplete job identity. Cancellation is unavailable; check Printers & Scanners.");
        return attribute;
    }
    private static int Number(nint response, string name, int tag) => ippGetInteger(Attribute(response, name, tag), 0);
    private static string Text(nint response, string name, int tag) => Marshal.PtrToStringUTF8(ippGetString(Attribute(response, name, tag), 0, nint.Zero))!;
}

public sealed class MacCustomerLicenseStore(string directory) : MelteFen.Licensing.ILicenseClientStore
{
    /// <summary>
    /// The account name is the hex SHA-256 of the absolute directory path. Each directory gets its
    /// own Keychain item, and relative spellings of the same path map to the same account.
    /// </summary>
    private readonly string _account = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
        System.Text.Encoding.UTF8.GetBytes(Path.GetFullPath(directory))));

    /// <summary>
    /// When false, Keychain calls fail instead of showing a prompt.
    /// </summary>
    public bool AllowInteraction { get; set; }

    public MelteFen.Licensing.LicenseClientState? Load()
    {
        using var query = Query();
        query.Constant("kSecReturnData", Native.True);
        query.Constant("kSecMatchLimit", Native.Constant("kSecMatchLimitOne"));
        int status = Native.SecItemCopyMatching(query.Handle, out var item);
        // -25300 is errSecItemNotFound. A missing item means no activation has been saved yet, so
        // it returns null rather than throwing.
        if (status == -25300) return null;
        Check(status);
        try
        {
            long size = Native.CFDataGetLength(item);
            // Rejects empty items and items over 1.5 MB before any bytes are allocated or parsed.
            if (size is < 1 or > 1_500_000) throw new InvalidDataException("The Mac activation is damaged.");
            var bytes = new byte[size];
            // Copies the CFData contents into managed memory before the finally block releases the
            // item.
            Marshal.Copy(Native.CFDataGetBytePtr(item), bytes, 0, bytes.Length);
            return System.Text.Json.JsonSerializer.Deserialize<MelteFen.Licensing.LicenseClientState>(bytes)
                ?? throw new InvalidDataException("Missing activation state.");
        }
        finally { Native.CFRelease(item); }
    }

    public void Save(MelteFen.Licensing.LicenseClientState state)
    {
        var bytes = System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(state);
        using var query = Query(); using var attributes = new Native.Query();
        attributes.Data("kSecValueData", bytes);
        // Tries to update an existing item first. Only when none is found is a new one added.
        int status = Native.SecItemUpdate(query.Handle, attributes.Handle);
        // For the add, the data is put into the lookup dictionary itself, so the new item carries
        // the same class, service and account that Load searches for.
        if (status == -25300) { query.Data("kSecValueData", bytes); status = Native.SecItemAdd(query.Handle, nint.Zero); }
        Check(status);
    }

    private Native.Query Query()
    {
        // Every Keychain operation goes through this method, so the platform check runs before any
        // Security call.
        if (!OperatingSystem.IsMacOS()) throw new PlatformNotSupportedException("Customer activation requires Mac Keychain.");
        var query = new Native.Query();
        query.Constant("kSecClass", Native.Constant("kSecClassGenericPassword"));
        query.String("kSecAttrService", "com.obtatia.meltefen.customer.license-v1");
        query.String("kSecAttrAccount", _account);
        // kSecUseAuthenticationUIFail makes a locked or protected item return an error status
        // instead of prompting.
        if (!AllowInteraction) query.Constant("kSecUseAuthenticationUI", Native.Constant("kSecUseAuthenticationUIFail"));
        return query;
    }
    private static void Check(int status)
    {
        if (status != 0) throw new InvalidOperationException("Mac activation Keychain access failed (" + status + "). Unlock the login Keychain and reopen the customer app. Contact support if this continues.");
    }

    private static class Native
    {
        private const string Security = "/System/Library/Frameworks/Security.framework/Security";
        private const string CF = "/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation";
        /// <summary>
        /// These handles are kept for symbol lookup only: Constant and True read exported globals
        /// through them.
        /// </summary>
        private static readonly nint S = NativeLibrary.Load(Security);
        private static readonly nint C = NativeLibrary.Load(CF);
        [DllImport(Security)] public static extern int SecItemCopyMatching(nint query, out nint result);
        [DllImport(Security)] public static extern int SecItemAdd(nint attributes, nint result);
        [DllImport(Security)] public static extern int SecItemUpdate(nint query, nint attributes);
        [DllImport(CF)] public static extern void CFRelease(nint value);
        [DllImport(CF)] private static extern nint CFDictionaryCreateMutable(nint allocator, nint capacity, nint keys, nint values);
        [DllImport(CF)] private static extern void CFDictionarySetValue(nint dict, nint key, nint value);
        [DllImport(CF)] private static extern nint CFStringCreateWithCString(nint allocator, [MarshalAs(UnmanagedType.LPUTF8Str)] string value, uint encoding);
        [DllImport(CF)] private static extern nint CFDataCreate(nint allocator, byte[] bytes, nint length);
        [DllImport(CF)] public static extern nint CFDataGetLength(nint data);
        [DllImport(CF)] public static extern nint CFDataGetBytePtr(nint data);
        /// <summary>
        /// The export is the address of a global variable, so the pointer stored there (the actual
        /// CFString key) is read from it.
        /// </summary>
        public static nint Constant(string name) => Marshal.ReadIntPtr(NativeLibrary.GetExport(S, name));
        public static nint True => Marshal.ReadIntPtr(NativeLibrary.GetExport(C, "kCFBooleanTrue"));
        public sealed class Query : IDisposable
        {
            /// <summary>
            /// Uses the CFType callbacks, so the dictionary retains every key and value added to
            /// it.
            /// </summary>
            public nint Handle { get; } = CFDictionaryCreateMutable(nint.Zero, 0, NativeLibrary.GetExport(C, "kCFTypeDictionaryKeyCallBacks"), NativeLibrary.GetExport(C, "kCFTypeDictionaryValueCallBacks"));
            public void Constant(string key, nint value) => CFDictionarySetValue(Handle, Native.Constant(key), value);
            /// <summary>
            /// 0x08000100 is kCFStringEncodingUTF8. The dictionary holds its own retain, so the
            /// local reference is released right after it is set.
            /// </summary>
            public void String(string key, string value) { nint text = CFStringCreateWithCString(nint.Zero, value, 0x08000100); try { Constant(key, text); } finally { CFRelease(text); } }
            public void Data(string key, byte[] bytes) { nint data = CFDataCreate(nint.Zero, bytes, bytes.Length); try { Constant(key, data); } finally { CFRelease(data); } }
            /// <summary>
            /// Releasing the dictionary also drops the references it retained on its keys and
            /// values.
            /// </summary>
            public void Dispose() => CFRelease(Handle);
        }
    }
}
