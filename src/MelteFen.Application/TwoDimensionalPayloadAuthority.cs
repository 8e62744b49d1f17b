/*
 * Which rule, if any, governs a two-dimensional symbol's payload.
 */
namespace MelteFen.Application;

public enum TwoDimensionalPayloadAuthority
{
    NoAuthoritativePayloadRule,
    AdministratorDefinedLegacyExtension,
    GeneratedGs1DigitalLink
}
