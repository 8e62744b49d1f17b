/*
 * Checks a downloaded installer package before it is used, by running macOS command-line tools.
 * VerifyAsync first gets pkgutil's signature report and spctl's install assessment and checks them
 * with ValidateIdentity. It then expands the package into a temporary folder and checks its single
 * PackageInfo with ValidatePackageInfo. Any mismatch or tool failure throws, and the expanded
 * folder is deleted whatever the outcome.
 */
using System.Diagnostics;
using System.IO;

namespace MelteFen.Mac;

public static class MacUpdateInstallerVerifier
{
 /// <summary>
 /// Runs a tool and returns its standard output followed by its error output. It throws if the exit
 /// code is nonzero, and kills the process tree if anything fails.
 /// </summary>
 static async Task<string> Command(string executable,string[] arguments,CancellationToken cancellation)
 {
  var info=new ProcessStartInfo(executable){UseShellExecute=false,RedirectStandardOutput=true,RedirectStandardError=true};
  // Native diagnostics must not depend on or display a cultured/localized identity.
  info.Environment["LC_ALL"]="C";info.Environment["LANG"]="C";foreach(var a in arguments)info.ArgumentList.Add(a);using var process=Process.Start(info)??throw new IOException("macOS could not verify the installer.");
  // The wait ends when either the caller cancels or 90 seconds pass.
  using var timeout=CancellationTokenSource.CreateLinkedTokenSource(cancellation);timeout.CancelAfter(TimeSpan.FromSeconds(90));
  // Output and error are read concurrently while the process runs. Reading stdout
  // before stderr could deadlock if either stream filled its pipe buffer.
  var output=process.StandardOutput.ReadToEndAsync(timeout.Token);var error=process.StandardError.ReadToEndAsync(timeout.Token);
  // The two streams are joined so that the text checks match whichever stream the tool wrote to.
  try{await process.WaitForExitAsync(timeout.Token).ConfigureAwait(false);var standard=await output.ConfigureAwait(false);var errorText=await error.ConfigureAwait(false);var value=standard+errorText;if(process.ExitCode!=0)throw new InvalidDataException("macOS could not verify this installer. Nothing was installed. Contact support.");return value;}
  catch{if(!process.HasExited)process.Kill(true);throw;}
 }

 /// <summary>
 /// Needs three things: the exact signer string, one of two accepted trust-status lines, and a
 /// notarized-source line in the assessment. All matches are ordinal, so text that differs only in
 /// case does not pass.
 /// </summary>
 public static void ValidateIdentity(string signature, string assessment)
 {
  // Only stable identity/status fragments and the notarization source are matched.
  if(!signature.Contains("Developer ID Installer: HD Produce Group, LLC (TEAMID0000)",StringComparison.Ordinal)||
   (!signature.Contains("Status: signed by a certificate trusted by macOS",StringComparison.Ordinal)&&
    !signature.Contains("Status: signed by a developer certificate issued by Apple for distribution",StringComparison.Ordinal))||
   !assessment.Contains("source=Notarized Developer ID",StringComparison.Ordinal))throw new InvalidDataException("This installer is not verified as Apple-notarized software from HD Produce Group, LLC.");
 }

 public static void ValidatePackageInfo(string xml,string version)
 {
  using var textReader=new StringReader(xml);
  // Prohibiting DTDs, disabling the resolver and capping the document at 131072 characters keep
  // parsing bounded to this one string.
  var readerSettings=new System.Xml.XmlReaderSettings{DtdProcessing=System.Xml.DtdProcessing.Prohibit,XmlResolver=null,MaxCharactersInDocument=131072};
  using var reader=System.Xml.XmlReader.Create(textReader,readerSettings);
  // The main app bundle is found by its fixed path. If two bundles share that path,
  // SingleOrDefault throws.
  var root=System.Xml.Linq.XDocument.Load(reader).Root;var bundles=root?.Elements("bundle").ToArray();var main=bundles?.SingleOrDefault(b=>b.Attribute("path")?.Value=="./PELDELIN Tag Print.app");
  // Maps each expected helper bundle path to its required bundle identifier.
  var helpers=new Dictionary<string,string>{["./PELDELIN Tag Print.app/Contents/Frameworks/Sparkle.framework"]="org.sparkle-project.Sparkle",["./PELDELIN Tag Print.app/Contents/Frameworks/Sparkle.framework/Versions/B/Updater.app"]="org.sparkle-project.Sparkle.Updater",["./PELDELIN Tag Print.app/Contents/Frameworks/Sparkle.framework/Versions/B/XPCServices/Downloader.xpc"]="org.sparkle-project.DownloaderService",["./PELDELIN Tag Print.app/Contents/Frameworks/Sparkle.framework/Versions/B/XPCServices/Installer.xpc"]="org.sparkle-project.InstallerLauncher"};
  // Accepts either the main bundle alone or exactly five bundles: the main one plus the four
  // helpers, each with its mapped id, a fixed version pair and a distinct path. If the main bundle
  // is missing among five, all five would have to be helpers, but only four helper paths exist, so
  // the check fails.
  bool firstRelease=bundles is{Length:1}||bundles is{Length:5}&&bundles.Where(b=>!ReferenceEquals(b,main)).All(b=>helpers.TryGetValue(b.Attribute("path")?.Value??"",out var id)&&id==b.Attribute("id")?.Value&&b.Attribute("CFBundleShortVersionString")?.Value=="2.10.0"&&b.Attribute("CFBundleVersion")?.Value=="2064")&&bundles.Select(b=>b.Attribute("path")?.Value).Distinct().Count()==5;
  // The root must carry the expected identifier, the release version, /Applications as install
  // location and relocatable="false". It may have no scripts element, and any relocate element
  // must be empty. The main bundle's id, path and both version attributes must equal the release
  // version string.
  if(root?.Name!="pkg-info"||root.Attribute("identifier")?.Value!="com.obtatia.meltefen.customer.installer"||root.Attribute("version")?.Value!=version||root.Attribute("install-location")?.Value!="/Applications"||root.Attribute("relocatable")?.Value!="false"||root.Element("scripts")!=null||root.Element("relocate") is {} relocate&&(relocate.HasElements||relocate.HasAttributes||!string.IsNullOrWhiteSpace(relocate.Value))||!firstRelease||main==null
   ||main.Attribute("id")?.Value!="com.obtatia.meltefen.customer"||main.Attribute("path")?.Value!="./PELDELIN Tag Print.app"||main.Attribute("CFBundleVersion")?.Value!=version||main.Attribute("CFBundleShortVersionString")?.Value!=version)throw new InvalidDataException("This installer does not match the expected app and version. Nothing was installed.");
 }

 public static async Task VerifyAsync(string package,MacUpdateRelease release,CancellationToken cancellation=default)
 {
  if(!OperatingSystem.IsMacOS())throw new PlatformNotSupportedException("Installer verification requires macOS.");
  var signature=await Command("/usr/sbin/pkgutil",["--check-signature",package],cancellation).ConfigureAwait(false);
  var assessment=await Command("/usr/sbin/spctl",["--assess","--type","install","--verbose=4",package],cancellation).ConfigureAwait(false);
  // Expands into a uniquely named sibling folder so concurrent or repeated checks do not collide.
  ValidateIdentity(signature,assessment);var expanded=Path.Combine(Path.GetDirectoryName(package)!,"verify-"+Guid.NewGuid().ToString("N"));
  try
  {
   await Command("/usr/sbin/pkgutil",["--expand",package,expanded],cancellation).ConfigureAwait(false);var infos=Directory.GetFiles(expanded,"PackageInfo",SearchOption.AllDirectories);
   // Exactly one PackageInfo file is accepted, so nested or extra component packages are rejected.
   if(infos.Length!=1)throw new InvalidDataException("Unexpected installer components. Contact support.");
   ValidatePackageInfo(await File.ReadAllTextAsync(infos[0],cancellation).ConfigureAwait(false),release.Version);
  }
  finally{if(Directory.Exists(expanded))Directory.Delete(expanded,true);}
 }

 /// <summary>
 /// Reads the product version through sw_vers, using the same locale, timeout and exit-code
 /// handling as the other commands.
 /// </summary>
 public static async Task<Version> MacOSVersion(CancellationToken cancellation=default)=>Version.Parse((await Command("/usr/bin/sw_vers",["-productVersion"],cancellation).ConfigureAwait(false)).Trim());
}
