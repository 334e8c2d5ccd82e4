namespace LorveVo.Launcher.Core;

/// <summary>Tells whether a folder can be written in.</summary>
public static class FolderAccess
{
    private const String ProbeName = ".ps-write-test";

    /// <summary>Writes and removes a file there.</summary>
    /// <returns>
    ///     Can be written in.
    /// </returns>
    public static Boolean CanWrite(String dir)
    {
        try
        {
            // Creating the folder first lets a new folder pass, but the check leaves that folder
            // behind.
            Directory.CreateDirectory(dir);
            var file = Path.Combine(dir, ProbeName);
            // Only IO and access failures give false; a malformed path throws out of here instead.
            File.WriteAllText(file, String.Empty);
            File.Delete(file);
            return true;
        }
        catch (Exception ex) when(ex is System.IO.IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// <summary>May the folder be taken as the client's folder?</summary>
    /// <remarks>
    ///     The client's own folder - or an empty or new one. The root of a drive, the Windows folder
    ///     and anything inside it, and any folder that is or holds a system folder are refused.
    /// </remarks>
    /// <param name="systemFolders">Folders it must not be or hold - other Windows folders, never the root.</param>
    /// <returns><c>true</c> if it may be opened, otherwise <c>false</c>.</returns>
    public static Boolean MayOpen(String dir, String? windowsDir, IEnumerable<String> systemFolders)
    {
        ArgumentNullException.ThrowIfNull(systemFolders);
        // a path relative to the working directory is no answer - the launcher and the game wouldn't agree
        if (String.IsNullOrWhiteSpace(dir) || !Path.IsPathFullyQualified(dir))
            return false;

        var path = Normal(dir);

        var root = Path.GetPathRoot(path);
        // Normal keeps a root's separator, so "C:\" stays "C:\" and matches itself here.
        if (root is not null && String.Equals(Normal(root), path, StringComparison.OrdinalIgnoreCase))
            return false;

        if (!String.IsNullOrEmpty(windowsDir) && IsSameOrInside(path, Normal(windowsDir)))
            return false;

        // The arguments are reversed from the Windows check: this refuses when a system folder
        // lies at or below the chosen path.
        foreach (var folder in systemFolders.Where(s => !String.IsNullOrEmpty(s)).Select(Normal))
            if (IsSameOrInside(folder, path))
                return false;

        // a missing or empty folder is fine; one with files in it must hold the client
        if (!Directory.Exists(path) || !Directory.EnumerateFileSystemEntries(path).Any())
            return true;
        return ClientInstall.Read(path) is not null;
    }

    private static String Normal(String path) => Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));

    /// <summary>Paths are compared without regard to case - a Windows path isn't case sensitive.</summary>
    private static Boolean IsSameOrInside(String path, String folder) =>
        String.Equals(path, folder, StringComparison.OrdinalIgnoreCase) || path.StartsWith(folder + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
}
