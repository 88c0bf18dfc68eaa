/*
 * Tests CleanupAnalyzer.Measure, FolderCleaner.Plan and FolderCleaner.Clean on real folders made
 * by TempTree inside the user's profile. Each test builds files, links and patterns, runs Plan and
 * then Clean, and checks both the disk and the counts returned.
 */
using FastFolder.Core;

namespace FastFolder.Tests;

public class CleanupTests
{
    /// <summary>
    /// KeepNewerThanDays 0 is passed by every test but the keep-new-files one, and only that one
    /// checks files for their age.
    /// </summary>
    private static CleanupItem Item(int keepNewerThanDays = 0, params string[] locations) =>
        new() { Name = "test", Safety = CleanupSafety.Safe, Locations = locations, KeepNewerThanDays = keepNewerThanDays };

    /// Inside the user's profile, where Plan lets a process that is not elevated delete.
    private static TempTree InProfile() => new(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile));

    [Fact]
    public void Measure_counts_a_folder_a_file_and_a_pattern_and_skips_what_is_missing()
    {
        using var t = InProfile();
        t.File("cache/a.bin", 100);
        t.File("cache/deep/b.bin", 200);
        t.File("MEMORY.DMP", 50);
        t.File("explorer/thumbcache_1.db", 10);
        t.File("explorer/thumbcache_2.db", 20);
        t.File("explorer/other.db", 40);
        t.File("explorer/sub/thumbcache_3.db", 80);

        var result = CleanupAnalyzer.Measure(Item(0, t.Path("cache"), t.Path("MEMORY.DMP"),
            t.Path("explorer/thumbcache_*.db"), t.Path("missing")), CancellationToken.None);

        // 380 is cache's 100 and 200, the dump's 50, and thumbcache_1 and _2 at 10 and 20.
        // other.db does not match, and sub/thumbcache_3's 80 is left out, so the pattern does not
        // reach into subfolders. The missing location adds nothing and does not make the result
        // partial.
        Assert.Equal((380L, 5L, false), (result.Bytes, result.Files, result.Partial));
        // Found keeps the given order and leaves out only the missing location.
        Assert.Equal(new[] { t.Path("cache"), t.Path("MEMORY.DMP"), t.Path("explorer/thumbcache_*.db") }, result.Found);
    }

    [Fact]
    public void Plan_targets_existing_locations_but_no_link_and_no_missing_one()
    {
        using var t = InProfile();
        var cache = t.Dir("cache");
        t.File("explorer/thumbcache_1.db", 10);
        var link = t.Link("linked", cache);

        var plan = FolderCleaner.Plan(Item(0, cache, t.Path("missing"), link,
            t.Path("explorer/thumbcache_*.db"), t.Path("explorer/iconcache_*.db")));

        // The link, the missing folder and the iconcache pattern that matches nothing are all left
        // out of the targets.
        Assert.Equal(new[] { cache, t.Path("explorer/thumbcache_*.db") }, plan.Targets);
        Assert.True(plan.Possible);
        // A plan with no existing target is not possible.
        Assert.False(FolderCleaner.Plan(Item(0, t.Root + "/missing")).Possible);
    }

    [Fact]
    public void Clean_empties_the_target_removes_links_as_links_and_counts_what_went()
    {
        using var t = InProfile();
        var target = t.Dir("target");
        t.File("target/a.bin", 100);
        t.File("target/sub/deeper/b.bin", 200);
        var kept = t.File("outside/keep.bin", 300);
        t.Link("target/linked-folder", t.Path("outside"));
        t.Link("target/linked-file", kept);
        t.File("explorer/thumbcache_1.db", 10);
        t.File("explorer/other.db", 40);

        var seen = new List<string>();
        var outcome = FolderCleaner.Clean(FolderCleaner.Plan(Item(0, target, t.Path("explorer/thumbcache_*.db"))),
            new SyncProgress(seen), CancellationToken.None);

        // The target folder is emptied but kept itself.
        Assert.Empty(Directory.EnumerateFileSystemEntries(target));
        Assert.True(File.Exists(kept));
        Assert.Equal(new[] { "other.db" }, Directory.EnumerateFiles(t.Path("explorer")).Select(Path.GetFileName));
        // 310 is a.bin's 100, b.bin's 200 and thumbcache_1's 10. The file link is the fourth file,
        // and its target's 300 is not counted. The three folders are sub, deeper and the folder
        // link.
        Assert.Equal((310L, 4L, 3L), (outcome.BytesFreed, outcome.FilesDeleted, outcome.FoldersDeleted));
        Assert.Equal((0L, 0L, 0L, false), (outcome.SkippedInUse, outcome.SkippedDenied, outcome.SkippedKept, outcome.Cancelled));
        Assert.Contains(t.Path("target/sub"), seen);
        // The folder link is removed without being entered, so no progress names it.
        Assert.DoesNotContain(t.Path("target/linked-folder"), seen);
    }

    [Fact]
    public void Clean_keeps_new_files_and_the_folders_that_hold_them()
    {
        using var t = InProfile();
        var target = t.Dir("logs");
        var old = DateTime.Now.AddDays(-30);
        t.File("logs/old.log", 100, old);
        t.File("logs/new.log", 100);
        t.File("logs/old/a.log", 100, old);
        var newer = t.File("logs/mixed/b.log", 100);
        t.File("logs/mixed/c.log", 100, old);

        // Null progress is accepted.
        var outcome = FolderCleaner.Clean(FolderCleaner.Plan(Item(7, target)), null, CancellationToken.None);

        Assert.Equal(new[] { t.Path("logs/mixed/b.log"), t.Path("logs/new.log") },
            Directory.EnumerateFiles(target, "*", SearchOption.AllDirectories).Order());
        Assert.True(File.Exists(newer));
        // With 7 days kept, old.log, old/a.log and mixed/c.log go (300 bytes, 3 files). The
        // emptied folder "old" is the one folder removed. new.log and mixed/b.log are the 2 kept,
        // and they keep mixed in place.
        Assert.Equal((300L, 3L, 1L, 2L), (outcome.BytesFreed, outcome.FilesDeleted, outcome.FoldersDeleted, outcome.SkippedKept));
    }

    [Fact]
    public void A_cancelled_clean_deletes_nothing()
    {
        using var t = InProfile();
        var target = t.Dir("cache");
        t.File("cache/a.bin", 100);
        t.File("cache/sub/b.bin", 100);
        using var cts = new CancellationTokenSource();
        // The token is cancelled before Clean starts.
        cts.Cancel();

        var outcome = FolderCleaner.Clean(FolderCleaner.Plan(Item(0, target)), null, cts.Token);

        Assert.True(outcome.Cancelled);
        Assert.Equal(2, Directory.EnumerateFiles(target, "*", SearchOption.AllDirectories).Count());
        Assert.Equal(0, outcome.FilesDeleted + outcome.FoldersDeleted);
    }

    /// Reports on the calling thread, so the list is complete when Clean returns.
    private sealed class SyncProgress(List<string> into) : IProgress<string>
    {
        /// <summary>
        /// Adds on the calling thread, where Progress&lt;T&gt; would post each report to a captured
        /// context.
        /// </summary>
        public void Report(string value) => into.Add(value);
    }
}
