/*
 * Keeps a SQLite ledger of Mac print submissions so that a label job whose physical outcome is
 * unknown is not silently sent again. Each job row is keyed by a hash of its id, timestamp and
 * ZPL, and holds a status, a revision counter, a JSON snapshot of the job and JSON transport
 * evidence. Begin, Finish, Resolve and BeginCancellation each write an audit row in the same
 * transaction and copy the new status onto the matching PrintJobs row, except that Begin and
 * Finish leave PrintJobs alone. Begin records a submission before transport and Finish records the
 * queue's answer, both inside the caller's transaction. Blocking is checked before sending,
 * Resolve stores the operator's verified outcome, and only a Not Printed or Partial outcome
 * permits one linked retry.
 */
using Microsoft.Data.Sqlite;
using MelteFen.Data;
using MelteFen.Domain;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace MelteFen.Mac;

public sealed class MacPrintSafety
{
    /// <summary>
    /// CancellationAlreadyRecorded treats a reused request id as a replay only when its audit row
    /// carries exactly this text.
    /// </summary>
    private const string CancelReason = "Operator requested cancellation of this Mac queue job. Some labels may already have printed. Physical outcome must be reviewed; no automatic retry.";
    /// <summary>
    /// These are both the choices Resolve accepts and the statuses it stores, except Unknown, which
    /// Resolve stores as "Submission uncertain".
    /// </summary>
    public const string Printed = "Confirmed Printed"; public const string NotPrinted = "Confirmed Not Printed"; public const string Partial = "Confirmed Partially Printed"; public const string Unknown = "Outcome Still Unknown";
    private readonly string _connection; public MacPrintSafety(string connection) => _connection = connection;
    /// <summary>
    /// Idempotency check for queue cancellation, using the request id as the audit EventId. It
    /// returns false when the id is unused and true when the id was recorded for this key with
    /// CancelReason. It throws when the id was used for anything else.
    /// </summary>
    public bool CancellationAlreadyRecorded(string key, string requestId)
    {
        using var c=Open(); using var cmd=Command(c,null,"SELECT JobKey,Reason FROM MacPrintSafetyAudit WHERE EventId=@p0",requestId); using var r=cmd.ExecuteReader();
        if(!r.Read())return false;
        if(r.GetString(0)!=key||r.GetString(1)!=CancelReason)throw new InvalidOperationException("This request identifier already belongs to another operation.");
        return true;
    }
    /// <summary>
    /// A missing key reads as an empty status and is rejected by the check below. Only submitted or
    /// unresolved jobs can be moved to uncertain.
    /// </summary>
    internal void BeginCancellation(string key, string requestId)
    {
        using var c=Open(); using var tx=c.BeginTransaction();
        var before=Convert.ToString(Value(c,tx,"SELECT Status FROM MacPrintSafetyJobs WHERE JobKey=@p0",key))??"";
        if(before!="Submitted (development)"&&before!="Submitted"&&!Unresolved(before))throw new InvalidOperationException("This print outcome cannot be changed by queue cancellation.");
        var job=JsonSerializer.Deserialize<PrintJob>(Convert.ToString(Value(c,tx,"SELECT SnapshotJson FROM MacPrintSafetyJobs WHERE JobKey=@p0",key))!)!;
        Execute(c,tx,"UPDATE MacPrintSafetyJobs SET Status=@p0,Revision=Revision+1 WHERE JobKey=@p1","Submission uncertain",key);
        // Matching on id, timestamp and payload limits the update to the PrintJobs row that the
        // snapshot was taken from.
        Execute(c,tx,"UPDATE PrintJobs SET Status=@p0 WHERE Id=@p1 AND TimestampUtc=@p2 AND ZplPayload=@p3","Submission uncertain",job.Id,job.TimestampUtc.ToString("o"),job.ZplPayload??"");
        Audit(c,tx,requestId,key,before,"Submission uncertain",CancelReason,Environment.UserName);
        tx.Commit();
    }
    /// <summary>
    /// Adds an audit note while leaving the status unchanged, because the before and after values
    /// are equal. Each call uses a fresh event id, so repeated calls add repeated rows.
    /// </summary>
    internal void NoteCancellation(string key, string reason)
    {
        using var c=Open(); using var tx=c.BeginTransaction();
        var status=Convert.ToString(Value(c,tx,"SELECT Status FROM MacPrintSafetyJobs WHERE JobKey=@p0",key))??"";
        Audit(c,tx,Guid.NewGuid().ToString("D"),key,status,status,reason,Environment.UserName);
        tx.Commit();
    }
    public static bool Unresolved(string status) => status == "Submission uncertain" || status == "Submitting (development)" || status == "Submitting";
    /// <summary>
    /// Confirmed outcomes are absent here, so they are final; submitted and unresolved jobs can
    /// still be resolved.
    /// </summary>
    public static bool CanResolve(string status) => Unresolved(status) || status == "Submitted" || status == "Submitted (development)";
    public static bool Retryable(string status) => status == NotPrinted || status == Partial;
    /// <summary>
    /// Any change to id, timestamp or payload yields a new key, so a retry with a reduced quantity
    /// gets its own ledger row.
    /// </summary>
    public static string Key(PrintJob job) => MacPrintingService.Hash(job.Id + "\n" + job.TimestampUtc.ToString("o") + "\n" + job.ZplPayload);
    SqliteConnection Open() { var c = new SqliteConnection(_connection); c.Open(); return c; }
    internal static SqliteCommand Command(SqliteConnection c, SqliteTransaction? tx, string sql, params object?[] values) { var cmd = c.CreateCommand(); cmd.Transaction = tx; cmd.CommandText = sql; for (var i=0;i<values.Length;i++) cmd.Parameters.AddWithValue("@p"+i, values[i] ?? DBNull.Value); return cmd; }
    internal static void Execute(SqliteConnection c, SqliteTransaction? tx, string sql, params object?[] values) { using var cmd=Command(c,tx,sql,values); cmd.ExecuteNonQuery(); }
    internal static object? Value(SqliteConnection c, SqliteTransaction? tx, string sql, params object?[] values) { using var cmd=Command(c,tx,sql,values); return cmd.ExecuteScalar(); }
    /// <summary>
    /// The INSERT has no column list, so it depends on the table's column order. Events reads the
    /// same seven values back by position.
    /// </summary>
    internal static void Audit(SqliteConnection c, SqliteTransaction tx, string id, string key, string before, string after, string reason, string who) => Execute(c, tx, "INSERT INTO MacPrintSafetyAudit VALUES(@p0,@p1,@p2,@p3,@p4,@p5,@p6)", id,key,before,after,DateTimeOffset.UtcNow.ToString("o"),reason,who);
    /// <summary>
    /// Creates the ledger row before transport at revision 1 with the job's current status. It runs
    /// in the caller's transaction, so the row and its audit entry commit or fail with the caller's
    /// work.
    /// </summary>
    internal static void Begin(SqliteConnection c, SqliteTransaction tx, PrintJob job, string fingerprint, string device, string hash, string? parent = null)
    {
        var key = Key(job);
        if (parent != null)
        {
            using var pc=Command(c,tx,"SELECT Status,SnapshotJson,VerifiedPrintedQuantity FROM MacPrintSafetyJobs WHERE JobKey=@p0",parent);
            using (var r=pc.ExecuteReader())
            {
                // A retry needs a parent whose status is Not Printed or Partially Printed; any
                // other status, or a missing parent, is refused.
                if(!r.Read() || !Retryable(r.GetString(0))) throw new InvalidOperationException("A verified physical count is required before retrying.");
                // Example: with an original of 10 and a Partial count of 4, the retry must ask for
                // 6, and its ZPL must equal the original payload rewritten by WithQuantity for 6.
                // A Not Printed parent with no stored count counts as 0 printed.
                var original=JsonSerializer.Deserialize<PrintJob>(r.GetString(1))!; int printed=r.IsDBNull(2)&&r.GetString(0)==NotPrinted?0:r.GetInt32(2);
                if (job.Quantity != original.Quantity-printed || job.Quantity<=0 || job.ZplPayload != MacCupsBackend.WithQuantity(original.ZplPayload,job.Quantity)) throw new InvalidOperationException("This attempt does not match the verified remaining labels.");
            }
            // Once this parent-to-retry pair exists, Blocking stops treating the parent as open
            // and RetryUsed reports true.
            Execute(c,tx,"INSERT INTO MacPrintRetries VALUES(@p0,@p1)",parent,key);
        }
        // The first evidence has no CUPS request id; Finish adds one later.
        var ev=new MacPrintEvidence{JobId=job.Id,DeviceUri=device,QueueTitle=MacPrintingService.QueueTitle(job),ZplSha256=hash,Message="Submission started. Physical output is not confirmed."};
        Execute(c,tx,"INSERT INTO MacPrintSafetyJobs(JobKey,OriginalJobId,Fingerprint,Status,SnapshotJson,SubmissionJson,Revision,ParentJobKey) VALUES(@p0,@p1,@p2,@p3,@p4,@p5,1,@p6)",key,job.Id,fingerprint,job.Status,JsonSerializer.Serialize(job),JsonSerializer.Serialize(ev),parent);
        Audit(c,tx,Guid.NewGuid().ToString("D"),key,"",job.Status,parent==null?"Submission prepared before transport.":"Operator explicitly authorized one attempt for the verified remaining labels.",Environment.UserName);
    }
    /// <summary>
    /// Backfills ledger rows for older jobs that are unresolved or were sent through a Mac CUPS
    /// print method.
    /// </summary>
    internal void ImportLegacy(SQLiteApplicationRepository repository)
    {
        using var c=Open(); using var cmd=Command(c,null,"SELECT JobKey FROM MacPrintSafetyJobs"); var existing=new HashSet<string>(StringComparer.Ordinal); using(var r=cmd.ExecuteReader()) while(r.Read()) existing.Add(r.GetString(0));
        foreach (var header in repository.GetPrintJobHeaders().Where(j=>Unresolved(j.Status)||j.PrinterPrintMethod=="MacCupsDevelopmentZpl"||j.PrinterPrintMethod=="MacCupsZpl"))
        {
            // The key set is loaded once, so each key is checked again inside a new transaction,
            // and a row added in the meantime is skipped rather than inserted twice.
            if(existing.Contains(Key(header)))continue; var job=repository.GetPrintJob(header.Id)!; using var imp=Open(); using var tx=imp.BeginTransaction(); if(Value(imp,tx,"SELECT JobKey FROM MacPrintSafetyJobs WHERE JobKey=@p0",Key(job))!=null){tx.Commit();continue;}
            // Device and fingerprint come from MacPrintSubmissions, falling back to the printer's
            // address and a computed fingerprint. After Begin, the generic evidence is replaced
            // with the journal's evidence, or one built from the job's error message.
            var endpoint=Convert.ToString(Value(imp,tx,"SELECT DeviceUri FROM MacPrintSubmissions WHERE PrintJobId=@p0",job.Id))??""; var fp=Convert.ToString(Value(imp,tx,"SELECT Fingerprint FROM MacPrintSubmissions WHERE PrintJobId=@p0",job.Id))??""; if(endpoint=="") endpoint=repository.GetPrinter(job.PrinterId)?.IpAddress??""; if(fp=="")fp=Fingerprint(endpoint,job.ZplPayload); Begin(imp,tx,job,fp,endpoint,MacPrintingService.Hash(job.ZplPayload??"")); Execute(imp,tx,"UPDATE MacPrintSafetyJobs SET SubmissionJson=@p0 WHERE JobKey=@p1",JsonSerializer.Serialize(new MacPrintJournal(_connection,false).Get(job.Id)??new MacPrintEvidence{JobId=job.Id,DeviceUri=endpoint,ZplSha256=MacPrintingService.Hash(job.ZplPayload??""),Message=job.ErrorMessage}),Key(job)); tx.Commit();
        }
    }
    /// <summary>
    /// Gives one value per device and label design, whatever the copy count.
    /// </summary>
    public static string Fingerprint(string device,string zpl)
    {
        // Example: "^PQ25,0,1,N" and "^PQ3,0,1,N" both become "^PQ1,0,1,N", and CRLF becomes LF,
        // so a retry for the remaining labels shares the original's fingerprint.
        var canonical=Regex.Replace(zpl??"","\\^PQ[1-9][0-9]*,0,1,N","^PQ1,0,1,N");
        return MacPrintingService.Hash(device+"\n"+canonical.Replace("\r\n","\n"));
    }
    public IList<PrintSafetyRecord> List(){using var c=Open();using var cmd=Command(c,null,"SELECT * FROM MacPrintSafetyJobs ORDER BY rowid DESC");using var r=cmd.ExecuteReader();var list=new List<PrintSafetyRecord>();while(r.Read())list.Add(Read(r));return list;}
    /// <summary>
    /// Maps columns by position: 0 JobKey, 1 OriginalJobId, 2 Fingerprint, 3 Status, 4
    /// SnapshotJson, 5 SubmissionJson, 6 Revision, 7 ParentJobKey and 8 VerifiedPrintedQuantity.
    /// Merge relies on the same positions.
    /// </summary>
    static PrintSafetyRecord Read(SqliteDataReader r)=>new(r.GetString(0),r.GetInt64(1),r.GetString(2),r.GetString(3),r.GetString(4),r.GetString(5),r.GetInt32(6),r.IsDBNull(7)?null:r.GetString(7),r.IsDBNull(8)?null:r.GetInt32(8));
    public PrintSafetyRecord Get(string key)
    {
        using var c=Open();using var cmd=Command(c,null,"SELECT * FROM MacPrintSafetyJobs WHERE JobKey=@p0",key);using var r=cmd.ExecuteReader();if(!r.Read())throw new InvalidOperationException("The original print evidence is unavailable. Contact support.");return Read(r);
    }
    /// <summary>
    /// Rowid breaks ties, so events that share a timestamp keep their insertion order.
    /// </summary>
    public IList<PrintResolutionEvent> Events(string key){using var c=Open();using var cmd=Command(c,null,"SELECT * FROM MacPrintSafetyAudit WHERE JobKey=@p0 ORDER BY TimestampUtc, rowid",key);using var r=cmd.ExecuteReader();var list=new List<PrintResolutionEvent>();while(r.Read())list.Add(new(r.GetString(0),r.GetString(1),r.GetString(2),r.GetString(3),r.GetString(4),r.GetString(5),r.GetString(6)));return list;}
    public bool RetryUsed(string key){using var c=Open();return Value(c,null,"SELECT RetryJobKey FROM MacPrintRetries WHERE OriginalJobKey=@p0",key)!=null;}
    /// <summary>
    /// Returns the OriginalJobId of one ledger row that should stop a new submission, or null if no
    /// row does.
    /// </summary>
    public long? Blocking(string fingerprint,string? authorizedParent=null)
    {
        using var c=Open();
        // A row is a candidate when it has the same fingerprint, or when it is still in flight
        // with no recorded device, because then it could be on any printer. A candidate blocks
        // when it is in flight, when it was submitted or printed within the last ten seconds, or
        // when it is Not Printed or Partial with no retry yet, unless it is the authorized parent
        // that Begin is about to link.
        using var cmd=Command(c,null,@"SELECT OriginalJobId FROM MacPrintSafetyJobs s WHERE (Fingerprint=@p0 OR (Status IN ('Submitting','Submitting (development)','Submission uncertain') AND COALESCE(json_extract(SubmissionJson,'$.DeviceUri'),'')='')) AND
          (Status IN ('Submitting','Submitting (development)','Submission uncertain') OR
           (Status IN ('Submitted','Submitted (development)','Confirmed Printed') AND json_extract(SnapshotJson,'$.TimestampUtc')>=@p3) OR
           (Status IN (@p1,'Confirmed Partially Printed') AND JobKey<>@p2 AND NOT EXISTS(SELECT 1 FROM MacPrintRetries r WHERE r.OriginalJobKey=s.JobKey))) LIMIT 1",fingerprint,NotPrinted,authorizedParent??"",DateTime.UtcNow.AddSeconds(-10).ToString("o"));
        return cmd.ExecuteScalar() is {} v?Convert.ToInt64(v):null;
    }
    public void Resolve(string key,string outcome,string reason,bool confirmed,string requestId,Action? beforeCommit=null,int? printedQuantity=null)
    {
        // Checks that need no database run first, so bad input never opens a transaction.
        if(!confirmed)throw new InvalidOperationException("Review the printer and physical labels, then explicitly confirm your decision.");
        if(outcome is not (Printed or NotPrinted or Partial or Unknown))throw new ArgumentException("Choose a listed outcome.");
        // The reason is trimmed before its length is checked, so surrounding spaces do not count
        // toward the six-character minimum.
        reason=reason?.Trim(); if(reason==null||reason.Length<6||reason.Length>500)throw new ArgumentException("Enter a reason between 6 and 500 characters. Do not enter passwords.");
        if(!Guid.TryParse(requestId,out _))throw new ArgumentException("A valid resolution request identifier is required.");
        using var c=Open();using var tx=c.BeginTransaction();
        var snapshot=Convert.ToString(Value(c,tx,"SELECT SnapshotJson FROM MacPrintSafetyJobs WHERE JobKey=@p0",key))??"";
        if(string.IsNullOrEmpty(snapshot))throw new InvalidOperationException("The original print evidence is unavailable.");
        var job=JsonSerializer.Deserialize<PrintJob>(snapshot)!;
        if(outcome==Partial)
        {
            if(printedQuantity is null or <=0||printedQuantity>=job.Quantity)throw new ArgumentException("Enter the physically verified count, greater than zero and less than the requested quantity. If the count is uncertain, choose Outcome Still Unknown.");
            // Example: 4 of 10 gives "Verified physical count: 4 of 10. " followed by the reason.
            // This prefixed text is what is stored and what a replay is compared against.
            reason=$"Verified physical count: {printedQuantity} of {job.Quantity}. {reason}";
        }
        else if(printedQuantity is not null)throw new ArgumentException("Only a partial outcome accepts a separate physical count.");
        // For a job of 10: Printed stores 10, Not Printed 0, Partial the given count, and Unknown
        // null. Begin later reads this value to size a retry.
        var confirmedQuantity=outcome==Printed?job.Quantity:outcome==NotPrinted?0:outcome==Partial?printedQuantity:null;
        using var existing=Command(c,tx,"SELECT JobKey,NewStatus,Reason FROM MacPrintSafetyAudit WHERE EventId=@p0",requestId);
        using var er=existing.ExecuteReader();
        // A replay with the same key, reason and outcome returns without writing anything, and the
        // uncommitted transaction is discarded. For Unknown, the stored status may be any
        // unresolved one.
        if(er.Read()){if(er.GetString(0)!=key||er.GetString(2)!=reason||(outcome==Unknown?!Unresolved(er.GetString(1)):er.GetString(1)!=outcome))throw new InvalidOperationException("This resolution request was already used for a different decision.");return;}
        // Closes the reader before the following statements run on the same connection.
        er.Close();
        var before=Convert.ToString(Value(c,tx,"SELECT Status FROM MacPrintSafetyJobs WHERE JobKey=@p0",key))??"";
        // An uncertain job can be resolved again, including to Unknown, but a confirmed outcome
        // cannot.
        if(!CanResolve(before))throw new InvalidOperationException("This job is already resolved. Refresh its history; it cannot be resolved again.");
        var after=outcome==Unknown?"Submission uncertain":outcome;
        Execute(c,tx,"UPDATE MacPrintSafetyJobs SET Status=@p0,VerifiedPrintedQuantity=@p2,Revision=Revision+1 WHERE JobKey=@p1",after,key,confirmedQuantity);
        Execute(c,tx,"UPDATE PrintJobs SET Status=@p0 WHERE Id=@p1 AND TimestampUtc=@p2 AND ZplPayload=@p3",after,job.Id,job.TimestampUtc.ToString("o"),job.ZplPayload??"");
        Audit(c,tx,requestId,key,before,after,reason,Environment.UserName);
        // The hook runs inside the open transaction. If it throws, Commit is skipped and disposal
        // rolls back all three writes.
        beforeCommit?.Invoke();
        tx.Commit();
    }
    /// <summary>
    /// Records the queue's answer in the caller's transaction and requires the row that Begin
    /// wrote.
    /// </summary>
    internal static void Finish(SqliteConnection c,SqliteTransaction tx,PrintJob job,string status,MacCupsReceipt receipt)
    {
        var key=Key(job);var before=Convert.ToString(Value(c,tx,"SELECT Status FROM MacPrintSafetyJobs WHERE JobKey=@p0",key))??"";if(string.IsNullOrEmpty(before))throw new InvalidDataException("The durable submission evidence is missing.");
        // Keeps the device, queue title and hash from Begin's evidence, and takes the request id
        // and message from the receipt.
        var oldEvidence=JsonSerializer.Deserialize<MacPrintEvidence>(Convert.ToString(Value(c,tx,"SELECT SubmissionJson FROM MacPrintSafetyJobs WHERE JobKey=@p0",key))!)!;var ev=new MacPrintEvidence{JobId=job.Id,DeviceUri=oldEvidence.DeviceUri,QueueTitle=oldEvidence.QueueTitle,ZplSha256=oldEvidence.ZplSha256,CupsRequestId=receipt.RequestId,Message=receipt.Message};
        Execute(c,tx,"UPDATE MacPrintSafetyJobs SET Status=@p0,SubmissionJson=@p1,Revision=Revision+1 WHERE JobKey=@p2",status,JsonSerializer.Serialize(ev),key);
        Audit(c,tx,Guid.NewGuid().ToString("D"),key,before,status,receipt.Accepted?"Mac queue accepted submission; physical output is not confirmed.":"Transport outcome uncertain; no automatic retry.",Environment.UserName);
    }
    /// <summary>
    /// Folds the ledger tables of the current database into the candidate database, and fails
    /// rather than choose between conflicting outcomes.
    /// </summary>
    public static void Merge(string candidate,string current)
    {
        // If the current database has no ledger table, there is nothing to merge.
        using var c=MacBackupRestoreService.Open(current,true); if(Convert.ToInt64(Value(c,null,"SELECT COUNT(*) FROM sqlite_master WHERE name='MacPrintSafetyJobs'"))==0)return;
        using var target=MacBackupRestoreService.Open(candidate,false);using var tx=target.BeginTransaction();
        foreach(var table in new[]{"MacPrintSafetyJobs","MacPrintSafetyAudit","MacPrintRetries"})
        {
            // The first column of each table (JobKey, EventId, OriginalJobKey) is used as the
            // row's key.
            using var cmd=Command(c,null,"SELECT * FROM "+table);using var r=cmd.ExecuteReader();
            while(r.Read()){var values=new object[r.FieldCount];r.GetValues(values);var key=r.GetName(0);var colNames=string.Join(",",Enumerable.Range(0,r.FieldCount).Select(r.GetName));
                using var s=Command(target,tx,"SELECT * FROM "+table+" WHERE "+key+"=@p0",values[0]);object?[]?old=null;using(var or=s.ExecuteReader()){if(or.Read()){old=new object[or.FieldCount];or.GetValues(old);}}
                if(old!=null){
                    if(table=="MacPrintSafetyJobs")
                    {
                        // Revision decides which job row wins. Example: a candidate at 3 against a
                        // current row at 2 keeps the candidate, and a current row at 4 replaces
                        // it.
                        int orank=Convert.ToInt32(old[6]),nrank=Convert.ToInt32(values[6]);
                        if(orank>nrank)continue;
                        if(orank==nrank)
                        {
                            // Equal revisions must agree on status and verified count; otherwise
                            // the restore stops.
                            if(Convert.ToString(old[3])!=Convert.ToString(values[3])||Convert.ToString(old.Length>8?old[8]:null)!=Convert.ToString(values.Length>8?values[8]:null))throw new InvalidDataException("Conflicting print outcomes require support review before restore.");
                            continue;
                        }
                    }
                    else
                    {
                        // Audit and retry rows never change, so an identical row is skipped and
                        // any difference throws.
                        if(JsonSerializer.Serialize(old)!=JsonSerializer.Serialize(values))throw new InvalidDataException("Conflicting print audit records require support review.");
                        continue;
                    }
                }
                // The column names come from the current row, so inserted rows keep the current
                // database's column mapping.
                Execute(target,tx,"INSERT OR REPLACE INTO "+table+" ("+colNames+") VALUES("+string.Join(",",Enumerable.Range(0,values.Length).Select(n=>"@p"+n))+")",values);}
        }
        // After merging, ledger statuses are copied onto the candidate's PrintJobs by id,
        // timestamp and payload. The jobs are collected first, so the reader is closed before the
        // updates run.
        using var all=Command(target,tx,"SELECT Status,SnapshotJson FROM MacPrintSafetyJobs");var jobs=new List<(string Status,PrintJob Job)>();using(var rs=all.ExecuteReader())while(rs.Read())jobs.Add((rs.GetString(0),JsonSerializer.Deserialize<PrintJob>(rs.GetString(1))!));foreach(var j in jobs)Execute(target,tx,"UPDATE PrintJobs SET Status=@p0 WHERE Id=@p1 AND TimestampUtc=@p2 AND ZplPayload=@p3",j.Status,j.Job.Id,j.Job.TimestampUtc.ToString("o"),j.Job.ZplPayload??"");
        tx.Commit();
    }
    /// <summary>
    /// Stops a restore from a database that still holds in-flight or uncertain submissions. A
    /// database without the ledger table passes.
    /// </summary>
    public static void RejectUnresolved(string path)
    {
        using var c=MacBackupRestoreService.Open(path,true);
        if(Convert.ToInt64(Value(c,null,"SELECT COUNT(*) FROM sqlite_master WHERE name='MacPrintSafetyJobs'"))==0)return;
        if(Convert.ToInt64(Value(c,null,"SELECT COUNT(*) FROM MacPrintSafetyJobs WHERE Status IN ('Submitting','Submitting (development)','Submission uncertain')"))>0L)
            throw new InvalidOperationException("Restore is blocked by unresolved print evidence. In History, review Print outcome & recovery before restoring.");
    }
}
