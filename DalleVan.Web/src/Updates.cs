using System.Diagnostics;
using System.Net;
using System.Net.Http.Headers;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.Json;
using DalleVan.Core;

namespace DalleVan.Web;

/// <summary>
/// Checks GitHub for a newer release and, when asked from this page, starts the same updater
/// the desktop "Update dalleVan" shortcut uses (data backup → download → rollback-safe install).
/// </summary>
public static class Updates
{
    /// <summary>The release feed, under the cloud base URL (the DALLEVAN_CLOUD setting).</summary>
    private static string Feed => AppInfo.Website + "/releases/latest/download/latest.json";
    private const string TaskName = "dalleVan Updater";
    private static readonly HttpClient Http = new(new SocketsHttpHandler
    {
        // Happy-eyeballs: if the device has a broken IPv6 route (VPN / mobile hotspot), IPv6 times out
        // before IPv4 ever gets tried. Race the two instead of trying them one after the other.
        ConnectCallback = FastConnect,
        ConnectTimeout = TimeSpan.FromSeconds(15),
    })
    { Timeout = TimeSpan.FromSeconds(60) };
    public static readonly TimeSpan CheckEvery = TimeSpan.FromMinutes(15);
    private static readonly SemaphoreSlim Gate = new(1, 1);
    private static Info? _last;
    /// <summary>
    /// MinValue makes the first call always fetch.
    /// </summary>
    private static DateTime _lastAt = DateTime.MinValue;
    /// <summary>
    /// MinValue means no launch has been requested since the process started.
    /// </summary>
    private static DateTime _startedAt = DateTime.MinValue;

    /// <summary>
    /// Connects over whichever address family actually answers first, trying IPv4 and the IPv6
    /// fallbacks side by side. Windows keeps IPv6 available on LANs with no default route, so a plain
    /// <c>Socket.ConnectAsync(host:port)</c> can spend ~10 s blackholing IPv6 before IPv4 is tried —
    /// that is what shows up as "Timeout while connecting to the relay" behind a VPN.
    /// </summary>
    private static async ValueTask<Stream> FastConnect(SocketsHttpConnectionContext ctx, CancellationToken ct)
    {
        // OrderBy is stable, so IPv4 addresses keep their DNS order and all IPv6 addresses follow
        // them.
        var addresses = (await Dns.GetHostAddressesAsync(ctx.DnsEndPoint.Host, ct))
            .OrderBy(a => a.AddressFamily == AddressFamily.InterNetworkV6 ? 1 : 0).ToList();
        if (addresses.Count == 0) throw new SocketException((int)SocketError.HostNotFound);

        using var stop = CancellationTokenSource.CreateLinkedTokenSource(ct);
        var pending = addresses
            .Select((a, i) => Attempt(a, ctx.DnsEndPoint.Port, i * 300, stop.Token)).ToList();
        Exception? last = null;
        while (pending.Count > 0)
        {
            var done = await Task.WhenAny(pending);
            pending.Remove(done);
            if (done.IsCompletedSuccessfully)
            {
                stop.Cancel();                                 // cancels the losers' in-flight connects
                // A loser can still finish connecting after the cancel. Its socket is closed once
                // it completes.
                foreach (var loser in pending)                 // don't leak sockets the winner beat
                    loser.ContinueWith(t => { if (t.IsCompletedSuccessfully) t.Result.Dispose(); },
                        TaskScheduler.Default);
                // The stream owns the socket, so HttpClient closing the connection also closes the
                // socket.
                return new NetworkStream(done.Result, ownsSocket: true);
            }
            // A cancelled or timed-out attempt has no Exception, so the previous real error is
            // kept.
            last = done.Exception?.GetBaseException() ?? last;
        }
        // Reached only when every attempt failed. If all of them were cancelled or hit the 8 s
        // limit, this reports TimedOut.
        throw last ?? new SocketException((int)SocketError.TimedOut);
    }

    private static async Task<Socket> Attempt(IPAddress a, int port, int delayMs, CancellationToken ct)
    {
        // IPv4 gets a head start; fall back to IPv6 shortly after if it stays silent.
        if (delayMs > 0) await Task.Delay(delayMs, ct);
        var s = new Socket(a.AddressFamily, SocketType.Stream, ProtocolType.Tcp) { NoDelay = true };
        try
        {
            using var t = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // Per-attempt limit, shorter than the 15 s ConnectTimeout that bounds the whole
            // callback.
            t.CancelAfter(TimeSpan.FromSeconds(8));            // a blackholed family must not stall the winner
            await s.ConnectAsync(a, port, t.Token);
            return s;
        }
        catch { s.Dispose(); throw; }
    }

    /// <summary>
    /// Three parts, e.g. "1.4.2". A feed version of "1.4" compares lower than "1.4.0", so it never
    /// counts as newer.
    /// </summary>
    public static string Current =>
        typeof(Updates).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";

    private static string UpdatesDir => Path.Combine(AppPaths.DataDir, "updates");

    public static async Task<Info> GetAsync(bool force = false)
    {
        // Cached answers still get the live Updating and LastFailure values, so progress shows
        // between checks.
        if (!force && _last != null && DateTime.UtcNow - _lastAt < CheckEvery)
            return _last with { Updating = Updating, LastFailure = LastFailure() };

        await Gate.WaitAsync();
        try
        {
            string? latest = null, notes = null, date = null, error = null;
            try
            {
                // The 60 s client timeout surfaces here as TaskCanceledException and is handled as
                // an unreachable server.
                using var doc = JsonDocument.Parse(await Http.GetStringAsync(Feed));
                var root = doc.RootElement;
                latest = root.TryGetProperty("version", out var v) ? v.GetString() : null;
                notes = root.TryGetProperty("notes", out var n) ? n.GetString() : null;
                date = root.TryGetProperty("date", out var d) ? d.GetString() : null;
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException)
            {
                error = "Could not reach the update server — check the internet connection.";
                AppLog.Info("Update check failed: " + ex.Message);
            }

            // A missing or unparseable feed version means no update is offered.
            var available = latest != null && Version.TryParse(latest, out var lv) &&
                            Version.TryParse(Current, out var cv) && lv > cv;
            _last = new Info(Current, latest, notes, date, available, DateTime.Now.ToString("yyyy-MM-dd HH:mm"), error, LastFailure(), Updating);
            // A failed check waits 2 min (one hiccuped request shouldn't block recovery for a quarter
            // hour); a good check honours the full 15-minute cache.
            _lastAt = error == null ? DateTime.UtcNow : DateTime.UtcNow - CheckEvery + TimeSpan.FromMinutes(2);
            return _last;
        }
        finally { Gate.Release(); }
    }

    /// <summary>
    /// The 3-minute window covers the gap before the updater writes its first status file.
    /// </summary>
    private static bool Updating =>
        DateTime.UtcNow - _startedAt < TimeSpan.FromMinutes(3) || GetProgress() is { State: "downloading" or "installing" };

    public static Progress? GetProgress()
    {
        try
        {
            var file = Path.Combine(UpdatesDir, "status.json");
            if (!File.Exists(file)) return null;
            var age = DateTime.UtcNow - File.GetLastWriteTimeUtc(file);
            // A leading byte-order mark is stripped so a file written with a UTF-8 BOM still
            // parses.
            using var doc = JsonDocument.Parse(File.ReadAllText(file).TrimStart('\uFEFF'));
            var root = doc.RootElement;
            // Missing or wrongly typed fields become "" or 0 instead of failing the whole read. A
            // fractional number still throws in GetInt64 and ends in the catch below.
            string S(string k) => root.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";
            long L(string k) => root.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetInt64() : 0;
            var p = new Progress(S("state"), S("version"), L("done"), L("total"), L("bytesPerSec"), S("message"), S("at"));
            // Downloads report every few seconds, so a stale "downloading" means the updater died;
            // installs can sit quiet while Windows runs the installers, so give them longer.
            return p.State switch
            {
                "downloading" when age < TimeSpan.FromMinutes(2) => p,
                "installing" when age < TimeSpan.FromMinutes(15) => p,
                "failed" or "done" when age < TimeSpan.FromHours(1) => p,
                _ => null,
            };
        }
        catch { return null; }
    }

    private static string? LastFailure()
    {
        try
        {
            // Only the newest failure file by write time is considered.
            var f = Directory.Exists(UpdatesDir)
                ? new DirectoryInfo(UpdatesDir).GetFiles("failed-*.txt").OrderByDescending(x => x.LastWriteTimeUtc).FirstOrDefault()
                : null;
            if (f == null) return null;
            // "failed-1.4.0.txt" gives "1.4.0".
            var v = f.Name["failed-".Length..^".txt".Length];
            return Version.TryParse(v, out var fv) && Version.TryParse(Current, out var cv) && fv > cv
                ? $"Version {v} could not be installed and was rolled back ({f.LastWriteTime:yyyy-MM-dd HH:mm})."
                : null;                                        // already updated past it
        }
        catch { return null; }
    }

    /// <summary>Start the updater. The browser disconnects as the server gets replaced.</summary>
    public static async Task<string> InstallAsync()
    {
        // Forced, so the decision uses a fresh feed result rather than a cached one.
        var info = await GetAsync(force: true);
        if (!info.Available)
            throw new ApiException(info.Error ?? $"dalleVan {info.Current} is already the latest version.", 400);
        // Stops a second launch while the 3-minute window or an active status file says one is
        // running.
        if (Updating) return "The update is already running.";

        // Prefer the scheduled task the installer registered — the same thing the desktop shortcut
        // triggers. Without it, fall back to launching update.ps1 directly.
        if (Run("schtasks.exe", $"/Run /TN \"{TaskName}\"", out var schtasks))
        {
            _startedAt = DateTime.UtcNow;
            AppLog.Info("Update to " + info.Latest + " started from the web page (scheduled task)");
            return $"Downloading and installing version {info.Latest}. The data is backed up first; the server restarts once the download is done.";
        }

        var script = Path.Combine(AppContext.BaseDirectory, "update.ps1");
        // The schtasks output is appended to explain why the scheduled-task route did not work.
        if (!File.Exists(script))
            throw new ApiException("The updater is not installed on this PC — reinstall dalleVan once with the latest setup. " + schtasks, 400);

        try
        {
            Process.Start(new ProcessStartInfo("powershell.exe",
                $"-NoProfile -ExecutionPolicy Bypass -WindowStyle Hidden -File \"{script}\"")
            { UseShellExecute = false, CreateNoWindow = true });
            // Set only after a successful launch, so a failed start does not block a retry.
            _startedAt = DateTime.UtcNow;
            AppLog.Info("Update to " + info.Latest + " started from the web page (update.ps1)");
            return $"Downloading and installing version {info.Latest}. The data is backed up first; the server restarts once the download is done.";
        }
        catch (Exception ex)
        {
            throw new ApiException("The updater could not be started: " + ex.Message, 400);
        }
    }

    private static bool Run(string file, string args, out string output)
    {
        try
        {
            var psi = new ProcessStartInfo(file, args) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true };
            using var p = Process.Start(psi)!;
            output = (p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd()).Trim();
            // If schtasks is still running after 15 s, reading ExitCode throws, and the catch
            // returns false.
            p.WaitForExit(15000);
            // Exit code 0 means only that the task was started, not that the update succeeded.
            return p.ExitCode == 0;
        }
        catch (Exception ex)
        {
            output = ex.Message;
            return false;
        }
    }

    public sealed record Info(string Current, string? Latest, string? Notes, string? Date, bool Available, string CheckedAt, string? Error, string? LastFailure, bool Updating);

    /// <summary>What update.ps1 is reporting right now. State is downloading | installing | failed | done.</summary>
    public sealed record Progress(string State, string Version, long Done, long Total, long BytesPerSec, string Message, string At);
}

/// <summary>Checks for updates in the background so the nag page is waiting by the time an office uses it.</summary>
public sealed class UpdateCheckService : Microsoft.Extensions.Hosting.BackgroundService
{
    protected override async Task ExecuteAsync(CancellationToken stop)
    {
        // Let the listener bind first so the service starts promptly.
        try { await Task.Delay(TimeSpan.FromMinutes(1), stop); } catch (OperationCanceledException) { return; }
        while (!stop.IsCancellationRequested)
        {
            // Forced, so this refresh ignores the cache. An exception is logged and the loop keeps
            // running.
            try { await Updates.GetAsync(force: true); }
            catch (Exception ex) { AppLog.Error("Update check failed", ex); }
            try { await Task.Delay(Updates.CheckEvery, stop); } catch (OperationCanceledException) { break; }
        }
    }
}
