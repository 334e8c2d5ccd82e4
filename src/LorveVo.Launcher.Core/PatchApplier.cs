using System.IO.Compression;
using System.Text.Json;
using System.Text.Json.Serialization;
using LorveVo.Pk2;

namespace LorveVo.Launcher.Core;

/// <summary>One operation of patch.json.</summary>
public sealed record PatchOp(string Op, string Path, string? Archive = null, string? File = null, string? Sha256 = null);

/// <summary>patch.json: the version step the patch makes, and its ops.</summary>
public sealed record PatchFile(int From, int To, IReadOnlyList<PatchOp> Ops);

/// <summary>Applies a patch zip to a client directory — the launcher's whole update.</summary>
public static class PatchApplier
{
    internal const string NewSuffix = ".ps-new"; // staged next to every target, then flipped in
    internal const string OldSuffix = ".ps-old"; // what a commit sets aside

    /// <summary>
    /// Applies the patch in <paramref name="zipPath"/> onto <paramref name="clientDir"/>.
    /// Every byte of the zip is verified first, every target is staged next to itself, and the
    /// staged swaps go in last — a failure anywhere before that removes the staging files, which
    /// leaves the client exactly as it was. A commit that then fails mid-flight rolls itself back
    /// the same way. Returns the files the patch touched, for the report.
    /// </summary>
    public static IReadOnlyList<string> Apply(string clientDir, string zipPath, int expectedFrom, int expectedTo)
    {
        using var zip = ZipFile.OpenRead(zipPath);
        var patch = ReadPatch(zip);
        if (patch.From != expectedFrom || patch.To != expectedTo)
            throw new InvalidDataException($"The patch is {patch.From} → {patch.To}, expected {expectedFrom} → {expectedTo}.");

        var staged = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase); // target → staged file
        var deletes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);            // loose files to delete
        try {
            // Ops are grouped by archive, ignoring case, so each pk2 is copied and opened once
            // however many ops name it. A delete with an archive removes an entry inside that pk2.
            // Without an archive it deletes a loose file and is handled below.
            foreach (var group in patch.Ops.Where(o => o.Op == "pack" || o.Op == "delete" && o.Archive is not null)
                                            .GroupBy(o => o.Archive ?? "", StringComparer.OrdinalIgnoreCase)) {
                var target = SafePath.Under(clientDir, group.Key);
                if (!target.EndsWith(".pk2", StringComparison.OrdinalIgnoreCase) || !File.Exists(target))
                    throw new InvalidDataException($"\"{group.Key}\" isn't a pk2 archive of this client.");
                var copy = target + NewSuffix;
                // Edits go into a copy, and the live archive stays as it is until Commit.
                // overwrite clears a staging file left by an earlier run.
                File.Copy(target, copy, overwrite: true);
                staged[target] = copy;
                using var archive = Pk2Archive.Open(copy, "169841", true);
                foreach (var op in group) {
                    if (op.Op == "pack") archive.WriteFile(op.Path, ReadChecked(zip, op));
                    else archive.DeleteFile(op.Path);
                }
            }
            foreach (var op in patch.Ops.Where(o => o.Op == "replace")) {
                var target = SafePath.Under(clientDir, op.Path);
                // A pk2 staged above can't also be replaced, or both would claim the same staging
                // file and dictionary slot.
                if (staged.ContainsKey(target))
                    throw new InvalidDataException($"\"{op.Path}\" is both packed into and replaced.");
                var copy = target + NewSuffix;
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                File.WriteAllBytes(copy, ReadChecked(zip, op)); // ReadChecked verified the sha256 already
                staged[target] = copy;
            }
            foreach (var op in patch.Ops.Where(o => o.Op == "delete" && o.Archive is null)) {
                var target = SafePath.Under(clientDir, op.Path);
                if (staged.ContainsKey(target))
                    throw new InvalidDataException($"\"{op.Path}\" is both changed and deleted.");
                deletes.Add(target);
            }
            // Unknown ops are checked inside the try, after staging, so an unknown op still goes
            // through the catch and its staging files are removed.
            var unknown = patch.Ops.FirstOrDefault(o => o.Op is not ("pack" or "replace" or "delete"));
            if (unknown is not null) throw new InvalidDataException($"Unknown patch op \"{unknown.Op}\".");
        } catch {
            foreach (var copy in staged.Values) File.Delete(copy); // nothing swapped in yet — the client is untouched
            throw;
        }

        Commit(staged, deletes);

        var touched = new List<string>();
        // Paths are reported relative to clientDir, staged targets first, then loose deletes.
        touched.AddRange(staged.Keys.Concat(deletes).Select(p => SafePath.Relative(clientDir, p)));
        return touched.AsReadOnly();
    }

    /// <summary>Swaps the staged files in, as near-atomic as the file system gives; rolls back on any error.</summary>
    static void Commit(Dictionary<string, string> staged, HashSet<string> deletes)
    {
        var committed = new List<(string Target, bool HadOriginal, bool WasDelete)>();
        try {
            foreach (var (target, copy) in staged) {
                var hadOriginal = File.Exists(target);
                // The original is set aside and recorded before the staged file takes its name. If
                // that second move fails, the rollback still restores the original.
                if (hadOriginal) File.Move(target, target + OldSuffix, overwrite: true);
                committed.Add((target, hadOriginal, false));
                File.Move(copy, target);
            }
            foreach (var target in deletes.Where(File.Exists)) {
                File.Move(target, target + OldSuffix, overwrite: true);
                committed.Add((target, true, true));
            }
        } catch {
            // Rollback runs newest first. A swapped-in file is removed and its .ps-old moved back.
            // A target that had no original stays absent, and a deleted file only gets its
            // original back.
            foreach (var (target, hadOriginal, wasDelete) in committed.AsEnumerable().Reverse()) {
                if (!wasDelete && File.Exists(target)) File.Delete(target);
                if (hadOriginal) File.Move(target + OldSuffix, target, overwrite: true);
            }
            // Staging files not yet moved in are removed too, so a failed commit leaves no .ps-new
            // behind.
            foreach (var copy in staged.Values.Where(File.Exists)) File.Delete(copy);
            throw;
        }
    }

    static PatchFile ReadPatch(ZipArchive zip)
    {
        using var stream = (zip.GetEntry("patch.json") ?? throw new InvalidDataException("The zip has no patch.json.")).Open();
        var patch = JsonSerializer.Deserialize<PatchFile>(stream, ManifestVerifier.Json)
                    ?? throw new InvalidDataException("patch.json is empty.");
        if (patch.Ops is null) throw new InvalidDataException("patch.json is empty.");
        foreach (var op in patch.Ops) {
            if (string.IsNullOrEmpty(op.Op) || string.IsNullOrEmpty(op.Path))
                throw new InvalidDataException("Every patch op needs op and path.");
            // Only pack and replace carry a payload, so only they need file and sha256. A delete
            // needs just path.
            if (op.Op is "pack" or "replace" && (string.IsNullOrEmpty(op.File) || string.IsNullOrEmpty(op.Sha256)))
                throw new InvalidDataException($"\"{op.Path}\" needs file and sha256.");
            if (op.Op == "pack" && string.IsNullOrEmpty(op.Archive))
                throw new InvalidDataException($"\"{op.Path}\" needs the archive to pack into.");
        }
        return patch;
    }

    /// <summary>Reads a patch op's payload from the zip and proves its sha256 against patch.json.</summary>
    static byte[] ReadChecked(ZipArchive zip, PatchOp op)
    {
        // Zip entry names use forward slashes, so backslashes in patch.json are turned into them.
        var entryName = op.File!.Replace('\\', '/');
        using var stream = (zip.GetEntry(entryName) ?? throw new InvalidDataException($"The zip has no \"{op.File}\".")).Open();
        using var buffer = new MemoryStream();
        stream.CopyTo(buffer);
        var data = buffer.ToArray();
        // Hex is compared ignoring case, so either case in patch.json matches.
        if (!string.Equals(Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(data)), op.Sha256,
                           StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException($"\"{op.File}\" doesn't match its sha256 in patch.json.");
        return data;
    }
}
