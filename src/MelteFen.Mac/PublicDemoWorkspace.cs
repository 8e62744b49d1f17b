/*
 * Prepares a separate public sample workspace. The folder must have a fixed name and a marker
 * file, and the sample database is built in a temporary subfolder. There it is filled with demo
 * data, rewritten with sample values by Seed, and backed up. The backup file is then moved into
 * place as the app database. Mark swaps the watermark text for a demo one, and NoOwnerStore
 * refuses all owner-credential reads and writes.
 */
using Microsoft.Data.Sqlite;
using MelteFen.Application;
using MelteFen.Data;
using MelteFen.Domain;
using MelteFen.Infrastructure;
using System.IO;

namespace MelteFen.Mac;

/// Separate prepared samples; never customer production data.
public static class PublicDemoWorkspace
{
 public const string FolderName="PELDELIN Tag Print Public Demo";

 public static void ValidateDirectory(string directory)
 {
  // The last segment of the full path must equal FolderName. A trailing separator is trimmed
  // first.
  if(string.IsNullOrEmpty(directory)||Path.GetFileName(Path.TrimEndingDirectorySeparator(Path.GetFullPath(directory)))!=FolderName)throw new InvalidOperationException("Public samples must use their separate demo folder.");
  Directory.CreateDirectory(directory);var marker=Path.Combine(directory,"public-demo-v1.txt");
  // A folder without the marker is only adopted when it is empty. A folder that has the marker is
  // accepted with any contents.
  if(!File.Exists(marker)){if(Directory.EnumerateFileSystemEntries(directory).Any())throw new InvalidOperationException("This folder was not created for public samples. Customer data cannot be opened as a demo.");File.WriteAllText(marker,"Separate public demo. All output must be marked. No customer license.\n");}
 }

 public static void InitializeDatabase(AppPaths paths,Action? beforePublish=null)
 {
  ValidateDirectory(paths.DataDirectory);
  // Refuses to run if an app database already exists, so existing demo data is never overwritten.
  if(File.Exists(paths.DatabasePath))throw new InvalidOperationException("Existing demo data must not be replaced by starter products.");
  // Builds inside a unique subfolder so the app database path only ever receives a finished file.
  var root=Path.Combine(paths.DataDirectory,"sample-preparation-"+Guid.NewGuid().ToString("N"));Directory.CreateDirectory(root);
  var init=new DatabaseInitializer(Path.Combine(root,"samples.db"));
  try
  {
   init.InitializeWithDevelopmentDemoData();Seed(init.ConnectionString);
   // Protect the complete populated demo before exposing path as the app database.
   var backup=new SQLiteBackupService(init.ConnectionString,root,new FileAuditLogger(paths.LogDirectory)).CreateBackupWithoutCoordination("PreparedDemo");
   // beforePublish runs after the backup and before the move. File.Move without overwrite fails if
   // a database appeared at the target in the meantime.
   beforePublish?.Invoke();File.Move(backup,paths.DatabasePath);
  }
  finally{using var pooled=new SqliteConnection(init.ConnectionString);SqliteConnection.ClearPool(pooled);if(Directory.Exists(root))Directory.Delete(root,true);}
 }

 /// <summary>
 /// Replaces seeded values with sample text, then adds a second product that reuses the first
 /// configuration as its template. At least one product and one configuration must exist, or First
 /// throws.
 /// </summary>
 internal static void Seed(string connection)
 {
  // The bulk updates run in one transaction, so either all tables are rewritten or none are.
  using var c=new SqliteConnection(connection);c.Open();using var t=c.BeginTransaction();using var command=c.CreateCommand();command.Transaction=t;
  // These UPDATE statements have no WHERE clause, so they change every row in each table.
  command.CommandText="""
UPDATE LicensedCompanies SET CompanyName='DEMO Sample Farm';
UPDATE Products SET Name='DEMO Seedless Watermelon',Brand='DEMO Sample Farm';
UPDATE ProductConfigurations SET Gtin='00012345678905',PackSize='Sample carton',GrowerPacker='DEMO Sample Farm',CompanyName='DEMO Sample Farm',LocationText='Sample location',CountryOfOrigin='USA',DefaultOriginSubdivisionCode='TX',OrganicDesignation='',Customer='',FirstSourceText='',AdditionalCustomerData='',VoicePickCode='',PackWeek='',TwoDimensionalCodeData='DEMO SAMPLE - NOT FOR PRODUCT USE',DefaultTemplateId='peldelin_harmonized_2024_us',BasicCaseIdentifierMode='Upc',Plu='4032';
UPDATE LicenseRecords SET Notes='Public sample workspace; always watermarked. Not a customer license.';
""";command.ExecuteNonQuery();t.Commit();using var repo=new SQLiteApplicationRepository(connection);var firstProduct=repo.GetProducts(false).First();var second=repo.SaveProduct(new Product{Name="DEMO Roma Tomatoes",Commodity="TOMATOES",Variety="ROMA",Brand="DEMO Sample Farm",LicensedCompanyId=firstProduct.LicensedCompanyId!});var cfg=repo.GetProductConfigurations(false).First();cfg.Id=0;cfg.ProductId=second;cfg.Gtin="00012345678912";cfg.PackSize="Sample 25 lb carton";cfg.Plu="4087";repo.SaveProductConfiguration(cfg);
 }

 /// <summary>
 /// The replacement only takes effect where the marked output contains the exact development text.
 /// </summary>
 public static string Mark(string zpl)=>MacPrintingService.MarkDevelopment(zpl).Replace("MAC DEVELOPMENT - NOT FOR PRODUCT USE","DEMO - NOT FOR PRODUCT USE");

 internal sealed class NoOwnerStore:IOwnerSecurityAnchorStore
 {
  public bool EnrollmentMarkerExists=>false;public bool ProtectedPayloadExists=>false;
  public OwnerSecurityAnchor Read()=>throw new InvalidOperationException("The sample demo has no owner credentials.");
  public void Write(OwnerSecurityAnchor value)=>throw new InvalidOperationException("The sample demo cannot issue or change a license.");
 }
}
