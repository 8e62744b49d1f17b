/*
 * Whether history cleanup covers all entries or only those before a date.
 */
namespace MelteFen.Domain;

public enum HistoryCleanupScope
{
    All,
    BeforeDate
}
