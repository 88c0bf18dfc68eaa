using System.Windows;
using FastFolder.Core;
using FastFolder.UI;

namespace FastFolder;

public partial class App : Application
{
    /// <summary>
    /// Loaded once at start; every window reads and saves this one instance.
    /// </summary>
    public static Settings Settings { get; } = Settings.Load();

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // Before StartupUri's window is made, so it opens in the saved colours.
        ThemeManager.Apply(Settings.Theme);
    }
}
