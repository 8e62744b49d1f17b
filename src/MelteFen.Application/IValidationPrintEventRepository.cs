/*
 * Storage contract for validation print events: Add returns a long, Get looks one up by long id
 * and may return null, and GetRecent returns at most maximumRows.
 */
using MelteFen.Domain;

namespace MelteFen.Application;

public interface IValidationPrintEventRepository
{
    long AddValidationPrintEvent(ValidationPrintEvent validationEvent);
    void UpdateValidationPrintEvent(ValidationPrintEvent validationEvent);
    ValidationPrintEvent? GetValidationPrintEvent(long id);
    IList<ValidationPrintEvent> GetRecentValidationPrintEvents(int maximumRows);
}
