using System.Collections.Concurrent;

namespace DalleVan.Web;

/// <summary>
/// In-memory guard against password guessing, per key (a username, "device-admin" or "custom-command")
/// and client address: 5 wrong passwords in a row lock for 10 minutes; a success clears the count.
/// The state is lost when the process restarts.
/// </summary>
public static class LoginThrottle
{
    const int MaxFails = 5;
    static readonly TimeSpan LockFor = TimeSpan.FromMinutes(10);
    static readonly ConcurrentDictionary<string, (int Fails, DateTime LockedUntil)> Attempts = new(StringComparer.OrdinalIgnoreCase);

    static string Key(string key, HttpContext ctx) => $"{key.Trim()}|{ctx.Connection.RemoteIpAddress}";

    /// <summary>Minutes left on the lock, rounded up; 0 when not locked.</summary>
    public static int LockedMinutes(string key, HttpContext ctx) =>
        Attempts.TryGetValue(Key(key, ctx), out var a) && a.LockedUntil > DateTime.Now
            ? (int)Math.Ceiling((a.LockedUntil - DateTime.Now).TotalMinutes) : 0;

    /// <summary>Counts a wrong password; the fifth in a row sets the lock. After a lock has run out the count restarts.</summary>
    public static void Failed(string key, HttpContext ctx) => Attempts.AddOrUpdate(Key(key, ctx), (1, DateTime.MinValue), (_, a) =>
    {
        var f = a.Fails >= MaxFails && a.LockedUntil <= DateTime.Now ? 0 : a.Fails;
        return (f + 1, f + 1 >= MaxFails ? DateTime.Now.Add(LockFor) : DateTime.MinValue);
    });

    public static void Succeeded(string key, HttpContext ctx) => Attempts.TryRemove(Key(key, ctx), out _);
}
