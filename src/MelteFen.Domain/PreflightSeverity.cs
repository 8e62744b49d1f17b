/*
 * Severity of a preflight issue: pass, warning or error.
 */
namespace MelteFen.Domain;

public enum PreflightSeverity
{
    Pass,
    Warning,
    Error
}
