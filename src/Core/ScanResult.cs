/*
 * Holds what a folder scan returns: a tree of folder nodes linked back to their parents,
 * per-extension totals, age buckets, and lists of the largest and oldest files, plus timing and
 * cancellation.
 */
namespace FastFolder.Core;

public sealed class FolderNode
{
    public string Name = "";
    public string FullPath = "";
    public FolderNode? Parent;
    public FolderNode[] Children = Array.Empty<FolderNode>();

    public long OwnSize;
    public long TotalSize;
    public long OwnFiles;
    public long TotalFiles;
    public long TotalFolders;
    public bool Denied;
    public bool IsReparse;
    public DateTime Modified;

    public IEnumerable<FolderNode> PathToRoot()
    {
        var stack = new Stack<FolderNode>();
        // Pushes each node from here up to the root, so enumerating the stack yields the root
        // first; for root > a > b, calling this on b gives root, a, b.
        for (var n = this; n is not null; n = n.Parent) stack.Push(n);
        return stack;
    }
}

public sealed class ExtensionStat
{
    public string Extension = "";
    /// <summary>
    /// These are fields rather than properties so parallel walks can update them by ref with
    /// Interlocked.
    /// </summary>
    public long Bytes;
    public long Count;
}

public sealed class AgeBucket
{
    public required string Label { get; init; }
    public required TimeSpan MinAge { get; init; }
    public long Bytes { get; init; }
    public long Files { get; init; }
}

public sealed class ScanResult
{
    public required FolderNode Root { get; init; }
    public required string RootPath { get; init; }
    public required List<FileHit> LargestFiles { get; init; }
    public required List<ExtensionStat> Extensions { get; init; }
    public required IReadOnlyList<AgeBucket> AgeBuckets { get; init; }
    public required List<FileHit> OldestLargeFiles { get; init; }
    public long DeniedFolders { get; init; }
    public TimeSpan Elapsed { get; init; }
    public bool Cancelled { get; init; }
    public DateTime StartedAt { get; init; }
    public DateTime CompletedAt { get; init; }
}
