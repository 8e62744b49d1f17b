namespace MelteFen.Application;

public enum OutputLanguage
{
    Zpl
}
