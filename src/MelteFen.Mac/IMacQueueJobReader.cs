/*
 * Reads a queue job by numeric id; the result may be null.
 */
namespace MelteFen.Mac;

public interface IMacQueueJobReader
{
    MacQueueJob? Read(int id);
}
