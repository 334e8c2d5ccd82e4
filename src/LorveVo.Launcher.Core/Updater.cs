using System.Diagnostics;
using LorveVo.Pk2;

namespace LorveVo.Launcher.Core;

/// <summary>
/// Takes the client from whatever is installed to the version on the manifest: a direct
/// download or a chain of patches, then point the client at our gateway.
/// </summary>
public sealed class Updater
{
    public Updater(HttpClient http, LauncherOptions options, LauncherLog? log = null)
    {
        _http = http;
        _options = options;
        _log = log;
        _downloader = new Downloader(_http);
    }

    private HttpClient _http;
    private LauncherOptions _options;
    private LauncherLog? _log;
    private readonly Downloader _downloader;

    /// <summary>The downloader this updater fetches its files with.</summary>
    public Downloader Downloader => _downloader;

    public async Task<Manifest> FetchManifestAsync(CancellationToken ct = default)
    {
        // A base with or without a trailing slash gives the same address, e.g. channel "live" ends
        // in "/manifest/live.json".
        var url = _options.ManifestBaseUrl.TrimEnd('/') + "/manifest/" + _options.Channel + ".json";
        string json;
        try
        {
            // The time makes the address unseen before, so no cache in between serves an old list.
            json = await _http.GetStringAsync(
                new Uri($"{url}?t={DateTimeOffset.UtcNow.ToUnixTimeSeconds()}"), ct).ConfigureAwait(false);
        }
        catch (HttpRequestException e)
        {
            throw new ManifestException("The update server can't be reached.", e);
        }

        // Verify yields null for a list it can't confirm with the public key.
        var manifest = ManifestVerifier.Verify(json, _options.PublicKey)
            ?? throw new ManifestException("The update list isn't signed by LorveVo.");
        // A signed list for another channel is refused, so it can't stand in for this one.
        if (!string.Equals(manifest.Channel, _options.Channel, StringComparison.Ordinal))
            throw new ManifestException("The update list is for another channel.");
        return manifest;
    }

    public UpdatePlan Plan(Manifest manifest)
        => UpdatePlanner.Plan(ClientInstall.Read(_options.ClientDir)?.Version, manifest);

    /// <summary>
    /// Brings the client to the manifest version, by a full client download or a chain of patches.
    /// </summary>
    public async Task RunAsync(
        Manifest manifest, UpdatePlan plan,
        IProgress<UpdateStatus>? progress = null, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(manifest);
        ArgumentNullException.ThrowIfNull(plan);

        Directory.CreateDirectory(_options.DownloadDir);

        if (plan.Kind == UpdateKind.FullClient)
        {
            // No patch chain to this version: download the whole client.
            var zip = Path.Combine(_options.DownloadDir, $"client-{manifest.Full.Version}.zip");
            var clock = Stopwatch.StartNew();
            _log?.Write($"Full client {manifest.Full.Version}: downloading {Mb(manifest.Full.Size)}");
            await _downloader.DownloadAsync(manifest.Full.Urls, manifest.Full.Size, manifest.Full.Sha256, zip,
                Report(progress, UpdateStep.Downloading, 1, 1), ct).ConfigureAwait(false);
            _log?.Write($"Full client downloaded and checked in {Took(clock)} ({Speed(manifest.Full.Size, clock)})");
            progress?.Report(new UpdateStatus(UpdateStep.Installing, 1, 1, 0, 100));
            IProgress<int>? unpack = progress == null
                ? null
                : new Progress<int>(p => progress.Report(new UpdateStatus(UpdateStep.Installing, 1, 1, p, 100)));
            clock.Restart();
            await ClientInstall.InstallFullAsync(zip, _options.ClientDir, manifest.Full.Version,
                _options.Channel, unpack, ct).ConfigureAwait(false);
            _log?.Write("Full client unpacked into " + _options.ClientDir + " in " + Took(clock));
            File.Delete(zip);

            // If there is still a chain of patches to the newest version, follow it.
            var after = UpdatePlanner.Plan(manifest.Full.Version, manifest);
            if (after.Kind == UpdateKind.FullClient)
                throw new ManifestException("The update list has no patches from the full client to the latest version.");
            // The nested call takes the patch branch, which reads the client just installed.
            if (after.Kind == UpdateKind.Patches)
                await RunAsync(manifest, after, progress, ct).ConfigureAwait(false);
        }
        else if (plan.Kind == UpdateKind.Patches)
        {
            // Read once; each RecordPatchAsync returns the record the next patch builds on.
            var installed = ClientInstall.Read(_options.ClientDir)
                ?? throw new InvalidOperationException("No installed client to patch.");

            for (var i = 0; i < plan.Patches.Count; i++)
            {
                var patch = plan.Patches[i];
                var zip = Path.Combine(_options.DownloadDir, $"patch-{patch.To}.zip");
                var clock = Stopwatch.StartNew();

                await _downloader.DownloadAsync([patch.Url], patch.Size, patch.Sha256, zip,
                    Report(progress, UpdateStep.Downloading, i + 1, plan.Patches.Count), ct).ConfigureAwait(false);
                var downloaded = Took(clock);

                // Patching has no byte count, so both figures are 0.
                progress?.Report(new UpdateStatus(UpdateStep.Patching, i + 1, plan.Patches.Count, 0, 0));
                clock.Restart();
                // The patch is recorded only after it applied, so a failure leaves the record at
                // the previous version.
                var changed = PatchApplier.Apply(_options.ClientDir, zip, patch.From, patch.To);
                installed = await ClientInstall.RecordPatchAsync(_options.ClientDir, installed, patch.To, changed, ct)
                    .ConfigureAwait(false);

                _log?.Write($"Patch {patch.From} → {patch.To}: {Mb(patch.Size)} downloaded in {downloaded}, "
                    + $"{changed.Count} files changed in {Took(clock)}");
                File.Delete(zip);
            }
        }

        progress?.Report(new UpdateStatus(UpdateStep.Done, 0, 0, 0, 0));
    }

    /// <summary>
    /// Cleans up the client folder, points the gateway at the manifest's server when one is given,
    /// and returns the client's locale.
    /// </summary>
    public byte PrepareToPlay(Manifest manifest)
    {
        ArgumentNullException.ThrowIfNull(manifest);
        ClientInstall.CleanUp(_options.ClientDir);
        // Opened for writing with FileShare.None, so this throws while another process holds
        // Media.pk2 open.
        using var archive = Pk2Archive.Open(Path.Combine(_options.ClientDir, "Media.pk2"), "169841", allowWrite: true);
        // Without a host and a positive port the archive is only read.
        if (!string.IsNullOrEmpty(manifest.Gateway.Host) && manifest.Gateway.Port > 0)
            GatewayFiles.Point(archive, manifest.Gateway.Host, manifest.Gateway.Port);
        return GatewayFiles.Read(archive).Locale;
    }

    /// <summary>
    /// 1,048,576 is 1024 × 1024; e.g. 3,145,728 bytes gives "3.0 MB".
    /// </summary>
    private static string Mb(long bytes) => FormattableString.Invariant($"{bytes / 1_048_576.0:0.0} MB");
    private static string Took(Stopwatch clock) => FormattableString.Invariant($"{clock.Elapsed.TotalSeconds:0.0} s");

    private static string Speed(long bytes, Stopwatch clock)
        => FormattableString.Invariant($"{bytes / 1_048_576.0 / Math.Max(clock.Elapsed.TotalSeconds, 0.001):0.0} MB/s");

    /// <summary>
    /// No listener means no adapter, so the downloader skips its reports.
    /// </summary>
    private static Progress<DownloadProgress>? Report(
        IProgress<UpdateStatus>? progress, UpdateStep step, int current, int count)
        => progress is null
            ? null
            : new Progress<DownloadProgress>(p => progress.Report(new UpdateStatus(step, current, count, p.Received, p.Total)));
}

public enum FullReason
{
    None = 0,
    NotInstalled = 1,
    TooOld = 2,
    NewerThanServer = 3,
    NoPatchPath = 4,
    PatchesBiggerThanFull = 5,
}

public enum StartHint
{
    General = 0,
    DepOrAntivirus = 1,
    MissingFile = 2,
}

public enum UpdateKind
{
    UpToDate = 0,
    Patches = 1,
    FullClient = 2,
}

public enum UpdateStep
{
    CheckingManifest = 0,
    Downloading = 1,
    Installing = 2,
    Patching = 3,
    Verifying = 4,
    Done = 5,
}
