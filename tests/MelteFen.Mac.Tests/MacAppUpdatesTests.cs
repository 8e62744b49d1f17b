/*
 * Tests MacAppUpdates against an in-memory HTTP handler instead of the network. CheckAsync fetches
 * the feed, refuses entries that are not this app's release, and compares version and minimum
 * macOS. DownloadAsync fetches the installer and checks its size and SHA-256 before calling the
 * verifier it is given. Each instance owns a temporary folder that must be empty after any failed
 * or cleaned-up download.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;
using Xunit;

namespace MelteFen.Mac.Tests;

public class MacAppUpdatesTests : IDisposable
{
    /// <summary>
    /// These are the only bytes served as an installer. Release derives its default size and hash
    /// from them, so a download matches unless a fact overrides one.
    /// </summary>
    private static readonly byte[] Package = "stand-in installer bytes"u8.ToArray();
    private readonly string _dir = Directory.CreateTempSubdirectory("meltefen-update-").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>
    /// Builds a feed entry for this app's bundle id, with an installer URL that follows the
    /// version. Every default agrees with Package, so each case can break exactly one field.
    /// </summary>
    private static MacUpdateRelease Release(string version = "1.5.0", string minimumMacOS = "13.0.0",
        string product = MacAppUpdates.BundleId, string? installerUrl = null, long? size = null, string? sha256 = null) =>
        new(1, product, version, "arm64", minimumMacOS,
            installerUrl ?? $"https://vendor.example/meltefen/releases/MelteFen-{version}.pkg",
            size ?? Package.Length, sha256 ?? Convert.ToHexStringLower(SHA256.HashData(Package)), "Faster proofs.");

    /// <summary>
    /// Records each requested URL in order and answers with respond, letting facts assert how many
    /// requests were made and to where.
    /// </summary>
    private sealed class Server(Func<HttpRequestMessage, HttpResponseMessage> respond) : HttpMessageHandler
    {
        public List<string> Requests { get; } = [];

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            Requests.Add(request.RequestUri!.ToString());
            return Task.FromResult(respond(request));
        }
    }

    /// <summary>
    /// Answers the feed URL with the release as JSON, and any other URL, where downloads go, with
    /// Package.
    /// </summary>
    private static Server Serving(MacUpdateRelease feed) => new(request => request.RequestUri!.ToString() == MacAppUpdates.Feed
        ? new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(JsonSerializer.Serialize(feed)) }
        : new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(Package) });

    [Theory]
    [InlineData("1.5.0", "13.0.0", true, true)]
    [InlineData("1.4.0", "13.0.0", false, true)]
    [InlineData("1.5.0", "15.0.0", true, false)]
    public async Task CheckComparesTheFeedWithTheInstalledVersionAndMacOS(string version, string minimumMacOS, bool available, bool compatible)
    {
        var server = Serving(Release(version, minimumMacOS));
        using var updates = new MacAppUpdates(server);

        // Installed 1.4.0 on macOS 14.5: a 1.5.0 feed is Available and a 1.4.0 feed is not. A
        // minimum of 15.0.0 exceeds 14.5, making the release incompatible, while 13.0.0 does not.
        var result = await updates.CheckAsync("1.4.0", new Version(14, 5, 0));

        Assert.Equal((available, compatible, version), (result!.Available, result.Compatible, result.Release.Version));
        // A check makes exactly one request, to the feed, and downloads nothing.
        Assert.Equal(MacAppUpdates.Feed, Assert.Single(server.Requests));
    }

    [Theory]
    [InlineData("wrong product", "not for PELDELIN Tag Print")]
    [InlineData("wrong installer address", "download address is not authorized")]
    [InlineData("404", "not available yet")]
    [InlineData("redirect", "302")]
    [InlineData("200 with Location", "update address changed")]
    public async Task CheckRefusesFeedsThatAreNotThisAppsRelease(string feed, string message)
    {
        // Each case breaks one thing: a foreign bundle id, an installer hosted elsewhere, a
        // missing feed, a 302 redirect, and a 200 response carrying a Location header.
        var server = feed switch
        {
            "wrong product" => Serving(Release(product: "com.example.other")),
            "wrong installer address" => Serving(Release(installerUrl: "https://elsewhere.example/meltefen/releases/MelteFen-1.5.0.pkg")),
            "404" => new Server(_ => new HttpResponseMessage(HttpStatusCode.NotFound)),
            "redirect" => new Server(_ => new HttpResponseMessage(HttpStatusCode.Redirect) { Headers = { Location = new Uri("https://elsewhere.example/stable.json") } }),
            _ => new Server(_ => new HttpResponseMessage(HttpStatusCode.OK) { Headers = { Location = new Uri("https://elsewhere.example/stable.json") }, Content = new StringContent(JsonSerializer.Serialize(Release())) })
        };
        using var updates = new MacAppUpdates(server);

        // ThrowsAnyAsync accepts any exception type, so only the message text is pinned.
        var error = await Assert.ThrowsAnyAsync<Exception>(() => updates.CheckAsync("1.4.0", new Version(14, 5, 0)));

        Assert.Contains(message, error.Message);
        // One request in every case: the redirect target is never followed and no installer is
        // fetched.
        Assert.Single(server.Requests);
    }

    [Fact]
    public async Task DownloadChecksTheHashBeforeTheMacVerifierWhichStopsItOffMacOS()
    {
        var release = Release();
        using var updates = new MacAppUpdates(Serving(release));
        string? verified = null;

        // The verifier receives the downloaded file's path. Reading it here proves the bytes are
        // on disk before verification runs.
        var installer = await updates.DownloadAsync(release, _dir, (path, _, _) => { verified = File.ReadAllText(path); return Task.CompletedTask; });

        Assert.Equal("stand-in installer bytes", verified);
        // The installer is saved under a name built from the app name and release version, inside
        // a folder the download creates. The fact deletes both so the temporary folder ends empty.
        Assert.Equal("Install PELDELIN Tag Print 1.5.0.pkg", Path.GetFileName(installer));
        File.Delete(installer);
        Directory.Delete(Path.GetDirectoryName(installer)!);

        // The real verifier throws here, and the download must then remove its file and folder.
        await Assert.ThrowsAsync<PlatformNotSupportedException>(() => updates.DownloadAsync(release, _dir, MacUpdateInstallerVerifier.VerifyAsync));
        Assert.Empty(Directory.EnumerateFileSystemEntries(_dir));
    }

    [Theory]
    [InlineData(1, null, "does not match this release")]
    [InlineData(0, "0000000000000000000000000000000000000000000000000000000000000000", "Installer verification failed")]
    public async Task DownloadRefusesAnInstallerOfTheWrongSizeOrHash(int extraBytes, string? sha256, string message)
    {
        // One extra byte in the expected size fails the size check. A correct size with a hash
        // that does not match Package fails the hash check instead.
        var release = Release(size: Package.Length + extraBytes, sha256: sha256);
        using var updates = new MacAppUpdates(Serving(release));
        var verifierCalled = false;

        var error = await Assert.ThrowsAsync<InvalidDataException>(() => updates.DownloadAsync(release, _dir, (_, _, _) => { verifierCalled = true; return Task.CompletedTask; }));

        Assert.Contains(message, error.Message);
        // Both checks run before the verifier, so it is never called on a bad file, and nothing is
        // left behind.
        Assert.False(verifierCalled);
        Assert.Empty(Directory.EnumerateFileSystemEntries(_dir));
    }
}
