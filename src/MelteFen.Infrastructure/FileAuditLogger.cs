using MelteFen.Application;

namespace MelteFen.Infrastructure;

/// <summary>Audit sink that writes to the Mac diagnostic log.</summary>
public sealed class FileAuditLogger : IAuditLogger
{
    // Route local-only diagnostics into the bounded/redacted Mac log.
    private readonly MelteFen.Mac.MacDiagnosticLog _log;
    public FileAuditLogger(string directory)=>_log=new MelteFen.Mac.MacDiagnosticLog(directory);
    /// <summary>
    /// The caller's message is not written. A fixed summary keeps operation details out of the
    /// diagnostic log.
    /// </summary>
    public void Information(string message)=>_log.Info("Database","Backup/restore","Database operation completed. Details are available in Backups & restore.");
    public void Error(string message, Exception exception)=>_log.Error("Database","Backup/restore",exception);
}
