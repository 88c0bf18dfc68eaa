using System.Windows.Media;
using FastFolder.Core;

namespace FastFolder.UI;

/// <summary>The fixed bar and badge colours, shared by the result trees and the
/// cleanup panel. Both use them to answer the same two questions the same way:
///
/// how much of the whole is this — a size bar (ForShare), and is this left alone, worth
/// a look, or fine to take (ForSafety).
///
/// Frozen so they can be shared across threads.</summary>
public static class Palette
{
    public static readonly Brush Critical = Freeze("#FF6B6B");
    public static readonly Brush High = Freeze("#FFA94D");
    public static readonly Brush Normal = Freeze("#4C9AFF");
    public static readonly Brush Low = Freeze("#4E5D73");
    public static readonly Brush Good = Freeze("#3FD68C");
    public static readonly Brush Violet = Freeze("#B197FC");

    private static Brush Freeze(string hex)
    {
        var b = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
        // A frozen brush is read-only and can be used from any thread; without this, touching it
        // off the UI thread throws.
        b.Freeze();
        return b;
    }

    /// <summary>
    /// Thresholds run top down, so the first match wins: 60 gives Critical, 30 High, 12 Normal and
    /// 5 Low. A negative or NaN share falls through to Low.
    /// </summary>
    public static Brush ForShare(double percent) => percent switch
    {
        >= 50 => Critical,
        >= 25 => High,
        >= 10 => Normal,
        _ => Low,
    };

    /// <summary>How full a disk is. Different thresholds from ForShare — a disk
    /// that is three quarters full already deserves a warning colour.</summary>
    public static Brush ForDiskUsed(double percent) => percent switch
    {
        >= 90 => Critical,
        >= 75 => High,
        _ => Good,
    };

    /// <summary>
    /// Any safety value other than Safe or Review, including one added later, gets Normal rather
    /// than a warning colour.
    /// </summary>
    public static Brush ForSafety(CleanupSafety s) => s switch
    {
        CleanupSafety.Safe => Good,
        CleanupSafety.Review => High,
        _ => Normal,
    };
}
