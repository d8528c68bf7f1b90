namespace DalleVan.Services;

/// <summary>
/// Runs fitness-member device updates one at a time in the background. Status and access changes may no longer wait for the fingerprint device, but bulk updates must not try to open it simultaneously.
/// </summary>
public static class FitDeviceQueue
{
    private static readonly object Lock = new();
    /// <summary>
    /// A set, so asking again for a member who is already waiting adds no second device update.
    /// </summary>
    private static readonly HashSet<long> Pending = new();
    private static bool _running;

    /// <summary>Queues one or more members for device sync and starts the worker if needed.</summary>
    public static void Request(params long[] memberIds)
    {
        lock (Lock)
        {
            foreach (long id in memberIds)
                if (id > 0) Pending.Add(id);
            // A worker already running picks up the new ids on its next pass, so only one worker
            // touches the device.
            if (_running || Pending.Count == 0) return;
            _running = true;
        }
        _ = Task.Run(async () =>
        {
            while (true)
            {
                long[] batch;
                lock (Lock)
                {
                    // The flag is cleared under the same lock as this check, so any later Request
                    // starts a fresh worker.
                    if (Pending.Count == 0) { _running = false; break; }
                    batch = Pending.ToArray();
                    Pending.Clear();
                }
                foreach (long id in batch)
                {
                    // Failures are logged per member so the rest of the batch still runs.
                    try { await FitCheckins.SyncAccessAsync(id); }
                    catch (Exception ex) { DalleVan.Core.AppLog.Error($"Device update for member {id} failed", ex); }
                }
            }
        });
    }
}
