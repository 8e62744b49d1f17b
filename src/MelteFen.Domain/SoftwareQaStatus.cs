/*
 * Software QA result: not tested, passed or failed.
 */
namespace MelteFen.Domain;

public enum SoftwareQaStatus
{
    NotTested,
    Passed,
    Failed
}
