using System.Diagnostics;
using System.IO;
using LorveVo.Launcher.Core;

namespace LorveVo.Launcher;

/// <summary>Starting and finding the game, and handing files and links to Windows.</summary>
public static class GameProcess
{
    /// The client reads this from its environment and, when it is 1, runs in debug mode.
    private const string DebugVariable = "LORVEVO_DEBUG";

    /// <summary>
    /// Static, so one choice holds for every later Start until SetDebug changes it.
    /// </summary>
    private static bool _debug;

    public static int RunningCount()
    {
        // GetProcessesByName wants the name without ".exe". The processes are only counted, so
        // each is disposed at once.
        var running = Process.GetProcessesByName(Path.GetFileNameWithoutExtension(ClientInstall.ClientExecutable));
        foreach (var process in running)
        {
            process.Dispose();
        }
        return running.Length;
    }

    public static bool IsRunning() => RunningCount() > 0;

    /// Whether the next <see cref="Start"/> runs the client in debug mode.
    public static void SetDebug(bool debug) => _debug = debug;

    /// <summary>Starts the client in its folder with the arguments Silkroad's client takes.</summary>
    /// <exception cref="System.ComponentModel.Win32Exception">Windows refused to start it (740: it wants admin rights).</exception>
    public static Process Start(string clientDir, byte locale)
    {
        // The locale goes after a slash as the second argument; locale 22, for example, gives "0
        // /22 0 0".
        var start = new ProcessStartInfo(Path.Combine(clientDir, ClientInstall.ClientExecutable), $"0 /{locale} 0 0")
        {
            WorkingDirectory = clientDir,
            UseShellExecute = false,
        };
        // Environment only applies with UseShellExecute false. The variable is always set, to 0
        // when not debugging, so a value inherited from the launcher's own environment is
        // overridden.
        start.Environment[DebugVariable] = _debug ? "1" : "0";
        return Process.Start(start) ?? throw new InvalidOperationException("Windows didn't start the game.");
    }

    /// <summary>
    /// Only the handle is released; the started process keeps running.
    /// </summary>
    public static void Restart(string exe, string args) => Process.Start(exe, args)?.Dispose();

    /// Explorer, with the file selected.
    public static void ShowInFolder(string path) => Process.Start("explorer.exe", $"/select,\"{path}\"")?.Dispose();

    /// The default browser.
    public static void OpenUrl(string url) => Process.Start(new ProcessStartInfo(url) { UseShellExecute = true })?.Dispose();
}
