/*
 * Builds a support ZIP that the operator saves locally. Export gathers environment, database
 * health, backup, printer, license and recent log data, serializes it to report.json and
 * diagnostics.json beside a read-me, and records each entry's SHA-256 hex digest in manifest.json.
 * The archive is written to a uniquely named temporary file next to the destination, checked by
 * Validate, then moved into place, so a failure leaves nothing at the destination. Database opens
 * the SQLite file read-only and relies on Q, R, HasTable and RecentMacJobs, with string values
 * passed through MacDiagnosticLog.Redact.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using MelteFen.Infrastructure;
namespace MelteFen.Mac;
public sealed class MacSupportReport
{
 /// <summary>
 /// The same text opens "Read me.txt" inside the archive.
 /// </summary>
 public const string Disclosure="This ZIP contains the app and macOS versions, database health (not its records), backup dates, printer/queue names, recent job identifiers and submission receipts, license status/expiry/company allowance, and redacted technical errors. It does not contain your database, products, GTINs, label payloads, passwords or license files. Review it before emailing it to sales@labelvendor.example. Nothing is uploaded automatically.";
 private readonly AppPaths _paths;private readonly MelteFen.Licensing.CustomerLicenseClient? _license;private readonly IMacPrinterBackend _printer;private readonly MacDiagnosticLog _log;
 /// <summary>
 /// Without a printer backend, MacCupsBackend is used. A null license client is kept and later
 /// reported as the development / license unavailable mode.
 /// </summary>
 public MacSupportReport(AppPaths paths,MelteFen.Licensing.CustomerLicenseClient? license=null,IMacPrinterBackend? printer=null){_paths=paths;_license=license;_printer=printer??new MacCupsBackend();_log=new MacDiagnosticLog(paths.LogDirectory);}
 /// <summary>
 /// Uses local time down to the second, so two exports within the same second get the same
 /// suggested name.
 /// </summary>
 public static string SuggestedName=>"PELDELIN_Tag_Print_Support_"+DateTime.Now.ToString("yyyy-MM-dd_HHmmss")+".zip";
 /// <summary>
 /// The extension check ignores case. The data root is trimmed and then given one separator, so a
 /// sibling folder such as "Data2" is not mistaken for being inside "Data". Both location checks
 /// ignore case.
 /// </summary>
 public void Export(string destination,bool overwrite=false){var dest=Path.GetFullPath(destination);if(Path.GetExtension(dest).ToLowerInvariant()!=".zip")throw new InvalidOperationException("Save the support report as a .zip file.");var dataRoot=Path.TrimEndingDirectorySeparator(_paths.DataDirectory);if(dest.StartsWith(dataRoot+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase)||dest.StartsWith(Path.GetFullPath(AppContext.BaseDirectory),StringComparison.OrdinalIgnoreCase))throw new InvalidOperationException("Choose Documents, Desktop or another location outside the application and its data folder.");
  // The temporary file sits in the destination's folder, so the final File.Move is a rename on the
  // same volume.
  var temp=dest+"."+Guid.NewGuid().ToString("N")+".writing";
  try{
   var errors=new List<object>();
   // Capture runs one section. On an exception it logs it, adds the component, exception type name
   // and HResult to errors, and returns an ok=false placeholder, so one failing section does not
   // abort the export.
   object Capture(string component,Func<object> action){try{return action();}catch(Exception ex){_log.Error("Support",component,ex);errors.Add(new{component,ex.GetType().Name,ex.HResult});return new{ok=false,message="Contact support with this report. No repairs were attempted."};}}
   // report holds a reference to errors, not a copy. It is serialized only after diag is captured,
   // so a diagnostics failure still appears in report.json's errors. install is "Applications"
   // only when the base directory starts with "/Applications/", and that match is case-sensitive.
   var report=new{schemaVersion=1,generatedUtc=DateTimeOffset.UtcNow,app=new{product="PELDELIN Tag Print",version=MacDiagnosticLog.Version,file=System.Reflection.Assembly.GetEntryAssembly()?.GetName().Version?.ToString(),os=System.Runtime.InteropServices.RuntimeInformation.OSDescription,osArchitecture=System.Runtime.InteropServices.RuntimeInformation.OSArchitecture.ToString(),processArchitecture=System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture.ToString(),runtime=System.Runtime.InteropServices.RuntimeInformation.FrameworkDescription,install=AppContext.BaseDirectory.StartsWith("/Applications/",StringComparison.Ordinal)?"Applications":"Other location",loggingFailure=_log.LastWriteFailure},database=Capture("Inspect database",Database),backup=new{reminder=BackupReminder.Read(_paths),databaseIncluded=false},printers=Capture("Query Mac printer queues",()=>_printer.Discover().Select(p=>new{redactedQueue=MacDiagnosticLog.Redact(p.Name),redactedDisplay=MacDiagnosticLog.Redact(p.DisplayName),targetLabel=p.Supported?"Zebra ZD621 USB / ZPL / 203 DPI":"Other printer",p.Supported,p.UsbConnected,p.Enabled,p.Accepting,p.Offline,p.BlockReason}).ToArray()),license=Capture("Evaluate license",()=>{var s=_license?.Evaluate();return new{mode=_license==null?"Development / license unavailable":_license.IsOffline?"Signed offline":"Online",s?.Allowed,Status=s?.Entitlement?.Status??"Unavailable",s?.Entitlement?.LicenseExpiresUtc,s?.Entitlement?.CompanyLimit};}),errors,privacy="No databases, catalog records, label payloads, license files or credentials included. No automatic transmission."};
   // Merges what ReadRecent(250) returns from the app log and the startup log, sorts by timestamp
   // and keeps the newest 250. For example, 200 + 100 entries give 300, and the oldest 50 are
   // dropped. Copies made with `with` carry the redacted text fields.
   var diag=Capture("Read diagnostics",()=>_log.ReadRecent(250).Concat(new MacDiagnosticLog(MacDiagnosticLog.StartupDirectory).ReadRecent(250)).OrderBy(e=>e.Timestamp).TakeLast(250).Select(e=>e with{Description=MacDiagnosticLog.Redact(e.Description),Operation=MacDiagnosticLog.Redact(e.Operation),TechnicalDetails=MacDiagnosticLog.Redact(e.TechnicalDetails)}).ToArray());
   // These keys become the archive entry names, and Validate requires exactly these three names in
   // the manifest.
   var files=new Dictionary<string,byte[]>{["Read me.txt"]=Encoding.UTF8.GetBytes("PELDELIN Tag Print support report\n\n"+Disclosure+"\n\nUse report.json for environment, database, printers, license and recent jobs. JobId identifies app history; QueueJobId is the validated numeric Mac print queue job number. Receipt retains the matching queue-name/job-number identifier when the queue name is safe to export. Unrecognized receipt content is omitted. Use diagnostics.json for errors and stack traces. Queue acceptance does not confirm physical labels. No database repair was performed.\nContact: sales@labelvendor.example\nWebsite: https://labelvendor.example\n"),
    ["report.json"]=JsonSerializer.SerializeToUtf8Bytes(report,new JsonSerializerOptions{WriteIndented=true}),["diagnostics.json"]=JsonSerializer.SerializeToUtf8Bytes(diag,new JsonSerializerOptions{WriteIndented=true})};
   // The manifest is hashed before it is added to files, so it covers only the other three
   // entries. Validate compares hashes using the same uppercase Convert.ToHexString form.
   var manifest=files.ToDictionary(f=>f.Key,f=>Convert.ToHexString(SHA256.HashData(f.Value)));files["manifest.json"]=JsonSerializer.SerializeToUtf8Bytes(manifest,new JsonSerializerOptions{WriteIndented=true});
   // CreateNew fails if the temporary name already exists. Disposing the ZipArchive before
   // Validate writes the central directory; without that, the file on disk would not yet be a
   // readable ZIP.
   using(var fs=new FileStream(temp,FileMode.CreateNew,FileAccess.Write,FileShare.None))using(var z=new ZipArchive(fs,ZipArchiveMode.Create))foreach(var f in files){using var e=z.CreateEntry(f.Key).Open();e.Write(f.Value);}
   // Reopens the file from disk, so the bytes checked are the bytes that will be moved.
   Validate(temp);
   // Restricts the archive to owner read/write before it becomes visible at the destination.
   if(OperatingSystem.IsMacOS())File.SetUnixFileMode(temp,UnixFileMode.UserRead|UnixFileMode.UserWrite);
   // With overwrite false, an existing destination makes Move throw. The catch below rethrows that
   // as an IOException, and the finally block deletes the temporary file.
   File.Move(temp,dest,overwrite);
   _log.Info("Support","Export report","Verified support ZIP saved at the operator's chosen destination. Nothing transmitted.");
  }catch(Exception ex){_log.Error("Support","Export report",ex);throw new IOException("The support report was not saved. Choose a writable folder with free space and try again. Existing files were not replaced unless a complete archive was verified.",ex);}
  finally{if(File.Exists(temp))File.Delete(temp);}
 }
 /// <summary>
 /// Exceptions here propagate to Capture, which records them in errors.
 /// </summary>
 private object Database(){
  if(!File.Exists(_paths.DatabasePath))return new{ok=false,message="Database file missing"};
  // Read-only mode with pooling off means the connection holds no file handle after disposal.
  // DefaultTimeout is 5 seconds.
  using var c=new Microsoft.Data.Sqlite.SqliteConnection(new Microsoft.Data.Sqlite.SqliteConnectionStringBuilder{DataSource=_paths.DatabasePath,Mode=Microsoft.Data.Sqlite.SqliteOpenMode.ReadOnly,Pooling=false,DefaultTimeout=5}.ConnectionString);c.Open();
  var version=Convert.ToInt32(Q("PRAGMA user_version",c));
  // compatibility compares user_version with the expected version. For example, a file at 17 when
  // 18 is expected gives "Migration required". Optional tables are probed with HasTable and become
  // empty arrays when absent.
  return new{ok=true,integrity=Convert.ToString(Q("PRAGMA integrity_check",c)),foreignKeyViolations=Convert.ToInt64(Q("SELECT COUNT(*) FROM pragma_foreign_key_check",c)),version,expected=MelteFen.Data.DatabaseInitializer.CurrentSchemaVersion,compatibility=version>MelteFen.Data.DatabaseInitializer.CurrentSchemaVersion?"Needs newer app":version<MelteFen.Data.DatabaseInitializer.CurrentSchemaVersion?"Migration required":"Current",printers=HasTable("Printers",c)?R("SELECT FriendlyName,WindowsPrinterName,PrinterType,Dpi,Active FROM Printers LIMIT 50",new[]{"Name","Queue","Type","Dpi","Active"},c):Array.Empty<object>(),
    jobs=HasTable("MacPrintSubmissions",c)?RecentMacJobs(c):Array.Empty<object>(),
    recovery=HasTable("MacPrintSafetyAudit",c)?R("SELECT s.OriginalJobId,a.PreviousStatus,a.NewStatus,a.TimestampUtc FROM MacPrintSafetyAudit a JOIN MacPrintSafetyJobs s ON s.JobKey=a.JobKey ORDER BY a.rowid DESC LIMIT 100",new[]{"OriginalJobId","PreviousStatus","NewStatus","TimestampUtc"},c):Array.Empty<object>()};
 }
 /// <summary>
 /// Returns the number from a receipt of the form "&lt;queue&gt;-&lt;number&gt;", or null. 138 =
 /// 127 + "-" + 10 digits. For example, "Lab_1" with "Lab_1-42" gives 42, and "Lab_1-042" gives
 /// null. "Lab_1-3000000000" passes the digit pattern but overflows int in TryParse, so it also
 /// gives null.
 /// </summary>
 private static int? SafeQueueJobId(string? queue,string? receipt){
  if(queue==null||receipt==null||queue.Length>127||receipt.Length>138||!System.Text.RegularExpressions.Regex.IsMatch(queue,@"\A[A-Za-z0-9_][A-Za-z0-9_.-]{0,126}\z")||!receipt.StartsWith(queue+"-",StringComparison.Ordinal))return null;
  var suffix=receipt[(queue.Length+1)..];
  return System.Text.RegularExpressions.Regex.IsMatch(suffix,@"\A[1-9][0-9]{0,9}\z")&&int.TryParse(suffix,System.Globalization.NumberStyles.None,System.Globalization.CultureInfo.InvariantCulture,out var value)?value:null;
 }
 /// <summary>
 /// Any mismatch throws InvalidDataException: an entry count other than four, duplicate names,
 /// manifest keys other than the three content entries, a hash difference, or report/diagnostics
 /// content that is not JSON.
 /// </summary>
 public static void Validate(string path){
  using var z=ZipFile.OpenRead(path);
  if(z.Entries.Count!=4||z.Entries.Select(e=>e.FullName).Distinct().Count()!=4)throw new InvalidDataException("Unexpected support archive entries.");
  using var ms=z.GetEntry("manifest.json")?.Open()??throw new InvalidDataException("Missing support manifest.");
  var m=JsonSerializer.Deserialize<Dictionary<string,string>>(ms)??throw new InvalidDataException("Invalid support manifest.");
  if(m.Count!=3||!m.Keys.OrderBy(x=>x).SequenceEqual(new[]{"Read me.txt","diagnostics.json","report.json"}.OrderBy(x=>x)))throw new InvalidDataException("Invalid support manifest.");
  foreach(var pair in m){using var stream=z.GetEntry(pair.Key)?.Open()??throw new InvalidDataException("Missing report entry.");if(Convert.ToHexString(SHA256.HashData(stream))!=pair.Value)throw new InvalidDataException("Support report verification failed.");}
  foreach(var name in new[]{"report.json","diagnostics.json"}){using var stream=z.GetEntry(name)!.Open();System.Text.Json.JsonDocument.Parse(stream).Dispose();}
 }
 /// <summary>
 /// Returns the first column of the first row, or null when the query yields no rows.
 /// </summary>
 private static object? Q(string sql,Microsoft.Data.Sqlite.SqliteConnection c){using var cmd=c.CreateCommand();cmd.CommandText=sql;return cmd.ExecuteScalar();}
 /// <summary>
 /// Maps columns to names by position, so fields must not be longer than the selected columns. Each
 /// row becomes a dictionary, which makes the JSON keys the given names.
 /// </summary>
 private static object[] R(string sql,string[] fields,Microsoft.Data.Sqlite.SqliteConnection c){using var cmd=c.CreateCommand();cmd.CommandText=sql;using var r=cmd.ExecuteReader();var rows=new List<object>();while(r.Read()){var d=new Dictionary<string,object?>();for(var i=0;i<fields.Length;i++)d[fields[i]]=r.IsDBNull(i)?null:r.GetValue(i) is string text?MacDiagnosticLog.Redact(text):r.GetValue(i);rows.Add(d);}return rows.ToArray();}
 private static object[] RecentMacJobs(Microsoft.Data.Sqlite.SqliteConnection c){
  // The LEFT JOIN keeps the 100 newest jobs even when no submission row exists; their receipt
  // column is null.
  using var cmd=c.CreateCommand();cmd.CommandText="SELECT j.Id,j.TimestampUtc,j.Status,j.Quantity,j.PrinterWindowsQueue,j.PrinterDriverName,m.CupsRequestId FROM PrintJobs j LEFT JOIN MacPrintSubmissions m ON j.Id=m.PrintJobId ORDER BY j.Id DESC LIMIT 100";
  using var r=cmd.ExecuteReader();var rows=new List<object>();
  // A null receipt stays null. A receipt that fails SafeQueueJobId is replaced. A receipt is kept
  // verbatim only when redaction left the queue name unchanged, since it embeds that name. Column
  // 5 (PrinterDriverName) is exported as ProductLabel.
  while(r.Read()){var queue=Text(4,r);var redactedQueue=MacDiagnosticLog.Redact(queue);var receipt=Text(6,r);var queueJobId=SafeQueueJobId(queue,receipt);var redactedReceipt=receipt==null?null:queueJobId is null?"[unrecognized queue receipt removed]":redactedQueue==queue?receipt:"[queue receipt redacted]";rows.Add(new{JobId=r.GetInt64(0),TimestampUtc=MacDiagnosticLog.Redact(Text(1,r)),Status=MacDiagnosticLog.Redact(Text(2,r)),Quantity=r.GetInt64(3),Queue=redactedQueue,ProductLabel=MacDiagnosticLog.Redact(Text(5,r)),QueueReceipt=redactedReceipt,QueueJobId=queueJobId});}
  return rows.ToArray();
 }
 /// <summary>
 /// Returns null for a database NULL.
 /// </summary>
 private static string? Text(int i,Microsoft.Data.Sqlite.SqliteDataReader r)=>r.IsDBNull(i)?null:r.GetString(i);
 /// <summary>
 /// Passes the table name as a parameter and counts matching sqlite_master rows.
 /// </summary>
 private static bool HasTable(string name,Microsoft.Data.Sqlite.SqliteConnection c){using var cmd=c.CreateCommand();cmd.CommandText="SELECT COUNT(*) FROM sqlite_master WHERE type='table' AND name=$name";cmd.Parameters.AddWithValue("$name",name);return Convert.ToInt64(cmd.ExecuteScalar())>0;}
}
