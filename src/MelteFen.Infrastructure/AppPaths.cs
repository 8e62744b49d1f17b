/*
 * Works out every file and folder location the app uses under one data directory. The directory
 * comes from an environment variable when that is set, and otherwise from a fixed per-user
 * Application Support folder. The constructor computes all paths once and the setters are private,
 * so the values never change afterwards. EnsureDirectories creates the folders but not the
 * database, lock or restore files.
 */
namespace MelteFen.Infrastructure;

public sealed class AppPaths
{
    public const string DataDirectoryEnvironmentVariable = "MELTEFEN_MAC_DATA_DIR";

    /// <summary>
    /// With no argument, the data directory comes from the environment variable.
    /// </summary>
    public AppPaths() : this(Environment.GetEnvironmentVariable(DataDirectoryEnvironmentVariable)) { }
    public AppPaths(string? dataDirectory)
    {
        ProductionDataDirectory=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),"Library","Application Support","PELDELIN Tag Print Mac Development");
        // A whitespace-only value counts as unset and falls back to production data.
        IsAlternateDataSource=!string.IsNullOrWhiteSpace(dataDirectory);
        // A relative override is resolved against the current directory when the object is built.
        DataDirectory=IsAlternateDataSource?Path.GetFullPath(dataDirectory!):ProductionDataDirectory;
        DatabasePath=Path.Combine(DataDirectory,"meltefen.db");
        LogDirectory=Path.Combine(DataDirectory,"logs");
        ExportDirectory=Path.Combine(DataDirectory,"Exports");
        BackupDirectory=Path.Combine(DataDirectory,"Backups");
        HardwareTestDirectory=Path.Combine(DataDirectory,"HardwareTests");
        SupportPackageDirectory=Path.Combine(DataDirectory,"SupportPackages");
        RestoreStagingDirectory=Path.Combine(DataDirectory,"RestoreStaging");
        OperationLockPath=Path.Combine(DataDirectory,"meltefen.operation.lock");
        // Both pending-restore files sit inside the staging folder. That folder must exist, for
        // example through EnsureDirectories, before these files are written.
        PendingRestorePath=Path.Combine(RestoreStagingDirectory,"pending-restore.db");
        PendingRestoreRequestPath=Path.Combine(RestoreStagingDirectory,"pending-restore.request");
    }

    public string ProductionDataDirectory{get;private set;}
    public bool IsAlternateDataSource{get;private set;}
    public string DataSourceModeName => IsAlternateDataSource ? "Alternate Data Source" : "Production Data";
    public string DataDirectory{get;private set;}
    public string DatabasePath{get;private set;}
    public string LogDirectory{get;private set;}
    public string ExportDirectory{get;private set;}
    public string BackupDirectory{get;private set;}
    public string HardwareTestDirectory{get;private set;}
    /// <summary>Opt-in diagnostic bundles.</summary>
    public string SupportPackageDirectory{get;private set;}
    /// <summary>Staged restore candidates.</summary>
    public string RestoreStagingDirectory{get;private set;}
    public string OperationLockPath{get;private set;}
    public string PendingRestorePath{get;private set;}
    public string PendingRestoreRequestPath{get;private set;}

    /// <summary>
    /// CreateDirectory does nothing for folders that already exist, so this method can run
    /// repeatedly. Calling it twice leaves the folders as they are.
    /// </summary>
    public void EnsureDirectories()
    {
        Directory.CreateDirectory(DataDirectory);
        Directory.CreateDirectory(LogDirectory);
        Directory.CreateDirectory(ExportDirectory);
        Directory.CreateDirectory(BackupDirectory);
        Directory.CreateDirectory(HardwareTestDirectory);
        Directory.CreateDirectory(SupportPackageDirectory);
        Directory.CreateDirectory(RestoreStagingDirectory);
    }
}
