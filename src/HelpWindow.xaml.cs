/*
 * Code-behind for the Help window: it shows the version and settings path, and binds the
 * usage-reporting checkbox to the saved settings. The checkbox is locked off when policy blocks
 * reporting. Update checks are passed to the owner through an event before the window closes.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using System.Windows;
using System.Windows.Navigation;
using FastFolder.Core;

namespace FastFolder;

public partial class HelpWindow : Window
{
    /// <summary>
    /// True while the constructor sets the checkbox, so the Changed handler does not save a value
    /// the user never chose.
    /// </summary>
    private bool _loadingSettings;

    public HelpWindow()
    {
        InitializeComponent();

        // ToString(3) keeps major.minor.build, for example 2.4.1; a missing version falls back to
        // 1.0.0.
        var version = Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "1.0.0";
        FooterText.Text = $"FastFolder {version}   ·   settings: {Settings.FilePath}";

        _loadingSettings = true;
        if (UsageReporting.BlockedByPolicy)
        {
            UsageReportingBox.IsChecked = false;
            UsageReportingBox.IsEnabled = false;
            UsageReportingPolicyText.Visibility = Visibility.Visible;
        }
        else
        {
            UsageReportingBox.IsChecked = App.Settings.UsageReporting;
        }
        _loadingSettings = false;
    }

    private void OnUsageReportingChanged(object sender, RoutedEventArgs e)
    {
        // Skips the change raised by the constructor setting IsChecked.
        if (_loadingSettings) return;
        App.Settings.UsageReporting = UsageReportingBox.IsChecked == true;
        App.Settings.Save();
    }

    private void OnLink(object sender, RequestNavigateEventArgs e)
    {
        try { Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true }); }
        catch { }
        e.Handled = true;
    }

    /// <summary>Raised when the user asks to check for updates from Help — the owner wires it up.</summary>
    public event EventHandler? CheckForUpdatesRequested;

    private void OnCheckUpdatesClicked(object sender, RoutedEventArgs e)
    {
        // Raised before Close, so the owner handles the request while this window is still open.
        CheckForUpdatesRequested?.Invoke(this, EventArgs.Empty);
        Close();
    }

    private void OnCloseClicked(object sender, RoutedEventArgs e) => Close();

    private void OnTermsClicked(object sender, RoutedEventArgs e)
    {
        new UsageTermsWindow(requireAcceptance: false) { Owner = this }.ShowDialog();
    }
}
