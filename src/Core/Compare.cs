using System.Diagnostics;
using System.Threading;

namespace FastFolder.Core;

/// One folder two measurements disagree about.
public sealed class CompareRow
{
    public required string RelativePath { get; init; }   // "" = the root itself
    public long Before { get; init; }
    public long After { get; init; }
    public long Delta => After - Before;
    public ChangeKind Kind { get; init; }
}

/// How a folder differs between the two measurements.
public enum ChangeKind
{
    Grown,
    Shrunk,
    New,
    Removed,
}

public sealed class CompareReport
{
    /// Whether both measurements were taken of the same root path.
    public bool SameRoot =>
        string.Equals(Before.RootPath, After.RootPath, StringComparison.OrdinalIgnoreCase);

    public required Snapshot Before { get; init; }
    public required Snapshot After { get; init; }
    public required List<CompareRow> Rows { get; init; }
    public int Grown { get; init; }
    public int Shrunk { get; init; }
    public int Added { get; init; }
    public int Removed { get; init; }
    public TimeSpan Elapsed { get; init; }

    /// Larger than the row count whenever there were more changes than rows.
    public int TotalChanges => Grown + Shrunk + Added + Removed;
    public bool Truncated => TotalChanges > Rows.Count;
    public long DeltaTotal => After.TotalSize - Before.TotalSize;

    /// Lines up two measurements and says where the difference comes from.
    /// Uses every folder a measurement holds, so changes deep in the tree are
    /// in the answer rather than folded into their parent.
    public static CompareReport Compare(Snapshot before, Snapshot after,
        int maxRows = 2000, CancellationToken ct = default)
    {
        Stopwatch sw = Stopwatch.StartNew();

        // Holds only folders whose size differs. Unchanged folders never get a row or count toward
        // a parent.
        List<(string Key, long Before, long After, bool HadBefore, bool HasAfter)> changed = new();

        // How much of each folder's change its changed children account for.
        // Grouped in the same pass so this is a lookup and not a scan of the
        // whole list for every row.
        Dictionary<string, long> explainedByChildren = new(StringComparer.OrdinalIgnoreCase);

        // The root has no parent, so its change is never counted as explained.
        void Consider(string key, long sizeBefore, long sizeAfter, bool hadBefore, bool hasAfter)
        {
            long delta = sizeAfter - sizeBefore;
            if (delta == 0) return;

            changed.Add((key, sizeBefore, sizeAfter, hadBefore, hasAfter));
            if (key.Length == 0) return;

            string parent = ParentOf(key);
            // Each changed folder adds its delta to its immediate parent only. A grandparent sees
            // it through the parent's own delta.
            explainedByChildren[parent] = explainedByChildren.GetValueOrDefault(parent) + delta;
        }

        int poll = 0;
        foreach (var kv in before.Folders)
        {
            // The token is checked every 4096 entries, with one counter shared across all three
            // loops.
            if ((++poll & 0xFFF) == 0) ct.ThrowIfCancellationRequested();
            bool has = after.Folders.TryGetValue(kv.Key, out var a);
            // A folder missing afterwards counts as size 0, so its whole size shows up as the
            // change.
            Consider(kv.Key, kv.Value.Size, has ? a.Size : 0, hadBefore: true, hasAfter: has);
        }
        foreach (var kv in after.Folders)
        {
            if ((++poll & 0xFFF) == 0) ct.ThrowIfCancellationRequested();
            // Keys present in both were handled above. Only new ones are added here, so nothing is
            // counted twice.
            if (!before.Folders.ContainsKey(kv.Key))
                Consider(kv.Key, 0, kv.Value.Size, hadBefore: false, hasAfter: true);
        }

        List<CompareRow> rows = new();
        int grown = 0, shrunk = 0, added = 0, removed = 0;

        foreach (var (key, b, a, hadBefore, hasAfter) in changed)
        {
            if ((++poll & 0xFFF) == 0) ct.ThrowIfCancellationRequested();

            // Equal sizes were filtered out in Consider, so anything not grown here has really
            // shrunk.
            ChangeKind kind = !hadBefore
                ? ChangeKind.New
                : !hasAfter
                    ? ChangeKind.Removed
                    : a > b ? ChangeKind.Grown : ChangeKind.Shrunk;

            // Growth or shrinkage explained by what is happening below it is already on
            // screen one level down; repeating it at every level above just buries the
            // folders that actually changed.
            if (kind is ChangeKind.Grown or ChangeKind.Shrunk)
            {
                // The folder is kept only if its own change goes beyond what its changed children
                // explain. If it grew by 500 and a child by 300, it stays for the other 200. If
                // the child accounts for all 500, the row is dropped.
                long under = a - b - explainedByChildren.GetValueOrDefault(key);
                if (under == 0) continue;
            }
            else if (key.Length != 0)
            {
                string parent = ParentOf(key);
                // A new folder under a new parent, or a removed one under a removed parent, is
                // left to the parent's row.
                bool parentNew = !before.Folders.ContainsKey(parent) && after.Folders.ContainsKey(parent);
                bool parentGone = before.Folders.ContainsKey(parent) && !after.Folders.ContainsKey(parent);
                if (kind == ChangeKind.New ? parentNew : parentGone)
                    continue;
            }

            // Counts are taken before truncation, so they cover every row kept, not just those
            // returned.
            switch (kind)
            {
                case ChangeKind.Grown: grown++; break;
                case ChangeKind.Shrunk: shrunk++; break;
                case ChangeKind.New: added++; break;
                default: removed++; break;
            }

            rows.Add(new CompareRow { RelativePath = key, Before = b, After = a, Kind = kind });
        }

        // Biggest movement first, in either direction — a folder that lost 800 MB
        // matters as much as one that gained it.
        rows.Sort((x, y) => Math.Abs(y.Delta).CompareTo(Math.Abs(x.Delta)));

        // Cut after sorting, so the rows dropped are the smallest movements.
        if (rows.Count > maxRows)
            rows.RemoveRange(maxRows, rows.Count - maxRows);

        return new CompareReport
        {
            Before = before,
            After = after,
            Rows = rows,
            Grown = grown,
            Shrunk = shrunk,
            Added = added,
            Removed = removed,
            Elapsed = sw.Elapsed,
        };
    }

    private static string ParentOf(string key)
    {
        int cut = key.LastIndexOf('\\');
        return cut < 0 ? "" : key[..cut];
    }
}
