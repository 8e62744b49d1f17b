/*
 * Keeps processes apart by holding a lock file opened with no sharing. A second opener fails while
 * the first still has it open. Acquire retries every 100 ms until the timeout, writes who holds
 * the lock into the file, and returns the open stream as the lease. Disposing the lease releases
 * the lock.
 */
using System.Diagnostics;
using System.Text;
using MelteFen.Application;
using MelteFen.Domain;

namespace MelteFen.Infrastructure;

/// <summary>Cross-process advisory lock held as an exclusively opened file.</summary>
public sealed class FileApplicationOperationCoordinator:IApplicationOperationCoordinator
{
    private readonly string _lockPath;

    public FileApplicationOperationCoordinator(string lockPath)
    {
        if(string.IsNullOrWhiteSpace(lockPath))throw new ArgumentException("An operation lock path is required.",nameof(lockPath));
        // The path is resolved once, so later changes to the current directory do not move the
        // lock.
        _lockPath=Path.GetFullPath(lockPath);
    }

    public IDisposable Acquire(string operationName,TimeSpan timeout)
    {
        var label=string.IsNullOrWhiteSpace(operationName)?"application operation":operationName.Trim();
        // Creates the parent folder first so opening the lock file cannot fail because the folder
        // is missing.
        var parent=Path.GetDirectoryName(_lockPath);if(!string.IsNullOrWhiteSpace(parent))Directory.CreateDirectory(parent);
        // Exclusive share mode fails with a sharing violation while busy.
        var started=Stopwatch.StartNew();Exception? last=null;
        do
        {
            try
            {
                // OpenOrCreate reuses a file left by an earlier lease. Only the open handle
                // matters for exclusion, not whether the file exists.
                var lease=new FileStream(_lockPath,FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None);
                var detail=$"{DateTime.UtcNow:o} | {Environment.MachineName} | {Environment.UserDomainName}\\{Environment.UserName} | pid={Environment.ProcessId} | {label}";
                var bytes=Encoding.UTF8.GetBytes(detail);
                // Truncating first removes leftover text from a longer previous holder line.
                // Flushing to disk puts the holder details in the file for anyone inspecting it.
                lease.SetLength(0);lease.Write(bytes,0,bytes.Length);lease.Flush(flushToDisk:true);
                return lease;
            }
            catch(IOException ex){last=ex;}
            catch(UnauthorizedAccessException ex){last=ex;}
            // A zero or negative timeout means exactly one attempt.
            if(timeout<=TimeSpan.Zero)break;
            Thread.Sleep(100);
        }
        while(started.Elapsed<timeout);
        // The last sharing or access error is appended to help diagnose who holds the lock.
        throw new ApplicationOperationBusyException("PELDELIN Tag Print is busy in another window or RDP session. Wait for the active print, backup, restore, setup, or diagnostic operation to finish, then try again."+(last is null?string.Empty:" Lock detail: "+last.Message));
    }
}
