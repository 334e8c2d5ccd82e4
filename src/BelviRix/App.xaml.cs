using System.Globalization;
using System.IO;
using System.Windows;
using LorveVo.Launcher.Core;

namespace LorveVo.Launcher;

public partial class App : Application
{
    /// The launcher's folder in the local app data: settings, log and downloads.
    public static string AppDataDir { get; } =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LorveVo");

    public static string SettingsPath { get; } = Path.Combine(AppDataDir, "settings.json");

    public static LauncherLog Log { get; } = new(Path.Combine(AppDataDir, "launcher.log"));

    /// <summary>
    /// Set in OnStartup before the first window is made, because every window reads it in its
    /// constructor.
    /// </summary>
    public static LauncherSettings Settings { get; set; } = null!;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // A launcher started after its own update removes the one it replaced.
        if (Environment.ProcessPath is { } self)
        {
            SelfUpdater.CleanUp(self);
        }
        if (e.Args.Contains("--after-update"))
        {
            Log.Write("Started after a launcher update");
        }

        // Loaded before ShowMain, since MainWindow's constructor reads Settings. Without a file,
        // the defaults come from Program Files, the app data folder and the UI language.
        Settings = LauncherSettings.Load(SettingsPath, LauncherSettings.Defaults(
            LauncherSettings.DefaultClientDir(
                Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), AppDataDir),
            CultureInfo.CurrentUICulture.TwoLetterISOLanguageName));
        ShowMain();
    }

    /// A new main window in place of the old one, so that changed settings, language included, take effect.
    public void ShowMain()
    {
        var old = MainWindow;
        MainWindow = new LorveVo.Launcher.MainWindow();
        MainWindow.Show();
        // The old window is closed last. By then MainWindow is the new, open window, so closing
        // the old one doesn't end the application.
        old?.Close();
    }
}
