/*
 * Runs the launcher's main screen. On load it fetches the update manifest and replaces the
 * launcher first if a newer one is listed. It then builds an update plan and either updates the
 * client or lets the player start the game. `_manifest` and `_plan` are set together by
 * `CheckAsync` and cleared together by `SetIdle` with retry. When they are null, the next click
 * checks again instead of acting. `_busy`, set only through `SetBusy`, makes the click handlers
 * ignore input while work runs. After starting the game, the window watches the process and, on a
 * nonzero exit, collects Windows crash events to explain what happened.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using LorveVo.Launcher.Core;

namespace LorveVo.Launcher;

public partial class MainWindow : Window
{
    // One for the whole app: .NET's HttpClient is meant to be shared.
    private static readonly HttpClient Http = CreateHttp();

    /// <summary>
    /// Options are built from `App.Settings` once, in the constructor, so later changes to the
    /// settings object are not seen by this updater.
    /// </summary>
    private readonly Updater _updater;
    /// <summary>
    /// Null together with `_plan` means no check has been decided, and `MainAsync` runs a check
    /// instead of updating or playing.
    /// </summary>
    private Manifest? _manifest;
    private UpdatePlan? _plan;
    /// <summary>
    /// Changed only by `SetBusy`; the handlers return early while it is true so two operations
    /// never overlap.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Kept so that a second Help click brings the open window forward instead of opening another
    /// one.
    /// </summary>
    private HelpWindow? _help;

    public MainWindow()
    {
        InitializeComponent();
        // Mirrors the whole layout when the chosen language reads right to left.
        FlowDirection = Loc.RightToLeft ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
        var settings = App.Settings;
        _updater = new Updater(
            Http,
            new LauncherOptions(
                BuildInfo.ManifestBaseUrl,
                BuildInfo.ManifestPublicKey,
                settings.Channel,
                settings.ClientDir,
                Path.Combine(App.AppDataDir, "Downloads")),
            App.Log);

        // Shows the installed client version from disk right away, before any network call.
        ShowVersion();
    }

    private static HttpClient CreateHttp()
    {
        // The timeout applies per request and is shared by every call made through this client,
        // the news feed included.
        var http = new HttpClient { Timeout = TimeSpan.FromMinutes(30) };
        http.DefaultRequestHeaders.UserAgent.ParseAdd("BelviRix/" + BuildInfo.Version.ToString(3));
        return http;
    }

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Not awaited, so a slow news feed doesn't hold up the update check.
        _ = LoadNewsAsync();
        await CheckAsync();
    }

    private async Task CheckAsync()
    {
        // Buttons are disabled before any network call, so a click can't start a second check
        // meanwhile.
        SetBusy(true, Loc.T("Checking"));
        try
        {
            // Without a key compiled in, the check stops before contacting the server.
            if (string.IsNullOrEmpty(BuildInfo.ManifestPublicKey))
            {
                SetIdle(Loc.T("NoKey"), error: true);
                return;
            }

            _manifest = await _updater.FetchManifestAsync();

            // `ProcessPath` can be null, and then the self-update is skipped and the client plan
            // is built as usual.
            if (Environment.ProcessPath is { } self &&
                SelfUpdater.IsNewer(_manifest.Launcher, BuildInfo.Version))
            {
                SetBusy(true, Loc.T("LauncherUpdating"));
                App.Log.Write("Updating the launcher to " + _manifest.Launcher.Version);
                // The launcher download is shown as pack 1 of 1.
                var replacement = await SelfUpdater.ReplaceAsync(_updater.Downloader, _manifest.Launcher, self, DownloadProgress(1, 1));
                // The replacement is started with "--after-update" before this instance shuts
                // down; the return keeps the shutting-down app from building a client plan.
                GameProcess.Restart(replacement, "--after-update");
                Application.Current.Shutdown();
                return;
            }

            _plan = _updater.Plan(_manifest);
            App.Log.Write(
                $"Update list: latest {_manifest.Latest}, installed {ClientInstall.Read(App.Settings.ClientDir)?.Version.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "none"}, plan {_plan.Kind}");
            ShowPlan();

            // The plan itself decides whether the update runs without a click.
            if (_plan.StartsByItself)
            {
                await UpdateAsync(_plan);
            }
        }
        catch (ManifestException ex) when (ex.InnerException is not null)
        {
            // It's the network or the server that failed, not the file.
            App.Log.Write("Update server not reachable", ex.InnerException);
            // Clearing state through retry means the next click repeats the check.
            SetIdle(Loc.T("Offline"), error: true, retry: true);
        }
        catch (ManifestException ex)
        {
            App.Log.Write("Update list refused", ex);
            // This handler must stay after the filtered one above, which takes the network-failure
            // cases first.
            SetIdle(Loc.T("NotSigned"), error: true, retry: true);
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException or TaskCanceledException)
        {
            App.Log.Write("Check failed", ex);
            // Exceptions of other types are not caught here and leave `CheckAsync` to its caller.
            SetIdle(Loc.T("Failed", ex.Message), error: true, retry: true);
        }
    }

    private void ShowPlan()
    {
        ShowVersion();
        var installed = ClientInstall.Read(App.Settings.ClientDir) is not null;
        // This is the only place that turns Repair on; `SetBusy` can only keep it enabled or turn
        // it off.
        RepairButton.IsEnabled = installed;

        switch (_plan!.Kind)
        {
            case UpdateKind.UpToDate:
                // `SetIdle` re-enables the main button, so it has to be called before the button
                // is disabled for maintenance.
                if (_manifest!.Maintenance)
                {
                    SetIdle(Loc.T("Maintenance"));
                    MainButton.Content = Loc.T("Play");
                    MainButton.IsEnabled = false;
                }
                else
                {
                    SetIdle(Loc.T("Ready"));
                    MainButton.Content = Loc.T("Play");
                }
                break;
            case UpdateKind.Patches:
                SetIdle(Loc.T("NeedsUpdate", Loc.Size(_plan.DownloadSize)));
                MainButton.Content = Loc.T("Update");
                break;
            default:
                // Any other kind is a full client download, worded as a reinstall when a client is
                // already present.
                SetIdle(Loc.T(installed ? "NeedsFullAgain" : "NeedsInstall", Loc.Size(_plan.DownloadSize)));
                MainButton.Content = Loc.T(installed ? "Update" : "Install");
                break;
        }
    }

    private async void OnMain(object sender, RoutedEventArgs e) => await MainAsync();

    /// Starts the client in debug mode and saves a debug report when it closes.
    internal Task PlayDebugAsync() => MainAsync(debug: true);

    private async Task MainAsync(bool debug = false)
    {
        // Clicks that arrive while work is running are dropped.
        if (_busy)
        {
            return;
        }

        // No decided plan, for example after a failed check, so this click checks again instead.
        if (_manifest is null || _plan is null)
        {
            await CheckAsync();
            return;
        }

        // The update runs on this click; playing takes another click afterwards.
        if (_plan.Kind != UpdateKind.UpToDate)
        {
            await UpdateAsync(_plan);
            return;
        }

        // Check again at the last moment: the launcher may have been open
        // for hours.
        await CheckAsync();
        // The re-check may have failed and cleared state, found new updates (already started
        // inside `CheckAsync` when the plan starts by itself) or hit maintenance; play only when
        // none of these happened.
        if (_plan is { Kind: UpdateKind.UpToDate } && _manifest is { Maintenance: false })
        {
            await PlayAsync(debug);
        }
    }

    private async Task UpdateAsync(UpdatePlan plan)
    {
        // Files can't be replaced under a running client, so the update is refused.
        if (GameProcess.IsRunning())
        {
            // The game may have been started since the last check.
            SetIdle(Loc.T("GameRunning"), error: true);
            return;
        }

        if (!await EnsureWritableAsync())
        {
            return;
        }

        SetBusy(true, Loc.T("Checking"));
        try
        {
            // The `Progress` is created on the UI thread, so `ShowStatus` runs there and may touch
            // controls.
            await _updater.RunAsync(_manifest!, plan, new Progress<UpdateStatus>(ShowStatus));
            // Re-planned from the same manifest so the screen shows the state after installing,
            // normally up to date.
            _plan = _updater.Plan(_manifest!);
            ShowPlan();
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException or InvalidDataException or DownloadCheckException or ManifestException or UnauthorizedAccessException or TaskCanceledException)
        {
            App.Log.Write($"Update ({plan.Kind}) failed", ex);
            SetIdle(Loc.T("Failed", ex.Message), error: true, retry: true);
        }
    }

    private async Task PlayAsync(bool debug = false)
    {
        if (!await EnsureWritableAsync())
        {
            return;
        }

        try
        {
            SetBusy(true, Loc.T("Starting"));
            // The locale the updater returns is passed to the game on start.
            var locale = _updater.PrepareToPlay(_manifest!);
            // Set before `Start` so the new process runs in the requested mode.
            GameProcess.SetDebug(debug);
            var game = GameProcess.Start(App.Settings.ClientDir, locale);
            App.Log.Write($"Game started{(debug ? " in debug mode" : "")} (process {game.Id}, locale {locale}); DEP for the whole PC: {WindowsProbe.DepPolicy()}");
            // The screen goes idle while the game runs, so the buttons work again during play.
            SetIdle(Loc.T(debug ? "DebugRunning" : "Ready"));

            // Out of the way, not closed: a crash has to stay readable.
            WindowState = WindowState.Minimized;

            if (!debug)
            {
                // A normal run is watched only for `Diagnostics.WatchTime`; a debug run waits for
                // the game to exit and saves the report even if watching throws.
                await WatchAsync(game, Diagnostics.WatchTime);
            }
            else
            {
                try
                {
                    await WatchAsync(game, Timeout.InfiniteTimeSpan);
                }
                finally
                {
                    await SaveDebugReportAsync();
                }
            }
        }
        catch (Win32Exception ex)
        {
            // 740 means Windows wants the game started with admin rights.
            App.Log.Write($"Windows didn't start the game (error {ex.NativeErrorCode})", ex);
            // Any native error other than 740 gets the DEP hint.
            var hint = ex.NativeErrorCode == 740 ? Loc.T("StartNeedsAdmin") : Loc.T("GameClosedDep");
            SetIdle(Loc.T("StartFailed", ex.Message) + " " + hint, error: true);
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException or InvalidOperationException)
        {
            App.Log.Write("The game couldn't be started", ex);
            SetIdle(Loc.T("StartFailed", ex.Message), error: true);
        }
    }

    /// Collecting the facts and writing the zip run off the UI thread.
    internal async Task SaveDebugReportAsync()
    {
        try
        {
            // `Task.Run` also keeps the synchronous start of `FactsAsync` off the UI thread.
            var facts = await Task.Run(() => WindowsProbe.FactsAsync(App.Settings.ClientDir));
            var temp = Path.GetTempPath();
            var crashLog = Path.Combine(temp, Diagnostics.ClientCrashLogName);
            // The report holds the last 400 launcher log lines and the last 60 lines of the
            // client's crash log.
            var report = Diagnostics.BuildReport(facts, App.Log.Tail(400), Diagnostics.TailOf(crashLog, 60));

            var targetDirectory = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            // Falls back to the app data folder when the desktop folder isn't there.
            var zip = Path.Combine(Directory.Exists(targetDirectory) ? targetDirectory : App.AppDataDir,
                DebugReport.FileName(DateTime.Now));
            // Returns the names of the logs it included, which are then written to the launcher
            // log.
            var logs = await Task.Run(() => DebugReport.Write(
                zip,
                report,
                [Path.Combine(temp, DebugReport.ClientDebugLogName), crashLog, Path.Combine(temp, DebugReport.ClientMacroLogName), App.Log.Path]));
            App.Log.Write($"Debug report saved: {Path.GetFileName(zip)} ({string.Join(", ", logs)})");

            WindowState = WindowState.Normal;
            Activate();
            SetIdle(Loc.T("DebugSaved", zip));
            // Play is offered again only when the known plan is up to date.
            MainButton.IsEnabled = _plan is { Kind: UpdateKind.UpToDate };
            GameProcess.ShowInFolder(zip);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException or NotSupportedException)
        {
            App.Log.Write("Debug report not saved", ex);
            SetIdle(Loc.T("DebugSaveFailed", ex.Message), error: true);
        }
    }

    private async Task WatchAsync(Process game, TimeSpan watch)
    {
        // Disposes the process object when watching ends, whichever path returns.
        using var _ = game;
        var started = DateTime.Now;

        // With `InfiniteTimeSpan` the token never fires, so a debug run waits until the game
        // exits.
        using var timeout = new CancellationTokenSource(watch);
        var exit = game.WaitForExitAsync(timeout.Token);

        // If the game is still running after five seconds, log its DEP state.
        try
        {
            // This timeout only stops this wait; the `exit` task keeps running and is awaited
            // below.
            await exit.WaitAsync(TimeSpan.FromSeconds(5));
        }
        catch (TimeoutException)
        {
            // Reaching here means the game survived five seconds, so its DEP state can still be
            // read from the live process.
            App.Log.Write("DEP for the game after 5 s: " + WindowsProbe.GameDep(game));
        }
        catch (OperationCanceledException) { }

        try
        {
            // Cancellation means the game outlived the watch, and the exit code is never read.
            await exit;
        }
        catch (OperationCanceledException)
        {
            App.Log.Write($"Game still running after {Diagnostics.WatchTime.TotalSeconds:0} s");
            return;
        }

        var alive = DateTime.Now - started;
        var code = game.ExitCode;
        App.Log.Write($"Game closed after {alive.TotalSeconds:0} s with exit code {Diagnostics.DescribeExitCode(code)}; sro_client.exe still running: {GameProcess.RunningCount()}");
        // A clean exit needs no diagnosis.
        if (code == 0)
        {
            // Closed normally.
            return;
        }

        // The event log takes a few seconds before the client's error shows
        // up in it.
        AppError? fault = null;
        // Up to three tries two seconds apart, about six seconds in total, stopping at the first
        // event found.
        for (var attempt = 0; attempt < 3 && fault is null; attempt++)
        {
            await Task.Delay(TimeSpan.FromSeconds(2));
            fault = await Task.Run(() =>
            {
                try
                {
                    // Only events from the last two minutes count, and none from more than five
                    // seconds before the start; a game started at 10 s accepts an event logged at
                    // 6 s.
                    return WindowsProbe.LastAppErrors(TimeSpan.FromMinutes(2), 1)
                        .FirstOrDefault(e => e.Time >= started.AddSeconds(-5));
                }
                catch (Exception ex) when (ex is System.Diagnostics.Eventing.Reader.EventLogException or UnauthorizedAccessException)
                {
                    // Missing event-log reader rights, etc. — caller handles null.
                    return null;
                }
            });
        }
        App.Log.Write(fault is null ? "No crash event from Windows" : "Windows crash event: " + WindowsProbe.Describe(fault));
        App.Log.Write("DEP for the whole PC: " + WindowsProbe.DepPolicy());

        // Copies the last five lines of the client's crash log into the launcher log.
        foreach (var line in Diagnostics.TailOf(Path.Combine(Path.GetTempPath(), Diagnostics.ClientCrashLogName), 5))
        {
            App.Log.Write("Client DLL log: " + line);
        }

        // The exit code and any crash event pick which explanation the player sees.
        var reason = Diagnostics.HintFor(code, fault) switch
        {
            StartHint.DepOrAntivirus => Loc.T("GameClosedDep"),
            StartHint.MissingFile => Loc.T("GameClosedFile"),
            _ => Loc.T("GameClosedGeneral"),
        };

        // The game may have gone wrong long after the player started it, so
        // the launcher has to be on screen for the message to be seen.
        WindowState = WindowState.Normal;
        Activate();
        // Seconds are rounded, so a run of 83.6 s is reported as 84.
        SetIdle(Loc.T("GameClosed", Math.Round(alive.TotalSeconds), Diagnostics.DescribeExitCode(code)) + " " + reason, error: true);
        // The player can try again even if the last known plan was not up to date.
        MainButton.IsEnabled = true;
    }

    /// Checks writing up front, with a proper message, instead of letting an
    /// update fail halfway.
    private async Task<bool> EnsureWritableAsync()
    {
        var dir = App.Settings.ClientDir;
        // If the folder is already writable, no permission is requested.
        if (FolderAccess.CanWrite(dir))
        {
            return true;
        }

        SetBusy(true, Loc.T("AskingPermission"));
        // On success the window stays busy; the caller sets its own status next.
        if (await FolderPermission.RequestAsync(dir))
        {
            return true;
        }

        SetIdle(Loc.T("NoPermission", dir), error: true);
        return false;
    }

    private async void OnRepair(object sender, RoutedEventArgs e)
    {
        // The manifest is needed to size the full reinstall if damage is found.
        if (_busy || _manifest is null)
        {
            return;
        }
        // The installed-version record is what the files are checked against.
        var installed = ClientInstall.Read(App.Settings.ClientDir);
        if (installed is null)
        {
            return;
        }
        if (GameProcess.IsRunning())
        {
            SetIdle(Loc.T("GameRunning"), error: true);
            return;
        }

        SetBusy(true, Loc.T("Verifying", 0));
        try
        {
            // Made here, on the UI thread, so that its reports come back to it.
            var verifying = new Progress<int>(p =>
            {
                ShowPercent(Loc.T("Verifying", p), p);
            });
            // Hashing runs on a worker thread, and the progress created above on the UI thread
            // forwards its reports back.
            var damaged = await Task.Run(() => ClientInstall.FindDamagedAsync(App.Settings.ClientDir, installed, verifying));

            // Nothing damaged: the main button is enabled again, since `SetIdle` alone does not
            // decide the play state here.
            if (damaged.Count == 0)
            {
                SetIdle(Loc.T("RepairOk"));
                MainButton.IsEnabled = true;
                return;
            }

            // Damaged files are repaired by installing the full client again,
            // sized from the manifest that is already known.
            SetBusy(true, Loc.T("RepairNeeded", damaged.Count));
            // A full-client plan with no patches, sized from the manifest's full package.
            var plan = new UpdatePlan(UpdateKind.FullClient, [], default, _manifest.Full.Size);
            // `UpdateAsync` checks again that the game isn't running and the folder is writable.
            await UpdateAsync(plan);
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException)
        {
            SetIdle(Loc.T("Failed", ex.Message), error: true);
        }
    }

    private void OnSettings(object sender, RoutedEventArgs e)
    {
        if (_busy)
        {
            return;
        }

        var window = new SettingsWindow(App.Settings) { Owner = this };
        // A cancelled dialog, or settings equal to the current ones by `==`, change nothing.
        if (window.ShowDialog() is not true || window.Result == App.Settings)
        {
            return;
        }

        App.Settings = window.Result;
        // The new settings are assigned first, then saved to the settings path.
        App.Settings.Save(App.SettingsPath);
        ((App)Application.Current).ShowMain();
    }

    private void OnHelp(object sender, RoutedEventArgs e)
    {
        // A closed help window is no longer loaded, so a new one is created.
        if (_help is { IsLoaded: true })
        {
            _help.Activate();
            return;
        }

        _help = new HelpWindow { Owner = this };
        _help.Show();
    }

    private void OnWebsite(object sender, RoutedEventArgs e)
    {
        GameProcess.OpenUrl(BuildInfo.WebsiteUrl);
    }

    private void OnNewsClick(object sender, MouseButtonEventArgs e)
    {
        if (sender is FrameworkElement { Tag: string link } && link.StartsWith("https://", StringComparison.Ordinal))
        {
            GameProcess.OpenUrl(link);
        }
    }

    private async Task LoadNewsAsync()
    {
        var posts = await NewsClient.LatestAsync(Http, BuildInfo.NewsUrl, App.Settings.Language);
        // Each post is projected for binding, with its date shown in the short date format of the
        // UI culture.
        NewsList.ItemsSource = posts.Select(p => new
        {
            p.Title,
            p.Summary,
            p.Url,
            Date = p.PublishedAt.LocalDateTime.ToString("d", Loc.Culture),
        }).ToList();
        NoNewsText.Visibility = posts.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private void ShowStatus(UpdateStatus status)
    {
        switch (status.Step)
        {
            case UpdateStep.Downloading:
                // Multiplying before dividing keeps whole-number precision; with 30,000,000 of
                // 120,000,000 bytes received this gives 25, and an unknown total shows 0.
                var percent = status.Total > 0 ? (int)(status.Received * 100 / status.Total) : 0;
                ShowPercent(Loc.T("Downloading", status.Current, status.Count, Loc.Size(status.Received), Loc.Size(status.Total)), percent);
                break;
            case UpdateStep.Installing:
                if (status.Total > 0)
                {
                    // While installing, `Received` already holds the percentage whenever `Total`
                    // is positive.
                    ShowPercent(Loc.T("InstallingPercent", status.Received), (int)status.Received);
                }
                else
                {
                    ShowPercent(Loc.T("Installing"), null);
                }
                break;
            case UpdateStep.Patching:
                // Patches report no percentage, just a count.
                ShowPercent(Loc.T("Patching", status.Current, status.Count), null);
                break;
        }
    }

    /// Progress from the downloader, attributed to one pack of [count].
    private Progress<DownloadProgress> DownloadProgress(int current, int count) =>
        new(p => ShowStatus(new UpdateStatus(UpdateStep.Downloading, current, count, p.Received, p.Total)));

    /// A null percentage means it isn't known yet, and the bar doesn't show.
    private void ShowPercent(string text, int? percent)
    {
        StatusText.Text = text;
        Progress.Visibility = Visibility.Visible;
        // With a null percentage the bar turns indeterminate and keeps its last value.
        Progress.IsIndeterminate = percent is null;
        if (percent is { } p)
        {
            Progress.Value = p;
        }
    }

    private void SetBusy(bool busy, string text)
    {
        _busy = busy;
        StatusText.Text = text;
        // Resets the colour that `SetIdle` may have set to the danger brush.
        StatusText.Foreground = (System.Windows.Media.Brush)FindResource("Text");
        MainButton.IsEnabled = !busy;
        // `SetBusy` can only keep Repair enabled or disable it; `ShowPlan` is what turns it on.
        RepairButton.IsEnabled = !busy && RepairButton.IsEnabled;
        SettingsButton.IsEnabled = !busy;
        Progress.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
        Progress.IsIndeterminate = busy;
    }

    private void SetIdle(string text, bool error = false, bool retry = false)
    {
        // Goes idle first, then overrides colour and button state as needed.
        SetBusy(false, text);
        if (error)
        {
            StatusText.Foreground = (System.Windows.Media.Brush)FindResource("Danger");
        }
        if (retry)
        {
            // The next click checks again rather than trying an update that
            // was never decided.
            _manifest = null;
            _plan = null;
            MainButton.Content = Loc.T("Update");
        }
        else if (error)
        {
            // After an error without retry, Play stays available only if the known plan is up to
            // date.
            MainButton.IsEnabled = _plan?.Kind == UpdateKind.UpToDate;
        }
    }

    private void ShowVersion()
    {
        var installed = ClientInstall.Read(App.Settings.ClientDir);
        var client = installed?.Version.ToString(Loc.Culture) ?? Loc.T("NotInstalled");
        // Only the "test" channel adds a suffix to the version line.
        var channel = App.Settings.Channel == "test" ? " · test" : "";
        VersionText.Text = Loc.T("Version", client, BuildInfo.Version.ToString(3)) + channel;
    }
}
