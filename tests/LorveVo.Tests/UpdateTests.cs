/*
 * Tests the update path. It covers verifying the signed manifest and planning between up-to-date,
 * patches and a full client. It also covers running installs and patches against a fake server,
 * checked and resumable downloads, and the launcher replacing its own executable. Servers are
 * FakeHttp handlers that serve in-memory bytes, and every disk effect goes into a per-test
 * TempDir.
 */
using System.Net;
using LorveVo.Launcher.Core;
using LorveVo.Pk2;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;

namespace LorveVo.Tests;

public sealed class ManifestTests
{
    private static readonly FullClient Full = new(1, "http://t/client.zip", [], 100, "ab");
    /// <summary>
    /// A manifest at latest 2, minimum 1, with one patch from 1 to 2. It is serialized unsigned so
    /// tests can alter the text before or after signing.
    /// </summary>
    private static readonly string Body = Make.Json(Make.Manifest(2, 1, Full, new PatchInfo(1, 2, "http://t/p2.zip", 10, "cd")));

    [Fact]
    public void SignedManifestVerifies()
    {
        // Verify parses the manifest only when the signature matches the given public key.
        var manifest = ManifestVerifier.Verify(Make.Signed(Body), Make.PublicKey(Make.Key));
        Assert.NotNull(manifest);
        Assert.Equal(2, manifest.Latest);
        Assert.Equal(["http://t/client.zip"], manifest.Full.Urls);
        Assert.Equal(2, manifest.Patches.Single().To);
    }

    [Theory]
    [InlineData("changed body")]
    [InlineData("another key")]
    [InlineData("malformed json")]
    [InlineData("missing section")]
    public void UntrustedManifestIsNull(string fault)
    {
        // Each case breaks something: an edited value after signing, a different signing key,
        // signed text that is not JSON, or a renamed "gateway" so a required section is missing.
        // All must give null rather than throw.
        var text = fault switch
        {
            "changed body" => Make.Signed(Body).Replace("\"latest\":2", "\"latest\":3"),
            "another key" => Make.Signed(Body, new Ed25519PrivateKeyParameters(new SecureRandom())),
            "malformed json" => Make.Signed("{\"latest\":}"),
            _ => Make.Signed(Body.Replace("\"gateway\":", "\"other\":")),
        };
        Assert.Null(ManifestVerifier.Verify(text, Make.PublicKey(Make.Key)));
    }

    private static Updater UpdaterAnswering(Func<HttpRequestMessage, HttpResponseMessage> answer) =>
        new(new HttpClient(new FakeHttp(answer)), new LauncherOptions("http://t/", Make.PublicKey(Make.Key), "live", "c", "d"));

    [Fact]
    public async Task FetchRefusesAnUnreachableServerAndAnotherChannel()
    {
        var offline = UpdaterAnswering(_ => throw new HttpRequestException("no route"));
        // A network failure is wrapped in ManifestException, with the original kept as
        // InnerException.
        var ex = await Assert.ThrowsAsync<ManifestException>(() => offline.FetchManifestAsync());
        Assert.IsType<HttpRequestException>(ex.InnerException);

        // This manifest is validly signed but for channel "test", while the options ask for
        // "live". It is still refused, with no inner exception.
        var other = Make.Signed(Body.Replace("\"channel\":\"live\"", "\"channel\":\"test\""));
        var test = UpdaterAnswering(r => FakeHttp.Ok(System.Text.Encoding.UTF8.GetBytes(other)));
        ex = await Assert.ThrowsAsync<ManifestException>(() => test.FetchManifestAsync());
        Assert.Null(ex.InnerException);
    }
}

public sealed class UpdatePlannerTests
{
    /// <summary>
    /// The chain has no patch from 3 to 4, so version 5 cannot be reached from 3.
    /// </summary>
    private static readonly PatchInfo[] Chain = [new(1, 2, "p2", 10, ""), new(2, 3, "p3", 10, ""), new(4, 5, "p5", 10, "")];

    /// <summary>
    /// Cases: nothing installed; already at latest; 0 below minimum 1; 4 above latest 3; no path
    /// from 3 to 5; and 1 to 3 costing 10+10=20, more than the full client's 15.
    /// </summary>
    [Theory]
    [InlineData(null, 3, 100, UpdateKind.FullClient, FullReason.NotInstalled)]
    [InlineData(3, 3, 100, UpdateKind.UpToDate, FullReason.None)]
    [InlineData(0, 3, 100, UpdateKind.FullClient, FullReason.TooOld)]
    [InlineData(4, 3, 100, UpdateKind.FullClient, FullReason.NewerThanServer)]
    [InlineData(3, 5, 100, UpdateKind.FullClient, FullReason.NoPatchPath)]
    [InlineData(1, 3, 15, UpdateKind.FullClient, FullReason.PatchesBiggerThanFull)]
    public void PlanFor(int? installed, int latest, long fullSize, UpdateKind kind, FullReason reason)
    {
        var plan = UpdatePlanner.Plan(installed, Make.Manifest(latest, 1, new(latest, "", [], fullSize, ""), Chain));
        Assert.Equal((kind, reason), (plan.Kind, plan.Reason));
    }

    [Fact]
    public void ChainOfPatchesToTheLatest()
    {
        // Two patches, 1→2 and 2→3, cost 20, below the full size of 100, so patching wins.
        var plan = UpdatePlanner.Plan(1, Make.Manifest(3, 1, new(3, "", [], 100, ""), Chain));
        Assert.Equal(UpdateKind.Patches, plan.Kind);
        Assert.Equal([2, 3], plan.Patches.Select(p => p.To));
        Assert.Equal(20, plan.DownloadSize);
        Assert.True(plan.StartsByItself);
    }
}

public sealed class UpdaterTests : IDisposable
{
    private readonly TempDir _dir = new();
    private readonly Dictionary<string, byte[]> _files = [];
    private readonly Updater _updater;
    private readonly Manifest _manifest;

    public UpdaterTests()
    {
        // The served client zip, with readme.txt "v1".
        _files["http://t/client.zip"] = Make.ClientZip(_dir);
        var readme = "v2"u8.ToArray();
        // Patch 1→2 replaces readme.txt with "v2" and carries that file's SHA-256.
        _files["http://t/p2.zip"] = Make.Patch(1, 2,
            [new { op = "replace", path = "readme.txt", file = "readme.txt", sha256 = Make.Sha(readme) }], ("readme.txt", readme));
        var full = _files["http://t/client.zip"];
        var patch = _files["http://t/p2.zip"];
        // The full client is version 1 while latest is 2, so a fresh install must still apply the
        // patch. Sizes and hashes are the real ones so downloads pass their checks.
        _manifest = Make.Manifest(2, 1, new(1, "http://t/client.zip", [], full.Length, Make.Sha(full)),
            new PatchInfo(1, 2, "http://t/p2.zip", patch.Length, Make.Sha(patch)));
        // Files are looked up by URL without the query, so the updater may add query strings. An
        // unknown URL throws KeyNotFoundException.
        _updater = new Updater(new HttpClient(new FakeHttp(r => FakeHttp.Ok(_files[r.RequestUri!.GetLeftPart(UriPartial.Path)]))),
            new LauncherOptions("http://t", "", "live", _dir["client"], _dir["downloads"]));
    }

    public void Dispose() => _dir.Dispose();

    [Fact]
    public async Task FreshInstallDownloadsUnpacksAndFollowsThePatchChain()
    {
        var plan = _updater.Plan(_manifest);
        Assert.Equal(FullReason.NotInstalled, plan.Reason);

        var seen = new Seen<UpdateStatus>();
        // Downloads and unpacks the version-1 client, then applies the patch to reach version 2.
        await _updater.RunAsync(_manifest, plan, seen);

        var installed = ClientInstall.Read(_dir["client"])!;
        Assert.Equal(2, installed.Version);
        Assert.Equal(Make.Sha("v2"u8.ToArray()), installed.Files["readme.txt"]);
        Assert.Equal("v2", File.ReadAllText(_dir["client/readme.txt"]));
        // Download and unpack percentages are posted through Progress and may still come in: read under the lock, in any order.
        lock (seen.Reports)
            Assert.Superset(new HashSet<UpdateStep> { UpdateStep.Installing, UpdateStep.Patching, UpdateStep.Done },
                seen.Reports.Select(s => s.Step).ToHashSet());
        // Finished downloads must not be left in the downloads folder.
        Assert.Empty(Directory.GetFiles(_dir["downloads"]));
    }

    [Fact]
    public async Task ClientOnePatchBehindIsPatched()
    {
        File.WriteAllBytes(_dir["full.zip"], _files["http://t/client.zip"]);
        // Installs version 1 straight from a local zip, so the client starts one patch behind.
        await ClientInstall.InstallFullAsync(_dir["full.zip"], _dir["client"], 1, "live");

        var plan = _updater.Plan(_manifest);
        Assert.Equal(UpdateKind.Patches, plan.Kind);
        await _updater.RunAsync(_manifest, plan);

        var installed = ClientInstall.Read(_dir["client"])!;
        Assert.Equal(2, installed.Version);
        Assert.Equal(Make.Sha("v2"u8.ToArray()), installed.Files["readme.txt"]);
        // After patching, planning again finds nothing to do.
        Assert.Equal(UpdateKind.UpToDate, _updater.Plan(_manifest).Kind);
    }

    [Fact]
    public async Task PrepareToPlayCleansPointsTheGatewayAndGivesTheLocale()
    {
        File.WriteAllBytes(_dir["full.zip"], _files["http://t/client.zip"]);
        await ClientInstall.InstallFullAsync(_dir["full.zip"], _dir["client"], 1, "live");
        // A leftover staging folder and ".ps-old" file that PrepareToPlay must remove.
        Directory.CreateDirectory(_dir["client/.ps-staging"]);
        File.WriteAllText(_dir["client/readme.txt.ps-old"], "");

        // Returns the locale read from the client's division info, 22 as written by ClientZip.
        Assert.Equal(22, _updater.PrepareToPlay(_manifest));

        Assert.False(Directory.Exists(_dir["client/.ps-staging"]));
        Assert.False(File.Exists(_dir["client/readme.txt.ps-old"]));
        using var media = Pk2Archive.Open(_dir["client/Media.pk2"], Pk2Files.Key, false);
        var gateway = GatewayFiles.Read(media);
        // The gateway now matches the manifest's localhost:15880 instead of the zip's old host and
        // port.
        Assert.Equal(["localhost"], gateway.Hosts);
        Assert.Equal(15880, gateway.Port);
    }
}

public sealed class DownloaderTests : IDisposable
{
    private static readonly byte[] Data = Enumerable.Range(0, 1000).Select(i => (byte)i).ToArray();
    private readonly TempDir _dir = new();

    public void Dispose() => _dir.Dispose();

    [Fact]
    public async Task DeadLinkFallsThroughToAMirror()
    {
        // Requests to host "dead" fail, so the second URL in the list has to serve the file.
        var downloader = new Downloader(new HttpClient(new FakeHttp(r => r.RequestUri!.Host == "dead"
            ? throw new HttpRequestException("dead")
            : FakeHttp.Ok(Data))));
        await downloader.DownloadAsync(["http://dead/f", "http://mirror/f"], Data.Length, Make.Sha(Data), _dir["f"]);
        Assert.Equal(Data, File.ReadAllBytes(_dir["f"]));
    }

    [Fact]
    public async Task PartOnDiskIsResumedWithRange()
    {
        File.WriteAllBytes(_dir["f.part"], Data[..400]);
        // A 206 with only the rest is given only when the request asks for a range starting at
        // 400, where the part on disk ends. Any other request gets the full data.
        var http = new FakeHttp(r => r.Headers.Range?.Ranges.Single().From is 400
            ? FakeHttp.Ok(Data[400..], HttpStatusCode.PartialContent)
            : FakeHttp.Ok(Data));
        await new Downloader(new HttpClient(http)).DownloadAsync(["http://t/f"], Data.Length, Make.Sha(Data), _dir["f"]);
        Assert.Equal(Data, File.ReadAllBytes(_dir["f"]));
        // Exactly one request was made, and it resumed from byte 400. The ".part" file is gone
        // once the file is complete.
        Assert.Equal(400, http.Requests.Single().Headers.Range!.Ranges.Single().From);
        Assert.False(File.Exists(_dir["f.part"]));
    }

    [Fact]
    public async Task ProgressIsReportedWhileDownloadingNotJustAtTheEnd()
    {
        var seen = new Seen<DownloadProgress>();
        await new Downloader(new HttpClient(new FakeHttp(_ => FakeHttp.Ok(Data))))
            .DownloadAsync(["http://t/f"], Data.Length, Make.Sha(Data), _dir["f"], seen);
        // At least two reports show progress comes during the download; the last one equals the
        // full size.
        Assert.True(seen.Reports.Count >= 2);
        Assert.Equal(Data.Length, seen.Reports[^1].Received);
    }

    /// <summary>
    /// One case expects 999 bytes where 1000 come, the other expects the wrong hash. Both throw
    /// DownloadCheckException and leave neither the part nor the final file.
    /// </summary>
    [Theory]
    [InlineData(999, false)]
    [InlineData(1000, true)]
    public async Task MismatchThrowsAndDeletesThePart(long size, bool wrongHash)
    {
        var downloader = new Downloader(new HttpClient(new FakeHttp(_ => FakeHttp.Ok(Data))));
        await Assert.ThrowsAsync<DownloadCheckException>(() =>
            downloader.DownloadAsync(["http://t/f"], size, wrongHash ? Make.Sha([1]) : Make.Sha(Data), _dir["f"]));
        Assert.False(File.Exists(_dir["f.part"]));
        Assert.False(File.Exists(_dir["f"]));
    }
}

public sealed class SelfUpdaterTests : IDisposable
{
    private readonly TempDir _dir = new();

    public void Dispose() => _dir.Dispose();

    /// <summary>
    /// Only a higher, parseable version with both a URL and a hash counts as newer. An equal
    /// version, a missing URL or hash, or an unparsable version gives false.
    /// </summary>
    [Theory]
    [InlineData("1.2.0", "http://t/l.exe", "ab", true)]
    [InlineData("1.1.0", "http://t/l.exe", "ab", false)]
    [InlineData("1.2.0", "", "ab", false)]
    [InlineData("1.2.0", "http://t/l.exe", "", false)]
    [InlineData("newer", "http://t/l.exe", "ab", false)]
    public void IsNewer(string offered, string url, string sha, bool newer) =>
        Assert.Equal(newer, SelfUpdater.IsNewer(new LauncherInfo(offered, url, sha), new Version(1, 1, 0)));

    [Fact]
    public async Task ReplacePutsTheDownloadInPlaceAndCleanUpRemovesTheOld()
    {
        var exe = _dir["BelviRix.exe"];
        File.WriteAllText(exe, "old");
        var downloader = new Downloader(new HttpClient(new FakeHttp(_ => FakeHttp.Ok("new"u8.ToArray()))));

        // Downloads and checks the new executable, moves the running one aside to ".ps-old", puts
        // the new one in its place, and returns the path to start.
        var next = await SelfUpdater.ReplaceAsync(downloader, new("2.0.0", "http://t/l.exe", Make.Sha("new"u8.ToArray())), exe);

        Assert.Equal(exe, next);
        Assert.Equal("new", File.ReadAllText(exe));
        Assert.Equal("old", File.ReadAllText(exe + ".ps-old"));
        // A leftover partial download, which CleanUp must remove along with ".ps-old", leaving
        // only the executable.
        File.WriteAllText(exe + ".ps-new.part", "");
        SelfUpdater.CleanUp(exe);
        Assert.Equal(["BelviRix.exe"], Directory.GetFiles(_dir.Path).Select(Path.GetFileName));
    }
}
