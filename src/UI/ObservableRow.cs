using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using FastFolder.Core;

namespace FastFolder.UI;

/// <summary>
/// Row models for the grids. Formatting lives here so XAML bindings stay dumb and
/// the culture settings exist in exactly one place.
/// </summary>
public abstract class ObservableRow : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// CallerMemberName fills in the calling property's name, so a setter raises the change for
    /// itself without spelling it out.
    /// </summary>
    protected void OnPropertyChanged([CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

    // Who owns the item the row stands for. Empty unless set.
    private string _owner = "";
    public string Owner
    {
        get => _owner;
        // Assigning the same value raises no event, so repeated sets do not make bindings refresh.
        set { if (_owner == value) return; _owner = value; OnPropertyChanged(); }
    }
}

/// <summary>One grid row.</summary>
public sealed class FolderRow : ObservableRow
{
    public FolderNode? Node { get; init; }
    public required string Icon { get; init; }
    public required string Name { get; init; }
    public required string FullPath { get; init; }
    public long Size { get; init; }
    public double Share { get; init; }
    public long Files { get; init; }
    public long Folders { get; init; }
    public DateTime Modified { get; init; }

    /// <summary>Short extra note — "access denied", "on another drive".</summary>
    public string Note { get; init; } = "";

    /// <summary>False while an estimate is still running: the row is listed but
    /// its size is not yet known, so it must not be sorted or charted as zero.</summary>
    public bool SizeKnown { get; init; } = true;

    /// <summary>False for a row that is a file rather than a folder: no Enter-to-drill,
    /// no expander, and it opens in Explorer rather than down into the folder.</summary>
    public bool IsDirectory { get; init; } = true;

    /// <summary>
    /// A reparse point such as a junction or symlink is not drilled into, which keeps navigation
    /// from following a link back into its own tree. A row with no node can still be drilled when
    /// it is a directory.
    /// </summary>
    public bool CanDrill => IsDirectory && Node is not { IsReparse: true };

    public string SizeText => SizeKnown ? Format.Bytes(Size) : "not measured";

    /// <summary>
    /// Share is held on a 0–100 scale while Format.Percent takes a fraction, so 42.5 becomes 0.425
    /// here.
    /// </summary>
    public string ShareText => SizeKnown && ShowBar ? Format.Percent(Share / 100d) : "";

    public string FilesText => Files == 0 ? "-" : Format.Count(Files);

    public string FoldersText => Folders == 0 ? "-" : Format.Count(Folders);

    public string ModifiedText => Format.Date(Modified);

    /// <summary>
    /// The bar colour goes by the share alone and does not look at SizeKnown; BarVisibility is what
    /// keeps an unmeasured row from showing it.
    /// </summary>
    public Brush BarBrush => Palette.ForShare(Share);

    /// <summary>Hidden while the size is still being worked out, so a row that has not
    /// been measured yet shows no bar.</summary>
    public bool ShowBar { get; init; } = true;

    /// <summary>
    /// Both flags must hold for the bar to show; either one on its own hides it.
    /// </summary>
    public Visibility BarVisibility =>
        (!ShowBar || !SizeKnown) ? Visibility.Collapsed : Visibility.Visible;
}

public sealed class FileRow : ObservableRow
{
    public required string Name { get; init; }
    public required string Directory { get; init; }
    public long Size { get; init; }
    public double Share { get; init; }
    public DateTime Modified { get; init; }

    public string FullPath => Path.Combine(Directory, Name);
    public string SizeText => Format.Bytes(Size);
    public string ShareText => Format.Percent(Share / 100d);
    public string ModifiedText => Format.Date(Modified);
    /// <summary>
    /// The age is worked out against the clock each time the binding reads it, so it goes stale
    /// until the row is bound again.
    /// </summary>
    public string AgeText => Format.Age(Modified, DateTime.Now);
    public Brush BarBrush => Palette.ForShare(Share);
}

public sealed class ExtensionRow
{
    public required string Extension { get; init; }
    public long Size { get; init; }
    public long Count { get; init; }
    public double Share { get; init; }

    public string SizeText => Format.Bytes(Size);
    public string CountText => Format.Count(Count);
    public string ShareText => Format.Percent(Share / 100d);
    public Brush BarBrush => Palette.ForShare(Share);
}

public sealed class AgeBandRow
{
    public required string Label { get; init; }
    public long Bytes { get; init; }
    public long Files { get; init; }
    public double Share { get; init; }

    public string SizeText => Format.Bytes(Bytes);
    public string FilesText => Format.Count(Files);
    public string ShareText => Format.Percent(Share / 100d);
    public Brush BarBrush => Palette.ForShare(Share);
}

/// <summary>One copy of a duplicated file. Every copy but the oldest is marked as the
/// surplus — removing it loses nothing while the oldest is kept.</summary>
public sealed class DuplicateRow
{
    public required int Group { get; init; }
    public required int Copies { get; init; }
    public required string Name { get; init; }
    public required string Directory { get; init; }
    public long Size { get; init; }
    public long Wasted { get; init; }
    public DateTime Modified { get; init; }
    public bool IsOldest { get; init; }

    public string FullPath => Path.Combine(Directory, Name);
    public string GroupText => $"#{Group}  ·  {Copies} copies";
    public string SizeText => Format.Bytes(Size);
    /// <summary>
    /// The wasted total is printed once per group, on the oldest copy's row, so a group's surplus
    /// is not counted again for each copy.
    /// </summary>
    public string WastedText => IsOldest ? Format.Bytes(Wasted) : "";
    public string ModifiedText => Format.Date(Modified);
    public string KeepText => IsOldest ? "oldest copy" : "duplicate";
    public Brush RowBrush => IsOldest ? Palette.Good : Palette.High;
}

/// <summary>One cleanup item as shown in the results. The byte total comes from the
/// scan and is the number to sort and total by, without re-reading any files.</summary>
public sealed class CleanupRow
{
    public required CleanupResult Result { get; init; }
    public double Share { get; init; }

    public string Name => Result.Item.Name;
    public CleanupSafety Safety => Result.Item.Safety;
    public string SafetyText => Safety switch
    {
        CleanupSafety.Safe => "safe to delete",
        CleanupSafety.Review => "review first",
        _ => "explained, not deleted",
    };
    public Brush SafetyBrush => Palette.ForSafety(Safety);

    /// <summary>The total the scan produced, without recounting any files. A partial
    /// figure from access-denied locations is still the right
    /// number to rank by: it is what is actually there.</summary>
    public long Bytes => Result.Bytes;

    /// <summary>
    /// A trailing "+" flags a figure that is only a lower bound because some locations could not be
    /// read.
    /// </summary>
    public string SizeText => Result.Found.Count == 0
        ? "not present"
        : Format.Bytes(Result.Bytes) + (Result.Partial ? " +" : "");

    public string FilesText => Result.Found.Count == 0 ? "" : Format.Count(Result.Files);

    /// <summary>Every location found belongs to the one cleanup item this row
    /// stands for: the first is shown, with a count of the rest.</summary>
    public string FoundText => Result.Found.Count switch
    {
        0 => "",
        1 => Result.Found[0],
        _ => $"{Result.Found[0]}  (+{Result.Found.Count - 1} more)",
    };

    public string What => Result.Item.What;
    public string How => Result.Item.HowToClean;

    public string PartialNote => !Result.Partial ? ""
        : "Some of this could not be read without administrator rights; the real figure is higher.";

    public Brush BarBrush => Palette.ForSafety(Safety);

    public Visibility BarVisibility => Result.Found.Count == 0
        ? Visibility.Collapsed : Visibility.Visible;

    /// <summary>
    /// Cleaning is offered only when the item allows it, something was found and there is at least
    /// one byte to reclaim.
    /// </summary>
    public bool CanClean => Result.Item.CanClean && Result.Found.Count > 0 && Result.Bytes > 0;

    public Visibility CleanVisibility => CanClean ? Visibility.Visible : Visibility.Collapsed;
}

/// <summary>One difference between two snapshots (there is no folder to drill into here).</summary>
public sealed class ChangeRow
{
    public required CompareRow Change { get; init; }
    public required string RootName { get; init; }

    /// <summary>
    /// An empty relative path stands for files directly under the root, which would otherwise show
    /// as a blank row.
    /// </summary>
    public string PathText => Change.RelativePath.Length == 0
        ? RootName + "  (files directly here)"
        : Change.RelativePath;

    public string BeforeText => Change.Kind == ChangeKind.New ? "—" : Format.Bytes(Change.Before);
    public string AfterText => Change.Kind == ChangeKind.Removed ? "—" : Format.Bytes(Change.After);
    public long Delta => Change.Delta;
    /// <summary>
    /// The sign and the magnitude are kept apart, so −2048 prints as "−" followed by the formatted
    /// 2048; Math.Abs would overflow on long.MinValue.
    /// </summary>
    public string DeltaText => (Change.Delta >= 0 ? "+" : "−") + Format.Bytes(Math.Abs(Change.Delta));

    public string KindText => Change.Kind switch
    {
        ChangeKind.New => "new",
        ChangeKind.Removed => "removed",
        ChangeKind.Grown => "grew",
        ChangeKind.Shrunk => "shrank",
        _ => "",
    };

    /// <summary>
    /// Growth is red and shrinkage green; a zero delta counts as green.
    /// </summary>
    public Brush DeltaBrush => Change.Delta > 0 ? Palette.Critical : Palette.Good;
}

/// <summary>One local drive, and the room on it, as the drive panel shows.</summary>
public sealed class DriveRow
{
    public required string Root { get; init; }
    public required string Caption { get; init; }
    public long Total { get; init; }
    public long Free { get; init; }

    /// <summary>False when the drive did not report its room in time. Recorded separately
    /// because a drive that could not say how full it is has to read differently than a
    /// drive that said it is empty.</summary>
    public bool Responded { get; init; } = true;

    /// <summary>The longest the panel waits on one drive's room to be measured. A drive
    /// still unread by then is listed as not responding.</summary>
    public static readonly TimeSpan ProbeTimeout = TimeSpan.FromMilliseconds(1500);

    public long Used => Total - Free;
    /// <summary>
    /// A drive with no reported total gives 0% rather than dividing by zero. For example, 750 of
    /// 1000 bytes used gives 75.
    /// </summary>
    public double UsedPercent => Total <= 0 ? 0 : (double)Used / Total * 100;

    public string Detail
    {
        get
        {
            // Not responding is checked first, because such a row also has Total 0 and would
            // otherwise read as "not ready".
            if (!Responded) return "did not respond — click to try anyway";
            if (Total <= 0) return "not ready";
            return $"{Format.Bytes(Free)} free of {Format.Bytes(Total)}";
        }
    }
    public string UsedText => !Responded || Total <= 0 ? "" : Format.WholePercent(UsedPercent) + " used";
    public Brush BarBrush => Responded ? Palette.ForDiskUsed(UsedPercent) : Palette.Low;

    /// <summary>The drives to show, with only what each can say about its own room.</summary>
    public static async Task<List<DriveRow>> EnumerateAsync()
    {
        // ConfigureAwait(true) returns to the calling context after each await, so the rows come
        // back on the UI thread that called.
        var probes = (await Task.Run(SafeGetDrives).ConfigureAwait(true))
            .Select(ProbeAsync);

        // Each drive is probed at once, so the whole panel waits no longer than the slowest probe,
        // capped by ProbeTimeout; drives that return null are dropped here.
        return (await Task.WhenAll(probes).ConfigureAwait(true))
            .Where(r => r is not null)
            .Select(r => r!)
            .ToList();
    }

    /// <summary>Measures one drive's room under its own deadline. A drive still unread
    /// past the deadline is listed as not responding; a drive whose name cannot be read
    /// is left out.
    ///
    /// A failure in one drive's row does not stop the rest from being listed: the panel is
    /// one read across every drive.</summary>
    private static async Task<DriveRow?> ProbeAsync(DriveInfo drive)
    {
        // Reading the root, name and type can throw on a bad drive, so they are taken before the
        // probe and kept for the timeout row.
        string root;
        string letter;
        DriveType type;
        try
        {
            root = drive.RootDirectory.FullName;
            letter = drive.Name.TrimEnd('\\');
            type = drive.DriveType;
        }
        catch
        {
            return null;
        }

        var probe = Task.Run(() => Probe(drive, root, letter));
        // WhenAny does not cancel the loser: a slow probe keeps running in the background after
        // the row is reported.
        var done = await Task.WhenAny(probe, Task.Delay(ProbeTimeout)).ConfigureAwait(true);
        if (!ReferenceEquals(done, probe))
        {
            // Stop waiting, but keep watching the abandoned read so that an exception
            // it throws later is observed.
            probe.ContinueWith(t => t.Exception, TaskScheduler.Default);
            return new DriveRow { Root = root, Caption = $"{letter}  {type}", Responded = false };
        }

        // The probe has already finished, so this await only unwraps its result, which may be
        // null.
        return await probe.ConfigureAwait(true);
    }

    /// <summary>Probed separately from the listing: where a network drive hangs, only this
    /// one row waits, not the whole panel.
    ///
    /// A drive that has no disk in it, or that refuses the read, is left out of the panel
    /// altogether by returning null.</summary>
    private static DriveRow? Probe(DriveInfo drive, string root, string letter)
    {
        try
        {
            // A drive that is not ready, such as an empty card reader, is left out rather than
            // shown as zero bytes.
            if (!drive.IsReady)
                return null;

            var label = drive.VolumeLabel;
            // With no volume label, the drive type's name is used as the caption.
            if (string.IsNullOrWhiteSpace(label))
                label = drive.DriveType.ToString();

            return new DriveRow
            {
                Root = root,
                Caption = letter + "  " + label,
                Total = drive.TotalSize,
                Free = drive.TotalFreeSpace,
            };
        }
        catch (IOException) { return null; }
        catch (UnauthorizedAccessException) { return null; }
        catch (Exception) { return null; }
    }

    private static DriveInfo[] SafeGetDrives()
    {
        // If listing the drives fails, an empty panel is shown instead of letting the exception
        // reach the caller.
        try { return DriveInfo.GetDrives(); }
        catch (IOException) { return Array.Empty<DriveInfo>(); }
        catch (UnauthorizedAccessException) { return Array.Empty<DriveInfo>(); }
    }
}

/// <summary>One saved measurement in the list of them, from its header alone.</summary>
public sealed class MeasurementRow
{
    public required SnapshotInfo Info { get; init; }

    public string Root => Info.RootPath;
    public string Machine => Info.FromThisPc ? Info.Machine + " (this PC)" : Info.Machine;
    public string Taken => Format.Timestamp(Info.TakenAt);
    public string Size => Format.Bytes(Info.TotalSize);
    public string Files => Format.Count(Info.TotalFiles);
    public string FileSize => Format.Bytes(Info.FileSize);
}
