/*
 * Carries an exit code plus output and error text, both defaulting to empty.
 */
namespace MelteFen.Mac;

public sealed class MacCommandResult
{
    public int ExitCode { get; init; }
    public string Output { get; init; } = "";
    public string Error { get; init; } = "";
}
