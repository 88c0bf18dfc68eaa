using System.Collections.Generic;
using System.Windows;

namespace FastFolder.Core;

/// <summary>The pre-flight for a cleanup: what would be removed, what survives, and whether it fits.</summary>
public sealed class CleanPlan
{
    public required CleanupItem Item { get; init; }

    /// <summary>Existing locations that pass the safety filters and would actually be deleted.</summary>
    public List<string> Targets { get; } = new();

    /// <summary>Existing locations this process could not delete from here.</summary>
    public List<string> NeedsAdmin { get; } = new();

    /// <summary>True when the item as a whole can only be handled with elevation.</summary>
    public bool WholeItemNeedsAdmin { get; init; }

    /// <summary>True when there is something to remove.</summary>
    public bool Possible => !WholeItemNeedsAdmin
        && (Targets.Count > 0 || Item.Method == CleanMethod.RecycleBin);
}

/// <summary>The result of one cleanup, for the report the user reads afterwards.</summary>
public sealed class CleanOutcome
{
    public required CleanupItem Item { get; init; }
    public long BytesFreed { get; set; }
    public long FilesDeleted { get; set; }
    public long FoldersDeleted { get; set; }
    /// <summary>
    /// Skipped counts record items left in place because they were in use, access was refused, or
    /// they were kept.
    /// </summary>
    public long SkippedInUse { get; set; }
    public long SkippedDenied { get; set; }
    public long SkippedKept { get; set; }
    public int LocationsNeedingAdmin { get; set; }
    public bool Cancelled { get; set; }
    public bool NeedsAdmin { get; set; }
    public List<string> Problems { get; } = new();
}
