/*
 * Round-trips a scan through Snapshot's file format, checks that files which are not measurements
 * are refused, and checks CompareReport on two hand-built snapshots. The first test runs
 * FolderScanner, Snapshot.From and Save, then calls Load and ReadInfo on the same file. The
 * comparison test uses the Taken helper instead of a scan, so folder sizes can be set exactly.
 */
using System.IO.Compression;
using FastFolder.Core;

namespace FastFolder.Tests;

public class MeasurementTests
{
    [Fact]
    public void A_saved_measurement_loads_and_lists_as_it_was_taken()
    {
        using var t = new TempTree();
        t.File("tree/a/x.bin", 300);
        t.File("tree/b/y.bin", 200);
        t.File("tree/z.bin", 50);
        var snapshot = Snapshot.From(new FolderScanner().Scan(t.Path("tree"), CancellationToken.None));
        var file = t.Path(snapshot.SuggestedFileName());

        snapshot.Save(file);
        var loaded = Snapshot.Load(file);
        var info = Snapshot.ReadInfo(file);

        Assert.Equal((t.Path("tree"), 550L, 3L, 2L), (loaded.RootPath, loaded.TotalSize, loaded.TotalFiles, loaded.TotalFolders));
        // Keys are paths relative to the root, with "" standing for the root itself.
        Assert.Equal(new[] { "", "a", "b" }, loaded.Folders.Keys.Order());
        // Looked up as "A" though stored as "a", so the loaded dictionary ignores case.
        Assert.Equal(300, loaded.Folders["A"].Size);
        Assert.Equal((t.Path("tree"), 550L, 3L, snapshot.TakenAt, true), (info.RootPath, info.TotalSize, info.TotalFiles, info.TakenAt, info.FromThisPc));
        // FileSize is the size of the saved file on disk, not the measured bytes.
        Assert.Equal(new FileInfo(file).Length, info.FileSize);
    }

    [Fact]
    public void A_file_that_is_no_measurement_is_refused()
    {
        using var t = new TempTree();
        var text = t.Path("notes.ffscan");
        File.WriteAllText(text, "not gzip at all");
        var json = t.Path("other.ffscan");
        // Valid gzip around valid JSON, so this refusal comes from the content rather than the
        // compression.
        using (var gz = new GZipStream(File.Create(json), CompressionLevel.Fastest))
            gz.Write("{\"Schema\":2,\"RootPath\":\"C:\\\\\"}"u8);

        foreach (var file in new[] { text, json })
        {
            Assert.Throws<InvalidDataException>(() => Snapshot.Load(file));
            Assert.Throws<InvalidDataException>(() => Snapshot.ReadInfo(file));
        }
    }

    private static Snapshot Taken(string root, params (string Key, long Size)[] folders)
    {
        // Single requires exactly one root entry keyed "", and that entry's size becomes the
        // snapshot total.
        var s = new Snapshot { RootPath = root, TotalSize = folders.Single(f => f.Key == "").Size };
        foreach (var (key, size) in folders) s.Folders[key] = new Snapshot.FolderTotals { Size = size };
        return s;
    }

    [Fact]
    public void Compare_names_each_change_once_biggest_first()
    {
        var before = Taken(@"D:\Data", ("", 1000), ("a", 500), (@"a\deep", 500), ("b", 300), ("old", 200), (@"old\inner", 200));
        // Same root in a different case; SameRoot below still treats it as the same.
        var after = Taken(@"d:\data", ("", 1500), ("a", 900), (@"a\deep", 900), ("b", 100), ("new", 500), (@"new\inner", 500));

        // Biggest first is by size of change: new at +500 comes before a\deep at +400.
        var report = CompareReport.Compare(before, after);

        // The root and "a" only repeat what a changed child explains; the inner folders of a new
        // or removed one are left to it.
        Assert.Equal(new[] { ("new", ChangeKind.New), (@"a\deep", ChangeKind.Grown) },
            report.Rows.Take(2).Select(r => (r.RelativePath, r.Kind)));
        // b and old both change by 200, so their order is not fixed and they are sorted here
        // before comparing.
        Assert.Equal(new[] { ("b", ChangeKind.Shrunk), ("old", ChangeKind.Removed) },
            report.Rows.Skip(2).Select(r => (r.RelativePath, r.Kind)).OrderBy(r => r.RelativePath));
        Assert.Equal((1, 1, 1, 1), (report.Grown, report.Shrunk, report.Added, report.Removed));
        // DeltaTotal is the after total minus the before total: 1500 − 1000.
        Assert.Equal((500L, true, false), (report.DeltaTotal, report.SameRoot, report.Truncated));

        var cut = CompareReport.Compare(before, after, maxRows: 2);
        // Only two rows are kept, but TotalChanges still counts all four.
        Assert.Equal((2, 4, true), (cut.Rows.Count, cut.TotalChanges, cut.Truncated));
    }
}
