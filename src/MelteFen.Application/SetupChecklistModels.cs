/*
 * Holds the current setup checklist: each item's name, status text, completion flag, destination
 * and action text, plus an overall ready-to-print flag.
 */
namespace MelteFen.Application;

/// Current-state guidance.
public sealed class SetupChecklistItem
{
    public string Name { get; set; }
    public string Status { get; set; }
    public bool Complete { get; set; }
    public SetupDestination Destination { get; set; }
    public string ActionText { get; set; }
}

public sealed class SetupChecklistSnapshot
{
    public SetupChecklistSnapshot()
    {
        // Items starts as an empty list behind a private setter, so callers add items rather than
        // replace the list.
        Items = new System.Collections.Generic.List<SetupChecklistItem>();
    }

    public System.Collections.Generic.IList<SetupChecklistItem> Items { get; private set; }
    public bool ReadyToPrint { get; set; }
}
