/*
 * Packaging levels from consumer unit up to pallet.
 */
namespace MelteFen.Domain;

public enum PackagingLevel
{
    Consumer,
    InnerPack,
    Case,
    Rpc,
    Pallet
}
