using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;

namespace FastFolder.Core;

/// <summary>
/// Builds a size tree for a directory. Everything here is deliberately cheap:
/// the enumerator hands us length and timestamps with each entry, so a full
/// scan costs directory reads and nothing more.
/// </summary>
public sealed partial class FolderScanner
{
    private const int TopFileCount = 300;

    /// <summary>
    /// Files last modified before the scan start minus this span count as old.
    /// </summary>
    public static readonly TimeSpan OldThreshold = TimeSpan.FromDays(365);

    // Upper bounds for the age histogram; everything older falls into the
    // final bucket.
    private static readonly int[] AgeEdgesDays = { 30, 180, 365, 730, 1825 };
    /// <summary>
    /// Holds one more entry than AgeEdgesDays, the open-ended oldest bucket.
    /// </summary>
    private static readonly string[] AgeLabels =
        { "Last 30 days", "1 to 6 months", "6 to 12 months", "1 to 2 years", "2 to 5 years", "Over 5 years" };

    private readonly TopFiles _topFiles = new(TopFileCount);
    private readonly TopFiles _oldFiles = new(TopFileCount);
    private readonly ConcurrentDictionary<string, ExtensionStat> _extensions =
        new(StringComparer.OrdinalIgnoreCase);

    // Subdirectories are read with bounded parallelism: sequential reads leave
    // SSDs idle, but unbounded fan-out thrashes on spinning disks.
    private readonly int _maxParallel = Math.Max(2, Environment.ProcessorCount);
    /// <summary>
    /// Indexed by AgeBucketIndex and updated with Interlocked, because parallel walkers add to the
    /// same bucket.
    /// </summary>
    private readonly long[] _ageBytes = new long[AgeLabels.Length];
    private readonly long[] _ageFiles = new long[AgeLabels.Length];

    private long _filesSeen;
    private long _foldersSeen;
    private long _bytesSeen;
    private long _deniedSeen;
    private int _parallelRegions;
    private string _currentPath = "";
    private CancellationToken _ct;
    private DateTime _started;
    private DateTime _oldCutoff;

    public long FilesSeen => Interlocked.Read(ref _filesSeen);
    public long FoldersSeen => Interlocked.Read(ref _foldersSeen);
    public long BytesSeen => Interlocked.Read(ref _bytesSeen);
    public long DeniedSeen => Interlocked.Read(ref _deniedSeen);
    public string CurrentPath => Volatile.Read(ref _currentPath);

    public ScanResult Scan(string rootPath, CancellationToken ct)
    {
        _ct = ct;
        _started = DateTime.Now;
        // Fixed once per scan so every file is judged against the same cutoff.
        _oldCutoff = _started - OldThreshold;

        var clock = Stopwatch.StartNew();
        var root = NormalizeRoot(rootPath);

        // Counts the root, which ScanChild never sees.
        Interlocked.Increment(ref _foldersSeen);
        var tree = ScanDirectory(root, DisplayName(root), parent: null, depth: 0);

        clock.Stop();
        var extensions = _extensions.Values.OrderByDescending(e => e.Bytes).ToList();

        var ages = new List<AgeBucket>(AgeLabels.Length);
        for (int i = 0; i < AgeLabels.Length; i++)
        {
            ages.Add(new AgeBucket
            {
                Label = AgeLabels[i],
                MinAge = TimeSpan.FromDays(i == 0 ? 0 : AgeEdgesDays[i - 1]),
                Bytes = Interlocked.Read(ref _ageBytes[i]),
                Files = Interlocked.Read(ref _ageFiles[i]),
            });
        }

        return new ScanResult
        {
            Root = tree,
            RootPath = root,
            LargestFiles = _topFiles.ToSortedList(),
            OldestLargeFiles = _oldFiles.ToSortedList(),
            Extensions = extensions,
            AgeBuckets = ages,
            DeniedFolders = DeniedSeen,
            Elapsed = clock.Elapsed,
            Cancelled = ct.IsCancellationRequested,
            StartedAt = _started,
            CompletedAt = DateTime.Now,
        };
    }

    /// <summary>
    /// Accepts "D:", "D:\" or a full path and returns a canonical root without
    /// a trailing separator except for drive roots (where it is mandatory).
    /// </summary>
    public static string NormalizeRoot(string input)
    {
        var p = input.Trim().Trim('"');
        // "D:" alone means the drive's current directory, so a separator is added to mean its
        // root.
        if (p.Length == 2 && p[1] == ':') p += Path.DirectorySeparatorChar;
        p = Path.GetFullPath(p);
        // "D:\" is three characters and keeps its separator; longer paths lose a trailing one.
        if (p.Length > 3) p = p.TrimEnd('\\', '/');
        return p;
    }

    public static string DisplayName(string fullPath)
    {
        var name = Path.GetFileName(fullPath);
        return string.IsNullOrEmpty(name) ? fullPath : name;
    }

    public static int AgeBucketIndex(DateTime modified, DateTime now)
    {
        // A file dated in the future gives negative days and lands in the newest bucket.
        double days = (now - modified).TotalDays;
        for (int i = 0; i < AgeEdgesDays.Length; i++)
            if (days < AgeEdgesDays[i]) return i;
        return AgeEdgesDays.Length; // the oldest bucket
    }

    private FolderNode ScanChild(string parentPath, RawEntry entry, FolderNode parent, int depth)
    {
        var childPath = Path.Combine(parentPath, entry.Name);
        Interlocked.Increment(ref _foldersSeen);

        // A reparse point (junction, symlink) is shown but never descended
        // into – following one is how junctions create cycles and how scans
        // silently double-count or escape the chosen root.
        if (entry.IsReparsePoint)
        {
            return new FolderNode
            {
                Name = entry.Name,
                FullPath = childPath,
                Parent = parent,
                IsReparse = true,
                Modified = entry.Modified,
            };
        }

        var node = ScanDirectory(childPath, entry.Name, parent, depth);
        // The timestamp comes from the parent's listing entry, which ScanDirectory cannot see.
        node.Modified = entry.Modified;
        return node;
    }

    private void MarkDenied(FolderNode node)
    {
        node.Denied = true;
        Interlocked.Increment(ref _deniedSeen);
    }

    private void Tally(string fileName, long length)
    {
        var ext = Path.GetExtension(fileName);
        if (ext.Length == 0) ext = "(no extension)";
        // Keys compare without case, so ".JPG" and ".jpg" share one entry.
        var stat = _extensions.GetOrAdd(ext, key => new ExtensionStat { Extension = key });
        Interlocked.Add(ref stat.Bytes, length);
        Interlocked.Increment(ref stat.Count);
    }
}
