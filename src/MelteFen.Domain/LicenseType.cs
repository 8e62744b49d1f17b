/*
 * License kinds, and whether a license term is perpetual or expiring.
 */
namespace MelteFen.Domain;

public enum LicenseType
{
    Evaluation,
    Commercial,
    Trial
}

public enum LicenseTermType
{
    Perpetual,
    Expiring
}
