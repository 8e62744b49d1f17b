/*
 * Records for an update release description and for a check result telling whether that release is
 * available and compatible.
 */
using System.Net.Http.Headers;
using MelteFen.Data;
using MelteFen.Infrastructure;
using MelteFen.Licensing;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
namespace MelteFen.Mac;
public sealed record MacUpdateRelease(int Format, string Product, string Version, string Architecture,
    string MinimumMacOS, string InstallerUrl, long Size, string Sha256, string Notes);
public sealed record MacUpdateResult(MacUpdateRelease Release, bool Available, bool Compatible);
