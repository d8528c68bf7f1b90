using DalleVan.Comms;
using DalleVan.Core;
using DalleVan.Services;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Text.Json;

namespace DalleVan.Web;

/// <summary>
/// The login-screen ad rotation. The current set is cached as a JSON file under the data
/// dir and served to the login screen before any session exists.
/// </summary>
public static partial class LoginAds
{
    private static readonly HttpClient Http = new(HttpHandlers.Create()) { Timeout = TimeSpan.FromSeconds(30) };
    private static readonly object Gate = new();
    private static DateTime _loadedAt = DateTime.MinValue;
    private static DateTime _lastTry = DateTime.MinValue;

    // Decoded, squared images, keyed by the data-URL string they came from.
    private static readonly ConditionalWeakTable<string, Img> Squared = new();

    public sealed record AdSet(List<string> Images, bool Autoplay, int Interval);

    private sealed record Img(byte[] Bytes, string Type);

    private static string CacheFile => Path.Combine(DalleVan.Core.AppPaths.DataDir, "login-ads.json");

    /// <summary>Current set, read from the disk cache on first use.</summary>
    public static AdSet Get()
    {
        // The lock only guards the first load. A missing or unreadable cache gives an empty set,
        // autoplay off, 5-second interval.
        lock (Gate) _mem ??= ReadCache() ?? new AdSet([], false, 5);
        // Background refresh, tried at most every 5 minutes once the set is 6 hours old.
        if (DateTime.UtcNow - _lastTry > TimeSpan.FromMinutes(5) &&
            (_loadedAt == DateTime.MinValue || DateTime.UtcNow - _loadedAt > TimeSpan.FromHours(6)))
            _ = Task.Run(RefreshAsync);
        // The refresh is fire-and-forget, so this caller still gets the set held before it ran.
        return _mem!;
    }

    private static AdSet? _mem;

    /// <summary>Fetches the current set from the cloud and swaps it in, then writes the disk cache. Any
    /// failure (offline, timeout, bad JSON, disk) keeps the last good set.</summary>
    public static async Task RefreshAsync()
    {
        // Set first, so Gets during the fetch don't start another refresh.
        _lastTry = DateTime.UtcNow;
        try
        {
            var json = await Http.GetStringAsync(Endpoints.For(AppInfo.Website).LoginAds);
            var set = Parse(json);
            lock (Gate) { _mem = set; _loadedAt = DateTime.UtcNow; }
            await File.WriteAllTextAsync(CacheFile, json);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException or IOException or UnauthorizedAccessException)
        {
            AppLog.Info("Login ads not refreshed: " + ex.Message);
        }
    }

    private static AdSet? ReadCache()
    {
        // Any read or parse error yields null, so a corrupt cache falls back to the default
        // instead of failing the login screen.
        try { return File.Exists(CacheFile) ? Parse(File.ReadAllText(CacheFile)) : null; }
        catch { return null; }
    }

    private static AdSet Parse(string json)
    {
        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;
        var images = new List<string>();
        // Non-string and empty entries are dropped, so Image indexes the filtered list.
        if (root.TryGetProperty("adImages", out var a) && a.ValueKind == JsonValueKind.Array)
            foreach (var el in a.EnumerateArray()) if (el.ValueKind == JsonValueKind.String) { var s = el.GetString(); if (!string.IsNullOrEmpty(s)) images.Add(s); }
        // Only a JSON true turns autoplay on; the string "true" counts as off.
        var autoplay = root.TryGetProperty("adSlideAutoplay", out var ap) && ap.ValueKind == JsonValueKind.True;
        // Out-of-range values are clamped, e.g. 1 becomes 2 and 45 becomes 30. A missing or
        // non-integer value gives 5.
        var interval = root.TryGetProperty("adSlideInterval", out var iv) && iv.ValueKind == JsonValueKind.Number && iv.TryGetInt32(out var i) ? Math.Clamp(i, 2, 30) : 5;
        return new AdSet(images, autoplay, interval);
    }

    /// <summary>One ad image for the login screen: URLs are redirected to, data URLs are
    /// decoded, squared and kept for as long as their string lives.</summary>
    public static IResult Image(int i)
    {
        var set = Get();
        if (i < 0 || i >= set.Images.Count) return Results.NotFound();
        var u = set.Images[i];

        // Operators may set a URL; browsers fetch it directly then.
        if (u.StartsWith("http://") || u.StartsWith("https://")) return Results.Redirect(u, permanent: false);
        var comma = u.IndexOf(',');
        if (!u.StartsWith("data:") || comma < 0) return Results.NotFound();
        // The table keys on string identity, not equality. A null result is stored too, so an
        // undecodable image isn't decoded again while its string lives.
        var sq = Squared.GetValue(u, Square);
        if (sq is not null) return Results.Bytes(sq.Bytes, sq.Type);

        return Results.NotFound();
    }

    private static Img? Square(string s)
    {
        var comma = s.IndexOf(',');
        // The slice skips the five-character "data:" prefix, so "data:image/jpeg;base64,…" gives
        // "image/jpeg".
        var type = s[5..comma].Split(';')[0];
        // A header like "data:;base64," carries no type, so PNG is assumed.
        if (string.IsNullOrEmpty(type)) type = "image/png";
        byte[] raw;
        // Invalid base64 yields null, which Image turns into 404.
        try { raw = Convert.FromBase64String(s[(comma + 1)..]); } catch (FormatException) { return null; }
        var squared = Branding.SquareOrSame(raw, type);
        return squared.HasValue ? new Img(squared.Value.Item1, squared.Value.Item2) : null;
    }
}
