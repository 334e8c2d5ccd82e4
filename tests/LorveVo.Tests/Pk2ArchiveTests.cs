/*
 * Tests the Pk2 archive reader and writer on an empty encrypted archive that Pk2Files.MakeEmpty
 * builds fresh for each test. The same archive also holds the client's version and gateway files.
 * Lookups ignore case and accept both / and \ as separators, and writing requires opening with
 * allowWrite. Several tests close and reopen the archive, or compare file lengths and bytes, to
 * show where changes landed on disk.
 */
using LorveVo.Launcher.Core;
using LorveVo.Pk2;

namespace LorveVo.Tests;

public sealed class Pk2ArchiveTests : IDisposable
{
    private readonly TempDir _dir = new();
    private readonly string _path;

    public Pk2ArchiveTests()
    {
        _path = _dir["Media.pk2"];
        Pk2Files.MakeEmpty(_path);
    }

    public void Dispose() => _dir.Dispose();

    /// <summary>
    /// Opens with the shared test key; writable unless a test asks otherwise.
    /// </summary>
    private Pk2Archive Open(bool allowWrite = true) => Pk2Archive.Open(_path, Pk2Files.Key, allowWrite);

    [Fact]
    public void FileWrittenIntoNewFolderReadsBackAfterReopening()
    {
        using (var archive = Open())
            archive.WriteFile("server_dep/silkroad\\textdata/a.txt", [1, 2, 3]);

        using var reopened = Open(allowWrite: false);
        Assert.Equal([1, 2, 3], reopened.ReadFile("SERVER_DEP\\Silkroad/TextData/A.TXT"));
        Assert.Throws<FileNotFoundException>(() => reopened.ReadFile("server_dep/b.txt"));
        // An archive opened without allowWrite refuses writes with InvalidOperationException.
        Assert.Throws<InvalidOperationException>(() => reopened.WriteFile("b.txt", [1]));
    }

    [Fact]
    public void FileReplacedInPlaceOrAtTheEnd()
    {
        using var archive = Open();
        archive.WriteFile("a.txt", [1, 2, 3, 4]);
        var length = new FileInfo(_path).Length;
        // Two bytes fit in the four-byte slot already used, so they are written in place and the
        // file does not grow.
        archive.WriteFile("a.txt", [5, 6]);
        Assert.Equal(length, new FileInfo(_path).Length);
        Assert.Equal([5, 6], archive.ReadFile("a.txt"));

        var larger = Enumerable.Range(0, 300).Select(i => (byte)i).ToArray();
        // 300 bytes do not fit the old slot, so they go at the end. "A.TXT" still replaces the
        // same entry, since names ignore case.
        archive.WriteFile("A.TXT", larger);
        Assert.Equal(larger, archive.ReadFile("a.txt"));
    }

    [Fact]
    public void DeletedFileIsGoneAndAMissingOneChangesNothing()
    {
        using (var archive = Open())
        {
            archive.WriteFile("dir/a.txt", [1]);
            archive.DeleteFile("dir/a.txt");
            Assert.Throws<FileNotFoundException>(() => archive.ReadFile("dir/a.txt"));
        }

        var before = File.ReadAllBytes(_path);
        using (var archive = Open())
        {
            // Deleting a missing file, or one in a missing folder, is a no-op; the byte comparison
            // below shows nothing was written.
            archive.DeleteFile("dir/b.txt");
            archive.DeleteFile("nowhere/a.txt");
        }
        Assert.Equal(before, File.ReadAllBytes(_path));
    }

    [Fact]
    public void FolderGrowsPastOneBlockAndReusesFreeEntries()
    {
        using (var archive = Open())
        {
            // A block holds 20 entries, so 45 files in the root and in "data" each need further
            // blocks chained on.
            for (var i = 0; i < 45; i++)
            {
                archive.WriteFile($"file{i}.txt", [(byte)i]);
                archive.WriteFile($"data/file{i}.txt", [(byte)(i + 100)]);
            }
            // The deleted entry becomes free. Adding an empty file next reuses it, which is why
            // the length check below sees no growth.
            archive.DeleteFile("data/file19.txt");
        }

        var length = new FileInfo(_path).Length;
        using (var archive = Open())
            archive.WriteFile("data/again.txt", []);
        Assert.Equal(length, new FileInfo(_path).Length);

        using var reopened = Open(allowWrite: false);
        for (var i = 0; i < 45; i++)
        {
            Assert.Equal([(byte)i], reopened.ReadFile($"file{i}.txt"));
            if (i != 19)
                Assert.Equal([(byte)(i + 100)], reopened.ReadFile($"data/file{i}.txt"));
        }
        Assert.Empty(reopened.ReadFile("data/again.txt"));
    }

    [Fact]
    public void ArchiveOfAnotherKeyOrNoArchiveRefused()
    {
        // A wrong key fails the stored key check, and a zero-filled file lacks the header; both
        // give InvalidDataException.
        Assert.Throws<InvalidDataException>(() => Pk2Archive.Open(_path, "other", false));
        File.WriteAllBytes(_dir["not.pk2"], new byte[4096]);
        Assert.Throws<InvalidDataException>(() => Pk2Archive.Open(_dir["not.pk2"], Pk2Files.Key, false));
    }

    [Fact]
    public void SilkroadVersionWrittenAndReadThroughTheArchive()
    {
        using var archive = Open();
        SilkroadVersion.Write(archive, 1234);
        Assert.Equal(1234u, SilkroadVersion.Read(archive));
    }

    [Fact]
    public void GatewayPointedThenRead()
    {
        using var archive = Open();
        // The division names locale 22, "DIV01" and a host, and the port file holds a different
        // port, so Point has something to change.
        archive.WriteFile(GatewayFiles.DivisionInfo, GatewayFiles.Division(22, "DIV01", "old.example"));
        archive.WriteFile(GatewayFiles.GatePort, "15779"u8.ToArray());

        // Point returns true when it rewrote the files. The second call finds the host and port
        // already set and returns false. The locale and division name survive the rewrite.
        Assert.True(GatewayFiles.Point(archive, "localhost", 15880));
        var setup = GatewayFiles.Read(archive);
        Assert.Equal((byte)22, setup.Locale);
        Assert.Equal("DIV01", setup.DivisionName);
        Assert.Equal(["localhost"], setup.Hosts);
        Assert.Equal(15880, setup.Port);
        Assert.False(GatewayFiles.Point(archive, "localhost", 15880));
    }
}
