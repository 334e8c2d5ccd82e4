namespace LorveVo.Launcher.Core;

using System.Net;
using System.Security.Cryptography;

/// <summary>Gets a file from the first link that answers, and makes sure it's whole.</summary>
/// <remarks>
///     The parts are partial until their last byte is written - a crash, a dead link, or a quit
///     leaves something to continue from. A file goes into its place only after it's been measured
///     and its hash matched. And a hash mismatch is thrown away, at the risk of sending it again in
///     full: holding on to bits that no longer add up is how a station comes up with nothing.
/// </remarks>
public sealed class Downloader
{
    /// <remarks>~48 chunks for a 3 MB patch - enough</remarks>
    private const int BufferSize = 65536;

    /// <remarks>At most ~10 reports per second when the connection is fast - enough</remarks>
    private const long ReportEveryMs = 100;

    public Downloader(HttpClient http)
    {
        this._http = http;
    }

    private HttpClient _http;

    /// <summary>Downloads to <paramref name="target" />, trying the links in turn.</summary>
    /// <param name="size">
    ///     The expected size; <c>0</c> takes whatever is there, up to the hash's word.
    /// </param>
    /// <exception cref="ArgumentNullException">
    ///     <paramref name="urls" /> is <c>null</c>, or <paramref name="sha256" /> is so.
    /// </exception>
    /// <exception cref="HttpRequestException">The connection or the server, on every link.</exception>
    /// <exception cref="InvalidDataException">The size or the hash doesn't match, on every link.</exception>
    public async Task DownloadAsync(IReadOnlyList<string> urls, long size, string sha256, string target, IProgress<DownloadProgress>? progress = null, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(urls);
        ArgumentException.ThrowIfNullOrEmpty(sha256);
        if (urls.Count == 0)
            throw new ArgumentException("At least one link is needed.", nameof(urls));

        // The part sits beside the target, so this folder must exist before either is opened, and
        // the final move stays within one folder.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(target))!);
        var part = target + ".part";
        Exception? lastFailure = null;

        foreach (var url in urls)
        {
            try
            {
                var actual = await FetchAsync(url, size, part, progress, cancellationToken).ConfigureAwait(false);
                Check(part, size, actual, sha256);

                File.Move(part, target, overwrite: true);
                return;
            }
            catch (Exception ex) when (ex is HttpRequestException or IOException or DownloadCheckException || (ex is TaskCanceledException && !cancellationToken.IsCancellationRequested))
            {
                // Only this link's failures get here. A TaskCanceledException while the caller's
                // token isn't cancelled is the HttpClient timeout, so the next link is tried; the
                // caller's own cancellation leaves the loop. A network or disk failure keeps the
                // part for the next link to continue from.
                lastFailure = ex;
                // what was downloaded is no good - at the risk of getting it again
                if (ex is DownloadCheckException)
                    File.Delete(part);
            }
        }

        // Never null here: urls holds at least one link, and every pass either returns or sets it.
        throw lastFailure!;
    }

    /// <returns>The hash of what's in the file.</returns>
    private async Task<string> FetchAsync(string url, long size, string part, IProgress<DownloadProgress>? progress, CancellationToken ct)
    {
        // A size of 0 gives no length to compare, so then even a long part still goes to the
        // server.
        var have = File.Exists(part) ? new FileInfo(part).Length : 0L;

        // a part that's complete is not asked for at all - the link costs nothing
        if (size > 0 && have >= size)
            return await HashFileAsync(part, ct).ConfigureAwait(false);

        using var request = new HttpRequestMessage(HttpMethod.Get, url);

        // the part's last byte is exact, so the rest may be asked for - the server still answers
        // 206 only when it took the range; otherwise the file is given again, in full, and that
        // answer replaces the part.
        if (have > 0)
            request.Headers.Range = new(have, null);

        // Headers only, so the body is streamed to disk in chunks instead of held in memory.
        using var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);

        // the part has grown past what the server holds - downloaded from scratch
        if (response.StatusCode == HttpStatusCode.RequestedRangeNotSatisfiable)
        {
            File.Delete(part);
            // The retry starts with no part and so sends no Range header.
            return await FetchAsync(url, size, part, progress, ct).ConfigureAwait(false);
        }

        response.EnsureSuccessStatusCode();

        var append = have > 0 && response.StatusCode == HttpStatusCode.PartialContent;
        // A 200 to a range request is the whole file: counting restarts at 0, and FileMode.Create
        // below empties the part.
        if (!append)
            have = 0;
        // E.g. 1,000,000 bytes held and a Content-Length of 2,000,000 for the rest give a total of
        // 3,000,000.
        var total = size > 0 ? size : have + (response.Content.Headers.ContentLength ?? 0);

        // the hash first takes in what the part already holds, then it follows the bytes coming down
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);

        var buffer = new byte[BufferSize];

        if (append)
        {
            // Scoped to this block, so the reader is closed before the part is opened for writing
            // with FileShare.None.
            await using var earlier = new FileStream(part, FileMode.Open, FileAccess.Read, FileShare.Read, BufferSize, useAsync: true);

            int read;
            while ((read = await earlier.ReadAsync(buffer, ct).ConfigureAwait(false)) > 0)
                hash.AppendData(buffer, 0, read);
        }

        await using var file = new FileStream(part, append ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.None, BufferSize, useAsync: true);
        await using var body = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);

        // one interval back, so that the first chunk is reported at once
        var lastReport = Environment.TickCount64 - ReportEveryMs;
        int added;
        while ((added = await body.ReadAsync(buffer, ct).ConfigureAwait(false)) > 0)
        {
            await file.WriteAsync(buffer.AsMemory(0, added), ct).ConfigureAwait(false);
            hash.AppendData(buffer, 0, added);
            have += added;

            var now = Environment.TickCount64;
            if (progress is not null && now - lastReport >= ReportEveryMs)
            {
                lastReport = now;
                progress.Report(new(have, total));
            }
        }

        // Always once at the end, since the last chunk may have come inside the interval.
        progress?.Report(new(have, total));
        return Convert.ToHexString(hash.GetHashAndReset()).ToLowerInvariant();
    }

    private static void Check(string path, long size, string hash, string sha256)
    {
        if (size > 0 && new FileInfo(path).Length != size)
            throw new DownloadCheckException($"Size is {new FileInfo(path).Length}, expected {size}.");

        if (!String.Equals(hash, sha256, StringComparison.OrdinalIgnoreCase))
            throw new DownloadCheckException("SHA-256 doesn't match the manifest.");
    }

    /// <returns>The file's hash.</returns>
    public static async Task<string> HashFileAsync(string path, CancellationToken ct = default)
    {
        await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, BufferSize, useAsync: true);
        var bytes = await SHA256.HashDataAsync(stream, ct).ConfigureAwait(false);
        return Convert.ToHexString(bytes).ToLowerInvariant();
    }
}
