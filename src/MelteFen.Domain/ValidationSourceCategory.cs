/*
 * Which source a validation rule comes from.
 */
namespace MelteFen.Domain;

public enum ValidationSourceCategory
{
    Gs1,
    Peldelin,
    BuyerPolicy,
    InternalCompatibility
}
