using System.Text.RegularExpressions;

namespace FastFolder.Core;

/// <summary>
/// Turns the filter box into something that matches the way people think:
/// typing plain text matches anything containing it; typing * or ? switches
/// to wildcard matching instead.
///
/// Deliberately not a real glob engine: patterns match file names only, and
/// there is no ** or character class support.
/// </summary>
public static class Glob
{
    public static bool IsPattern(string text) => text.IndexOfAny(['*', '?']) >= 0;

    public static Regex ToRegex(string pattern)
    {
        // Escaping first makes dots and other regex characters literal; only the escaped * and ?
        // are turned back into wildcards.
        var escaped = Regex.Escape(pattern)
            .Replace("\\*", ".*")
            .Replace("\\?", ".");
        // The anchors make a pattern match the whole name, unlike plain text, which may match
        // anywhere in it.
        return new Regex("^" + escaped + "$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    }

    /// <summary>Returns a predicate for file names; it accepts every name when no filter is set.</summary>
    public static Func<string, bool> Matcher(string? filter)
    {
        if (string.IsNullOrWhiteSpace(filter)) return _ => true;

        var f = filter.Trim();
        if (IsPattern(f))
        {
            var rx = ToRegex(f);
            return name => rx.IsMatch(name);
        }

        // The trimmed text is captured once, so every later call compares against the same string.
        return name => name.Contains(f, StringComparison.OrdinalIgnoreCase);
    }
}
