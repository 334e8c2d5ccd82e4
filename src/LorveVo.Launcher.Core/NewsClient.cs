using System.Net.Http.Json;
using System.Text.Json;

namespace LorveVo.Launcher.Core;

/// <summary>One news post.</summary>
public sealed record NewsPost(
    string Slug, string Category, string Title, string Summary,
    DateTimeOffset PublishedAt, string Url);

internal sealed record NewsResponse(string Locale, IReadOnlyList<NewsPost> Posts);

public static class NewsClient
{
    /// <summary>
    /// The latest news posts. A network or JSON failure is an empty result, not an error —
    /// the launcher still opens. A cancellation asked for by the caller still throws.
    /// </summary>
    public static async Task<IReadOnlyList<NewsPost>> LatestAsync(
        HttpClient http, string newsUrl, string locale, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(http);
        try {
            var response = await http.GetFromJsonAsync<NewsResponse>(
                newsUrl + "?locale=" + Uri.EscapeDataString(locale) + "&limit=8",
                ManifestVerifier.Json, ct).ConfigureAwait(false);
            // A body of JSON null, or one with no posts array, also gives an empty list.
            return response?.Posts ?? Array.Empty<NewsPost>();
        } catch (Exception ex) when ((ex is HttpRequestException or JsonException
                                      or TaskCanceledException) && !ct.IsCancellationRequested) {
            // A TaskCanceledException while ct is not cancelled is the HttpClient timeout, so it
            // counts as a network failure. The caller's own cancellation fails the filter and
            // still throws.
            return Array.Empty<NewsPost>();
        }
    }
}
