using System.Windows;
using PelneNia.Launcher.Services;
using PelneNia.Launcher.Windows;

namespace PelneNia.Launcher;

public partial class App : Application
{
    /// <summary>
    /// Defaults keep Config non-null before OnStartup loads it.
    /// </summary>
    public static AppConfig Config { get; private set; } = new AppConfig();

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // Load configuration
        Config = AppConfig.Load();

        // Runtime Check
        if (!Config.SkipRuntimeCheck)
        {
            if (!RuntimeChecker.IsNet6DesktopRuntimeInstalled())
            {
                // The modal dialog blocks startup until it closes, so the main window always
                // appears afterwards whatever the user picks.
                ShowRuntimeDownloadDialog();
            }
        }

        // Show main window
        var main = new MainWindow();
        main.Show();

        // Apply saved theme if it's scifi on startup
        if (Config.Theme == "scifi")
        {
            // Any other saved theme value leaves the window's default look.
            main.ApplyTheme("scifi");
        }
    }

    private void ShowRuntimeDownloadDialog()
    {
        var dialog = new RuntimeDownloadDialog { Owner = null }; // No owner since main window is not shown yet
        // The dialog is the only window here, so closing it must not start shutdown.
        ShutdownMode = ShutdownMode.OnExplicitShutdown;
        dialog.ShowDialog();
        ShutdownMode = ShutdownMode.OnLastWindowClose;

        // Saved only when the user opts out, so otherwise the check runs again on every launch.
        if (dialog.NeverRemind)
        {
            Config.SkipRuntimeCheck = true;
            Config.Save();
        }
    }
}
