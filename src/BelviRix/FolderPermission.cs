using System.ComponentModel;
using System.Diagnostics;
using LorveVo.Launcher.Core;

namespace LorveVo.Launcher;

/// <summary>Asks Windows, elevated, for a folder the launcher may write in.</summary>
public static class FolderPermission
{
    /// The Users group, by its well-known SID, whatever the language of Windows.
    private const string Users = "*S-1-5-32-545";

    /// <summary>Makes the folder and gives the Users group modify rights on it, through the UAC prompt.</summary>
    /// <returns>Whether the launcher can write there now; false when the prompt is refused.</returns>
    public static async Task<bool> RequestAsync(string dir)
    {
        // The path is quoted into the command line. mkdir runs only when the folder is missing,
        // and (OI)(CI)M grants modify rights that files and subfolders inherit.
        var start = new ProcessStartInfo("cmd.exe",
            $"/c (if not exist \"{dir}\" mkdir \"{dir}\") & icacls \"{dir}\" /grant {Users}:(OI)(CI)M")
        {
            UseShellExecute = true,
            Verb = "runas",
            WindowStyle = ProcessWindowStyle.Hidden,
        };

        try
        {
            using var process = Process.Start(start);
            // Process.Start may return null with shell execute. Then there is nothing to wait for,
            // and the write check below decides.
            if (process is not null)
            {
                await process.WaitForExitAsync();
            }
        }
        catch (Win32Exception ex) when (ex.NativeErrorCode == 1223)
        {
            // ERROR_CANCELLED: the prompt was refused.
            return false;
        }

        // Decided by trying the folder again, not by the exit code, so a failed icacls also gives
        // false.
        return FolderAccess.CanWrite(dir);
    }
}
