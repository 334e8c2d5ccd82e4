namespace LorveVo.Launcher.Core;

using System.Globalization;

/// <summary>
///     A small log file for what goes wrong in the launcher.
/// </summary>
/// <remarks>The previous file is kept beside it, ending in .1.</remarks>
public sealed class LauncherLog
{
    public LauncherLog(String path, Int64 maxBytes = 1024 * 512)
    {
        Path = path;
        _maxBytes = maxBytes;
    }

    /// <summary>The log file.</summary>
    public String Path
    {
        get;
    }

    public void Write(String message)
    {
        // local time, written the same whatever culture the machine wears
        var line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture) + "  " + message + Environment.NewLine;

        // The lock guards only this instance; two logs on one path aren't kept apart.
        lock(_gate)
            try
            {
                // GetFullPath gives a bare file name a directory; GetDirectoryName of the bare
                // name alone would be empty.
                Directory.CreateDirectory(System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(Path))!);

                // The size is checked before appending, so the file may pass the limit by one
                // line. The old .1 is replaced, so there are never more than two files.
                if (File.Exists(Path) && new FileInfo(Path).Length > _maxBytes)
                    File.Move(Path, Path + ".1", true);

                File.AppendAllText(Path, line);
            }
            catch (Exception ex) when(ex is System.IO.IOException or UnauthorizedAccessException)
            { }                                        // a failure to log has nowhere left to go
    }

    /// <summary>Writes what went wrong.</summary>
    public void Write(String message, Exception ex) => Write(message + ": " + ex.GetType().Name + ": " + ex.Message);

    /// <returns>The last lines, the oldest first</returns>
    public IReadOnlyList<String> Tail(Int32 count)
    {
        lock(_gate)
        {
            var lines = new List<String>();
            foreach (var file in new[] { Path + ".1", Path })
                try
                {
                    if (File.Exists(file))
                        lines.AddRange(File.ReadAllLines(file));
                }
                catch (Exception ex) when(ex is System.IO.IOException or UnauthorizedAccessException)
                { }                                    // whatever fails to show doesn't hurt the log

            return lines.Count <= count ? lines : lines.GetRange(lines.Count - count, count);
        }
    }

    private Int64 _maxBytes;
    private readonly Object _gate = new();
}
