using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using Microsoft.Win32;

namespace FastFolder.Core;

/// <summary>The pre-flight for a cleanup: what would be removed, what survives, and whether it fits.</summary>
public sealed class CleanPlan
{
    public required CleanupItem Item { get; init; }

    /// <summary>Existing locations that pass the safety filters and would actually be deleted.</summary>
    public List<string> Targets { get; } = new();

    /// <summary>Existing locations this process could not delete from here.</summary>
    public List<string> NeedsAdmin { get; } = new();

    /// <summary>True when the item as a whole can only be handled with elevation.</summary>
    public bool WholeItemNeedsAdmin { get; init; }

    /// <summary>True when there is something to remove.</summary>
    public bool Possible => !WholeItemNeedsAdmin
        && (Targets.Count > 0 || Item.Method == CleanMethod.RecycleBin);
}

/// <summary>The result of one cleanup, for the report the user reads afterwards.</summary>
public sealed class CleanOutcome
{
    public required CleanupItem Item { get; init; }
    public long BytesFreed { get; set; }
    public long FilesDeleted { get; set; }
    public long FoldersDeleted { get; set; }
    /// <summary>
    /// Skipped counts record items left in place because they were in use, access was refused, or
    /// they were kept.
    /// </summary>
    public long SkippedInUse { get; set; }
    public long SkippedDenied { get; set; }
    public long SkippedKept { get; set; }
    public int LocationsNeedingAdmin { get; set; }
    public bool Cancelled { get; set; }
    public bool NeedsAdmin { get; set; }
    public List<string> Problems { get; } = new();
}

/// <summary>
/// Cleans one cleanup item: Plan says what would go, Clean carries it out and reports.
/// </summary>
public static class FolderCleaner
{
    /// <summary>The n of cleanmgr /sagerun:n and of the StateFlags value it reads.</summary>
    private const int SageRun = 77;

    public static CleanPlan Plan(CleanupItem item)
    {
        bool elevated = Environment.IsPrivilegedProcess;
        var plan = new CleanPlan
        {
            Item = item,
            WholeItemNeedsAdmin = !elevated && item.Method is CleanMethod.StopServicesThenEmpty
                or CleanMethod.DeliveryOptimization or CleanMethod.DiskCleanup,
        };

        var profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        foreach (var location in item.Locations.SelectMany(CleanupAnalyzer.Expand))
        {
            if (!IsTarget(location, profile)) continue;
            // Outside the own profile only an elevated process may delete.
            if (elevated || IsUnder(location, profile)) plan.Targets.Add(location);
            else plan.NeedsAdmin.Add(location);
        }
        return plan;
    }

    /// <summary>
    /// An existing location that is no link, no drive root and no bare special folder; a pattern
    /// location when its parent folder holds a match.
    /// </summary>
    private static bool IsTarget(string location, string profile)
    {
        var name = Path.GetFileName(location);
        if (Glob.IsPattern(name))
        {
            var parent = Path.GetDirectoryName(location);
            if (parent is null || !Directory.Exists(parent)) return false;
            var match = Glob.Matcher(name);
            try
            {
                using var e = new FlatEnumerator(parent);
                while (e.MoveNext())
                    if (!e.Current.IsDirectory && match(e.Current.Name)) return true;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
            return false;
        }

        if (!Directory.Exists(location) && !File.Exists(location)) return false;
        try
        {
            if ((File.GetAttributes(location) & FileAttributes.ReparsePoint) != 0) return false;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return false; }

        var full = Path.TrimEndingDirectorySeparator(Path.GetFullPath(location));
        if (Same(full, Path.TrimEndingDirectorySeparator(Path.GetPathRoot(full) ?? ""))) return false;

        var special = new[]
        {
            Environment.GetFolderPath(Environment.SpecialFolder.Windows),
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            profile,
        };
        // A profile folder is any folder beside the current user's own.
        return !special.Any(s => Same(full, s)) && !Same(Path.GetDirectoryName(full), Path.GetDirectoryName(profile));
    }

    private static bool Same(string? a, string? b) =>
        !string.IsNullOrEmpty(a) && !string.IsNullOrEmpty(b) &&
        string.Equals(Path.TrimEndingDirectorySeparator(a), Path.TrimEndingDirectorySeparator(b), StringComparison.OrdinalIgnoreCase);

    private static bool IsUnder(string path, string folder) =>
        folder.Length > 0 && Path.GetFullPath(path).StartsWith(
            Path.TrimEndingDirectorySeparator(folder) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);

    public static CleanOutcome Clean(CleanPlan plan, IProgress<string>? progress, CancellationToken ct)
    {
        var item = plan.Item;
        var outcome = new CleanOutcome
        {
            Item = item,
            LocationsNeedingAdmin = plan.NeedsAdmin.Count,
            NeedsAdmin = plan.WholeItemNeedsAdmin,
        };

        switch (item.Method)
        {
            case CleanMethod.Empty:
                Empty(plan, outcome, progress, ct);
                break;
            case CleanMethod.StopServicesThenEmpty:
                StopServicesThenEmpty(plan, outcome, progress, ct);
                break;
            default:
                // These hand the work to Windows, so what went is what the measure no longer finds.
                long before = CleanupAnalyzer.Measure(item, ct).Bytes;
                progress?.Report(item.Name);
                var problem = item.Method switch
                {
                    CleanMethod.DeliveryOptimization => Run("powershell.exe",
                        "-NoProfile -NonInteractive -Command Delete-DeliveryOptimizationCache -Force"),
                    CleanMethod.RecycleBin => EmptyRecycleBin(),
                    _ => DiskCleanup(item.DiskCleanupHandler),
                };
                if (problem is not null) outcome.Problems.Add(problem);
                outcome.BytesFreed = Math.Max(0, before - CleanupAnalyzer.Measure(item, ct).Bytes);
                break;
        }
        return outcome;
    }

    private static void Empty(CleanPlan plan, CleanOutcome outcome, IProgress<string>? progress, CancellationToken ct)
    {
        var keepFrom = plan.Item.KeepNewerThanDays > 0
            ? DateTime.Now.AddDays(-plan.Item.KeepNewerThanDays)
            : DateTime.MaxValue;

        foreach (var target in plan.Targets)
        {
            var name = Path.GetFileName(target);
            if (Glob.IsPattern(name))
                EmptyFolder(Path.GetDirectoryName(target)!, Glob.Matcher(name), keepFrom, outcome, progress, ct);
            else if (File.Exists(target))
                DeleteFile(target, new FileInfo(target).Length, File.GetLastWriteTime(target), keepFrom, outcome, ct);
            else
                EmptyFolder(target, null, keepFrom, outcome, progress, ct);
        }
    }

    /// <summary>
    /// Deletes the folder's files (only those that match, for a pattern, and then no subfolder) and
    /// its subfolders once emptied. True when nothing is left in it.
    /// </summary>
    private static bool EmptyFolder(string folder, Func<string, bool>? match, DateTime keepFrom,
        CleanOutcome outcome, IProgress<string>? progress, CancellationToken ct)
    {
        progress?.Report(folder);
        var entries = new List<RawEntry>();
        try
        {
            using var e = new FlatEnumerator(folder);
            while (e.MoveNext()) entries.Add(e.Current);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            outcome.SkippedDenied++;
            return false;
        }

        bool emptied = true;
        foreach (var entry in entries)
        {
            var path = Path.Combine(folder, entry.Name);
            if (entry.IsDirectory && match is null)
            {
                if (ct.IsCancellationRequested) { outcome.Cancelled = true; return false; }
                // A link is removed as a link; what it points at is never entered.
                if (entry.IsReparsePoint || EmptyFolder(path, null, keepFrom, outcome, progress, ct))
                {
                    if (Delete(() => Directory.Delete(path), outcome)) { outcome.FoldersDeleted++; continue; }
                }
                emptied = false;
            }
            else if (!entry.IsDirectory && (match is null || match(entry.Name)))
            {
                // A link's length is not space that deleting it frees.
                if (!DeleteFile(path, entry.IsReparsePoint ? 0 : entry.Length, entry.Modified, keepFrom, outcome, ct))
                    emptied = false;
            }
            if (outcome.Cancelled) return false;
        }
        return emptied;
    }

    private static bool DeleteFile(string path, long length, DateTime modified, DateTime keepFrom,
        CleanOutcome outcome, CancellationToken ct)
    {
        if (ct.IsCancellationRequested) { outcome.Cancelled = true; return false; }
        if (modified >= keepFrom) { outcome.SkippedKept++; return false; }
        if (!Delete(() => File.Delete(path), outcome)) return false;
        outcome.FilesDeleted++;
        outcome.BytesFreed += length;
        return true;
    }

    /// <summary>A file in use is skipped as in use, one refused as denied.</summary>
    private static bool Delete(Action delete, CleanOutcome outcome)
    {
        try
        {
            delete();
            return true;
        }
        catch (UnauthorizedAccessException) { outcome.SkippedDenied++; }
        catch (IOException) { outcome.SkippedInUse++; }
        return false;
    }

    /// <summary>
    /// Stops the services, empties, and starts again those it stopped, also when emptying failed.
    /// A service that will not stop means nothing is deleted.
    /// </summary>
    private static void StopServicesThenEmpty(CleanPlan plan, CleanOutcome outcome, IProgress<string>? progress, CancellationToken ct)
    {
        if (!OperatingSystem.IsWindows())
        {
            outcome.Problems.Add("Services can only be stopped on Windows.");
            return;
        }

        var stopped = new List<ServiceController>();
        try
        {
            foreach (var name in plan.Item.Services)
            {
                var service = new ServiceController(name);
                try
                {
                    if (service.Status == ServiceControllerStatus.Stopped) { service.Dispose(); continue; }
                    progress?.Report($"Stopping {name}");
                    service.Stop();
                    service.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromMinutes(1));
                    stopped.Add(service);
                }
                catch (Exception ex)
                {
                    service.Dispose();
                    outcome.Problems.Add($"The service {name} would not stop: {ex.Message}");
                }
            }

            if (outcome.Problems.Count == 0)
            {
                try { Empty(plan, outcome, progress, ct); }
                catch (Exception ex) { outcome.Problems.Add(ex.Message); }
            }
        }
        finally
        {
            foreach (var service in stopped)
            {
                try { service.Start(); }
                catch (Exception ex) { outcome.Problems.Add($"The service {service.ServiceName} did not start again: {ex.Message}"); }
                service.Dispose();
            }
        }
    }

    private static string? EmptyRecycleBin()
    {
        if (!OperatingSystem.IsWindows()) return "The Recycle Bin can only be emptied on Windows.";
        // No confirmation, no progress window, no sound.
        int hr = SHEmptyRecycleBin(IntPtr.Zero, null, 0x1 | 0x2 | 0x4);
        return hr == 0 ? null : $"Emptying the Recycle Bin failed (0x{hr:X8}).";
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SHEmptyRecycleBin(IntPtr hwnd, string? rootPath, uint flags);

    /// <summary>Selects the handler for run SageRun, then lets Disk Cleanup carry it out.</summary>
    private static string? DiskCleanup(string handler)
    {
        if (!OperatingSystem.IsWindows()) return "Disk Cleanup only runs on Windows.";
        try
        {
            Registry.SetValue(
                $@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\VolumeCaches\{handler}",
                $"StateFlags{SageRun:0000}", 2, RegistryValueKind.DWord);
        }
        catch (Exception ex) { return $"Disk Cleanup could not be set up: {ex.Message}"; }
        return Run("cleanmgr.exe", $"/sagerun:{SageRun}");
    }

    /// <summary>Runs a program without a window and waits for it; a problem, or null.</summary>
    private static string? Run(string program, string arguments)
    {
        try
        {
            using var process = Process.Start(new ProcessStartInfo(program, arguments)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
            })!;
            process.WaitForExit();
            return process.ExitCode == 0 ? null : $"{program} ended with code {process.ExitCode}.";
        }
        catch (Exception ex) { return $"{program} could not run: {ex.Message}"; }
    }
}
