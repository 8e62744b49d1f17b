/*
 * Result of one tracked Mac print: the job, the printer, the outcome and the queue progress.
 */
namespace MelteFen.Mac;
public sealed record MacTrackedPrint(
    long JobId,int Quantity,string Printer,string Receipt,string Outcome,MacQueueProgress Queue);
