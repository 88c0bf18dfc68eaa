using System.Globalization;

namespace FastFolder.Core;

public static class Format
{
    public static readonly CultureInfo Culture = CultureInfo.InvariantCulture;

    private static readonly string[] Units = { "KB", "MB", "GB", "TB", "PB" };

    /// <summary>Explorer-style size: 1 KB = 1,024 bytes.</summary>
    public static string Bytes(long bytes)
    {
        if (bytes < 0) return "-";
        if (bytes < 1024) return bytes.ToString(Culture) + " B";

        double value = bytes;
        int unit = -1;
        // Stops at PB, so larger values show as thousands of PB; for 1536 the loop runs once and
        // gives "1.50 KB".
        do { value /= 1024; unit++; } while (value >= 1024 && unit < Units.Length - 1);
        // Keeps about three significant digits, for example 1.50, 15.0 and 150.
        var format = value >= 100 ? "0" : value >= 10 ? "0.0" : "0.00";
        return value.ToString(format, Culture) + " " + Units[unit];
    }

    public static string Count(long n) => n.ToString("N0", Culture);

    /// <summary>
    /// Zero and negative fractions show as a dash rather than "0.00 %".
    /// </summary>
    public static string Percent(double fraction) =>
        fraction <= 0 ? "-" : (fraction * 100).ToString(fraction >= 0.1 ? "0.0" : "0.00", Culture) + " %";

    public static string WholePercent(double percent) => Math.Round(percent).ToString("0", Culture) + " %";

    public static string Duration(TimeSpan t)
    {
        // Hours are not wrapped at 24, so 26 hours shows as "26h".
        if (t.TotalHours >= 1) return $"{(int)t.TotalHours}h {t.Minutes}m {t.Seconds}s";
        if (t.TotalMinutes >= 1) return $"{t.Minutes}m {t.Seconds}s";
        return t.TotalSeconds.ToString("0.0", Culture) + "s";
    }

    public static string Date(DateTime d) =>
        d == default ? "" : d.ToString("yyyy-MM-dd HH:mm", Culture);

    /// <summary>
    /// The same timestamp down to the second, so that two events a couple of
    /// seconds apart can still be told apart.
    /// </summary>
    public static string Timestamp(DateTime d) =>
        d.ToString("yyyy-MM-dd HH:mm:ss", Culture);

    /// <summary>Age relative to now, as used by the age distribution report.</summary>
    public static string Age(DateTime modified, DateTime now)
    {
        if (modified == default) return "";
        double days = (now - modified).TotalDays;
        if (days < 1) return "today";
        if (days < 60) return ((int)days).ToString(Culture) + " days";
        // Uses the average month length, so 45 days shows as "45 days" and 90 days as "3 months".
        if (days < 365) return ((int)Math.Round(days / 30.44)).ToString(Culture) + " months";
        return (days / 365.25).ToString("0.0", Culture) + " years";
    }

    /// <summary>Middle-truncates a path so the drive root and the file name both survive.</summary>
    public static string Ellipsize(string path, int max = 90)
    {
        if (string.IsNullOrEmpty(path) || path.Length <= max) return path;
        // With the default 90, this keeps 6 leading and 81 trailing characters, for 90 in all.
        int keep = max - 3 - 6; // 3 dots and 6 leading characters
        return path[..6] + "..." + path[^keep..];
    }
}
