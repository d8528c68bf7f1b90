using DalleVan.Data;
using DalleVan.Core;
using DalleVan.Services;

namespace DalleVan.Web;

public sealed class AutoSyncService : BackgroundService
{
    // how often the devices are probed and, when due, their logs pulled
    private static readonly TimeSpan CheckEvery = TimeSpan.FromSeconds(30);

    /// <summary>When the last automatic pull brought back results.</summary>
    public static DateTime? LastRun { get; private set; }
    /// <summary>Summary of the last automatic pull.</summary>
    public static string LastResult { get; private set; } = "";

    private readonly Dictionary<long, DateTime> _nextSync = new();
    /// <summary>
    /// Kept only in memory, so after a restart every reachable device counts as having just come up
    /// and is pulled at once.
    /// </summary>
    private readonly Dictionary<long, bool> _wasUp = new();

    protected override async Task ExecuteAsync(CancellationToken stop)
    {
        while (!stop.IsCancellationRequested)
        {
            try
            {
                // A failed tick is logged and the loop carries on; the next attempt comes
                // CheckEvery later.
                await TickAsync();
            }
            catch (Exception ex)
            {
                AppLog.Error("Device monitor failed", ex);
            }

            // ContinueWith swallows the cancellation from the delay, so stopping ends the loop
            // through the while check instead of throwing out of ExecuteAsync.
            await Task.Delay(CheckEvery, stop).ContinueWith(_ => { });
        }
    }

    private async Task TickAsync()
    {
        // Without a valid licence nothing is probed, so link states are left as they were.
        if (!LiteLicense.Evaluate(false).IsValid) return;

        AdmsService.MarkStale();

        List<Device> devices = Repo.Devices().Where(d => d.Active && !d.IsAdms).ToList();
        if (devices.Count == 0) return;

        // probe every device at once, so one that is down can't hold up the rest
        var probes = await Task.WhenAll(devices.Select(async d => (d, await DeviceService.ProbeAsync(d))));

        int minutes = AppSettings.Current.AutoSyncMinutes;
        var results = new List<SyncResult>();
        foreach (var (d, up) in probes)
        {
            // Both flags must be read before _wasUp is overwritten below.
            bool cameUp = up && !_wasUp.GetValueOrDefault(d.Id);
            bool wentDown = !up && _wasUp.GetValueOrDefault(d.Id);
            _wasUp[d.Id] = up;
            Repo.SetDeviceLink(d.Id, up);

            if (!up)
            {
                if (wentDown) AppLog.Info($"Device {d.Name} ({d.Ip}) went offline");
            }
            else
            {
                if (cameUp) AppLog.Info($"Device {d.Name} ({d.Ip}) is online");

                // a device that just came back is pulled at once; otherwise on its own interval
                if (cameUp || (minutes > 0
                    && (!_nextSync.TryGetValue(d.Id, out DateTime next) || DateTime.Now >= next)))
                {
                    SyncResult r = await DeviceService.SyncLogsAsync(d, false);
                    results.Add(r);
                    // An interval of zero or less falls back to 5 minutes, and 15 stays 15. The
                    // stored time only matters while AutoSyncMinutes is above zero.
                    _nextSync[d.Id] = DateTime.Now.AddMinutes(
                        Math.Max(1, minutes > 0 ? minutes : 5));
                }
            }
        }

        // processing stays off unless the admin switches it on
        if (results.Any(r => r.Added > 0) && AppSettings.Current.FitnessEnabled)
        {
            try { FitCheckins.ProcessPunches(); }
            catch (Exception ex) { AppLog.Error("Fitness check-in processing failed", ex); }
        }
        // LastRun moves only on ticks that pulled at least one device, not on every probe.
        if (results.Count > 0)
        {
            LastRun = DateTime.Now;
            LastResult = $"{results.Sum(r => r.Added)} new punch(es), " +
                         $"{results.Count(r => !r.Ok)} failed device(s)";
            AppLog.Info("Auto-sync: " + LastResult);
        }
    }
}
