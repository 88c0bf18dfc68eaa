using System;
using System.Collections.ObjectModel;
using System.Windows;
using FastFolder.Core;

namespace FastFolder.UI;

/// <summary>
/// Swaps the whole palette at runtime by replacing one merged
/// dictionary. Every control reads its colours as dynamic resources, so swapping the
/// dictionary recolours the app without changing any window code — which is also how a
/// new window keeps matching whatever another one chose.
/// </summary>
public static class ThemeManager
{
    public static AppTheme Current { get; private set; }

    public static void Apply(AppTheme theme)
    {
        // The theme's name becomes part of the resource path, so each AppTheme value needs a
        // matching Palette.<name>.xaml, or loading throws.
        var dict = new ResourceDictionary
        {
            // Must stay "Palette." — IndexOfPalette looks for that literal.
            Source = new Uri($"pack://application:,,,/FastFolder;component/UI/Palette.{theme}.xaml", UriKind.Absolute),
        };

        var merged = Application.Current.Resources.MergedDictionaries;
        int existing = IndexOfPalette(merged);

        // Replacing in place keeps the other dictionaries' order; a first palette goes at index 0
        // so later dictionaries can override its keys.
        if (existing >= 0)
            merged[existing] = dict;
        else
            merged.Insert(0, dict);

        // Current is updated only after the swap succeeds, so a failed load leaves it naming the
        // theme still in use.
        Current = theme;
    }

    /// <summary>Finds the palette by where it came from, not by its position, so that
    /// every change replaces the palette that is there instead of another dictionary.</summary>
    private static int IndexOfPalette(Collection<ResourceDictionary> merged)
    {
        for (int i = 0; i < merged.Count; i++)
        {
            // Dictionaries with no Source, such as those built in code, are skipped; the match is
            // a substring test without regard to case.
            var source = merged[i].Source?.OriginalString;
            if (source is not null && source.Contains("Palette.", StringComparison.OrdinalIgnoreCase))
                return i;
        }
        return -1;
    }

}
