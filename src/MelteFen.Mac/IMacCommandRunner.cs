/*
 * Runs an executable with arguments and optional input text.
 */
namespace MelteFen.Mac;

public interface IMacCommandRunner
{
    MacCommandResult Run(string executable, IReadOnlyList<string> arguments, string? input = null);
}
