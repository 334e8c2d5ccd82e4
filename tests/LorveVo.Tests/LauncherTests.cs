/*
 * Tests for the launcher's own helpers: settings defaults and persistence, log rotation, news
 * fetching, crash diagnostics with the debug report zip, and reading a client executable's PE
 * header. Test classes that touch the disk each create a TempDir per test instance and delete it
 * in Dispose, so no files carry over between tests. HTTP goes through FakeHttp, so no real network
 * is used.
 */
using System.IO.Compression;
using System.Net;
using System.Text;
using LorveVo.Launcher.Core;

namespace LorveVo.Tests;

public sealed class LauncherSettingsTests : IDisposable
{
    private readonly TempDir _dir = new();

    public void Dispose() => _dir.Dispose();

    [Fact]
    public void DefaultsTakeAnOfferedUiLanguageAndTheFirstChannel()
    {
        // The offered language "tr" is kept as given, and the channel comes out as "live", the
        // first channel.
        Assert.Equal(new LauncherSettings("c", "tr", "live"), LauncherSettings.Defaults("c", "tr"));
        // "de" is not an offered language, so Defaults falls back to "en".
        Assert.Equal("en", LauncherSettings.Defaults("c", "de").Language);
    }

    [Fact]
    public void DefaultClientDirIsTheAppDataClientOnlyWhenInstalled()
    {
        // With no client installed under the app-data path, the default folder is "LorveVo" under
        // the first path.
        Assert.Equal(Path.Combine("pf", "LorveVo"), LauncherSettings.DefaultClientDir("pf", _dir.Path));
        Directory.CreateDirectory(_dir["Client"]);
        // Writing a version file is what makes the app-data "Client" folder count as an install,
        // so the second call returns it instead.
        ClientInstall.Write(_dir["Client"], new VersionFile(1, "live", new Dictionary<string, string>()));
        Assert.Equal(_dir["Client"], LauncherSettings.DefaultClientDir("pf", _dir.Path));
    }

    [Fact]
    public void SavedSettingsLoadBack()
    {
        var settings = new LauncherSettings(_dir["game"], "ar", "test");
        // The "sub" folder does not exist yet, so this round trip only passes if Save creates it.
        settings.Save(_dir["sub/settings.json"]);
        Assert.Equal(settings, LauncherSettings.Load(_dir["sub/settings.json"], LauncherSettings.Defaults("d", "en")));
    }

    /// <summary>
    /// The cases are: no file at all, every value null, a blank folder with an unknown language and
    /// channel, and text that is not JSON. Each must load as exactly the defaults, without
    /// throwing.
    /// </summary>
    [Theory]
    [InlineData(null)]
    [InlineData("{\"clientDir\":null,\"language\":null,\"channel\":null}")]
    [InlineData("{\"clientDir\":\" \",\"language\":\"de\",\"channel\":\"beta\"}")]
    [InlineData("{not json")]
    public void MissingOrUnknownValuesFallBackToTheDefaults(string? json)
    {
        // The null case leaves the file absent.
        if (json is not null)
            File.WriteAllText(_dir["settings.json"], json);
        var defaults = LauncherSettings.Defaults("d", "ru");
        Assert.Equal(defaults, LauncherSettings.Load(_dir["settings.json"], defaults));
    }
}

public sealed class LauncherLogTests : IDisposable
{
    private readonly TempDir _dir = new();

    public void Dispose() => _dir.Dispose();

    [Fact]
    public void FullFileMovesAsideAndTailReadsAcrossBoth()
    {
        // Each written line is "line N" plus 20 dots, so only a few lines fit under the 100-byte
        // limit before the file is moved to launcher.log.1.
        var log = new LauncherLog(_dir["launcher.log"], maxBytes: 100);
        for (var i = 1; i <= 6; i++)
            log.Write("line " + i + new string('.', 20));

        Assert.True(File.Exists(_dir["launcher.log.1"]));
        // Tail lines carry a prefix, then two spaces, then the message. Split("  ")[1][..6] keeps
        // "line N", so the four newest come back oldest first, read from the moved file as well as
        // the current one.
        Assert.Equal(["line 3", "line 4", "line 5", "line 6"], log.Tail(4).Select(l => l.Split("  ")[1][..6]));
    }
}

public sealed class NewsClientTests
{
    /// <summary>
    /// Every request gets the single canned answer. The URL and locale are fixed, so each test only
    /// varies the response and the token.
    /// </summary>
    private static Task<IReadOnlyList<NewsPost>> LatestAsync(HttpResponseMessage answer, CancellationToken ct = default) =>
        NewsClient.LatestAsync(new HttpClient(new FakeHttp(_ => answer)), "http://t/news", "tr", ct);

    [Fact]
    public async Task PostsOfTheLocale()
    {
        var json = "{\"locale\":\"tr\",\"posts\":[{\"slug\":\"a\",\"category\":\"n\",\"title\":\"Merhaba\",\"summary\":\"s\","
            + "\"publishedAt\":\"2026-12-01T00:00:00Z\",\"url\":\"https://t/a\"}]}";
        var posts = await LatestAsync(FakeHttp.Ok(Encoding.UTF8.GetBytes(json)));
        Assert.Equal("Merhaba", posts.Single().Title);
    }

    /// <summary>
    /// A server error and a body that is not JSON both give an empty list rather than an exception.
    /// </summary>
    [Theory]
    [InlineData(HttpStatusCode.InternalServerError, "{}")]
    [InlineData(HttpStatusCode.OK, "<html>")]
    public async Task FailedRequestOrBadJsonGivesNone(HttpStatusCode status, string body) =>
        Assert.Empty(await LatestAsync(FakeHttp.Ok(Encoding.UTF8.GetBytes(body), status)));

    /// <summary>
    /// The token is already cancelled. Unlike other failures, cancellation must come out as an
    /// exception instead of an empty list.
    /// </summary>
    [Fact]
    public async Task CallersCancellationStillThrows() =>
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => LatestAsync(FakeHttp.Ok([]), new CancellationToken(true)));
}

public sealed class DiagnosticsTests : IDisposable
{
    private readonly TempDir _dir = new();

    public void Dispose() => _dir.Dispose();

    /// <summary>
    /// A plain code prints in decimal, a known code prints in hex with its description, and an
    /// unknown one prints in hex only. unchecked is needed because these constants do not fit in a
    /// signed int.
    /// </summary>
    [Theory]
    [InlineData(1, "1")]
    [InlineData(unchecked((int)0xC0000135), "0xC0000135 (a DLL was not found)")]
    [InlineData(unchecked((int)0xDEADBEEF), "0xDEADBEEF")]
    public void DescribeExitCode(int code, string text) => Assert.Equal(text, Diagnostics.DescribeExitCode(code));

    /// <summary>
    /// HintFor uses both the exit code and the faulting module of the AppError. 0xC0000135 gives
    /// MissingFile whatever the module. 0xC0000005 gives MissingFile for the DLL and DepOrAntivirus
    /// for the client executable. Code 1 gives General.
    /// </summary>
    [Theory]
    [InlineData(0xC0000135, "", StartHint.MissingFile)]
    [InlineData(0xC0000005, "d3dx9_43.dll", StartHint.MissingFile)]
    [InlineData(0xC0000005, "sro_client.exe", StartHint.DepOrAntivirus)]
    [InlineData(1u, "", StartHint.General)]
    public void HintFor(uint code, string module, StartHint hint) =>
        Assert.Equal(hint, Diagnostics.HintFor(unchecked((int)code), new AppError(DateTime.Now, module, "", "")));

    [Fact]
    public void ReportHidesTheUsersFolder()
    {
        // The arguments are labelled values, launcher log lines and crash log lines. A user name
        // after "Users" is replaced with "<user>", with either slash style.
        var report = Diagnostics.BuildReport([("Client folder", @"C:\Users\alice\Games\LorveVo")], ["log C:/Users/alice/x"], ["crash"]);
        Assert.Contains(@"Client folder: C:\Users\<user>\Games\LorveVo", report);
        Assert.Contains("log C:/Users/<user>/x", report);
        Assert.Contains("--- LorveVo-crash.log (last lines) ---" + Environment.NewLine + "crash", report);
        Assert.DoesNotContain("alice", report);
    }

    [Fact]
    public void TailOfGivesTheLastLinesOrNone()
    {
        File.WriteAllLines(_dir["a.log"], ["1", "2", "3"]);
        // TailOf returns the last n lines in file order. For a missing file it returns an empty
        // list instead of throwing.
        Assert.Equal(["2", "3"], Diagnostics.TailOf(_dir["a.log"], 2));
        Assert.Empty(Diagnostics.TailOf(_dir["missing.log"], 2));
    }

    [Fact]
    public void DebugReportZipsTheReportAndTheLogsThatExist()
    {
        File.WriteAllText(_dir["launcher.log"], @"saved to C:\Users\alice\Desktop");
        var zip = _dir["out/debug.zip"];

        // The second argument is the profile path to hide. The returned names list the entries
        // written: report.txt first, then only the logs that exist. The "out" folder is created
        // along the way.
        var names = DebugReport.Write(zip, @"C:\Users\alice", [_dir["launcher.log"], _dir["missing.log"]]);

        Assert.Equal(["report.txt", "launcher.log"], names);
        using var archive = ZipFile.OpenRead(zip);
        Assert.Equal(["report.txt", "launcher.log"], archive.Entries.Select(e => e.Name));
        using var log = new StreamReader(archive.GetEntry("launcher.log")!.Open());
        // The log contents are masked too, not just the report.
        Assert.Equal(@"saved to C:\Users\<user>\Desktop", log.ReadToEnd());
    }
}

public sealed class PeHeaderTests : IDisposable
{
    private readonly TempDir _dir = new();

    public void Dispose() => _dir.Dispose();

    /// <summary>A 32-bit PE's headers: NX and ASLR on, a relocation directory, .text (code, x) and .data (w).</summary>
    private static byte[] Pe32()
    {
        // 0x80 bytes of DOS header area, 24 for the PE signature and file header, 224 for a 32-bit
        // optional header, and two 40-byte section headers. Every field not written stays zero.
        var pe = new byte[0x80 + 24 + 224 + 2 * 40];
        var writer = new BinaryWriter(new MemoryStream(pe));
        writer.Write((ushort)0x5A4D);
        writer.Seek(0x3C, SeekOrigin.Begin);
        // Offset 0x3C holds the file offset of the PE header, placed here at 0x80.
        writer.Write(0x80);
        writer.Seek(0x80, SeekOrigin.Begin);
        writer.Write(0x00004550);
        writer.Write((ushort)0x14C);
        // Two sections, matching the two section headers written below.
        writer.Write((ushort)2);
        // Skips the 12 bytes of time stamp and symbol table fields to reach the optional header
        // size, which is 224.
        writer.Seek(12, SeekOrigin.Current);
        writer.Write((ushort)224);
        writer.Write((ushort)0x102);
        const int optional = 0x80 + 24;
        writer.Seek(optional, SeekOrigin.Begin);
        writer.Write((ushort)0x10B);
        writer.Seek(optional + 70, SeekOrigin.Begin);
        // The DLL characteristics field, at offset 70 of the optional header, carries the NX and
        // ASLR flags the summary describes.
        writer.Write((ushort)0x0140);
        writer.Seek(optional + 92, SeekOrigin.Begin);
        writer.Write(16);
        // Data directories start at offset 96 with 8 bytes each. This writes the size half of
        // directory 5, the base relocation table; a non-zero size is what makes "relocations yes".
        writer.Seek(optional + 96 + 5 * 8 + 4, SeekOrigin.Begin);
        writer.Write(0x200);
        foreach (var (name, flags) in new[] { (".text", 0x60000020u), (".data", 0xC0000040u) })
        {
            // Section headers follow the optional header at 40 bytes each, with the name at the
            // start and the characteristics flags at offset 36.
            writer.Seek(optional + 224 + (name == ".text" ? 0 : 40), SeekOrigin.Begin);
            writer.Write(Encoding.ASCII.GetBytes(name));
            writer.Seek(optional + 224 + (name == ".text" ? 0 : 40) + 36, SeekOrigin.Begin);
            writer.Write(flags);
        }
        return pe;
    }

    [Fact]
    public void SmallPeReadsBack()
    {
        File.WriteAllBytes(_dir["sro_client.exe"], Pe32());
        var header = PeHeader.Read(_dir["sro_client.exe"]);
        Assert.Equal("32-bit, NX_COMPAT yes, DYNAMIC_BASE yes, relocations yes, sections .text(code,x) .data(w)", header.Describe());
    }

    [Fact]
    public void FileThatIsNoPeGivesNull()
    {
        // 256 zero bytes have no DOS or PE signature, so Read returns null instead of throwing.
        File.WriteAllBytes(_dir["a.exe"], new byte[256]);
        Assert.Null(PeHeader.Read(_dir["a.exe"]));
    }
}
