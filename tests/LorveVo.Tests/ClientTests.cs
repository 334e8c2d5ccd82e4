/*
 * Tests the client install, patching and folder checks; each test class owns a TempDir that its
 * Dispose removes. ClientInstallTests unpack zips through ClientInstall.InstallFullAsync and check
 * the version file, hashes, the damage scan and clean-up. PatchApplierTests build a Media.pk2 and
 * two loose files, apply a patch zip made by Make.Patch, and check what changed or that a refused
 * patch changed nothing. FolderAccessTests check CanWrite and MayOpen against a temp tree.
 */
using LorveVo.Launcher.Core;
using LorveVo.Pk2;

namespace LorveVo.Tests;

public sealed class ClientInstallTests : IDisposable
{
    private readonly TempDir _dir = new();
    private readonly string _client;

    /// <summary>
    /// Only a path: these tests never create the client folder before the first install.
    /// </summary>
    public ClientInstallTests() => _client = _dir["client"];

    public void Dispose() => _dir.Dispose();

    /// <summary>
    /// Version defaults to 1, so a second install can pass 2 and the test can tell which one
    /// stayed.
    /// </summary>
    private Task<VersionFile> InstallAsync(byte[] zip, int version = 1)
    {
        File.WriteAllBytes(_dir["c.zip"], zip);
        return ClientInstall.InstallFullAsync(_dir["c.zip"], _client, version, "live");
    }

    [Fact]
    public async Task ZipWithOneTopFolderIsUnpackedWithoutItAndHashed()
    {
        var seen = new Seen<int>();
        // Both entries sit under one LorveVo folder, which the install drops: they land as
        // sro_client.exe and data/a.txt.
        File.WriteAllBytes(_dir["c.zip"], Make.Zip(("LorveVo/sro_client.exe", [1]), ("LorveVo/data/a.txt", [2])));
        await ClientInstall.InstallFullAsync(_dir["c.zip"], _client, 7, "test", seen);

        var installed = ClientInstall.Read(_client)!;
        Assert.Equal((7, "test"), (installed.Version, installed.Channel));
        Assert.Equal(Make.Sha([2]), installed.Files["data/a.txt"]);
        Assert.Equal(Make.Sha([1]), installed.Files["sro_client.exe"]);
        // The final progress report is 100.
        Assert.Equal(100, seen.Reports[^1]);
        // Directly in the client folder are only the executable and the version file; a.txt went
        // into data.
        Assert.Equal(["LorveVo.version.json", "sro_client.exe"], Directory.GetFiles(_client).Select(Path.GetFileName).Order());
    }

    [Fact]
    public async Task ZipWithoutTheClientLeavesTheOldClientWhole()
    {
        await InstallAsync(Make.Zip(("sro_client.exe", [1]), ("a.txt", [2])));

        // The second zip has no sro_client.exe, so the install throws InvalidDataException.
        await Assert.ThrowsAsync<InvalidDataException>(() => InstallAsync(Make.Zip(("b.txt", [3])), 2));

        // The old record, the old a.txt, no b.txt and no .ps-staging folder together show that
        // nothing of the refused install is left.
        Assert.Equal(1, ClientInstall.Read(_client)!.Version);
        Assert.Equal([2], File.ReadAllBytes(Path.Combine(_client, "a.txt")));
        Assert.False(File.Exists(Path.Combine(_client, "b.txt")));
        Assert.False(Directory.Exists(Path.Combine(_client, ".ps-staging")));
    }

    [Fact]
    public async Task DamagedFilesAreFoundAndProgramFilesApart()
    {
        var installed = await InstallAsync(Make.Zip(("sro_client.exe", [1]), ("a.dll", [2]), ("b.txt", [3]), ("c.txt", [4])));
        // One changed executable, one changed text file and one deleted file: FindDamagedAsync
        // reports all three, FindDamagedProgramFilesAsync only the executable, and the untouched
        // a.dll is in neither.
        File.WriteAllBytes(Path.Combine(_client, "sro_client.exe"), [9]);
        File.WriteAllBytes(Path.Combine(_client, "b.txt"), [9]);
        File.Delete(Path.Combine(_client, "c.txt"));

        Assert.Equal(["b.txt", "c.txt", "sro_client.exe"], (await ClientInstall.FindDamagedAsync(_client, installed)).Order());
        Assert.Equal(["sro_client.exe"], await ClientInstall.FindDamagedProgramFilesAsync(_client, installed));
    }

    [Fact]
    public void CleanUpRemovesWhatABrokenInstallLeft()
    {
        // Leftovers of an interrupted install: .ps-old and .ps-staging folders in the client, a
        // client.ps-old folder beside it, and .ps-new and .ps-old files; data/c.txt is an ordinary
        // file that must survive.
        foreach (var dir in new[] { "client/.ps-old", "client/.ps-staging", "client.ps-old", "client/data" })
            Directory.CreateDirectory(_dir[dir]);
        foreach (var file in new[] { "client/a.txt.ps-new", "client/data/b.pk2.ps-old", "client/data/c.txt" })
            File.WriteAllText(_dir[file], "");

        ClientInstall.CleanUp(_client);

        // Only the client folder remains in the temp folder, and only data/c.txt inside it.
        Assert.Equal([_dir["client"]], Directory.GetDirectories(_dir.Path));
        Assert.Equal([_dir["client/data/c.txt"]], Directory.GetFiles(_client, "*", SearchOption.AllDirectories));
    }
}

public sealed class PatchApplierTests : IDisposable
{
    private static readonly byte[] Packed = "packed"u8.ToArray();
    private static readonly byte[] Readme = "v2"u8.ToArray();
    private readonly TempDir _dir = new();
    private readonly string _client;

    public PatchApplierTests()
    {
        _client = _dir["client"];
        Directory.CreateDirectory(_client);
        // Media.pk2 starts with gone.txt for the patch to delete; readme.txt and old.txt are loose
        // files it replaces and deletes.
        Pk2Files.MakeEmpty(Path.Combine(_client, "Media.pk2"));
        using (var media = Pk2Archive.Open(Path.Combine(_client, "Media.pk2"), Pk2Files.Key, true))
            media.WriteFile("gone.txt", [1]);
        File.WriteAllText(Path.Combine(_client, "readme.txt"), "v1");
        File.WriteAllText(Path.Combine(_client, "old.txt"), "old");
    }

    public void Dispose() => _dir.Dispose();

    /// <summary>
    /// An empty readmeSha means the true hash of Readme. The patch is built from from to to, while
    /// PatchApplier is always asked for 1 to 2.
    /// </summary>
    private IReadOnlyList<string> Apply(string readmePath = "readme.txt", string readmeSha = "", int from = 1, int to = 2)
    {
        File.WriteAllBytes(_dir["p.zip"], Make.Patch(from, to,
            [
                new { op = "pack", archive = "Media.pk2", path = "data/new.txt", file = "new.txt", sha256 = Make.Sha(Packed) },
                new { op = "delete", archive = "Media.pk2", path = "gone.txt" },
                new { op = "replace", path = readmePath, file = "readme.txt", sha256 = readmeSha == "" ? Make.Sha(Readme) : readmeSha },
                new { op = "delete", path = "old.txt" },
            ],
            ("new.txt", Packed), ("readme.txt", Readme)));
        return PatchApplier.Apply(_client, _dir["p.zip"], 1, 2);
    }

    [Fact]
    public void PackReplaceAndDeleteApplied()
    {
        // Apply returns what it changed: the archive and both loose files.
        Assert.Equal(["Media.pk2", "old.txt", "readme.txt"], Apply().Order());

        Assert.Equal("v2", File.ReadAllText(Path.Combine(_client, "readme.txt")));
        Assert.False(File.Exists(Path.Combine(_client, "old.txt")));
        using var media = Pk2Archive.Open(Path.Combine(_client, "Media.pk2"), Pk2Files.Key, false);
        Assert.Equal(Packed, media.ReadFile("data/new.txt"));
        Assert.Throws<FileNotFoundException>(() => media.ReadFile("gone.txt"));
    }

    /// <summary>
    /// Each case spoils one thing: a wrong hash for readme.txt, a patch for versions 2 to 3 while 1
    /// to 2 is asked, and a path that climbs out of the client folder.
    /// </summary>
    [Theory]
    [InlineData("readme.txt", "00", 1, 2)]
    [InlineData("readme.txt", "", 2, 3)]
    [InlineData("../readme.txt", "", 1, 2)]
    public void RefusedPatchLeavesTheClientAsItWas(string readmePath, string readmeSha, int from, int to)
    {
        // The snapshot covers Media.pk2 as well as the loose files, so a pk2 change made before
        // the refusal would show.
        var before = Directory.GetFiles(_client).ToDictionary(f => f, File.ReadAllBytes);

        Assert.Throws<InvalidDataException>(() => Apply(readmePath, readmeSha, from, to));

        Assert.Equal(before.Keys.Order(), Directory.GetFiles(_client).Order());
        Assert.All(before, f => Assert.Equal(f.Value, File.ReadAllBytes(f.Key)));
    }
}

public sealed class FolderAccessTests : IDisposable
{
    private readonly TempDir _dir = new();

    public void Dispose() => _dir.Dispose();

    [Fact]
    public void CanWriteInAFolderButNotUnderAFile()
    {
        // A folder can't be made under a plain file, while a missing folder in a writable place
        // counts as writable.
        File.WriteAllText(_dir["file"], "");
        Assert.True(FolderAccess.CanWrite(_dir["new"]));
        Assert.False(FolderAccess.CanWrite(_dir["file/sub"]));
    }

    /// <summary>
    /// Refused: a relative path, the root, a folder under the Windows folder given, the parent of a
    /// listed folder, and a non-empty folder without an install. Allowed: an empty folder, a
    /// missing one, and one holding a version file.
    /// </summary>
    [Theory]
    [InlineData("relative/client", false)]
    [InlineData("/", false)]
    [InlineData("Windows/LorveVo", false)]
    [InlineData("Programs", false)]
    [InlineData("full", false)]
    [InlineData("empty", true)]
    [InlineData("missing", true)]
    [InlineData("client", true)]
    public void MayOpen(string dir, bool may)
    {
        Directory.CreateDirectory(_dir["empty"]);
        Directory.CreateDirectory(_dir["full"]);
        File.WriteAllText(_dir["full/notes.txt"], "");
        Directory.CreateDirectory(_dir["client"]);
        ClientInstall.Write(_dir["client"], new VersionFile(1, "live", new Dictionary<string, string>()));
        // Only the root and relative cases stay as given; the rest become paths under the temp
        // folder.
        var path = dir.StartsWith('/') || dir.StartsWith("relative") ? dir : _dir[dir];

        Assert.Equal(may, FolderAccess.MayOpen(path, _dir["Windows"], ["", _dir["Programs/Common Files"]]));
    }
}
