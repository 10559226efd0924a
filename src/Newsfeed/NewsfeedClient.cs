using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using Serilog;

namespace ControllerHelper.Newsfeed;

/// <summary>
/// Fetches the latest newsfeed item from a JSON URL, caching the response to disk so a stale
/// copy is shown when the network is unreachable.
///
/// Cache lives at %LocalAppData%\ControllerHelper\cache\news.json. Failure to fetch returns
/// whatever is in the cache (or null when there has never been a successful fetch).
///
/// HTTP timeout is short (2 s).
/// </summary>
public sealed class NewsfeedClient
{
    public static string CacheDirectory { get; } =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                     "ControllerHelper", "cache");
    public static string CacheFile { get; } = Path.Combine(CacheDirectory, "news.json");

    private static readonly TimeSpan FetchTimeout = TimeSpan.FromSeconds(2);

    /// <summary>Default remote news URL.</summary>
    public const string DefaultUrl = "https://news.example/api/controllerhelper/news.json";

    private readonly string _url;
    private readonly HttpClient _http;

    public NewsfeedClient(string? url = null, HttpClient? httpClient = null)
    {
        _url = url ?? DefaultUrl;
        // An injected HttpClient keeps its own timeout; the linked token below still enforces the
        // 2 s limit.
        _http = httpClient ?? new HttpClient { Timeout = FetchTimeout };
    }

    /// <summary>
    /// Returns the most recent item. Tries the network first; on any failure reads the disk
    /// cache. Returns null when neither is available.
    /// </summary>
    public async Task<NewsfeedItem?> FetchAsync(CancellationToken ct = default)
    {
        try
        {
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // Covers both the request and reading the body within one 2 s budget.
            cts.CancelAfter(FetchTimeout);
            using var response = await _http.GetAsync(_url, cts.Token);
            response.EnsureSuccessStatusCode();
            var json = await response.Content.ReadAsStringAsync(cts.Token);
            var item = JsonSerializer.Deserialize<NewsfeedItem>(json);
            // A response without a headline is not cached and falls through to the stale cache
            // copy.
            if (item != null && !string.IsNullOrWhiteSpace(item.Headline))
            {
                // The raw JSON text is stored, so the cache is parsed again with the same type on
                // read.
                TryWriteCache(json);
                return item;
            }
        }
        catch (Exception ex)
        {
            // Cancellation by the caller is caught here too and also falls back to the cache.
            Log.Debug(ex, "Newsfeed fetch failed; falling back to cache");
        }
        return TryReadCache();
    }

    private static void TryWriteCache(string json)
    {
        try
        {
            Directory.CreateDirectory(CacheDirectory);
            File.WriteAllText(CacheFile, json);
        }
        catch (Exception ex)
        {
            Log.Debug(ex, "Newsfeed cache write failed");
        }
    }

    private static NewsfeedItem? TryReadCache()
    {
        try
        {
            if (!File.Exists(CacheFile)) return null;
            var json = File.ReadAllText(CacheFile);
            // The cached item is returned without the headline check used on the network path.
            return JsonSerializer.Deserialize<NewsfeedItem>(json);
        }
        catch (Exception ex)
        {
            Log.Debug(ex, "Newsfeed cache read failed");
            return null;
        }
    }
}

/// <summary>
/// Missing JSON fields keep "" for Headline and Url, PublishedAt stays null.
/// </summary>
public sealed class NewsfeedItem
{
    [JsonPropertyName("headline")]
    public string Headline { get; set; } = "";

    [JsonPropertyName("url")]
    public string Url { get; set; } = "";

    [JsonPropertyName("publishedAt")]
    public string? PublishedAt { get; set; }
}
