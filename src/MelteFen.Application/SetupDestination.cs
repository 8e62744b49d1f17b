/*
 * Names four setup destinations: owner controls, products, printers and label printing.
 */
using MelteFen.Domain;
using MelteFen.Mac;

namespace MelteFen.Application;

public enum SetupDestination
{
    OwnerControls,
    Products,
    Printers,
    PrintLabels
}
