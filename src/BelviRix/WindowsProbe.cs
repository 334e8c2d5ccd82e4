/*
 * Gathers what Windows knows about the PC and the game client for the log and the debug report.
 * FactsAsync builds the name-value list from the client folder's install record, a hash check of
 * its program files, the executable's PE header and the system DEP policy. GameDep reads DEP for a
 * running game process, and LastAppErrors takes the client's crashes from the Application event
 * log for Describe to format.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Diagnostics.Eventing.Reader;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using LorveVo.Launcher.Core;

namespace LorveVo.Launcher;

/// <summary>What Windows can tell about the PC and the game, for the log and the debug report.</summary>
public static class WindowsProbe
{
    /// <summary>The facts at the top of the debug report.</summary>
    public static async Task<IReadOnlyList<(string Name, string Value)>> FactsAsync(string clientDir)
    {
        var installed = ClientInstall.Read(clientDir);
        // With no install record there is nothing to check against, so the damaged list stays
        // empty and the client is reported as not installed.
        var damaged = installed is null
            ? Array.Empty<string>()
            : await ClientInstall.FindDamagedProgramFilesAsync(clientDir, installed);
        // A missing executable is reported as such, and one PeHeader.Read returns null for as not
        // a PE file.
        var exe = Path.Combine(clientDir, ClientInstall.ClientExecutable);
        return
        [
            ("Windows", $"{Environment.OSVersion.VersionString}, {(Environment.Is64BitOperatingSystem ? 64 : 32)}-bit"),
            ("Launcher", BuildInfo.Version.ToString()),
            ("Client folder", clientDir),
            ("Client", installed is null ? "not installed" : $"{installed.Version} ({installed.Channel})"),
            ("Damaged program files", damaged.Count == 0 ? "none" : string.Join(", ", damaged)),
            (ClientInstall.ClientExecutable, File.Exists(exe) ? PeHeader.Read(exe)?.Describe() ?? "not a PE file" : "missing"),
            ("DEP for the whole PC", DepPolicy()),
        ];
    }

    /// The PC's DEP policy: AlwaysOff, AlwaysOn, OptIn or OptOut.
    public static string DepPolicy() => GetSystemDEPPolicy() switch
    {
        0 => "AlwaysOff",
        1 => "AlwaysOn",
        2 => "OptIn",
        3 => "OptOut",
        var other => other.ToString(CultureInfo.InvariantCulture),
    };

    /// Whether DEP is on for the game's process, and whether that can still change.
    public static string GameDep(Process game)
    {
        // Reading game.Handle throws InvalidOperationException once the process has exited and
        // Win32Exception when it can't be opened; both end as "unknown" instead of failing the
        // report.
        try
        {
            if (!GetProcessDEPPolicy(game.Handle, out var flags, out var permanent))
            {
                return $"unknown (error {Marshal.GetLastPInvokeError()})";
            }
            // Bit 1 of flags is PROCESS_DEP_ENABLE: flags 1 with permanent set gives "on,
            // permanent", flags 0 gives "off".
            return ((flags & 1) != 0 ? "on" : "off") + (permanent ? ", permanent" : "");
        }
        catch (Exception ex) when (ex is InvalidOperationException or Win32Exception)
        {
            return "unknown (" + ex.Message + ")";
        }
    }

    /// <summary>The client's "Application Error" events (id 1000) of the last <paramref name="within"/>, newest first.</summary>
    public static IReadOnlyList<AppError> LastAppErrors(TimeSpan within, int max)
    {
        // The filter keeps event 1000 of the Application Error provider no older than within: ten
        // minutes becomes timediff(@SystemTime) <= 600000. Crashes of other programs still pass
        // it.
        var query = new EventLogQuery("Application", PathType.LogName,
            "*[System[Provider[@Name='Application Error'] and (EventID=1000) and TimeCreated[timediff(@SystemTime) <= "
            + ((long)within.TotalMilliseconds).ToString(CultureInfo.InvariantCulture) + "]]]")
        {
            ReverseDirection = true,
        };

        var errors = new List<AppError>();
        using var reader = new EventLogReader(query);
        // Reading stops at the log's end or once max errors are kept; other programs' records are
        // skipped without counting toward max.
        for (var record = reader.ReadEvent(); record is not null && errors.Count < max; record = reader.ReadEvent())
        {
            using (record)
            {
                // The faulting application, then its module (3), the exception code (6) and the offset (7).
                var values = record.Properties
                    .Select(p => Convert.ToString(p.Value, CultureInfo.InvariantCulture) ?? "").ToList();
                // Index 7 needs at least 8 properties; the application name is compared ignoring
                // case.
                if (values.Count > 7
                    && string.Equals(values[0], ClientInstall.ClientExecutable, StringComparison.OrdinalIgnoreCase))
                {
                    errors.Add(new AppError(record.TimeCreated ?? DateTime.MinValue, values[3], values[6], values[7]));
                }
            }
        }
        return errors;
    }

    /// <summary>
    /// The invariant culture keeps the layout the same whatever the user's locale.
    /// </summary>
    public static string Describe(AppError error) => string.Format(CultureInfo.InvariantCulture,
        "{0:yyyy-MM-dd HH:mm:ss} {1}, exception {2} at offset {3}", error.Time, error.Module, error.ExceptionCode, error.Offset);

    [DllImport("kernel32.dll")]
    private static extern int GetSystemDEPPolicy();

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetProcessDEPPolicy(IntPtr process, out uint flags, out bool permanent);
}
