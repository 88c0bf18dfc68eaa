using System.IO;

namespace FastFolder.Core;

/// <summary>
/// The walk itself: one listing per folder, and the subfolders handed to ScanChild.
/// </summary>
public sealed partial class FolderScanner
{
    private FolderNode ScanDirectory(string path, string name, FolderNode? parent, int depth)
    {
        var node = new FolderNode { Name = name, FullPath = path, Parent = parent };
        Volatile.Write(ref _currentPath, path);

        var subfolders = new List<RawEntry>();
        try
        {
            using var e = new FlatEnumerator(path);
            while (!_ct.IsCancellationRequested && e.MoveNext())
            {
                var f = e.Current;
                if (f.IsDirectory)
                {
                    subfolders.Add(f);
                    continue;
                }

                node.OwnSize += f.Length;
                node.OwnFiles++;
                Interlocked.Increment(ref _filesSeen);
                Interlocked.Add(ref _bytesSeen, f.Length);
                Tally(f.Name, f.Length);
                _topFiles.Offer(path, f.Name, f.Length, f.Modified);
                if (f.Modified < _oldCutoff) _oldFiles.Offer(path, f.Name, f.Length, f.Modified);

                int bucket = AgeBucketIndex(f.Modified, _started);
                Interlocked.Add(ref _ageBytes[bucket], f.Length);
                Interlocked.Increment(ref _ageFiles[bucket]);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // What was read before the failure stays in the node.
            MarkDenied(node);
        }

        // A folder not reached before cancelling stays null and is left out.
        var children = new FolderNode?[subfolders.Count];
        void ScanAt(int i)
        {
            if (!_ct.IsCancellationRequested) children[i] = ScanChild(path, subfolders[i], node, depth + 1);
        }

        // A region counts as having room while fewer than _maxParallel parallel loops are running,
        // so nested folders do not multiply the fan-out.
        bool fanOut = subfolders.Count > 1;
        if (fanOut && Interlocked.Increment(ref _parallelRegions) <= _maxParallel)
        {
            try
            {
                Parallel.For(0, subfolders.Count, new ParallelOptions { MaxDegreeOfParallelism = _maxParallel }, ScanAt);
            }
            finally { Interlocked.Decrement(ref _parallelRegions); }
        }
        else
        {
            if (fanOut) Interlocked.Decrement(ref _parallelRegions);
            for (int i = 0; i < subfolders.Count; i++) ScanAt(i);
        }

        node.Children = children.OfType<FolderNode>().OrderByDescending(c => c.TotalSize).ToArray();
        node.TotalSize = node.OwnSize;
        node.TotalFiles = node.OwnFiles;
        foreach (var child in node.Children)
        {
            node.TotalSize += child.TotalSize;
            node.TotalFiles += child.TotalFiles;
            node.TotalFolders += 1 + child.TotalFolders;
        }
        return node;
    }
}
