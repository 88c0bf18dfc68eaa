/*
 * Lists disk locations that may hold reclaimable space, each with a safety class and cleaning
 * instructions, and measures how much each occupies on the current machine. RunAsync walks Items
 * in catalogue order, measures each one on a thread-pool task, then sorts the results largest
 * first. Measure expands every location's placeholders through Expand into concrete paths. It then
 * sizes each path in one of three ways: as a name pattern inside a folder, as a whole folder, or
 * as a single file read from its directory entry. It sets Partial when some part could not be
 * read. The records below carry items, results, raw directory entries and duplicate-file reports.
 */
using System.Collections.Concurrent;
using System.IO;
using System.IO.Enumeration;
using System.Security.Cryptography;

namespace FastFolder.Core;

/// <summary>
/// Holds no mutable state; Items is built once and only read, and each Measure call starts from
/// zero, so calls for different items do not affect each other.
/// </summary>
public static class CleanupAnalyzer
{
    /// <summary>
    /// Every place we know about that could free space without touching
    /// something the user still depends on. Each comes with the reason
    /// the entry could matter, because an empty folder on one machine is
    /// a fully loaded cache on the next.
    /// </summary>
    public static readonly IReadOnlyList<CleanupItem> Items = new List<CleanupItem>
    {
        new() {
            // Items that set no Safety or Method take the enums' first members, Safe and Empty.
            // KeepNewerThanDays defaults to 0, so Measure only adjusts its total for items that
            // set it, such as the servicing logs.
            Name = "Windows Update download cache",
            Safety = CleanupSafety.Safe,
            Locations = new[] { @"{Windows}\SoftwareDistribution\Download" },
            What = "Installer files for updates that have already been applied. Windows downloads again anything it still needs.",
            HowToClean = "Stop the Windows Update service (net stop wuauserv), delete the folder's contents, start it again. Disk Cleanup's \"Windows Update Cleanup\" does the same.",
            Method = CleanMethod.StopServicesThenEmpty,
            Services = new[] { "wuauserv", "bits" },
            CleanNote = "Stops the Windows Update and BITS services while it deletes, then starts them again. Not while an update is installing.",
        },
        new() {
            Name = "Delivery Optimization cache",
            Safety = CleanupSafety.Safe,
            Locations = new[] { @"{Windows}\SoftwareDistribution\DeliveryOptimization", @"{ProgramData}\Microsoft\Windows\DeliveryOptimization\Cache" },
            What = "Update chunks kept so other PCs on the network can fetch them from this one.",
            HowToClean = "Settings > System > Storage > Temporary files > \"Delivery Optimization Files\", or Disk Cleanup.",
            Method = CleanMethod.DeliveryOptimization,
            CleanNote = "Uses Windows' own Delete-DeliveryOptimizationCache command.",
        },
        new() {
            Name = "Windows Temp",
            Safety = CleanupSafety.Safe,
            Locations = new[] { @"{Windows}\Temp" },
            What = "Scratch files from installers and services. Anything still in use simply refuses to delete, which is fine.",
            HowToClean = "Delete the contents. Skip whatever is locked.",
        },
        new() {
            Name = "User Temp folders",
            Safety = CleanupSafety.Safe,
            Locations = new[] { @"{Users}\AppData\Local\Temp" },
            What = "Scratch files left by programs, for every profile on the PC. Old ones are never needed again.",
            HowToClean = "Delete the contents of each. Storage Sense can do this automatically for the signed-in user.",
            CleanNote = "A program that is running may lose a scratch file it was about to use. Close what you can first.",
        },
        new() {
            Name = "Recycle Bin",
            Safety = CleanupSafety.Safe,
            Locations = new[] { @"{Drives}\$Recycle.Bin" },
            What = "Deleted files that are still taking space until the bin is emptied - for every user of the PC.",
            HowToClean = "Right-click the Recycle Bin > Empty. Other users' bins are emptied when they sign in and do the same, or by an administrator.",
            Method = CleanMethod.RecycleBin,
            CleanNote = "Empties your Recycle Bin on every drive; as administrator, every user's. Nothing in it can be restored afterwards.",
        },
        new() {
            Name = "Previous Windows installation (Windows.old)",
            Safety = CleanupSafety.Safe,
            Locations = new[] { @"{Drives}\Windows.old" },
            What = "The old Windows kept for 10 days after a feature update so it can be rolled back. Usually many gigabytes.",
            HowToClean = "Disk Cleanup > \"Previous Windows installation(s)\", or Settings > Storage > Temporary files. Do not delete the folder by hand.",
            Method = CleanMethod.DiskCleanup,
            DiskCleanupHandler = "Previous Installations",
            CleanNote = "Runs Disk Cleanup's own \"Previous Windows installation(s)\" step, which can take several minutes. Rolling back the last feature update is then impossible.",
        },
        new() {
            Name = "Crash dumps",
            Safety = CleanupSafety.Safe,
            Locations = new[] { @"{Windows}\Minidump", @"{Windows}\MEMORY.DMP", @"{Windows}\LiveKernelReports", @"{Users}\AppData\Local\CrashDumps" },
            What = "Memory images written when Windows or a program crashed. Only useful to someone debugging that crash.",
            HowToClean = "Delete them. MEMORY.DMP alone can be several gigabytes.",
        },
        new() {
            Name = "Thumbnail and icon cache",
            Safety = CleanupSafety.Safe,
            Locations = new[] { @"{Users}\AppData\Local\Microsoft\Windows\Explorer\thumbcache_*.db", @"{Users}\AppData\Local\Microsoft\Windows\Explorer\iconcache_*.db" },
            What = "Explorer's picture previews and icon copies. They are rebuilt as folders are opened again.",
            HowToClean = "Disk Cleanup > \"Thumbnails\", or delete thumbcache_*.db while Explorer is closed.",
            CleanNote = "The files Explorer currently holds open are skipped; sign out and in again to release them.",
        },
        new() {
            Name = "Windows servicing logs",
            Safety = CleanupSafety.Safe,
            Locations = new[] { @"{Windows}\Logs\CBS", @"{Windows}\Logs\DISM", @"{Windows}\Panther" },
            What = "Logs from Windows Update and component servicing. Some machines accumulate gigabytes of them.",
            HowToClean = "Delete files older than a few days; keep the newest in case an update is failing right now.",
            KeepNewerThanDays = 7,
            CleanNote = "Keeps the last 7 days of logs.",
        },
        new() {
            Name = "Browser caches",
            Safety = CleanupSafety.Safe,
            Locations = new[] {
                @"{Users}\AppData\Local\Microsoft\Edge\User Data\Default\Cache",
                @"{Users}\AppData\Local\Microsoft\Edge\User Data\Default\Code Cache",
                @"{Users}\AppData\Local\Google\Chrome\User Data\Default\Cache",
                @"{Users}\AppData\Local\Google\Chrome\User Data\Default\Code Cache",
                @"{Users}\AppData\Local\Mozilla\Firefox\Profiles",
            },
            What = "Web page and script caches. Sites load a little slower once, then rebuild them.",
            HowToClean = "In the browser: Clear browsing data > Cached images and files. Deleting the folders while the browser is closed also works.",
            CleanNote = "Close Edge, Chrome and Firefox first; the files they hold open are skipped.",
        },
        new() {
            Name = "Developer package caches",
            Safety = CleanupSafety.Safe,
            Locations = new[] {
                @"{Users}\.nuget\packages",
                @"{Users}\AppData\Local\NuGet\v3-cache",
                @"{Users}\AppData\Local\npm-cache",
                @"{Users}\AppData\Roaming\npm-cache",
                @"{Users}\AppData\Local\pip\cache",
                @"{Users}\AppData\Local\Yarn\Cache",
                @"{Users}\.gradle\caches",
                @"{Users}\.m2\repository",
            },
            What = "Downloaded packages for .NET, Node, Python, Java. Every one is re-downloadable.",
            HowToClean = "dotnet nuget locals all --clear, npm cache clean --force, pip cache purge; or delete the folders.",
            CleanNote = "The next build or install downloads everything again. Close Visual Studio, VS Code and running builds first.",
        },
        new() {
            Name = "Downloads folders",
            Safety = CleanupSafety.Review,
            Locations = new[] { @"{Users}\Downloads" },
            What = "Whatever people downloaded and never moved: installers, ISOs, old attachments. Often the single biggest folder in a profile.",
            HowToClean = "Sort by size and date with the user. Installers and archives that have been installed or extracted can go.",
        },
        new() {
            Name = "Microsoft Teams cache",
            Safety = CleanupSafety.Review,
            Locations = new[] {
                @"{Users}\AppData\Roaming\Microsoft\Teams",
                @"{Users}\AppData\Local\Packages\MSTeams_8wekyb3d8bbwe\LocalCache",
            },
            What = "Chat, media and update caches. Teams rebuilds them, but signs the user out and re-downloads on next start.",
            HowToClean = "Quit Teams fully (tray icon), then delete the folder's contents.",
        },
        new() {
            Name = "Outlook data files (OST)",
            Safety = CleanupSafety.Review,
            Locations = new[] { @"{Users}\AppData\Local\Microsoft\Outlook" },
            What = "Local copies of Exchange / Microsoft 365 mailboxes. Deleting one forces a full re-download; PST files here are NOT re-creatable.",
            HowToClean = "Reduce the sync window in Outlook (Account Settings > \"Mail to keep offline\") rather than deleting. Never delete .pst files.",
        },
        new() {
            Name = "Phone backups (iTunes / Apple Devices)",
            Safety = CleanupSafety.Review,
            Locations = new[] { @"{Users}\AppData\Roaming\Apple Computer\MobileSync\Backup", @"{Users}\Apple\MobileSync\Backup" },
            What = "Full iPhone / iPad backups, tens of gigabytes each. Only the user knows which are still wanted.",
            HowToClean = "In iTunes or Apple Devices: Preferences > Devices > delete old backups.",
        },
        new() {
            Name = "WSL and Docker virtual disks",
            Safety = CleanupSafety.Review,
            Locations = new[] { @"{Users}\AppData\Local\Docker\wsl", @"{Users}\AppData\Local\Packages" },
            What = "Linux distributions and container images live in .vhdx files that only grow. The user's work may be inside.",
            HowToClean = "docker system prune, wsl --unregister for distributions no longer needed; compacting a .vhdx needs diskpart or Optimize-VHD.",
        },
        new() {
            Name = "Hibernation file (hiberfil.sys)",
            Safety = CleanupSafety.Explain,
            Locations = new[] { @"{Drives}\hiberfil.sys" },
            What = "Memory image used by Hibernate and Fast Startup; sized to a large share of RAM.",
            HowToClean = "powercfg /hibernate off (as administrator) removes it; hibernation and Fast Startup are then unavailable.",
        },
        new() {
            Name = "Page file and swap file",
            Safety = CleanupSafety.Explain,
            Locations = new[] { @"{Drives}\pagefile.sys", @"{Drives}\swapfile.sys" },
            What = "Virtual memory. Windows manages the size; it cannot be deleted while Windows runs.",
            HowToClean = "System Properties > Advanced > Performance > Virtual memory, to move it to another drive or cap it. Do not remove it.",
        },
        new() {
            Name = "Component store (WinSxS)",
            Safety = CleanupSafety.Explain,
            Locations = new[] { @"{Windows}\WinSxS" },
            What = "Every version of every Windows component, hard-linked into place. Explorer over-reports it; deleting from it breaks Windows.",
            HowToClean = "DISM /Online /Cleanup-Image /StartComponentCleanup (add /ResetBase to also drop update rollback).",
        },
        new() {
            Name = "Windows Installer cache",
            Safety = CleanupSafety.Explain,
            Locations = new[] { @"{Windows}\Installer" },
            What = "MSI packages needed to repair, update or uninstall programs. Deleting from it breaks those operations.",
            HowToClean = "Uninstall programs that are no longer needed; their entries leave with them. Never clean this folder by hand.",
        },
        new() {
            Name = "System Restore and shadow copies",
            Safety = CleanupSafety.Explain,
            Locations = new[] { @"{Drives}\System Volume Information" },
            What = "Restore points and previous versions. Windows caps them at a percentage of the drive.",
            HowToClean = "System Properties > System Protection > Configure, to lower the cap or delete restore points; or Disk Cleanup > More Options.",
        },
    };

    /// <summary>
    /// Items are measured one after another, never in parallel. The returned list is sorted, so its
    /// order differs from the catalogue.
    /// </summary>
    public static async Task<List<CleanupResult>> RunAsync(
        IProgress<string>? progress, CancellationToken ct)
    {
        // Collects results in catalogue order before sorting.
        var results = new List<CleanupResult>();
        foreach (var item in Items)
        {
            // Measure stops early on cancellation but does not throw. This check on the next pass
            // is what turns cancellation into an OperationCanceledException, so a cancelled run
            // returns no list at all.
            ct.ThrowIfCancellationRequested();
            // Reported before the item is measured, so the caller can show which item is being
            // sized.
            progress?.Report(item.Name);
            // Task.Run keeps the blocking file-system walk off the caller's thread. Passing ct
            // also cancels a task that has not started yet.
            results.Add(await Task.Run(() => Measure(item, ct), ct));
        }
        // OrderByDescending is stable, so items of equal size, such as several of 0 bytes, keep
        // their catalogue order.
        return results.OrderByDescending(r => r.Bytes).ToList();
    }

    /// <summary>
    /// Sizes are measured fresh on every call; nothing is cached.
    /// </summary>
    public static CleanupResult Measure(CleanupItem item, CancellationToken ct)
    {
        // Totals add up across every expanded path. "User Temp folders" on a PC with three
        // profiles sums three Temp folders into one result.
        long bytes = 0, files = 0;
        bool partial = false;
        // Receives only the paths that exist; a location that expands to nothing, or to missing
        // paths, leaves it empty.
        var found = new List<string>();

        // Expand is lazy and yields one or more concrete paths per catalogue location.
        foreach (var location in item.Locations.SelectMany(Expand))
        {
            // Breaks rather than throws, so the totals gathered so far are returned without
            // Partial being set; RunAsync's next check discards them.
            if (ct.IsCancellationRequested) break;

            // For "...\Explorer\thumbcache_*.db", name is "thumbcache_*.db" and parent is the
            // Explorer folder.
            var name = Path.GetFileName(location);
            var parent = Path.GetDirectoryName(location);

            // Only the last path part may be a pattern; the parent has to be a real folder.
            if (Glob.IsPattern(name))
            {
                // A missing parent folder counts as nothing found and does not make the result
                // partial.
                if (parent is null || !Directory.Exists(parent)) continue;
                // The matcher is a predicate on the bare file name.
                var match = Glob.Matcher(name);
                // Kept separate from the totals so that the location can be listed in Found only
                // when something matched.
                long fb = 0, ff = 0;
                try
                {
                    // Lists only the folder's direct children without opening any file, so
                    // subfolders are not searched for matches.
                    using var e = new FlatEnumerator(parent);
                    while (e.MoveNext())
                    {
                        var f = e.Current;
                        // Folders whose names match the pattern are skipped; only files count.
                        if (f.IsDirectory || !match(f.Name)) continue;
                        fb += f.Length;
                        ff++;
                    }
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    // Whatever was counted before the failure is still added below.
                    partial = true;
                }
                // Zero-byte matches still count as files, so ff > 0 lists the location even when
                // fb is 0. Found holds the pattern path, not the matched file names.
                if (ff > 0) { found.Add(location); bytes += fb; files += ff; }
            }
            else if (Directory.Exists(location))
            {
                // An existing folder is listed even if it turns out to be empty.
                found.Add(location);
                // The totals come from the scan's root node, which covers the whole subtree.
                var m = new FolderScanner().Scan(location, ct);
                bytes += m.Root.TotalSize;
                files += m.Root.TotalFiles;
                // Files that cleaning keeps for being newer than the item's limit free nothing, so
                // they are taken off again. Links are not entered, as in the scan.
                if (item.KeepNewerThanDays > 0)
                {
                    // Local time on both sides, since FlatEnumerator also converts to local. With
                    // 7 days at noon, keepFrom is noon a week earlier, and any file written after
                    // it is taken off.
                    var keepFrom = DateTime.Now.AddDays(-item.KeepNewerThanDays);
                    // EnumerationOptions skips inaccessible folders by default, so unreadable
                    // parts are passed over silently here rather than throwing.
                    var all = new EnumerationOptions { RecurseSubdirectories = true, AttributesToSkip = FileAttributes.ReparsePoint };
                    foreach (var f in new DirectoryInfo(location).EnumerateFiles("*", all))
                        if (f.LastWriteTime >= keepFrom) { bytes -= f.Length; files--; }
                }
                // Takes the scanner's report of denied folders, at the root or below it, as a sign
                // that the totals are a lower bound.
                if (m.DeniedFolders > 0 || m.Root.Denied) partial = true;
            }
            else if (LengthWithoutOpening(location) is { } len)
            {
                // Single files that are held open exclusively - hiberfil.sys,
                // pagefile.sys, swapfile.sys, and others - can't be read by
                // ordinary means while Windows is running, but the
                // FlatEnumerator above never opens them, so the kernel's
                // directory entry is a safe way to learn the size anyway.
                found.Add(location);
                // Uses the length stored in the directory entry, so this counts as exactly one
                // file.
                bytes += len;
                files++;
            }
        }

        // Found keeps the order in which paths were met, which follows the catalogue order of
        // Locations.
        return new CleanupResult
        {
            Item = item,
            Bytes = bytes,
            Files = files,
            Found = found,
            Partial = partial,
        };
    }

    /// <summary>
    /// The reported size of a single file, learned without opening it.
    /// Null when the file isn't listed or its folder can't be read.
    /// </summary>
    private static long? LengthWithoutOpening(string path)
    {
        // For "C:\hiberfil.sys", dir is "C:\" and name is "hiberfil.sys". For a bare root such as
        // "C:\", dir is null and the method returns null.
        var dir = Path.GetDirectoryName(path);
        var name = Path.GetFileName(path);
        // A path ending in a separator has an empty name and cannot name a file.
        if (string.IsNullOrEmpty(dir) || name.Length == 0) return null;

        try
        {
            // Walks the parent folder entry by entry because the file itself is never opened; the
            // cost grows with the folder's size.
            using var e = new FlatEnumerator(dir);
            while (e.MoveNext())
            {
                var f = e.Current;
                // A folder with the wanted name is not a match, so a folder named pagefile.sys
                // would yield null.
                if (f.IsDirectory) continue;
                // Case-insensitive, as Windows file names are, so "MEMORY.DMP" also finds
                // "memory.dmp". The first match wins.
                if (f.Name.Equals(name, StringComparison.OrdinalIgnoreCase))
                    return f.Length;
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Falls through to "gave up"
        }
        // Covers both "not listed" and "folder unreadable"; callers cannot tell them apart.
        return null;
    }

    /// <summary>
    /// `{Users}` and `{Drives}` expand to more than one path; the other
    /// placeholders are replaced by the matching special folders.
    /// </summary>
    public static IEnumerable<string> Expand(string location)
    {
        // All five special folders are resolved on every call, whichever placeholder the location
        // uses.
        var windows    = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        var programData= Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
        var localApp   = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        var appData    = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        var profile    = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

        // {Users} is checked before {Drives}, and only {Users} is replaced in this branch.
        // "{Users}\Downloads" with profiles C:\Users\One and C:\Users\Two yields two paths.
        if (location.Contains("{Users}"))
        {
            foreach (var dir in ProfileFolders())
                yield return location.Replace("{Users}", dir);
            // Stops so that the single-path replacement below is not also yielded.
            yield break;
        }
        if (location.Contains("{Drives}"))
        {
            // No fixed, ready drives means no paths, so the location is simply not found.
            foreach (var d in SafeDrives())
                yield return location.Replace("{Drives}", d.RootDirectory.FullName.TrimEnd('\\'));
            yield break;
        }
        // Placeholders that are absent leave the string unchanged, so one location can mix several
        // of them.
        yield return location
            .Replace("{Windows}", windows)
            .Replace("{ProgramData}", programData)
            .Replace("{LocalAppData}", localApp)
            .Replace("{AppData}", appData)
            .Replace("{Profile}", profile);
    }

    /// <summary>
    /// Returns every folder next to the current user's profile, minus the shared and template
    /// folders filtered below.
    /// </summary>
    private static IEnumerable<string> ProfileFolders()
    {
        // The parent of the current profile, for example C:\Users, is taken as the folder that
        // holds all profiles.
        var users = Path.GetDirectoryName(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile));
        // An unusual profile layout yields no profiles instead of an error.
        if (users is null || !Directory.Exists(users)) yield break;
        IEnumerable<string> dirs;
        // C# does not allow yield return inside a try that has a catch, so only the call that
        // starts the enumeration is wrapped.
        try { dirs = Directory.EnumerateDirectories(users); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { yield break; }
        foreach (var dir in dirs)
        {
            // These are not people's profiles.
            var n = Path.GetFileName(dir);
            // Case-insensitive, so "default" and "DEFAULT" are both excluded.
            if (!n.Equals("Public", StringComparison.OrdinalIgnoreCase)
                && !n.Equals("Default", StringComparison.OrdinalIgnoreCase)
                && !n.Equals("Default User", StringComparison.OrdinalIgnoreCase)
                && !n.Equals("All Users", StringComparison.OrdinalIgnoreCase))
                yield return dir;
        }
    }

    /// <summary>
    /// Any failure, whether listing the drives or querying one of them, drops it instead of ending
    /// the measurement.
    /// </summary>
    private static IEnumerable<DriveInfo> SafeDrives()
    {
        DriveInfo[] drives;
        // The bare catch turns any failure to list drives into an empty sequence.
        try { drives = DriveInfo.GetDrives(); }
        catch { yield break; }
        foreach (var d in drives)
        {
            // Only fixed drives that are ready; network shares can stall while they time out.
            bool useful;
            // DriveType and IsReady can throw for a single drive; that drive is skipped and the
            // rest are still returned.
            try { useful = d.DriveType == DriveType.Fixed && d.IsReady; }
            catch { continue; }
            if (useful) yield return d;
        }
    }
}

// ------------------------------------------------------------------ records

/// <summary>
/// Safe items may be deleted, Review items are looked at with the user, and Explain items are
/// explained, never deleted.
/// </summary>
public enum CleanupSafety
{
    /// <summary>
    /// The first member, so an item that sets no Safety counts as Safe and CanClean is true for it.
    /// </summary>
    Safe,
    Review,
    Explain,
}

/// <summary>How FolderCleaner removes an item; Empty deletes the contents of each location.</summary>
public enum CleanMethod
{
    /// <summary>
    /// The first member, so it is the method of every item that sets none.
    /// </summary>
    Empty,
    StopServicesThenEmpty,
    DeliveryOptimization,
    RecycleBin,
    DiskCleanup,
}

/// <summary>
/// Only Name and Locations are required. The text fields default to empty strings and Services to
/// an empty array, so readers never meet null.
/// </summary>
public sealed class CleanupItem
{
    public required string Name { get; init; }
    public CleanupSafety Safety { get; init; }
    /// <summary>
    /// Paths with the placeholders that Expand replaces; the last part may be a pattern.
    /// </summary>
    public required string[] Locations { get; init; }
    public string What { get; init; } = "";
    public string HowToClean { get; init; } = "";
    public CleanMethod Method { get; init; }
    /// <summary>
    /// Names of Windows services, used by items whose Method is StopServicesThenEmpty.
    /// </summary>
    public string[] Services { get; init; } = Array.Empty<string>();
    public string CleanNote { get; init; } = "";
    /// <summary>
    /// Used by items whose Method is DiskCleanup; in Items only the Windows.old entry sets it.
    /// </summary>
    public string DiskCleanupHandler { get; init; } = "";
    /// <summary>Files modified within this many days are kept; 0 keeps none.</summary>
    public int KeepNewerThanDays { get; init; }

    /// <summary>Only Safe items are cleaned from here.</summary>
    public bool CanClean => Safety == CleanupSafety.Safe;
}

/// <summary>
/// Built only by Measure, once per item per run.
/// </summary>
public sealed class CleanupResult
{
    /// <summary>
    /// The catalogue entry this measurement belongs to.
    /// </summary>
    public required CleanupItem Item { get; init; }
    /// <summary>
    /// Net of files kept by KeepNewerThanDays, and summed over every expanded path.
    /// </summary>
    public long Bytes { get; init; }
    public long Files { get; init; }
    /// <summary>The expanded locations that exist on this machine.</summary>
    public required List<string> Found { get; init; }
    /// <summary>Some of it could not be read, so Bytes is a lower bound.</summary>
    public bool Partial { get; init; }
}

/// <summary>
/// A flat snapshot of one directory entry. Length is 0 for folders, and Modified is in local time.
/// </summary>
internal readonly record struct RawEntry(string Name, long Length,
    FileAttributes Attributes, DateTime Modified)
{
    /// <summary>
    /// Checks one attribute bit; an entry can be both a folder and a reparse point.
    /// </summary>
    public bool IsDirectory    => (Attributes & FileAttributes.Directory) != 0;
    public bool IsReparsePoint => (Attributes & FileAttributes.ReparsePoint) != 0;
}

/// <summary>
/// Lists one folder without recursing and without opening any file. Read and unreadable folders
/// surface as IOException or UnauthorizedAccessException, which callers catch.
/// </summary>
internal sealed class FlatEnumerator : FileSystemEnumerator<RawEntry>
{
    /// <summary>
    /// Every instance shares the same options object below.
    /// </summary>
    public FlatEnumerator(string directory) : base(directory, DirectoryEntries.Options) { }
    /// <summary>
    /// FileName is a span that is valid only during this callback, so ToString copies it into a
    /// string that outlives the enumeration.
    /// </summary>
    protected override RawEntry TransformEntry(ref FileSystemEntry entry) => new(
        entry.FileName.ToString(),
        entry.IsDirectory ? 0 : entry.Length,
        entry.Attributes,
        entry.LastWriteTimeUtc.LocalDateTime);
}

internal static class DirectoryEntries
{
    /// <summary>
    /// AttributesToSkip must be None, because the default skips hidden and system files and would
    /// hide hiberfil.sys and pagefile.sys. IgnoreInaccessible is false so that unreadable folders
    /// throw, which Measure turns into Partial. ReturnSpecialDirectories false leaves out "." and
    /// "..".
    /// </summary>
    public static readonly EnumerationOptions Options = new()
    {
        RecurseSubdirectories = false,
        ReturnSpecialDirectories = false,
        AttributesToSkip = FileAttributes.None,
        IgnoreInaccessible = false,
        MatchType = MatchType.Simple,
    };
}

// ---------------------------------------------------------------- duplicates

public sealed class DuplicateGroup
{
    /// <summary>
    /// The length of each file in the group; all files share it.
    /// </summary>
    public required long Size { get; init; }
    public required string Hash { get; init; }
    /// <summary>
    /// At least two files are needed for Wasted to be above 0.
    /// </summary>
    public required List<FileHit> Files { get; init; }

    /// <summary>Bytes that would be released by keeping one copy of each.</summary>
    public long Wasted => Size * (Files.Count - 1);
}

/// <summary>
/// Sums the reclaimable bytes across groups along with counters for the scan that produced them.
/// </summary>
public sealed class DuplicateReport
{
    public required string RootPath { get; init; }
    public required long MinimumSize { get; init; }
    public required List<DuplicateGroup> Groups { get; init; }
    public long FilesConsidered { get; init; }
    public long FilesHashed { get; init; }
    public long BytesHashed { get; init; }
    public TimeSpan Elapsed { get; init; }
    /// <summary>
    /// A cancelled report may still hold the groups found before cancellation.
    /// </summary>
    public bool Cancelled { get; init; }

    /// <summary>
    /// Adds up each group's Wasted; two groups wasting 2000 and 500 bytes give 2500.
    /// </summary>
    public long TotalWasted => Groups.Sum(g => g.Wasted);
}
