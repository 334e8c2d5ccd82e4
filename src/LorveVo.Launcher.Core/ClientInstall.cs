using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;

namespace LorveVo.Launcher.Core;

/// <summary>
/// Un client válido es el zip extraído en la carpeta + LorveVo.version.json. Si el
/// version file no está o no se puede leer, no hay install válido.
/// </summary>
public static class ClientInstall
{
    /// <summary>Nombre del version file en la carpeta del client.</summary>
    public const string VersionFileName = "LorveVo.version.json";

    /// <summary>
    /// The install is rejected unless this file sits at the root of the extracted client, after any
    /// common top folder is cut off.
    /// </summary>
    public const string ClientExecutable = "sro_client.exe";

    /// <summary>Subcarpeta donde se arma el client nuevo entero antes de ponerlo en su lugar.</summary>
    internal const string StagingName = ".ps-staging";

    /// <summary>Subcarpeta adonde se lleva el client viejo mientras se hace el cambio.</summary>
    internal const string OldName = ".ps-old";

    /// <summary>
    /// Starts from ManifestVerifier's options so the version file uses the same JSON settings,
    /// adding indentation only here.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(ManifestVerifier.Json)
    {
        WriteIndented = true
    };

    /// <summary>El version file, o null si no hay / no se puede leer.</summary>
    public static VersionFile? Read(string clientDir)
    {
        var path = Path.Combine(clientDir, VersionFileName);
        if (!File.Exists(path))
        {
            return null;
        }
        try
        {
            // Only JSON errors mean "no valid install"; IO and access errors still throw to the
            // caller.
            return JsonSerializer.Deserialize<VersionFile>(File.ReadAllText(path), Json);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>Escribe atómico: primero a un archivo aparte, después el rename.</summary>
    public static void Write(string clientDir, VersionFile version)
    {
        var path = Path.Combine(clientDir, VersionFileName);
        // The temp file gets the same name plus ".ps-new", so a crash before the rename leaves the
        // old version file whole, and CleanUp removes the temp.
        var next = path + ".ps-new";
        File.WriteAllText(next, JsonSerializer.Serialize(version, Json));
        File.Move(next, path, overwrite: true);
    }

    /// <summary>
    /// Extrae el client completo a la carpeta de staging, valida que esté el ejecutable, escribe el
    /// version file y lo pone en su lugar. Si falla bajando o extrayendo, el client viejo queda entero.
    /// </summary>
    public static async Task<VersionFile> InstallFullAsync(
        string zipPath, string clientDir, int version, string channel,
        IProgress<int>? progress = null, CancellationToken ct = default)
    {
        // Full path without a trailing separator, so CleanUp can find the same staging and old
        // folders and the ones beside the folder (dir + ".ps-old").
        var dir = Path.TrimEndingDirectorySeparator(Path.GetFullPath(clientDir));
        var staging = Path.Combine(dir, StagingName);
        Directory.CreateDirectory(dir);
        // Staging left by an earlier failed run is removed so none of its files can end up in the
        // new client.
        if (Directory.Exists(staging))
        {
            Directory.Delete(staging, recursive: true);
        }
        Directory.CreateDirectory(staging);

        try
        {
            var files = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            using (var zip = ZipFile.OpenRead(zipPath))
            {
                // For example, with prefix "client/" the entry "client/sro_client.exe" lands at
                // the staging root.
                var prefix = CommonTopFolder(zip);
                // Folder entries end in '/' and are skipped; folders are created from the file
                // paths.
                var entries = zip.Entries.Where(e =>
                    !e.FullName.Replace('\\', '/').EndsWith('/')).ToList();
                // At least 1 so a zip that holds only empty files doesn't divide by zero.
                var total = Math.Max(entries.Sum(e => e.Length), 1);
                long done = 0;
                var lastPercent = -1;
                var buffer = new byte[64 * 1024];
                foreach (var entry in entries)
                {
                    ct.ThrowIfCancellationRequested();
                    var normalized = entry.FullName.Replace('\\', '/');
                    var target = SafePath.Under(staging, normalized[prefix.Length..]);

                    Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                    using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
                    await using var input = entry.Open();
                    await using var output = new FileStream(
                        target, FileMode.Create, FileAccess.Write, FileShare.None,
                        buffer.Length, useAsync: true);
                    int read;
                    while ((read = await input.ReadAsync(buffer, ct).ConfigureAwait(false)) > 0)
                    {
                        await output.WriteAsync(buffer.AsMemory(0, read), ct).ConfigureAwait(false);
                        hash.AppendData(buffer, 0, read);
                        done += read;
                        // Done in long, then cut to a percent; it is reported only when it
                        // changes, so 0–100 gives at most 101 reports.
                        var p = (int)(done * 100 / total);
                        if (p != lastPercent)
                        {
                            lastPercent = p;
                            progress?.Report(p);
                        }
                    }
                    File.SetLastWriteTime(target, entry.LastWriteTime.DateTime);
                    // Keys are relative to staging, which become relative to the client folder
                    // after the swap. The hash is taken while writing, so the file is not read
                    // twice.
                    files[SafePath.Relative(staging, target)] =
                        Convert.ToHexString(hash.GetHashAndReset()).ToLowerInvariant();
                }
            }

            // Checked before the version file and the swap, so a zip without the executable never
            // replaces the working client.
            if (!File.Exists(Path.Combine(staging, ClientExecutable)))
            {
                throw new InvalidDataException($"The client zip has no {ClientExecutable}.");
            }

            // El version file no entra en los hashes.
            files.Remove(VersionFileName);

            var installed = new VersionFile(version, channel, files);
            // The version file goes into staging so it arrives in the same swap and the client
            // folder never holds new files without it.
            Write(staging, installed);
            Swap(dir, staging);
            return installed;
        }
        catch
        {
            // Staging nunca fue el client: borrarla no toca nada que funcione.
            if (Directory.Exists(staging))
            {
                // If Swap has already failed, its rollback has moved the new files back into
                // staging, so they are deleted here too.
                Directory.Delete(staging, recursive: true);
            }
            throw;
        }
    }

    /// <summary>
    /// El cambio por rename y no por copia: el client viejo pasa a <see cref="OldName"/> y lo de
    /// staging a la carpeta del client.
    /// </summary>
    private static void Swap(string dir, string staging)
    {
        // Any old client left from an earlier swap is dropped first so the current one has room.
        var old = Path.Combine(dir, OldName);
        if (Directory.Exists(old))
        {
            Directory.Delete(old, recursive: true);
        }
        Directory.CreateDirectory(old);

        // Staging and old live inside the client folder and must not be moved into themselves.
        var current = Directory.EnumerateFileSystemEntries(dir)
            .Select(Path.GetFileName).OfType<string>()
            .Where(n => n != StagingName && n != OldName).ToList();
        var incoming = Directory.EnumerateFileSystemEntries(staging)
            .Select(Path.GetFileName).OfType<string>().ToList();
        // A top-level entry with either name would collide with the working folders.
        if (incoming.Any(n => n is StagingName or OldName))
        {
            throw new InvalidDataException("The client zip may not contain .ps-staging or .ps-old.");
        }

        var retired = new List<string>();
        var placed = new List<string>();
        try
        {
            // Everything current is moved out before anything comes in, so same-named entries
            // never collide.
            foreach (var name in current)
            {
                MoveEntry(Path.Combine(dir, name), Path.Combine(old, name));
                retired.Add(name);
            }
            foreach (var name in incoming)
            {
                MoveEntry(Path.Combine(staging, name), Path.Combine(dir, name));
                placed.Add(name);
            }
        }
        catch
        {
            // No se llegó al final: se deshace lo movido y el client viejo vuelve a su lugar.
            foreach (var name in placed)
            {
                MoveEntry(Path.Combine(dir, name), Path.Combine(staging, name));
            }
            foreach (var name in retired)
            {
                MoveEntry(Path.Combine(old, name), Path.Combine(dir, name));
            }
            throw;
        }

        // Staging is empty by now. The old client stays in .ps-old until the next swap or CleanUp.
        Directory.Delete(staging, recursive: true);
    }

    /// <summary>Mueve una carpeta o un archivo.</summary>
    private static void MoveEntry(string from, string to)
    {
        // File.Move cannot move a folder, so folders take Directory.Move.
        if (Directory.Exists(from))
        {
            Directory.Move(from, to);
        }
        else
        {
            File.Move(from, to);
        }
    }

    /// <summary>
    /// Después de un patch aplicado: el version file pasa a la versión nueva, los archivos
    /// cambiados tienen hash nuevo y los que ya no existen salen del version file.
    /// </summary>
    public static async Task<VersionFile> RecordPatchAsync(
        string clientDir, VersionFile before, int version, IEnumerable<string> changed,
        CancellationToken ct = default)
    {
        // A copy of the old map with a case-insensitive comparer, whatever the comparer of
        // before.Files.
        var files = new Dictionary<string, string>(before.Files, StringComparer.OrdinalIgnoreCase);
        foreach (var path in changed)
        {
            // Paths in changed are relative to clientDir; a file the patch deleted is taken out of
            // the map.
            var full = SafePath.Under(clientDir, path);
            if (File.Exists(full))
            {
                files[path] = await Downloader.HashFileAsync(full, ct).ConfigureAwait(false);
            }
            else
            {
                files.Remove(path);
            }
        }

        // The channel is kept from before.
        var after = before with { Version = version, Files = files };
        Write(clientDir, after);
        return after;
    }

    /// <summary>
    /// Los archivos del version file que faltan o cuyo hash no coincide.
    /// </summary>
    public static Task<IReadOnlyList<string>> FindDamagedAsync(
        string clientDir, VersionFile version, IProgress<int>? progress = null,
        CancellationToken ct = default) =>
        FindDamagedAsync(clientDir, version, _ => true, progress, ct);

    /// <summary>
    /// Sólo lo que el cliente carga como programa (.exe / .dll).
    /// </summary>
    public static Task<IReadOnlyList<string>> FindDamagedProgramFilesAsync(
        string clientDir, VersionFile version, CancellationToken ct = default) =>
        FindDamagedAsync(clientDir, version, IsProgramFile, progress: null, ct: ct);

    /// <summary>Decide por la extensión: .exe o .dll.</summary>
    public static bool IsProgramFile(string path) =>
        path.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
        || path.EndsWith(".dll", StringComparison.OrdinalIgnoreCase);

    private static async Task<IReadOnlyList<string>> FindDamagedAsync(
        string clientDir, VersionFile version, Func<string, bool> which,
        IProgress<int>? progress, CancellationToken ct)
    {
        var damaged = new List<string>();
        var done = 0;
        foreach (var (path, hash) in version.Files.Where(f => which(f.Key)))
        {
            var file = SafePath.Under(clientDir, path);
            // A missing file counts as damaged without hashing. The hash compare ignores case.
            if (!File.Exists(file)
                || !string.Equals(await Downloader.HashFileAsync(file, ct).ConfigureAwait(false),
                    hash, StringComparison.OrdinalIgnoreCase))
            {
                damaged.Add(path);
            }
            // The count is over all files. Only the unfiltered call passes progress, so it reaches
            // 100.
            progress?.Report(++done * 100 / Math.Max(version.Files.Count, 1));
        }
        return damaged;
    }

    /// <summary>
    /// Borra lo que dejó un install que no llegó a terminar: el client viejo retirado, la carpeta
    /// de staging y los archivos a medio escribir. Lo que no se puede borrar se deja.
    /// </summary>
    public static void CleanUp(string clientDir)
    {
        // The same normalization as InstallFullAsync, so for "C:\Game" the siblings are
        // "C:\Game.ps-old" and "C:\Game.ps-staging".
        var dir = Path.TrimEndingDirectorySeparator(Path.GetFullPath(clientDir));
        // Adentro de la carpeta y al lado de ella.
        var leftovers = new[]
        {
            Path.Combine(dir, OldName), Path.Combine(dir, StagingName),
            dir + OldName, dir + StagingName
        };
        foreach (var leftover in leftovers)
        {
            BestEffort(() =>
            {
                if (Directory.Exists(leftover))
                {
                    Directory.Delete(leftover, recursive: true);
                }
            });
        }

        if (Directory.Exists(dir))
        {
            foreach (var file in Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories))
            {
                // Files ending in ".ps-new" are temp files left by an interrupted Write.
                if (file.EndsWith(OldName, StringComparison.Ordinal)
                    || file.EndsWith(".ps-new", StringComparison.Ordinal))
                {
                    BestEffort(() => File.Delete(file));
                }
            }
        }
    }

    /// <summary>
    /// Only IO and access errors are swallowed; any other error still throws.
    /// </summary>
    private static void BestEffort(Action delete)
    {
        try { delete(); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>Prefijo común (terminado en /) si el zip trae todo bajo una carpeta; "" si no.</summary>
    private static string CommonTopFolder(ZipArchive zip)
    {
        // The first entry sets the folder. Any root-level file, or a second folder that differs
        // (even by case), gives "". An empty zip gives "".
        string? folder = null;
        foreach (var entry in zip.Entries)
        {
            var name = entry.FullName.Replace('\\', '/');
            var slash = name.IndexOf('/', StringComparison.Ordinal);
            if (slash < 0)
            {
                return ""; // archivo suelto en la raíz del zip
            }
            var root = name[..(slash + 1)];
            if (folder is null)
            {
                folder = root;
            }
            else if (!string.Equals(folder, root, StringComparison.Ordinal))
            {
                return ""; // más de una carpeta arriba
            }
        }
        return folder ?? "";
    }
}
