/*
 * Covers small rules kept apart from scanning: the recent-folders list in Settings, Glob's name
 * filter, UsageTerms acceptance by version, and OwnerResolver's result off Windows.
 */
using FastFolder.Core;

namespace FastFolder.Tests;

public class SettingsTests
{
    [Fact]
    public void Recent_folders_keep_the_last_twelve_newest_first_whatever_the_case()
    {
        var settings = new Settings();
        for (int i = 1; i <= 13; i++) settings.RememberMeasurement($@"C:\Folder{i}");
        // Folder5 is already in the list. Remembering it again in a different case moves it to the
        // front with the new spelling instead of adding a second entry.
        settings.RememberMeasurement(@"c:\FOLDER5");

        Assert.Equal(12, settings.RecentMeasurements.Count);
        Assert.Equal(@"c:\FOLDER5", settings.RecentMeasurements[0]);
        Assert.Equal(@"C:\Folder13", settings.RecentMeasurements[1]);
        // Thirteen paths overflow the twelve kept, so the oldest, Folder1, is dropped.
        Assert.DoesNotContain(@"C:\Folder1", settings.RecentMeasurements);
        Assert.Single(settings.RecentMeasurements, p => p.Equals(@"C:\Folder5", StringComparison.OrdinalIgnoreCase));
    }

    [Fact]
    public void The_filter_matches_plain_text_anywhere_and_wildcards_on_the_whole_name()
    {
        // A pattern of only spaces matches every name.
        Assert.True(Glob.Matcher("  ")("anything"));
        Assert.True(Glob.Matcher("Report")("old-report.pdf"));
        // Plain text matches as a case-insensitive substring, so all six letters of "report" must
        // appear in order.
        Assert.False(Glob.Matcher("report")("repo.pdf"));
        // With wildcards the pattern must cover the whole name, ignoring case. "?" stands for
        // exactly one character and "." is literal.
        Assert.True(Glob.Matcher("*.LOG")("setup.log"));
        Assert.False(Glob.Matcher("*.log")("setup.log.bak"));
        Assert.True(Glob.Matcher("file?.txt")("file1.txt"));
        Assert.False(Glob.Matcher("file?.txt")("file10.txt"));
        Assert.False(Glob.Matcher("a.b*")("axb"));
    }

    [Fact]
    public void The_terms_hold_only_once_the_current_version_is_accepted()
    {
        Assert.False(UsageTerms.IsAccepted(new Settings()));
        Assert.False(UsageTerms.IsAccepted(new Settings { TermsAcceptedVersion = UsageTerms.Version - 1 }));
        Assert.True(UsageTerms.IsAccepted(new Settings { TermsAcceptedVersion = UsageTerms.Version }));
    }

    [Fact]
    public void Owners_are_blank_off_windows()
    {
        // On Windows the test returns at once and passes without checking anything.
        if (OperatingSystem.IsWindows()) return;
        Assert.Equal("", OwnerResolver.Resolve(Path.GetTempPath(), isDirectory: true));
    }
}
