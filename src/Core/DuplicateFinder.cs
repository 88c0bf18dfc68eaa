using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;

namespace FastFolder.Core;

/// <summary>
/// Looks for files that are byte-for-byte identical, which is not the same as
/// files that merely share a name or a size. Three passes, and each one
/// strictly narrows the set so the expensive pass sees the fewest files:
///
/// 1. Group every file in the tree by size alone. Reading the directory hands
///    us the length for free, so a file whose size nobody else shares is out
///    without ever being opened.
/// 2. Within those groups, read the first and last 64 KB of each file and
///    hash that, which throws away most of what survived the size pass.
/// 3. Only the files that still match are read in full. This is the one pass
///    that is exact.
///
/// The reason it is done in size-then-edges order rather than hashing every
/// whole file: a disc image or a backup can run to hundreds of gigabytes, and
/// hashing it just to discover it is unique is most of the work of a full
/// scan again.
///
/// It only reports duplicates under one root; it does not delete or link them.
/// </summary>
public sealed class DuplicateFinder
{
    /// <summary>
    /// Both edges together cover at most 128 KB per file, and the same span buffers the stream in
    /// Open.
    /// </summary>
    private const int EdgeBytes = 64 * 1024;

    // Kept near the core count: fewer leaves an SSD idle, far more makes a
    // spinning disc seek between trees.
    private readonly int _walkParallel = Math.Max(2, Environment.ProcessorCount);

    /// <summary>
    /// Kept lower than the walk because hashing is bound by disk reads, and more readers at once
    /// only add seeking.
    /// </summary>
    private readonly int _hashParallel = Math.Clamp(Environment.ProcessorCount / 2, 2, 4);

    private long _filesSeen;
    private long _candidates;
    private long _hashed;
    private long _bytesHashed;
    private string _phase = "";
    private string _current = "";
    /// <summary>
    /// Kept so that the helper methods can check it without a parameter; the parallel loops pass
    /// CancellationToken.None and return early on this token instead, so cancelling never throws
    /// out of Run.
    /// </summary>
    private CancellationToken _ct;

    public long FilesSeen => Interlocked.Read(ref _filesSeen);
    public long Candidates => Interlocked.Read(ref _candidates);
    public long FilesHashed => Interlocked.Read(ref _hashed);
    public long BytesHashed => Interlocked.Read(ref _bytesHashed);
    public string Phase => Volatile.Read(ref _phase);
    public string CurrentPath => Volatile.Read(ref _current);

    public DuplicateReport Run(string root, long minimumSize, CancellationToken ct)
    {
        _ct = ct;
        var clock = Stopwatch.StartNew();
        root = FolderScanner.NormalizeRoot(root);

        // Pass 1, and also the whole walk, merged: the size is already in the
        // directory record, so there is no reason to walk twice.
        Volatile.Write(ref _phase, "Listing files");
        // Keyed by exact length, so only files of equal length ever meet in a later pass.
        var bySize = new ConcurrentDictionary<long, ConcurrentBag<FileHit>>();
        Walk(root, minimumSize, bySize, depth: 0);

        // A size shared by no other file is dropped here, so it is never opened.
        var sizeGroups = bySize.Where(kv => kv.Value.Count > 1)
                               .Select(kv => kv.Value.ToList())
                               .ToList();

        // Counts every file that survived the size pass, which is the upper bound on how many
        // files can be opened.
        Interlocked.Exchange(ref _candidates, sizeGroups.Sum(g => g.Count));
        Volatile.Write(ref _phase, "Comparing beginnings and ends");

        var edgeGroups = new ConcurrentBag<List<FileHit>>();
        Parallel.ForEach(sizeGroups, new ParallelOptions
        {
            MaxDegreeOfParallelism = _hashParallel,
            CancellationToken = CancellationToken.None,
        }, group =>
        {
            if (_ct.IsCancellationRequested) return;
            // A file that cannot be read yields a null key and falls out of its group here.
            foreach (var inner in GroupBy(group, f => EdgeHash(f)))
                edgeGroups.Add(inner);
        });

        Volatile.Write(ref _phase, "Reading whole files");

        var results = new ConcurrentBag<DuplicateGroup>();
        Parallel.ForEach(edgeGroups, new ParallelOptions
        {
            MaxDegreeOfParallelism = _hashParallel,
            CancellationToken = CancellationToken.None,
        }, group =>
        {
            if (_ct.IsCancellationRequested) return;
            // Files in a group already share their size and edges, so equal full hashes settle the
            // match.
            foreach (var inner in GroupBy(group, f => FullHash(f)))
            {
                results.Add(new DuplicateGroup
                {
                    Size = inner[0].Size,
                    Hash = "",
                    // Oldest copy first, because the answer to "which one do
                    // I keep" is usually the one that was there first.
                    Files = inner.OrderBy(f => f.Modified).ToList(),
                });
            }
        });

        clock.Stop();
        Volatile.Write(ref _phase, "Done");

        return new DuplicateReport
        {
            RootPath = root,
            MinimumSize = minimumSize,
            // Wasted before size, so a pair of 40 GB files really does come
            // ahead of five thousand small ones rather than behind them.
            Groups = results.OrderByDescending(g => g.Wasted).ThenByDescending(g => g.Size).ToList(),
            FilesConsidered = FilesSeen,
            FilesHashed = FilesHashed,
            BytesHashed = BytesHashed,
            Elapsed = clock.Elapsed,
            Cancelled = ct.IsCancellationRequested,
        };
    }

    /// <summary>
    /// Depth only decides whether children are walked in parallel; it never limits how deep the
    /// walk goes.
    /// </summary>
    private void Walk(string dir, long minimumSize, ConcurrentDictionary<long, ConcurrentBag<FileHit>> bySize, int depth)
    {
        if (_ct.IsCancellationRequested) return;

        Volatile.Write(ref _current, dir);

        List<string>? subdirs = null;
        try
        {
            using var e = new FlatEnumerator(dir);
            while (e.MoveNext())
            {
                var entry = e.Current;
                if (entry.IsDirectory)
                {
                    // Reparse points are skipped outright rather than measured.
                    // A junction pointing back up the tree would otherwise be
                    // walked twice and every file in it double-counted.
                    if (!entry.IsReparsePoint) (subdirs ??= new List<string>()).Add(entry.Name);
                    continue;
                }

                Interlocked.Increment(ref _filesSeen);
                // Files below the minimum still count as seen but never become candidates.
                if (entry.Length < minimumSize) continue;

                var hit = new FileHit(dir, entry.Name, entry.Length, entry.Modified);
                // GetOrAdd with a ConcurrentBag lets parallel walkers add to the same size without
                // a lock.
                bySize.GetOrAdd(entry.Length, _ => new ConcurrentBag<FileHit>()).Add(hit);
            }
        }
        catch (UnauthorizedAccessException) { }
        catch (IOException) { }

        if (subdirs is null) return;

        // Fan-out stays in the top five levels so deep trees do not nest parallel loops without
        // limit.
        if (depth <= 4 && subdirs.Count > 1)
        {
            Parallel.ForEach(subdirs, new ParallelOptions { MaxDegreeOfParallelism = _walkParallel },
                name => Walk(Path.Combine(dir, name), minimumSize, bySize, depth + 1));
        }
        else
        {
            foreach (var name in subdirs)
                Walk(Path.Combine(dir, name), minimumSize, bySize, depth + 1);
        }
    }

    /// <summary>Splits a size group into subgroups with an identical key, dropping singletons.</summary>
    private static IEnumerable<List<FileHit>> GroupBy(List<FileHit> files, Func<FileHit, string?> key)
    {
        var map = new Dictionary<string, List<FileHit>>(StringComparer.Ordinal);
        foreach (var f in files)
        {
            var k = key(f);
            if (k is null) continue; // unreadable
            if (!map.TryGetValue(k, out var list)) map[k] = list = new List<FileHit>();
            list.Add(f);
        }
        // Groups of one are dropped, so every group returned has at least two files.
        return map.Values.Where(g => g.Count > 1);
    }

    private string? EdgeHash(FileHit f)
    {
        try
        {
            using var stream = Open(f.FullPath);
            // Two 64 KB spans on the stack add up to 128 KB, well within the default 1 MB thread
            // stack.
            Span<byte> head = stackalloc byte[EdgeBytes];
            Span<byte> tail = stackalloc byte[EdgeBytes];

            int h = ReadFully(stream, head);
            int t = 0;
            // When the file fits inside the head, the tail is left empty so the same bytes are not
            // hashed twice.
            if (stream.Length > EdgeBytes)
            {
                // Seeks to 64 KB before the end; for a 100 KB file the head and tail overlap by 28
                // KB.
                stream.Seek(-Math.Min(EdgeBytes, stream.Length), SeekOrigin.End);
                t = ReadFully(stream, tail);
            }

            using var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            sha.AppendData(head[..h]);
            sha.AppendData(tail[..t]);
            Interlocked.Add(ref _bytesHashed, h + t);
            return Convert.ToHexString(sha.GetHashAndReset());
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    private string? FullHash(FileHit f)
    {
        try
        {
            Volatile.Write(ref _current, f.FullPath);
            using var stream = Open(f.FullPath);
            using var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);

            var buffer = new byte[1 << 20];
            int n;
            while ((n = stream.Read(buffer, 0, buffer.Length)) > 0)
            {
                // Cancelling midway returns null, so the partly read file drops out of its group
                // and is not reported.
                if (_ct.IsCancellationRequested) return null;
                sha.AppendData(buffer, 0, n);
                Interlocked.Add(ref _bytesHashed, n);
            }
            Interlocked.Increment(ref _hashed);
            return Convert.ToHexString(sha.GetHashAndReset());
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>
    /// Opens for sequential reading while other processes may keep writing
    /// to, renaming or deleting the file.
    /// </summary>
    private static FileStream Open(string path) =>
        new(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete,
            bufferSize: EdgeBytes, FileOptions.SequentialScan);

    private static int ReadFully(Stream s, Span<byte> into)
    {
        int total = 0;
        while (total < into.Length)
        {
            // Read may return fewer bytes than asked, so it loops until the span is full or the
            // end is reached.
            int n = s.Read(into[total..]);
            if (n == 0) break;
            total += n;
        }
        return total;
    }
}
