using System.Threading;

namespace FastFolder.Core;

/// One of the largest individual files, to help find what is actually taking
/// the room.
public readonly record struct FileHit(string Directory, string Name, long Size, DateTime Modified)
{
    /// <summary>
    /// Directory holds a path, and Name is the file name within it.
    /// </summary>
    public string FullPath => System.IO.Path.Combine(Directory, Name);
}

/// One shared, lock-protected collector for every worker to offer into.
/// A per-thread list and a merge at the end would not be meaningfully faster while
/// holding thousands of entries per thread just to display twenty.
public sealed class TopFiles
{
    private readonly int _capacity;
    private readonly List<FileHit> _items;
    private long _cutoff;
    private readonly object _gate = new();

    public TopFiles(int capacity)
    {
        _capacity = capacity;
        _items = new(capacity * 2);
    }

    public void Offer(string directory, string name, long size, DateTime modified)
    {
        // This check skips the lock. The cutoff only rises, so reading a stale value just costs a
        // lock. A size equal to the cutoff is never kept.
        if (size <= Interlocked.Read(ref _cutoff)) return;

        lock (_gate)
        {
            _items.Add(new FileHit(directory, name, size, modified));
            // The list grows to twice capacity before one sort-and-cut, which spreads the sorting
            // cost over many offers.
            if (_items.Count >= _capacity * 2) Trim();
        }
    }

    private void Trim()
    {
        _items.Sort((a, b) => b.Size.CompareTo(a.Size));
        _items.RemoveRange(_capacity, _items.Count - _capacity);
        // The new cutoff is the smallest size still kept.
        Interlocked.Exchange(ref _cutoff, _items[^1].Size);
    }

    public List<FileHit> ToSortedList()
    {
        lock (_gate)
        {
            List<FileHit> copy = new(_items);
            copy.Sort((a, b) => b.Size.CompareTo(a.Size));
            // Between trims the list can hold up to twice capacity, so it is cut on the way out.
            if (copy.Count > _capacity)
                copy.RemoveRange(_capacity, copy.Count - _capacity);
            return copy;
        }
    }
}
