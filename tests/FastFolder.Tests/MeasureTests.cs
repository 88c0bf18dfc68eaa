/*
 * Checks the core measuring pieces against small real folders built with TempTree. It covers
 * FolderScanner's size tree and summaries, its result when the token is already cancelled,
 * FolderBrowser's one-level listing and DuplicateFinder's grouping. Each test builds its own tree,
 * makes one call and asserts the totals, order and names that the written sizes must produce.
 */
using FastFolder.Core;

namespace FastFolder.Tests;

public class MeasureTests
{
    [Fact]
    public void Scan_builds_the_size_tree_with_files_types_and_ages()
    {
        using var t = new TempTree();
        var old = DateTime.Now.AddDays(-800);
        t.File("a/big.bin", 3000);
        t.File("a/sub/x.txt", 100);
        // Dated 800 days back so that it alone counts among the old files and lands in a later age
        // bucket.
        t.File("b/y.TXT", 500, modified: old);
        t.File("root.Txt", 10);
        // The link points back at "a". If it were followed, a's 3100 bytes would be counted twice.
        t.Link("link", t.Path("a"));

        var result = new FolderScanner().Scan(t.Root, CancellationToken.None);

        var root = result.Root;
        Assert.False(result.Cancelled);
        // 3610 is 3000 + 100 + 500 + 10. The four folders are a, a/sub, b and the link itself, so
        // the link counts as a folder while its contents do not.
        Assert.Equal((10L, 3610L, 4L, 4L), (root.OwnSize, root.TotalSize, root.TotalFiles, root.TotalFolders));
        Assert.Equal(new[] { "a", "b", "link" }, root.Children.Select(c => c.Name));
        Assert.Equal((3100L, 1L), (root.Children[0].TotalSize, root.Children[0].TotalFolders));
        Assert.Same(root, root.Children[0].Parent);

        // The link is shown but not followed.
        var link = root.Children[2];
        Assert.True(link.IsReparse);
        Assert.Equal((0L, 0), (link.TotalSize, link.Children.Length));

        // Files from every depth, largest first: 3000, 500, 100, 10.
        Assert.Equal(new[] { "big.bin", "y.TXT", "x.txt", "root.Txt" }, result.LargestFiles.Select(f => f.Name));
        Assert.Equal("y.TXT", Assert.Single(result.OldestLargeFiles).Name);

        // ".txt", ".TXT" and ".Txt" fall into one entry: 100 + 500 + 10 gives 610 bytes in 3
        // files, which still ranks below ".bin" at 3000.
        var text = Assert.Single(result.Extensions, e => e.Extension.Equals(".txt", StringComparison.OrdinalIgnoreCase));
        Assert.Equal((610L, 3L), (text.Bytes, text.Count));
        Assert.Equal(".bin", result.Extensions[0].Extension);

        // Six buckets: the three recent files give 3000 + 100 + 10 = 3110 in the first, and the
        // 800-day-old file gives 500 in the fifth.
        Assert.Equal(new long[] { 3110, 0, 0, 0, 500, 0 }, result.AgeBuckets.Select(a => a.Bytes));
        Assert.Equal(new long[] { 3, 0, 0, 0, 1, 0 }, result.AgeBuckets.Select(a => a.Files));
    }

    [Fact]
    public void A_cancelled_scan_reads_nothing_more_and_says_so()
    {
        using var t = new TempTree();
        t.File("f.bin", 100);
        t.File("a/g.bin", 100);
        using var cts = new CancellationTokenSource();
        // The token is cancelled before Scan starts, so not even the top-level file is counted.
        cts.Cancel();

        var result = new FolderScanner().Scan(t.Root, cts.Token);

        Assert.True(result.Cancelled);
        Assert.Equal(0, result.Root.TotalFiles);
    }

    [Fact]
    public void Browse_lists_folders_first_then_files_by_size()
    {
        using var t = new TempTree();
        t.File("small.txt", 10);
        t.File("large.txt", 900);
        t.Dir("zeta");
        t.Dir("Alpha");

        var listing = FolderBrowser.List(t.Root);

        Assert.False(listing.Denied);
        // Folders come before files whatever their size, and the files run from 900 bytes down to
        // 10.
        Assert.Equal(new[] { "Alpha", "zeta", "large.txt", "small.txt" }, listing.Entries.Select(e => e.Name));
        Assert.Equal((910L, 2, 2), (listing.FileBytes, listing.FileCount, listing.FolderCount));
        // A path that does not exist comes back as Denied rather than throwing.
        Assert.True(FolderBrowser.List(t.Path("missing")).Denied);
        Assert.Equal(t.Root, FolderBrowser.ParentOf(t.Path("zeta")));
    }

    [Fact]
    public void Duplicates_are_byte_identical_files_above_the_minimum_oldest_first()
    {
        using var t = new TempTree();
        t.File("one/copy.bin", 5000, DateTime.Now.AddDays(-1), seed: 7);
        // Same seed as copy.bin, so the two are byte-identical. At 30 days old against its 1 day,
        // this file comes first in the group.
        t.File("two/first.bin", 5000, DateTime.Now.AddDays(-30), seed: 7);
        t.File("two/other.bin", 5000, seed: 8);
        // These two are identical too, but 100 bytes is under the 1000-byte minimum passed to Run.
        t.File("small1.bin", 100, seed: 9);
        t.File("small2.bin", 100, seed: 9);
        // Same size and the same first and last 64 KB, but one byte apart in the middle.
        t.File("edges1.bin", 200_000);
        System.IO.File.WriteAllBytes(t.Path("edges2.bin"), Enumerable.Repeat((byte)1, 200_000).Select((b, i) => i == 100_000 ? (byte)2 : b).ToArray());

        var report = new DuplicateFinder().Run(t.Root, 1000, CancellationToken.None);

        // The edge pair is not grouped, so equal size and equal edge bytes are not enough to make
        // a match.
        var group = Assert.Single(report.Groups);
        Assert.Equal(new[] { "first.bin", "copy.bin" }, group.Files.Select(f => f.Name));
        // Here the one extra copy of 5000 bytes is what counts as wasted.
        Assert.Equal((5000L, 5000L), (group.Size, report.TotalWasted));
        Assert.False(report.Cancelled);
    }
}
