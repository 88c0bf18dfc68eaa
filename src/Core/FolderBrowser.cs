using System.IO;

namespace FastFolder.Core;

/// <summary>
/// One directory, one listing, and immediately usable.
///
/// Answers "what is in here right now" without walking everything beneath
/// it. It does no recursion, no size totalling beyond the directory's own
/// files, and no background work of any kind. One enumeration, a sort, and
/// the result is ready.
/// </summary>
public sealed class BrowseEntry
{
    public required string Name { get; init; }
    public required string FullPath { get; init; }
    public bool IsDirectory { get; init; }
    public bool IsReparse { get; init; }
    public long Size { get; init; }
    public DateTime Modified { get; init; }
}

/// <summary>
/// Denied is set when the listing failed; the entries collected up to that point are kept.
/// </summary>
public sealed class BrowseListing
{
    public required string Path { get; init; }
    public required List<BrowseEntry> Entries { get; init; }
    public bool Denied { get; init; }
    public long FileBytes { get; init; }
    public int FileCount { get; init; }
    public int FolderCount { get; init; }
}

public static class FolderBrowser
{
    /// <summary>
    /// Runs the listing on the thread pool so the caller's thread is never
    /// blocked by a large directory.
    /// </summary>
    public static Task<BrowseListing> ListAsync(string path, CancellationToken ct = default) =>
        Task.Run(() => List(path), ct);

    /// <summary>
    /// Lists one level only; the Size of a folder entry stays 0 because nothing beneath it is
    /// summed.
    /// </summary>
    public static BrowseListing List(string path)
    {
        var entries = new List<BrowseEntry>();
        long bytes = 0;
        int files = 0, folders = 0;
        bool denied = false;

        try
        {
            using var e = new FlatEnumerator(path);
            while (e.MoveNext())
            {
                var f = e.Current;
                string full = Path.Combine(path, f.Name);
                if (f.IsDirectory)
                {
                    folders++;
                    entries.Add(new BrowseEntry
                    {
                        Name = f.Name, FullPath = full, IsDirectory = true,
                        IsReparse = f.IsReparsePoint, Modified = f.Modified
                    });
                }
                else
                {
                    files++;
                    bytes += f.Length;
                    entries.Add(new BrowseEntry
                    {
                        Name = f.Name, FullPath = full, IsDirectory = false,
                        Size = f.Length, Modified = f.Modified
                    });
                }
            }
        }
        catch (UnauthorizedAccessException) { denied = true; }
        catch (IOException) { denied = true; }
        catch (Exception) { denied = true; }

        // Folders first, then by size descending, which is the order most file
        // managers use and the one that makes a space hog visible at the top.
        entries.Sort((a, b) =>
        {
            if (a.IsDirectory != b.IsDirectory) return a.IsDirectory ? -1 : 1;
            // Folders have no size of their own here, so they are ordered by name alone.
            if (a.IsDirectory) return string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase);
            int c = b.Size.CompareTo(a.Size);
            // Files of equal size fall back to name order so the listing is stable between
            // refreshes.
            return c == 0 ? string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase) : c;
        });

        return new BrowseListing
        {
            Path = path, Entries = entries, Denied = denied,
            FileBytes = bytes, FileCount = files, FolderCount = folders
        };
    }

    public static string? ParentOf(string path)
    {
        // Returns null for a drive root and for any path that cannot be parsed.
        try { return Directory.GetParent(path)?.FullName; }
        catch { return null; }
    }
}
