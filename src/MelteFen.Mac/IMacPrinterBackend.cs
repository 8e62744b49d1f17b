/*
 * Contract for finding and inspecting CUPS queues, submitting ZPL to one, and checking a submitted
 * job.
 */
namespace MelteFen.Mac;

public interface IMacPrinterBackend
{
    IList<MacPrinterQueue> Discover();

    MacPrinterQueue Inspect(string queue);

    MacCupsReceipt Submit(
        string queue,
        string title,
        string zpl,
        string expectedDeviceUri);

    string CheckJob(string requestId);
}
