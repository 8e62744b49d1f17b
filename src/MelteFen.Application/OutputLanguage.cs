/*
 * Zpl is the only output language, and Current always returns it; Display gives the upper-case
 * name, ZPL.
 */
namespace MelteFen.Application;

public enum OutputLanguage
{
    Zpl
}

public static class OutputLanguagePolicy
{
    public static OutputLanguage Current => OutputLanguage.Zpl;

    public static string Display(OutputLanguage language) => language.ToString().ToUpperInvariant();
}
