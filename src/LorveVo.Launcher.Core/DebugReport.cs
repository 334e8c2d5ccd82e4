using System.IO.Compression;
using System.Text;

namespace LorveVo.Launcher.Core;

/// <summary>
/// Arma el zip de depuración: el reporte y los logs, con el user del PC oculto.
/// </summary>
public static class DebugReport
{
    public const string ClientDebugLogName = "LorveVo-debug.log";
    public const string ClientMacroLogName = "LorveVo-macro.log";

    public const string ReportName = "report.txt";

    /// <summary>Tope de lo que se lee de cada log; se toma el final del archivo.</summary>
    public const int MaxLogBytes = 32 * 1024 * 1024;

    /// <summary>
    /// Invariant culture keeps the digits ASCII whatever the system culture, and the names sort by
    /// time.
    /// </summary>
    public static string FileName(DateTime now) =>
        $"LorveVo-debug-{now.ToString("yyyyMMdd-HHmmss", System.Globalization.CultureInfo.InvariantCulture)}.zip";

    /// <summary>
    /// Guarda el reporte (report.txt) y junto a él los logs que existan, con el user reemplazado en
    /// cada uno (ver <see cref="Diagnostics.HideUserName"/>). Devuelve los nombres que entraron al zip.
    /// </summary>
    public static IReadOnlyList<string> Write(string zipPath, string report, IEnumerable<string> logFiles)
    {
        ArgumentNullException.ThrowIfNull(report);
        ArgumentNullException.ThrowIfNull(logFiles);
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(zipPath))!);

        var included = new List<string>();
        // Create mode makes a new file, so an existing zip at this path makes this throw.
        using var zip = ZipFile.Open(zipPath, ZipArchiveMode.Create);
        Add(zip, ReportName, Diagnostics.HideUserName(report));
        included.Add(ReportName);
        foreach (var file in logFiles)
        {
            var name = Path.GetFileName(file);
            // Only the first file with a given name goes in, and a log named report.txt never
            // overwrites the report.
            if (included.Contains(name, StringComparer.OrdinalIgnoreCase))
            {
                continue;
            }

            var text = ReadShared(file);
            if (text is not null)
            {
                Add(zip, name, Diagnostics.HideUserName(text));
                included.Add(name);
            }
        }
        return included;
    }

    private static void Add(ZipArchive zip, string name, string text)
    {
        using var stream = zip.CreateEntry(name, CompressionLevel.Optimal).Open();
        // UTF-8 without a BOM.
        var bytes = new UTF8Encoding(false).GetBytes(text);
        stream.Write(bytes, 0, bytes.Length);
    }

    /// <summary>El final del archivo (hasta <see cref="MaxLogBytes"/>), o null si no se puede leer.
    /// Se abre compartiendo lectura, escritura y borrado con quien lo esté escribiendo.</summary>
    private static string? ReadShared(string path)
    {
        try
        {
            if (!File.Exists(path))
            {
                return null;
            }
            // Sharing read, write and delete lets a program that is still writing the log keep
            // going.
            using var s = new FileStream(path, FileMode.Open, FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete);
            if (s.Length > MaxLogBytes)
            {
                // Only the last 32 MiB are kept, so the text may start partway through a line.
                s.Seek(-MaxLogBytes, SeekOrigin.End);
            }
            // Latin1 maps every byte to a character, so a cut in the middle of a multi-byte
            // sequence cannot fail to decode.
            using var reader = new StreamReader(s, Encoding.Latin1);
            return reader.ReadToEnd();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }
}
