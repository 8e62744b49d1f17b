/*
 * Confirmation levels for a print: none, standard or critical.
 */
namespace MelteFen.Domain;

public enum PrintConfirmationLevel
{
    None,
    Standard,
    Critical
}
