/*
 * Checks a JSON update feed and downloads a macOS installer package after checking it against the
 * release it describes. CheckAsync reads a small capped feed, passes it through Validate and
 * compares versions. DownloadAsync calls Validate again, streams the package into a new private
 * folder, checks its length and SHA-256 and runs the caller's verify callback. Only then does it
 * rename the file to its final name. Both methods use one HttpClient with redirects disabled, and
 * each request sets its own deadline.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace MelteFen.Mac;

/// <summary>Checks, downloads, and verifies a manual macOS installer update.</summary>
public sealed class MacAppUpdates : IDisposable
{
    public const string DownloadPage = "https://vendor.example/meltefen/";
    public const string Feed = DownloadPage + "updates/stable.json";
    public const string BundleId = "com.obtatia.meltefen.customer";
    public const string TeamId = "YOUR_TEAM_ID";
    /// <summary>
    /// 250 MiB, which is 262,144,000 bytes, and the upper bound Validate accepts for Size.
    /// </summary>
    public const long MaximumDownload = 250L * 1024 * 1024;
    private readonly HttpClient _http;

    public MacAppUpdates(HttpMessageHandler? handler = null)
    {
        // With redirects off, a 3xx comes back as a response instead of being followed. A handler
        // supplied by the caller does not get these settings.
        handler ??= new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false, UseDefaultCredentials = false };
        // The client never times out, because each call sets its own deadline through a linked
        // token: 20 seconds for the feed and 10 minutes for the package.
        _http = new HttpClient(handler) { Timeout = Timeout.InfiniteTimeSpan };
        _http.DefaultRequestHeaders.UserAgent.ParseAdd("MelteFen-UpdateCheck/1");
    }

    public static Version ParseVersion(string? value)
    {
        // The whole string must be three dot-separated numbers from 0 to 9999 with no leading
        // zeros. For example, "2.10.0" passes, while "02.1.0", "2.1" and "2.1.0\n" fail, since \z
        // allows no trailing newline.
        if (value is null ||
            !Regex.IsMatch(value, @"\A(?:0|[1-9][0-9]{0,3})\.(?:0|[1-9][0-9]{0,3})\.(?:0|[1-9][0-9]{0,3})\z"))
        {
            throw new InvalidDataException("The update has an invalid version. Contact support.");
        }
        return Version.Parse(value);
    }

    public static MacUpdateRelease Validate(MacUpdateRelease release)
    {
        // A null release fails here, which covers JSON that deserializes to null in CheckAsync.
        if (release is null || release.Format != 1 ||
            release.Product != BundleId ||
            release.Architecture != "arm64")
        {
            throw new InvalidDataException("This update is not for PELDELIN Tag Print on this Mac.");
        }
        ParseVersion(release.Version);
        ParseVersion(release.MinimumMacOS);
        if (release.Size is < 1 or > MaximumDownload ||
            release.Sha256 is null ||
            !Regex.IsMatch(release.Sha256, "\\A[0-9a-f]{64}\\z") ||
            release.Notes is null || release.Notes.Length > 3000)
        {
            throw new InvalidDataException("The update information is incomplete. Contact support.");
        }
        // The URL must equal the path built from the version. Version 2.1.0 only allows
        // releases/MelteFen-2.1.0.pkg under DownloadPage.
        if (release.InstallerUrl !=
            $"{DownloadPage}releases/MelteFen-{release.Version}.pkg")
        {
            throw new InvalidDataException("The update download address is not authorized.");
        }
        return release;
    }

    public async Task<MacUpdateResult?> CheckAsync(
        string installed, Version macOS,
        CancellationToken cancellation = default)
    {
        var current = ParseVersion(installed);
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        timeout.CancelAfter(TimeSpan.FromSeconds(20));
        using var request = new HttpRequestMessage(HttpMethod.Get, Feed);
        request.Headers.CacheControl = new CacheControlHeaderValue { NoCache = true };
        using var response = await _http.SendAsync(
            request, HttpCompletionOption.ResponseHeadersRead, timeout.Token).ConfigureAwait(false);
        // This runs before EnsureSuccessStatusCode, so a missing feed gets its own message instead
        // of a generic HTTP error.
        if (response.StatusCode == HttpStatusCode.NotFound)
        {
            throw new InvalidOperationException(
                "The update service is not available yet. Keep using your installed app " +
                "and contact sales@vendor.example for the latest installer.");
        }
        response.EnsureSuccessStatusCode();
        if (response.Headers.Location is not null ||
            (int)response.StatusCode >= 300)
        {
            throw new InvalidDataException("The update address changed. Contact support.");
        }
        await using var body = await response.Content.ReadAsStreamAsync(timeout.Token)
            .ConfigureAwait(false);
        using var data = new MemoryStream();
        var buffer = new byte[4096]; int n;
        while ((n = await body.ReadAsync(buffer, timeout.Token).ConfigureAwait(false)) > 0)
        {
            // The size is checked before each write, so the buffer never holds more than 16,384
            // bytes.
            if (data.Length + n > 16 * 1024)
            {
                throw new InvalidDataException("The update information is too large.");
            }
            data.Write(buffer, 0, n);
        }
        var release = Validate(JsonSerializer.Deserialize<MacUpdateRelease>(data.ToArray())!);
        // The first flag is true only when the feed version is strictly greater, for example 1.5.0
        // over an installed 1.4.0. The second is true when the given macOS version is at or above
        // the minimum.
        return new(release, ParseVersion(release.Version) > current,
            macOS >= ParseVersion(release.MinimumMacOS));
    }

    public async Task<string> DownloadAsync(
        MacUpdateRelease release, string destinationDirectory,
        Func<string, MacUpdateRelease, CancellationToken, Task> verify,
        IProgress<double>? progress = null, CancellationToken cancellation = default)
    {
        // A release that did not come from CheckAsync still passes the same checks.
        Validate(release);
        ArgumentNullException.ThrowIfNull(verify);
        Directory.CreateDirectory(destinationDirectory);
        // Free space must reach three times the installer size plus 100 MiB. A 200 MiB installer
        // needs 700 MiB.
        if (new DriveInfo(Path.GetPathRoot(Path.GetFullPath(destinationDirectory))!)
            .AvailableFreeSpace < release.Size * 3 + 104857600L)
        {
            throw new IOException("Not enough free space for this update. Free space on this Mac and try again.");
        }
        // A fresh GUID folder keeps repeated downloads apart and lets FileMode.CreateNew succeed.
        var folder = Path.Combine(destinationDirectory, "PELDELIN-update-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        if (OperatingSystem.IsMacOS())
        {
            // Only the owner can read, write or list the folder (mode 0700).
            File.SetUnixFileMode(folder, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        }
        var partial = Path.Combine(folder, "download.partial");
        var complete = Path.Combine(folder, "Install PELDELIN Tag Print " + release.Version + ".pkg");
        try
        {
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
            timeout.CancelAfter(TimeSpan.FromMinutes(10));
            using var response = await _http.GetAsync(
                release.InstallerUrl, HttpCompletionOption.ResponseHeadersRead, timeout.Token)
                .ConfigureAwait(false);
            response.EnsureSuccessStatusCode();
            // Any 2xx other than 200, such as 206, is rejected. Content-Length is compared only
            // when the server sends it.
            if (response.StatusCode != HttpStatusCode.OK || response.Headers.Location is not null ||
                response.Content.Headers.ContentLength is { } length && length != release.Size)
            {
                throw new InvalidDataException("The installer download does not match this release.");
            }
            await using (var input = await response.Content.ReadAsStreamAsync(timeout.Token)
                .ConfigureAwait(false))
            await using (var output = new FileStream(
                partial, FileMode.CreateNew, FileAccess.Write, FileShare.None, 65536, true))
            {
                var buffer = new byte[65536]; long total = 0; int n;
                while ((n = await input.ReadAsync(buffer, timeout.Token).ConfigureAwait(false)) > 0)
                {
                    total += n;
                    // The count is checked before writing, so the file never exceeds Size. The
                    // progress value runs from just above 0 to 1.
                    if (total > release.Size) { throw new InvalidDataException("Installer size verification failed."); }
                    await output.WriteAsync(buffer.AsMemory(0, n), timeout.Token).ConfigureAwait(false);
                    progress?.Report((double)total / release.Size);
                }
                if (total != release.Size)
                {
                    throw new InvalidDataException("The installer download was incomplete. Try again when connected.");
                }
                await output.FlushAsync(timeout.Token).ConfigureAwait(false);
            }
            // The hash is computed by reading the closed file back from disk, so it covers exactly
            // what will be renamed.
            await using (var checked_ = File.OpenRead(partial))
            {
                var hash = await SHA256.HashDataAsync(checked_, timeout.Token).ConfigureAwait(false);
                if (!CryptographicOperations.FixedTimeEquals(
                    hash, Convert.FromHexString(release.Sha256)))
                {
                    throw new InvalidDataException("Installer verification failed. Nothing was installed; contact support.");
                }
            }
            // Any exception from the callback propagates, and the finally block then deletes the
            // partial file.
            await verify(partial, release, timeout.Token).ConfigureAwait(false);
            // A cancellation by the caller during verify stops here, before the rename.
            cancellation.ThrowIfCancellationRequested();
            File.Move(partial, complete, false);
            return complete;
        }
        finally
        {
            // After success the partial has already been moved, so the folder keeps the package.
            // After failure the file is deleted and the empty folder is removed.
            if (File.Exists(partial)) { File.Delete(partial); }
            if (!Directory.EnumerateFileSystemEntries(folder).Any()) { Directory.Delete(folder); }
        }
    }

    /// <summary>
    /// HttpClient built with only a handler also disposes that handler, including one the caller
    /// passed in.
    /// </summary>
    public void Dispose() => _http.Dispose();
}
