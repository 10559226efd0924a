using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using Serilog;

namespace ControllerHelper.Updates;

public sealed class VersionCheckClient
{
    /// <summary>Remote manifest URL.</summary>
    public const string DefaultUrl = "https://mivelix.com/api/controllerhelper/version.json";

    /// <summary>Short network timeout for the version check.</summary>
    static readonly TimeSpan FetchTimeout = TimeSpan.FromSeconds(2);

    public static string CacheDirectory { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "ControllerHelper", "cache");

    public static string CacheFile { get; } = Path.Combine(CacheDirectory, "version.json");

    readonly string _url;
    readonly HttpClient _http;

    public VersionCheckClient(string? url = null, HttpClient? httpClient = null)
    {
        _url = url ?? DefaultUrl;
        _http = httpClient ?? new HttpClient { Timeout = FetchTimeout };
    }

    /// <summary>Try to fetch the manifest from the network. On success, write the
    /// result to the local cache and return it. On any failure (network down, DNS
    /// error, 404, etc.), fall back to the cached result if one exists. Returns
    /// null when both network and cache are unavailable.</summary>
    public async Task<VersionInfo?> FetchAsync(CancellationToken ct = default)
    {
        try
        {
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            cts.CancelAfter(FetchTimeout);

            // The linked source cancels on either the caller's token or the two-second limit,
            // whichever comes first.
            using var response = await _http.GetAsync(_url, cts.Token);
            response.EnsureSuccessStatusCode();

            var json = await response.Content.ReadAsStringAsync(cts.Token);
            var info = JsonSerializer.Deserialize<VersionInfo>(json);
            // A manifest with an empty or whitespace version is neither cached nor returned;
            // execution falls through to the cached copy instead.
            if (info is not null && !string.IsNullOrWhiteSpace(info.Version))
            {
                // The raw response text is cached rather than a re-serialised object, so fields
                // VersionInfo does not map are kept in the cache.
                TryWriteCache(json);
                return info;
            }
        }
        catch (Exception ex)
        {
            Log.Debug(ex, "Version check failed; falling back to cache");
        }

        // Reached on any exception and also on a successful response with an unusable body,
        // including a JSON null.
        return TryReadCache();
    }

    static void TryWriteCache(string json)
    {
        try
        {
            Directory.CreateDirectory(CacheDirectory);
            File.WriteAllText(CacheFile, json);
        }
        catch (Exception ex)
        {
            Log.Debug(ex, "Version cache write failed");
        }
    }

    static VersionInfo? TryReadCache()
    {
        try
        {
            if (!File.Exists(CacheFile)) return null;
            // The cached copy's Version is not re-checked, so a cache file written by other means
            // may come back with an empty Version.
            return JsonSerializer.Deserialize<VersionInfo>(File.ReadAllText(CacheFile));
        }
        catch (Exception ex)
        {
            Log.Debug(ex, "Version cache read failed");
            return null;
        }
    }

    /// <summary>Semver comparison: "1.3.0" &gt; "1.2.27" is true. Compares the
    /// dot-separated integer parts one by one. A pre-release suffix (e.g. "-beta") makes the
    /// version older than the same numeric without a suffix.</summary>
    public static bool IsNewer(string remote, string local)
    {
        // Any blank or unparsable version yields false, so malformed input never reports an
        // update.
        if (string.IsNullOrWhiteSpace(remote) || string.IsNullOrWhiteSpace(local)) return false;
        if (!TryParse(remote, out var remoteNums, out var remoteSuffix)) return false;
        if (!TryParse(local, out var localNums, out var localSuffix)) return false;

        // Missing trailing parts count as zero: "1.2" vs "1.2.0" compares equal numerically, and
        // "1.3" vs "1.2.27" is true at the second part.
        var len = Math.Max(remoteNums.Length, localNums.Length);
        for (var i = 0; i < len; i++)
        {
            var a = i < remoteNums.Length ? remoteNums[i] : 0;
            var b = i < localNums.Length  ? localNums[i]  : 0;
            if (a != b) return a > b;
        }

        // Numeric parts identical: a non-empty local suffix counts the local as older.
        if (remoteSuffix == "" && localSuffix != "") return true;
        if (remoteSuffix != "" && localSuffix == "") return false;
        // Two suffixes compare ordinally by character code, so "beta" > "alpha" and "rc.10" <
        // "rc.9".
        return string.CompareOrdinal(remoteSuffix, localSuffix) > 0;
    }

    static bool TryParse(string version, out int[] nums, out string suffix)
    {
        nums = Array.Empty<int>();
        suffix = "";
        // Only the first dash splits: "1.0-rc-2" gives numbers [1,0] and suffix "rc-2".
        var dash = version.IndexOf('-');
        var numericPart = dash < 0 ? version : version[..dash];
        suffix = dash < 0 ? "" : version[(dash + 1)..];
        var parts = numericPart.Split('.');
        var result = new int[parts.Length];
        for (var i = 0; i < parts.Length; i++)
        {
            // int.TryParse accepts a leading sign and surrounding whitespace, so " 2" and "-1"
            // parse as parts; an empty part, as in "1..2", fails.
            if (!int.TryParse(parts[i], out result[i])) return false;
        }
        nums = result;
        return true;
    }
}

public sealed class VersionInfo
{
    [JsonPropertyName("version")]
    public string Version { get; set; } = "";

    [JsonPropertyName("downloadUrl")]
    public string? DownloadUrl { get; set; }

    [JsonPropertyName("releaseNotes")]
    public string? ReleaseNotes { get; set; }
}
