/*
 * Runs the main window, which measures folders, lists and filters the largest and oldest files,
 * finds duplicate files, cleans up known locations, checks for updates, and saves and compares
 * measurements. Long work goes to the Core on the thread pool, and 250 ms dispatcher timers read
 * the worker's counters for the status line. Each kind of work has its own CancellationTokenSource
 * field: it is non-null only while that work runs, a second start returns early while it is set,
 * and the matching Stop button cancels it. `_current` and `_listedPath` record whether the grid
 * shows a measured node or a plain one-level listing, and Backspace and Enter use them to choose
 * where to go.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using FastFolder.Core;
using FastFolder.UI;
using Microsoft.Win32;

namespace FastFolder;

/// <summary>
/// The one main window: it makes the row models, hands the Core its work on the thread pool and
/// shows what comes back.
/// </summary>
public partial class MainWindow : Window
{
    private static readonly Version RunningVersion =
        new(Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "1.0.0");

    private ScanResult? _result;
    private FolderNode? _current;
    /// <summary>The folder listed with FolderBrowser while no measured folder is shown.</summary>
    private string? _listedPath;
    private CancellationTokenSource? _scanCts;
    private CancellationTokenSource? _duplicateCts;
    private CancellationTokenSource? _cleanupCts;
    private List<CleanupRow> _cleanupRows = new();
    /// <summary>Measurements opened from outside DefaultFolder, listed beside its own.</summary>
    private readonly List<string> _openedMeasurements = new();

    public MainWindow()
    {
        InitializeComponent();
        PathBox.ItemsSource = App.Settings.RecentMeasurements;
        Treemap.NodeActivated += ShowNode;
        Treemap.OpenRequested += OpenInExplorer;
        Loaded += OnLoaded;
    }

    /// <summary>
    /// The saved measurements and the drive list are filled before the update check, so the window
    /// is usable while the check runs.
    /// </summary>
    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        LoadMeasurements();
        DriveList.ItemsSource = await DriveRow.EnumerateAsync();
        // The check at start runs at most daily and speaks only when there is something to offer.
        if (App.Settings.CheckForUpdatesOnStart && DateTime.UtcNow - App.Settings.LastUpdateCheckUtc > TimeSpan.FromDays(1))
            await CheckForUpdatesAsync(quiet: true);
    }

    /// <summary>
    /// 100d makes the arithmetic double, so the large long values of byte counts are not truncated
    /// or overflowed; 250 of 1000 gives 25, and a whole of 0 gives 0 instead of dividing by zero.
    /// </summary>
    private static double Share(long part, long whole) => whole > 0 ? 100d * part / whole : 0;

    /// <summary>
    /// A DispatcherTimer ticks on the UI thread, so `tick` may set control text directly; the
    /// caller must Stop the returned timer.
    /// </summary>
    private static DispatcherTimer StartTimer(Action tick)
    {
        var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
        timer.Tick += (_, _) => tick();
        timer.Start();
        return timer;
    }

    private void Say(string message) => MessageBox.Show(this, message, "FastFolder");

    /// <summary>
    /// For a file, /select opens its folder with the file highlighted. Anything that is not an
    /// existing file, a folder included, is passed as a plain quoted path.
    /// </summary>
    private void OpenInExplorer(string path)
    {
        // A file is shown selected in its folder; a folder is opened.
        try { Process.Start("explorer.exe", File.Exists(path) ? $"/select,\"{path}\"" : $"\"{path}\""); }
        catch (Exception ex) { Say(ex.Message); }
    }

    // ------------------------------------------------------------------ measuring

    private async void OnDriveClicked(object sender, RoutedEventArgs e)
    {
        // Each drive button's DataContext is its DriveRow from the list template.
        if (((FrameworkElement)sender).DataContext is DriveRow drive) await MeasureAsync(drive.Root);
    }

    private async void OnMeasureClicked(object sender, RoutedEventArgs e) => await MeasureAsync(PathBox.Text);

    private void OnStopMeasureClicked(object sender, RoutedEventArgs e) => _scanCts?.Cancel();

    /// <summary>Measures a folder and shows it; null when it did not run.</summary>
    private async Task<ScanResult?> MeasureAsync(string input)
    {
        // A non-null `_scanCts` means a scan is running, so this call does nothing and returns
        // null.
        if (_scanCts is not null) return null;
        string root;
        // NormalizeRoot throws on input it cannot make into a path; its message goes to the status
        // line.
        try { root = FolderScanner.NormalizeRoot(input); }
        catch (Exception ex) { StatusText.Text = $"\"{input}\" is not a path: {ex.Message}"; return null; }
        if (!Directory.Exists(root)) { StatusText.Text = $"{root} is not there."; return null; }

        PathBox.Text = root;
        // `_scanCts` shares the instance that `using` disposes when the method returns. The
        // finally below clears the field first, so Stop cannot reach a disposed source.
        using var cts = _scanCts = new CancellationTokenSource();
        var scanner = new FolderScanner();
        // The one-level listing shows at once, until the measured rows replace it.
        ShowListing(await FolderBrowser.ListAsync(root));
        // The timer reads the scanner's counters on the UI thread while the walk updates them on
        // pool threads.
        var timer = StartTimer(() => StatusText.Text =
            $"{Format.Count(scanner.FilesSeen)} files, {Format.Count(scanner.FoldersSeen)} folders, " +
            $"{Format.Bytes(scanner.BytesSeen)}   {Format.Ellipsize(scanner.CurrentPath)}");
        ScanResult result;
        // The finally runs on success, on failure and after a cancel. It stops the timer and frees
        // `_scanCts` so a new scan can start.
        try { result = await Task.Run(() => scanner.Scan(root, cts.Token)); }
        catch (Exception ex) { StatusText.Text = $"Measuring {root} failed: {ex.Message}"; return null; }
        finally { timer.Stop(); _scanCts = null; }

        // A cancelled scan still returns a result of what was reached, and it is shown, saved to
        // the recent list and marked "(stopped)".
        ShowResult(result);
        App.Settings.RememberMeasurement(root);
        App.Settings.Save();
        // Refresh makes the combo box read RecentMeasurements again, since that list was set as
        // its ItemsSource when the window was built.
        PathBox.Items.Refresh();
        PathBox.Text = root;
        StatusText.Text = $"{root}: {Format.Bytes(result.Root.TotalSize)} in {Format.Count(result.Root.TotalFiles)} files, " +
            $"measured in {Format.Duration(result.Elapsed)}" +
            (result.DeniedFolders > 0 ? $", {Format.Count(result.DeniedFolders)} folders denied" : "") +
            (result.Cancelled ? " (stopped)" : "");
        return result;
    }

    /// <summary>
    /// Every share on the type and age tabs is taken of the root's total size, so an extension
    /// holding 200 of 800 bytes shows 25.
    /// </summary>
    private void ShowResult(ScanResult result)
    {
        _result = result;
        ShowNode(result.Root);
        ShowFiles();
        long total = result.Root.TotalSize;
        TypeGrid.ItemsSource = result.Extensions.Select(x => new ExtensionRow
        {
            Extension = x.Extension, Size = x.Bytes, Count = x.Count, Share = Share(x.Bytes, total),
        }).ToList();
        AgeGrid.ItemsSource = result.AgeBuckets.Select(a => new AgeBandRow
        {
            Label = a.Label, Bytes = a.Bytes, Files = a.Files, Share = Share(a.Bytes, total),
        }).ToList();
    }

    // ------------------------------------------------------------------ folders

    private void ShowNode(FolderNode node)
    {
        // `_current` is set and `_listedPath` cleared, which makes GoUp follow the measured tree.
        _current = node;
        _listedPath = null;
        // Shares are of this node's TotalSize, which the scanner sums from its own files and its
        // children. With own files of 100 and children of 300 and 600, the rows show 10, 30 and 60
        // and add up to 100. When a folder is both denied and a link, it is noted as denied.
        var rows = node.Children.Select(c => new FolderRow
        {
            Node = c, Icon = "📁", Name = c.Name, FullPath = c.FullPath,
            Size = c.TotalSize, Share = Share(c.TotalSize, node.TotalSize),
            Files = c.TotalFiles, Folders = c.TotalFolders, Modified = c.Modified,
            Note = c.Denied ? "access denied" : c.IsReparse ? "link, not followed" : "",
        }).ToList();
        // The files that sit directly in the folder get one summary row. It has no Node and its
        // FullPath is the folder itself.
        if (node.OwnFiles > 0)
        {
            rows.Add(new FolderRow
            {
                Icon = "📄", Name = $"{Format.Count(node.OwnFiles)} files here", FullPath = node.FullPath,
                Size = node.OwnSize, Share = Share(node.OwnSize, node.TotalSize), Files = node.OwnFiles, IsDirectory = false,
            });
        }
        FolderGrid.ItemsSource = rows;
        Treemap.Root = node;

        Breadcrumb.Children.Clear();
        foreach (var step in node.PathToRoot())
        {
            var crumb = new Button { Content = step.Name, Padding = new Thickness(6, 1, 6, 1), Margin = new Thickness(0, 0, 4, 0) };
            // Each click handler captures its own `step`, because a foreach variable is new on
            // each pass.
            crumb.Click += (_, _) => ShowNode(step);
            Breadcrumb.Children.Add(crumb);
        }
        ResolveOwners(rows, r => (r.FullPath, r.IsDirectory));
    }

    /// <summary>A folder's one-level listing: its folders not measured, its files with their size.</summary>
    private void ShowListing(BrowseListing listing)
    {
        // Clearing `_current` makes GoUp and Backspace start from `_listedPath`.
        _current = null;
        _listedPath = listing.Path;
        // The listing does not measure folders, so folder sizes are marked unknown and no share
        // bars are drawn.
        var rows = listing.Entries.Select(x => new FolderRow
        {
            Icon = x.IsDirectory ? "📁" : "📄", Name = x.Name, FullPath = x.FullPath, Size = x.Size,
            Modified = x.Modified, IsDirectory = x.IsDirectory, SizeKnown = !x.IsDirectory, ShowBar = false,
            Note = x.IsReparse ? "link, not followed" : "",
        }).ToList();
        FolderGrid.ItemsSource = rows;
        Treemap.Root = null;
        Breadcrumb.Children.Clear();
        // A listing gets a single text breadcrumb and not clickable steps, because it has no
        // measured parents to step back to.
        Breadcrumb.Children.Add(new TextBlock { Text = listing.Path + (listing.Denied ? "  (access denied)" : "") });
        ResolveOwners(rows, r => (r.FullPath, r.IsDirectory));
    }

    /// <summary>
    /// Only the measured root itself, compared case-insensitively, goes back to the measured tree.
    /// Any other path is listed one level deep.
    /// </summary>
    private async Task BrowseAsync(string path)
    {
        if (_result is not null && string.Equals(path, _result.RootPath, StringComparison.OrdinalIgnoreCase))
            ShowNode(_result.Root);
        else
            ShowListing(await FolderBrowser.ListAsync(path));
    }

    /// <summary>
    /// A row that cannot be drilled into opens in Explorer. A measured folder shows its node, and
    /// any other folder is listed.
    /// </summary>
    private async void Activate(FolderRow? row)
    {
        if (row is null) return;
        if (!row.CanDrill) OpenInExplorer(row.FullPath);
        else if (row.Node is not null) ShowNode(row.Node);
        else await BrowseAsync(row.FullPath);
    }

    /// <summary>
    /// Inside the measured tree the parent node is shown. At its root, or in a listing, the parent
    /// path is listed. When ParentOf gives null, nothing happens.
    /// </summary>
    private async void GoUp()
    {
        if (_current?.Parent is { } parent) { ShowNode(parent); return; }
        // Above the measured root, the parent is listed.
        if ((_current?.FullPath ?? _listedPath) is { } path && FolderBrowser.ParentOf(path) is { } up)
            await BrowseAsync(up);
    }

    private void OnFolderGridKeyDown(object sender, KeyEventArgs e)
    {
        // Only Enter and Backspace are marked handled. Other keys return before that line, so the
        // grid keeps its own handling for them.
        if (e.Key == Key.Enter) Activate(FolderGrid.SelectedItem as FolderRow);
        else if (e.Key == Key.Back) GoUp();
        else return;
        e.Handled = true;
    }

    private void OnFolderGridDoubleClick(object sender, MouseButtonEventArgs e) =>
        Activate(FolderGrid.SelectedItem as FolderRow);

    /// <summary>Fills the Owner column in the background; each row raises its own change.</summary>
    private static void ResolveOwners<T>(List<T> rows, Func<T, (string Path, bool IsDirectory)> what) where T : ObservableRow =>
        Task.Run(() =>
        {
            foreach (var row in rows)
            {
                var (path, isDirectory) = what(row);
                row.Owner = OwnerResolver.Resolve(path, isDirectory);
            }
        });

    // ------------------------------------------------------------------ files

    private void OnFilterChanged(object sender, TextChangedEventArgs e) => ShowFiles();

    /// <summary>
    /// Nothing is shown until a measurement exists. Any filter change rebuilds both file grids from
    /// the scan's lists, and shares are of the root's total size.
    /// </summary>
    private void ShowFiles()
    {
        if (_result is null) return;
        var match = Glob.Matcher(FilterBox.Text);
        long total = _result.Root.TotalSize;
        List<FileRow> Rows(List<FileHit> hits) => hits.Where(h => match(h.Name)).Select(h => new FileRow
        {
            Name = h.Name, Directory = h.Directory, Size = h.Size, Share = Share(h.Size, total), Modified = h.Modified,
        }).ToList();

        var largest = Rows(_result.LargestFiles);
        var old = Rows(_result.OldestLargeFiles);
        LargestGrid.ItemsSource = largest;
        OldGrid.ItemsSource = old;
        // The rows of both grids are resolved in one background pass.
        ResolveOwners(largest.Concat(old).ToList(), r => (r.FullPath, false));
    }

    /// <summary>
    /// The file grids and the duplicate grid share this handler, which picks the path by the row
    /// type.
    /// </summary>
    private void OnFileGridDoubleClick(object sender, MouseButtonEventArgs e)
    {
        switch (((DataGrid)sender).SelectedItem)
        {
            case FileRow file: OpenInExplorer(file.FullPath); break;
            case DuplicateRow copy: OpenInExplorer(copy.FullPath); break;
        }
    }

    // ------------------------------------------------------------------ theme, help, updates

    private void OnThemeClicked(object sender, RoutedEventArgs e)
    {
        // Any theme other than Dark switches to Dark. Saving it lets App apply it at the next
        // start before the window opens.
        var theme = ThemeManager.Current == AppTheme.Dark ? AppTheme.Light : AppTheme.Dark;
        ThemeManager.Apply(theme);
        App.Settings.Theme = theme;
        App.Settings.Save();
    }

    private void OnHelpClicked(object sender, RoutedEventArgs e)
    {
        var help = new HelpWindow { Owner = this };
        // ShowDialog blocks here, so a check asked for from Help runs while the Help window stays
        // open.
        help.CheckForUpdatesRequested += async (_, _) => await CheckForUpdatesAsync(quiet: false);
        help.ShowDialog();
    }

    /// <summary>
    /// Quiet is the check at start: it says nothing unless a version other than the skipped one is
    /// available.
    /// </summary>
    private async Task CheckForUpdatesAsync(bool quiet)
    {
        // The check cannot be cancelled. Settings is passed in and saved right after the check,
        // whatever the outcome.
        var check = await Updater.CheckAsync(App.Settings, RunningVersion, CancellationToken.None);
        App.Settings.Save();
        if (check.Error is not null)
        {
            if (!quiet) Say($"The update check failed: {check.Error}");
            return;
        }
        if (!check.Available || check.Manifest is not { } manifest)
        {
            if (!quiet) Say($"FastFolder {RunningVersion} is up to date.");
            return;
        }
        // A skipped version is left out only of the quiet check, so asking from Help still offers
        // it.
        if (quiet && manifest.Version == App.Settings.SkippedVersion) return;

        var answer = MessageBox.Show(this,
            $"FastFolder {manifest.Version} is available.\n\n{manifest.Notes}\n\n" +
            "Yes: download and install it now.\nNo: skip this version.\nCancel: later.",
            "FastFolder update", MessageBoxButton.YesNoCancel, MessageBoxImage.Information);
        // No records the version as skipped. Cancel, or closing the box, changes nothing, so the
        // next quiet check asks again.
        if (answer == MessageBoxResult.No)
        {
            App.Settings.SkippedVersion = manifest.Version;
            App.Settings.Save();
        }
        else if (answer == MessageBoxResult.Yes)
        {
            try
            {
                var setup = await Updater.DownloadAsync(manifest, Path.GetTempPath(), CancellationToken.None);
                // UseShellExecute lets the shell open the downloaded file by its type.
                Process.Start(new ProcessStartInfo(setup) { UseShellExecute = true });
                Close();
            }
            catch (Exception ex) { Say($"The update could not be downloaded: {ex.Message}"); }
        }
    }

    // ------------------------------------------------------------------ duplicates

    private async void OnFindDuplicatesClicked(object sender, RoutedEventArgs e)
    {
        // One duplicate search at a time. Without a measurement, the path box text is searched.
        if (_duplicateCts is not null) return;
        var root = _result?.RootPath ?? PathBox.Text;
        if (!Directory.Exists(root)) { DuplicateStatus.Text = "Measure a folder, or name one in the path box, first."; return; }

        // The selected size item's Tag must hold a whole number. With no item selected or a Tag
        // that is not a number, this throws.
        long minimum = long.Parse((string)((ComboBoxItem)MinSizeBox.SelectedItem).Tag);
        var finder = new DuplicateFinder();
        using var cts = _duplicateCts = new CancellationTokenSource();
        var timer = StartTimer(() => DuplicateStatus.Text =
            $"{finder.Phase}: {Format.Count(finder.FilesSeen)} files, {Format.Count(finder.Candidates)} candidates, " +
            $"{Format.Count(finder.FilesHashed)} read in full ({Format.Bytes(finder.BytesHashed)})   {Format.Ellipsize(finder.CurrentPath)}");
        DuplicateReport report;
        // Finding runs on the pool. The finally stops the timer and frees `_duplicateCts` whether
        // it ended, failed or was stopped.
        try { report = await Task.Run(() => finder.Run(root, minimum, cts.Token)); }
        catch (Exception ex) { DuplicateStatus.Text = $"Finding duplicates failed: {ex.Message}"; return; }
        finally { timer.Stop(); _duplicateCts = null; }

        var rows = new List<DuplicateRow>();
        // Groups are numbered from 1, and every row repeats its group's copy count and wasted
        // size. In a group of three files the first row is marked oldest and the other two are
        // not.
        for (int g = 0; g < report.Groups.Count; g++)
        {
            var group = report.Groups[g];
            // The files come oldest first, so the first is the copy to keep.
            rows.AddRange(group.Files.Select((f, i) => new DuplicateRow
            {
                Group = g + 1, Copies = group.Files.Count, Name = f.Name, Directory = f.Directory,
                Size = f.Size, Wasted = group.Wasted, Modified = f.Modified, IsOldest = i == 0,
            }));
        }
        DuplicateGrid.ItemsSource = rows;
        DuplicateStatus.Text = $"{Format.Count(report.Groups.Count)} groups, {Format.Bytes(report.TotalWasted)} wasted, " +
            $"found in {Format.Duration(report.Elapsed)}" + (report.Cancelled ? " (stopped)" : "");
    }

    private void OnStopDuplicatesClicked(object sender, RoutedEventArgs e) => _duplicateCts?.Cancel();

    // ------------------------------------------------------------------ cleanup

    private async void OnAnalyseClicked(object sender, RoutedEventArgs e)
    {
        // Analysing and cleaning share `_cleanupCts`, so neither starts while the other runs, and
        // one Stop button cancels either.
        if (_cleanupCts is not null) return;
        using var cts = _cleanupCts = new CancellationTokenSource();
        try
        {
            // Progress is built on the UI thread, so its reports come back to that thread and may
            // set the status text. Only a cancel is caught here.
            ShowCleanup(await CleanupAnalyzer.RunAsync(
                new Progress<string>(name => CleanupStatus.Text = $"Measuring {name}..."), cts.Token));
        }
        catch (OperationCanceledException) { CleanupStatus.Text = "Stopped."; }
        finally { _cleanupCts = null; }
    }

    private void OnStopCleanupClicked(object sender, RoutedEventArgs e) => _cleanupCts?.Cancel();

    /// <summary>
    /// Shares are of the total found across all locations. `_cleanupRows` is kept so one cleaned
    /// row can later be replaced while the others stay.
    /// </summary>
    private void ShowCleanup(IEnumerable<CleanupResult> results)
    {
        var list = results.ToList();
        long total = list.Sum(r => r.Bytes);
        _cleanupRows = list.Select(r => new CleanupRow { Result = r, Share = Share(r.Bytes, total) }).ToList();
        CleanupGrid.ItemsSource = _cleanupRows;
        CleanupStatus.Text = $"{Format.Bytes(total)} found in {list.Count(r => r.Found.Count > 0)} places.";
    }

    /// <summary>
    /// The terms come first: no cleanup starts until the current version is accepted.
    /// </summary>
    private async void OnCleanClicked(object sender, RoutedEventArgs e)
    {
        // The row comes from the clicked button's DataContext. No clean starts while an analysis
        // or another clean runs.
        if (((FrameworkElement)sender).DataContext is not CleanupRow row || _cleanupCts is not null) return;
        // The dialog is shown only when the accepted version differs from the current one, and
        // anything other than a true result stops the clean.
        if (!UsageTerms.IsAccepted(App.Settings)
            && new UsageTermsWindow(requireAcceptance: true) { Owner = this }.ShowDialog() != true)
            return;

        var item = row.Result.Item;
        var plan = FolderCleaner.Plan(item);
        if (!plan.Possible)
        {
            // The message says administrator rights are needed when the whole item or any of its
            // locations needs them, and otherwise that nothing is there.
            Say(plan.WholeItemNeedsAdmin || plan.NeedsAdmin.Count > 0
                ? $"{item.Name} can only be cleaned when FastFolder runs as administrator."
                : $"There is nothing to remove for {item.Name}.");
            return;
        }
        if (MessageBox.Show(this,
                $"Clean {item.Name} ({row.SizeText})?\n\n{string.Join("\n", plan.Targets)}\n\n{item.CleanNote}",
                "FastFolder", MessageBoxButton.OKCancel, MessageBoxImage.Warning) != MessageBoxResult.OK)
            return;

        // The Stop button for cleanup also cancels this clean.
        using var cts = _cleanupCts = new CancellationTokenSource();
        var progress = new Progress<string>(folder => CleanupStatus.Text = $"Cleaning {Format.Ellipsize(folder)}");
        CleanOutcome outcome;
        // There is no catch, so only `_cleanupCts` is released when Clean throws.
        try { outcome = await Task.Run(() => FolderCleaner.Clean(plan, progress, cts.Token)); }
        finally { _cleanupCts = null; }

        Say($"{item.Name}: {Format.Bytes(outcome.BytesFreed)} freed, {Format.Count(outcome.FilesDeleted)} files and " +
            $"{Format.Count(outcome.FoldersDeleted)} folders deleted.\n" +
            $"Skipped: {Format.Count(outcome.SkippedInUse)} in use, {Format.Count(outcome.SkippedDenied)} denied, " +
            $"{Format.Count(outcome.SkippedKept)} kept." +
            (outcome.LocationsNeedingAdmin > 0 ? $"\n{outcome.LocationsNeedingAdmin} locations need administrator rights." : "") +
            (outcome.NeedsAdmin ? "\nThis item needs administrator rights." : "") +
            (outcome.Cancelled ? "\nStopped before the end." : "") +
            (outcome.Problems.Count > 0 ? "\n\nProblems:\n" + string.Join("\n", outcome.Problems) : ""));

        // Only the cleaned item is measured again. Its row is matched by reference and replaced,
        // and the other results are kept, so the shares are taken again over the new total.
        var fresh = await Task.Run(() => CleanupAnalyzer.Measure(item, CancellationToken.None));
        ShowCleanup(_cleanupRows.Select(r => r == row ? fresh : r.Result));
    }

    // ------------------------------------------------------------------ measurements

    private void LoadMeasurements()
    {
        // A file saved into DefaultFolder is also added to `_openedMeasurements`, so Distinct,
        // which ignores case as Windows paths do, keeps it to a single row.
        var files = Directory.Exists(Snapshot.DefaultFolder)
            ? Directory.EnumerateFiles(Snapshot.DefaultFolder, "*" + Snapshot.Extension)
            : Enumerable.Empty<string>();
        var rows = new List<MeasurementRow>();
        foreach (var file in files.Concat(_openedMeasurements).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            // A file that is no measurement is left out of the list.
            try { rows.Add(new MeasurementRow { Info = Snapshot.ReadInfo(file) }); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException) { }
        }
        // Newest measurement first.
        MeasurementGrid.ItemsSource = rows.OrderByDescending(r => r.Info.TakenAt).ToList();
    }

    private void OnSaveMeasurementClicked(object sender, RoutedEventArgs e)
    {
        if (_result is null) { Say("Measure a folder first."); return; }
        try
        {
            // The snapshot is taken before the dialog. The folder is created so the dialog can
            // open in it.
            var snapshot = Snapshot.From(_result);
            Directory.CreateDirectory(Snapshot.DefaultFolder);
            var dialog = new SaveFileDialog
            {
                InitialDirectory = Snapshot.DefaultFolder,
                FileName = snapshot.SuggestedFileName(),
                DefaultExt = Snapshot.Extension,
                Filter = $"FastFolder measurements (*{Snapshot.Extension})|*{Snapshot.Extension}",
            };
            if (dialog.ShowDialog(this) != true) return;
            snapshot.Save(dialog.FileName);
            // Adding the chosen path keeps a file saved outside DefaultFolder in the list.
            _openedMeasurements.Add(dialog.FileName);
            LoadMeasurements();
        }
        catch (Exception ex) { Say($"The measurement could not be saved: {ex.Message}"); }
    }

    private void OnOpenMeasurementClicked(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog { Filter = $"FastFolder measurements (*{Snapshot.Extension})|*{Snapshot.Extension}|All files|*.*" };
        if (dialog.ShowDialog(this) != true) return;
        // Reading the info first keeps a file that is not a measurement out of
        // `_openedMeasurements`.
        try { Snapshot.ReadInfo(dialog.FileName); }
        catch (Exception ex) { Say($"{dialog.FileName}: {ex.Message}"); return; }
        _openedMeasurements.Add(dialog.FileName);
        LoadMeasurements();
    }

    /// <summary>Two selected measurements, or one with the current measurement; the older is before.</summary>
    private async void OnCompareClicked(object sender, RoutedEventArgs e)
    {
        try
        {
            var snapshots = MeasurementGrid.SelectedItems.Cast<MeasurementRow>()
                .Select(r => Snapshot.Load(r.Info.FilePath)).ToList();
            // With one row selected and a current measurement, the current one is compared with
            // it. Three or more selected rows, or none, get the message.
            if (snapshots.Count == 1 && _result is not null) snapshots.Add(Snapshot.From(_result));
            if (snapshots.Count != 2) { Say("Select two measurements, or one and measure a folder."); return; }
            // Sorting by TakenAt makes the earlier snapshot the "before" whichever order the rows
            // were selected in.
            snapshots.Sort((a, b) => a.TakenAt.CompareTo(b.TakenAt));
            ShowChanges(await Task.Run(() => CompareReport.Compare(snapshots[0], snapshots[1])));
        }
        catch (Exception ex) { Say(ex.Message); }
    }

    private async void OnMeasureAgainClicked(object sender, RoutedEventArgs e)
    {
        if (MeasurementGrid.SelectedItem is not MeasurementRow row) { Say("Select a measurement."); return; }
        try
        {
            var before = Snapshot.Load(row.Info.FilePath);
            // A null result (a scan already running, a bad or missing path, or a failure) ends
            // this without a comparison; MeasureAsync has already shown why.
            if (await MeasureAsync(before.RootPath) is not { } result) return;
            ShowChanges(await Task.Run(() => CompareReport.Compare(before, Snapshot.From(result))));
        }
        catch (Exception ex) { Say(ex.Message); }
    }

    private void ShowChanges(CompareReport report)
    {
        var rootName = FolderScanner.DisplayName(report.After.RootPath);
        ChangeGrid.ItemsSource = report.Rows.Select(c => new ChangeRow { Change = c, RootName = rootName }).ToList();
        // The sign is written out and the size is formatted from the absolute value, so a shrink
        // of 5 units reads "−" followed by 5 formatted. When the two roots differ, a warning line
        // is added.
        ChangeSummary.Text =
            $"{(report.DeltaTotal >= 0 ? "+" : "−")}{Format.Bytes(Math.Abs(report.DeltaTotal))} from " +
            $"{Format.Timestamp(report.Before.TakenAt)} to {Format.Timestamp(report.After.TakenAt)}: " +
            $"{report.Grown} grown, {report.Shrunk} shrunk, {report.Added} new, {report.Removed} removed" +
            (report.Truncated ? $"   showing {Format.Count(report.Rows.Count)} of {Format.Count(report.TotalChanges)} changes" : "") +
            (report.SameRoot ? "" : $"\nWarning: these measure two different folders, {report.Before.RootPath} and {report.After.RootPath}.");
        // The Changes tab is brought forward so the comparison is seen at once.
        Tabs.SelectedItem = ChangesTab;
    }
}
