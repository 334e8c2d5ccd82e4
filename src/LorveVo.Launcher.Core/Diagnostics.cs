using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace LorveVo.Launcher.Core;

/// <summary>
/// Lo que hace falta para poder atender un cliente que no arranca sin mirarle la máquina.
/// </summary>
public static partial class Diagnostics
{
    /// <summary>El log de crash del juego.</summary>
    public const string ClientCrashLogName = "LorveVo-crash.log";

    public static readonly TimeSpan WatchTime = TimeSpan.FromMinutes(1);

    /// <summary>El código de salida en hex, con su nombre si se conoce.
    /// Por ejemplo: 3221225781 → 0xC0000135 (a DLL was not found).</summary>
    public static string DescribeExitCode(int exitCode)
    {
        // Negative ints are read as their unsigned bit pattern, for example -1073741515 →
        // 0xC0000135.
        var code = unchecked((uint)exitCode);
        // For example, 1 → "1", and -1 → 0xFFFFFFFF, which is printed in hex.
        if (code < 0x10000)
        {
            // Salidas normales y códigos de error chicos van en decimal.
            return exitCode.ToString(CultureInfo.InvariantCulture);
        }
        var hex = "0x" + code.ToString("X8", CultureInfo.InvariantCulture);
        return Known.TryGetValue(code, out var name) ? hex + " (" + name + ")" : hex;
    }

    private static readonly Dictionary<uint, string> Known = new()
    {
        [0xC0000005] = "access violation",             // acceso a memoria inválida
        [0xC000001D] = "illegal instruction",
        [0xC0000022] = "access denied",
        [0xC0000135] = "a DLL was not found",
        [0xC0000139] = "a DLL function was not found",
        [0xC000007B] = "a DLL is not a valid 32-bit file",
        [0xC0000142] = "a DLL failed to start",
        [0xC0000374] = "heap corruption",
        [0xC0000409] = "stack buffer overrun / fail-fast",
        [0xC00000FD] = "stack overflow",
        [0x40010004] = "ended by another program",
        [0xC000013A] = "closed with Ctrl+C or the console"
    };

    /// <summary>Sobre un código de salida distinto de 0, qué sospechar primero.</summary>
    public static StartHint HintFor(int exitCode, AppError? error)
    {
        var code = unchecked((uint)exitCode);
        var module = error?.Module ?? "";
        // Loader failures, or a fault inside a Direct3D 9 module, point to a missing or wrong
        // file.
        if (code is 0xC000007B or 0xC0000135 or 0xC0000139 or 0xC0000142
            || module.StartsWith("d3dx9", StringComparison.OrdinalIgnoreCase)
            || module.StartsWith("d3d9", StringComparison.OrdinalIgnoreCase))
        {
            return StartHint.MissingFile;
        }
        if (code is 0x40010004 or 0xC0000005 or 0xC000001D or 0xC0000022 or 0xC0000374 or 0xC0000409)
        {
            return StartHint.DepOrAntivirus;
        }
        return StartHint.General;
    }

    /// <summary>El texto del reporte: los datos recibidos, el final del log del launcher y, si lo
    /// hay, el del log de crash del juego, con el user del PC oculto.</summary>
    public static string BuildReport(
        IEnumerable<(string Name, string Value)> facts, IEnumerable<string> log,
        IEnumerable<string>? clientLog = null)
    {
        ArgumentNullException.ThrowIfNull(facts);
        ArgumentNullException.ThrowIfNull(log);
        var builder = new StringBuilder();
        builder.AppendLine("LorveVo launcher report");
        // Local time with its offset so it can be matched against log times.
        builder.AppendLine(
            $"Made: {DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss zzz", CultureInfo.InvariantCulture)}");
        builder.AppendLine();
        foreach (var (name, value) in facts)
        {
            builder.AppendLine($"{name}: {value}");
        }
        builder.AppendLine();
        builder.AppendLine("--- launcher.log (last lines) ---");
        foreach (var line in log)
        {
            builder.AppendLine(line);
        }
        if (clientLog != null)
        {
            builder.AppendLine();
            builder.AppendLine($"--- {Diagnostics.ClientCrashLogName} (last lines) ---");
            foreach (var line in clientLog)
            {
                builder.AppendLine(line);
            }
        }
        // Hiding covers the whole text: facts, launcher log and crash log.
        return HideUserName(builder.ToString());
    }

    /// <summary>Las últimas <paramref name="count"/> líneas del archivo, o ninguna si no existe o
    /// no se puede leer.</summary>
    public static IReadOnlyList<string> TailOf(string path, int count)
    {
        try
        {
            if (!File.Exists(path))
            {
                return Array.Empty<string>();
            }
            var lines = File.ReadAllLines(path);
            // For example, 5 lines with count 3 → the last 3; count 0 → none.
            return lines.Length <= count ? lines : lines[^count..];
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return Array.Empty<string>();
        }
    }

    /// <summary>
    /// Keeps the drive and "Users" part and replaces the next path segment, which stops at a slash,
    /// newline or quote. For example, C:\Users\name\x → C:\Users\&lt;user&gt;\x.
    /// </summary>
    [GeneratedRegex(@"([A-Za-z]:[\\/]+Users[\\/]+)[^\\/\r\n""]+", RegexOptions.IgnoreCase)]
    private static partial Regex UserFolder();

    /// <summary>El user del PC, fuera de los reportes: la carpeta de usuario se reemplaza por
    /// &lt;user&gt;.</summary>
    public static string HideUserName(string text) =>
        UserFolder().Replace(text, "$1<user>");
}
