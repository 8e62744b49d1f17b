/*
 * Checks an entered voice pick against the computed one for a requirement level.
 */
using MelteFen.Domain;

namespace MelteFen.Application;

public interface IVoicePickValidationHook
{
    IEnumerable<PreflightIssue> Validate(
        string? enteredValue,
        string? computedValue,
        RequirementLevel requirement);
}
