/*
 * Inspects or cancels a queued job by receipt and expected title.
 */
namespace MelteFen.Mac;

public interface IMacQueueControl
{
    MacQueueProgress InspectJob(string receipt, string expectedTitle);

    void CancelJob(string receipt, string expectedTitle);
}
