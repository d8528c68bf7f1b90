using DalleVan.Core;
using DalleVan.Comms;
using System.Text.Json;

namespace DalleVan.Web;

/// <summary>Holds the last good list in memory and on disk, so a failed fetch can't
/// leave the page empty and a restart can't either.</summary>
public static class Broadcasts
{
    private static readonly HttpClient Http = new(HttpHandlers.Create()) { Timeout = TimeSpan.FromSeconds(20) };

    private static string? _json;            // last good list, for /api/broadcasts and the GUI
    private static readonly object Gate = new();
    private static DateTime _lastTry = DateTime.MinValue;

    private static string CacheFile => Path.Combine(AppPaths.DataDir, "broadcasts.json");

    /// <summary>Return the last good list at once — never wait on the wall — and,
    /// when the cache is more than ten minutes old, fetch a fresh one behind it.</summary>
    public static string Get()
    {
        // The first call loads the disk copy, or "[]" when there is none, so Get never returns
        // null.
        lock (Gate) _json ??= ReadCache() ?? "[]";

        // A failed fetch also stamps _lastTry, so an unreachable source is retried at most every
        // ten minutes.
        if (DateTime.UtcNow - _lastTry > TimeSpan.FromMinutes(10))
            _ = Task.Run(RefreshAsync);

        // This returns the list held before any refresh started here; a fresh list shows on a
        // later call.
        return _json;
    }

    private static string? ReadCache()
    {
        try { return File.Exists(CacheFile) ? File.ReadAllText(CacheFile) : null; }
        catch { return null; }
    }

    /// <summary>Replace the last good list with the owner's current one, if it can be
    /// fetched AND proves it's a real broadcast list — otherwise keep what we have.</summary>
    public static async Task RefreshAsync()
    {
        var url = Endpoints.For(AppInfo.Website).Broadcasts;
        try
        {
            var json = await Http.GetStringAsync(url);
            using var doc = JsonDocument.Parse(json); // raises on a non-JSON reply, so the catch keeps the old list
            if (doc.RootElement.ValueKind != JsonValueKind.Array) throw new InvalidOperationException("not a list");

            lock (Gate) { _json = json; _lastTry = DateTime.UtcNow; }
            // Memory is updated first, so a failed write leaves the new list served and the old
            // one on disk.
            await File.WriteAllTextAsync(CacheFile, json);
        }
        catch { _lastTry = DateTime.UtcNow; } // offline / unreachable / wrong shape: the last cache stands
    }
}
