/*
 * Keeps a Mac-only SQLite record of each CUPS submission, keyed by print job id and stored next to
 * the shared PrintJobs table. A caller records the submission with RecordPending once the job row
 * exists, and FindDuplicate checks for repeats by fingerprint. Finish then writes the CUPS result
 * and the job status together, and Get reads the stored evidence back. Each call opens its own
 * connection, and only the connection string is shared between calls.
 */
using Microsoft.Data.Sqlite;
using MelteFen.Data;
using MelteFen.Domain;
namespace MelteFen.Mac;
/// <summary>Durable Mac-only ownership for one CUPS request; never shares the Windows receipt columns.</summary>
public sealed class MacPrintJournal
{
    private readonly string _connection;
    public MacPrintJournal(string connection, bool initialize = true)
    {
        _connection = connection;
        if (!initialize) return;
        // PrintJobId is the primary key, so each job holds at most one submission row. The
        // Fingerprint index serves FindDuplicate. Passing false skips creating the schema.
        using var c=Open();using var cmd=c.CreateCommand();cmd.CommandText="CREATE TABLE IF NOT EXISTS MacPrintSubmissions(\n                PrintJobId INTEGER PRIMARY KEY REFERENCES PrintJobs(Id),\n                Fingerprint TEXT NOT NULL, DeviceUri TEXT NOT NULL, ZplSha256 TEXT NOT NULL,\n                CupsRequestId TEXT, Message TEXT NOT NULL DEFAULT '');\n                CREATE INDEX IF NOT EXISTS IX_MacPrintSubmissions_Fingerprint ON MacPrintSubmissions(Fingerprint);";cmd.ExecuteNonQuery();
    }
    private SqliteConnection Open(){var c=new SqliteConnection(_connection);c.Open();return c;}
    public long? FindDuplicate(string fingerprint)
    {
        using var c=Open();using var cmd=c.CreateCommand();
        cmd.CommandText="SELECT j.Id FROM MacPrintSubmissions m JOIN PrintJobs j ON j.Id=m.PrintJobId\n                WHERE m.Fingerprint=@key AND\n                (j.Status IN (@pending,@uncertain,'Submitting') OR (j.Status IN (@submitted,'Submitted') AND j.TimestampUtc>=@since))\n                ORDER BY j.Id DESC LIMIT 1;";
        // In-flight and uncertain jobs match at any age, while submitted jobs match only within
        // the last 10 seconds. The cutoff is compared as round-trip ("o") text. Both the labelled
        // and the plain status strings count, and the newest matching job id is returned.
        cmd.Parameters.AddWithValue("@key",fingerprint);cmd.Parameters.AddWithValue("@pending","Submitting (development)");cmd.Parameters.AddWithValue("@uncertain","Submission uncertain");cmd.Parameters.AddWithValue("@submitted","Submitted (development)");cmd.Parameters.AddWithValue("@since",DateTime.UtcNow.AddSeconds(-10).ToString("o"));
        var o=cmd.ExecuteScalar();return o is null?null:Convert.ToInt64(o);
    }
    public void RecordPending(long id,string fingerprint,string device,string hash)
    {
        // A second call for the same id breaks the primary key, so call this once per job.
        using var c=Open();using var cmd=c.CreateCommand();cmd.CommandText="INSERT INTO MacPrintSubmissions(PrintJobId,Fingerprint,DeviceUri,ZplSha256,Message)\n                VALUES(@id,@key,@device,@hash,'Submission started. Physical output is not confirmed.');";
        cmd.Parameters.AddWithValue("@id",id);cmd.Parameters.AddWithValue("@key",fingerprint);cmd.Parameters.AddWithValue("@device",device);cmd.Parameters.AddWithValue("@hash",hash);cmd.ExecuteNonQuery();
    }
    public void Finish(long id,string status,MacCupsReceipt receipt)
    {
        using var repository=new SQLiteApplicationRepository(_connection);
        // Reads the job before the transaction opens so that it can be handed to MacPrintSafety.
        var job=repository.GetPrintJob(id);
        using var c=Open();using var transaction=c.BeginTransaction();using var cmd=c.CreateCommand();cmd.Transaction=transaction;
        cmd.CommandText="UPDATE MacPrintSubmissions SET CupsRequestId=@request,Message=@message WHERE PrintJobId=@id;";
        cmd.Parameters.AddWithValue("@id",id);cmd.Parameters.AddWithValue("@request",(object?)receipt.RequestId??DBNull.Value);cmd.Parameters.AddWithValue("@message",receipt.Message??"");
        // If no row is updated, the method throws and the transaction is disposed without a
        // commit, so neither table changes.
        if(cmd.ExecuteNonQuery()!=1)throw new InvalidOperationException("The Mac submission record is missing.");
        cmd.CommandText="UPDATE PrintJobs SET Status=@status,ErrorMessage=@error WHERE Id=@id;";
        // The error text stays empty for an accepted receipt and otherwise takes the receipt
        // message.
        cmd.Parameters.AddWithValue("@status",status);cmd.Parameters.AddWithValue("@error",receipt.Accepted?"":receipt.Message??"");
        if(cmd.ExecuteNonQuery()!=1)throw new InvalidOperationException("The print history record is missing.");
        // Runs inside the same transaction, so its writes commit or roll back with both updates.
        MacPrintSafety.Finish(c,transaction,job,status,receipt);
        transaction.Commit();
    }
    public MacPrintEvidence? Get(long id)
    {
        using var c=Open();using var cmd=c.CreateCommand();cmd.CommandText="SELECT CupsRequestId,DeviceUri,ZplSha256,Message FROM MacPrintSubmissions WHERE PrintJobId=@id;";
        cmd.Parameters.AddWithValue("@id",id);using var r=cmd.ExecuteReader();
        // Returns null when the job has no submission row. QueueTitle is not read here and stays
        // null.
        return r.Read()?new()
        {
            JobId=id,CupsRequestId=r.IsDBNull(0)?null:r.GetString(0),
            DeviceUri=r.GetString(1),ZplSha256=r.GetString(2),Message=r.GetString(3)}:null;
    }
}
public sealed class MacPrintEvidence
{
    public required long JobId { get; init; }
    public string? CupsRequestId { get; init; }
    public required string DeviceUri { get; init; }
    public string? QueueTitle { get; init; }
    public required string ZplSha256 { get; init; }
    public required string Message { get; init; }
}
