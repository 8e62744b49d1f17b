/*
 * Adds Mac submission-recovery storage and advances SQLite user_version, each step in its own
 * transaction. Apply creates the tables only where missing and sets version 17.
 * ApplyRecoveryCounts alters MacPrintSafetyJobs, so it needs Apply first, and it sets 18.
 */
using Microsoft.Data.Sqlite;
namespace MelteFen.Mac;
/// <summary>Additive, migration-driven columns and tables for Mac submission recovery.</summary>
public static class MacSupportSchema
{
 public static void Apply(SqliteConnection connection)
 {
  using var transaction=connection.BeginTransaction();
  using var command=connection.CreateCommand();command.Transaction=transaction;
  command.CommandText=@"
CREATE TABLE IF NOT EXISTS MacPrintSafetyJobs(
 JobKey TEXT PRIMARY KEY, OriginalJobId INTEGER NOT NULL, Fingerprint TEXT NOT NULL,
 Status TEXT NOT NULL, SnapshotJson TEXT NOT NULL, SubmissionJson TEXT NOT NULL,
 Revision INTEGER NOT NULL, ParentJobKey TEXT);
CREATE INDEX IF NOT EXISTS IX_MacPrintSafetyJobs_Fingerprint ON MacPrintSafetyJobs(Fingerprint);
CREATE TABLE IF NOT EXISTS MacPrintSafetyAudit(
 EventId TEXT PRIMARY KEY, JobKey TEXT NOT NULL, PreviousStatus TEXT NOT NULL,
 NewStatus TEXT NOT NULL, TimestampUtc TEXT NOT NULL, Reason TEXT NOT NULL, Operator TEXT NOT NULL);
CREATE TABLE IF NOT EXISTS MacPrintRetries(OriginalJobKey TEXT PRIMARY KEY, RetryJobKey TEXT NOT NULL UNIQUE);
PRAGMA user_version=17;";command.ExecuteNonQuery();transaction.Commit();
 }
 public static void ApplyRecoveryCounts(SqliteConnection connection)
 {
  using var transaction=connection.BeginTransaction();
  using var command=connection.CreateCommand();command.Transaction=transaction;
  // Has no IF NOT EXISTS guard, so running it twice makes SQLite reject the duplicate column and
  // the transaction is not committed.
  command.CommandText="ALTER TABLE MacPrintSafetyJobs ADD COLUMN VerifiedPrintedQuantity INTEGER; PRAGMA user_version=18;";command.ExecuteNonQuery();transaction.Commit();
 }
}
