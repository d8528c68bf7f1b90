using DalleVan.Core;
using DalleVan.Data;
using StandaloneBridge.ComBridge;
using StandaloneBridge.Models;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.RegularExpressions;

namespace DalleVan.Services;

/// <summary>Everything done against a biometric device. Talks to the ZKTeco through
/// <see cref="DeviceSession"/>, plus a direct reachability pre-check.</summary>
public static class DeviceService
{
    /// <summary>
    /// Every session shares this one dispatcher, so connect, the work and disconnect all go through
    /// the same STA dispatcher across calls.
    /// </summary>
    private static readonly StaDispatcher Sta = new();

    // The SDK keeps one connection state per process, so device work is serialised here
    // rather than letting callers translate "device busy" responses.
    private static readonly SemaphoreSlim Gate = new(1, 1);

    /// <summary>Run <paramref name="work"/> against a freshly connected session, then
    /// disconnect. Connect and disconnect share one STA dispatcher.</summary>
    private static async Task<T> WithDevice<T>(Device device, Func<DeviceSession, Task<T>> work)
    {
        // Checked before taking the gate, so a missing driver fails at once instead of waiting
        // behind other device work.
        if (!ZkDriverManager.EnsureRegistered())
            throw new InvalidOperationException(
                "The ZKTeco driver (zkemkeeper.dll) is not installed. Approve the administrator " +
                "prompt to install it, then try again.");
        // Held until after disconnect, so no caller connects while another session is still open.
        await Gate.WaitAsync();
        var session = new DeviceSession(Sta);
        try
        {
            // A blank or whitespace-only password is sent as none.
            var c = await session.ConnectAsync(new ConnectRequest
            {
                ip = device.Ip, port = device.Port,
                password = string.IsNullOrWhiteSpace(device.CommPassword) ? null : device.CommPassword,
            });
            // Thrown inside the try so the finally still disconnects and releases the gate.
            if (!c.ok) throw new InvalidOperationException($"{c.error} (code {c.errorCode})");
            return await work(session);
        }
        finally
        {
            // Disconnect errors are swallowed so Release always runs; a throwing disconnect would
            // otherwise leave the gate held and block all later device work.
            try { await session.DisconnectAsync(); } catch { }
            Gate.Release();
        }
    }

    /// <summary>Run custom SDK work against a freshly connected device. The device is
    /// disconnected again afterwards; throw to abort with a readable error.</summary>
    public static Task<T> RunAsync<T>(Device device, Func<DeviceSession, Task<T>> work) =>
        WithDevice(device, work);

    internal static T Unwrap<T>(ZkResult<T> r, string what)
    {
        if (!r.ok) throw new InvalidOperationException($"{what}: {r.error} (code {r.errorCode})");
        return r.data!;
    }

    public static Task<DeviceInfo> TestAsync(Device device) =>
        WithDevice(device, async s => Unwrap(await s.GetInfoAsync(), "Read device info"));

    public static Task<string> CapacityAsync(Device device) =>
        WithDevice(device, async s => Unwrap(await s.GetCapacityAsync(), "Read device status"));

    /// <summary>Quick reachability pre-check before a full test or sync: ICMP first, then the
    /// device's port as a fallback for networks that block ping.</summary>
    public static async Task<bool> ProbeAsync(Device device)
    {
        try
        {
            using var ping = new Ping();
            if ((await ping.SendPingAsync(device.Ip, 1500)).Status == IPStatus.Success) return true;
        }
        catch { }
        try
        {
            using var tcp = new TcpClient();
            var connect = tcp.ConnectAsync(device.Ip, device.Port);
            // A connect that fails still wins the race, so Connected is what separates success
            // from failure. On timeout the pending connect is abandoned and the client disposed.
            if (await Task.WhenAny(connect, Task.Delay(1500)) == connect && tcp.Connected) return true;
        }
        catch { }
        return false;
    }

    /// <summary>Pull from the ZKTeco into the SQLite store. When the attendance-record count the
    /// device reports equals <see cref="Device.LogCount"/>, the download is skipped; when it grew,
    /// only the tail is stored. <paramref name="all"/> or <see cref="Device.CountReliable"/>=false
    /// forces a full read.</summary>
    public static async Task<SyncResult> SyncLogsAsync(Device device, bool all = false)
    {
        try
        {
            var read = await WithDevice(device, async s =>
            {
                var infoResult = await s.GetInfoAsync();
                // Null when the status read fails or has no record count; null never equals
                // LogCount, so the logs are then downloaded.
                int? onDevice = ParseRecordCount(await s.GetCapacityAsync());
                var info = infoResult.ok ? infoResult.data : null;
                // Unknown identity (no info or no stored serial) counts as the same unit, so the
                // skip stays possible.
                var sameDevice = info == null || string.IsNullOrEmpty(device.SerialNumber) ||
                    info.serialNumber == device.SerialNumber;
                // LogCount > 0 means a device never synced is always downloaded. Example:
                // watermark 500, device reports 500 → skipped; reports 520 → downloaded.
                if (!all && device.CountReliable && sameDevice && device.LogCount > 0 &&
                    onDevice == device.LogCount)
                    return new LogRead(info, onDevice, null, true);     // nothing new on the device
                var downloaded = Unwrap(await s.GetLogsAsync(), "Download logs");
                return new LogRead(info, onDevice, downloaded, false);
            });
            // Marked reachable once the device work succeeded, before anything is stored.
            Repo.SetDeviceLink(device.Id, true);
            if (read.Skipped)
            {
                var note = $"OK — no new logs ({read.ReportedCount} on device)";
                Repo.UpdateDeviceSync(device.Id, note, read.Info?.serialNumber);
                return new SyncResult(device, true, 0, 0, note);
            }
            var logs = read.Logs!;
            var deviceInfo = read.Info;
            // Unlike sameDevice, a change needs both serials present and different.
            var deviceChanged = deviceInfo != null && !string.IsNullOrEmpty(device.SerialNumber) &&
                                !string.IsNullOrEmpty(deviceInfo.serialNumber) &&
                                deviceInfo.serialNumber != device.SerialNumber;
            var initialAll = device.LogCount == 0;
            // Reads from the start when forced, on another unit, or when the device now holds
            // fewer logs than the watermark. Example: watermark 500, device holds 120 → skip 0;
            // holds 520 → skip 500, 20 fresh.
            int skip = (all || deviceChanged || logs.Count < device.LogCount) ? 0 : device.LogCount;
            var fresh = logs.Skip(skip).ToList();
            var punches = new List<Punch>();
            foreach (var l in fresh)
            {
                DateTime at;
                // Entries with an impossible date are dropped; they still count in fresh.Count but
                // are never inserted.
                try { at = new DateTime(l.year, l.month, l.day, l.hour, l.minute, l.second); }
                catch (ArgumentOutOfRangeException) { continue; }
                punches.Add(new Punch
                {
                    DevicePin = l.enrollNumber,
                    PunchTime = Fmt.ToDb(at),
                    DeviceId = device.Id, VerifyMode = l.verifyMode, InOutMode = l.inOutMode, Source = "device",
                });
            }
            int inserted = Repo.InsertPunches(punches);
            // The watermark is the downloaded count, not the inserted count. It is marked reliable
            // only when the reported count matched. Example: reported 520, downloaded 518 → next
            // sync reads everything.
            Repo.SetDeviceWatermark(device.Id, logs.Count, read.ReportedCount == logs.Count);
            string msg = initialAll || skip == 0
                ? $"OK — full download: {logs.Count} log(s), {inserted} new"
                : $"OK — {fresh.Count} new log(s) read, {inserted} saved ({logs.Count} on device)";
            Repo.UpdateDeviceSync(device.Id, msg, read.Info?.serialNumber);
            AppLog.Info($"Sync {device.Name}: {msg}");
            return new SyncResult(device, true, fresh.Count, inserted, msg);
        }
        catch (Exception ex)
        {
            // Failures are recorded and returned rather than thrown, so SyncAllAsync carries on
            // with the other devices.
            var msg = $"Failed — {ex.Message}";
            Repo.UpdateDeviceSync(device.Id, msg, null);
            AppLog.Error($"Sync {device.Name} failed", ex);
            return new SyncResult(device, false, 0, 0, msg);
        }
    }

    /// <summary>The capacity string contains "R attendance record(s)"; that count doubles as
    /// the log count.</summary>
    private static int? ParseRecordCount(ZkResult<string> capacity)
    {
        if (!capacity.ok || capacity.data is null) return null;
        // Uses the first "<digits> attendance record" match in the status text.
        var m = Regex.Match(capacity.data, @"(\d+)\s+attendance record");
        return m.Success ? int.Parse(m.Groups[1].Value) : null;
    }

    /// <summary>Sync every active on-premise device.</summary>
    public static async Task<List<SyncResult>> SyncAllAsync()
    {
        var results = new List<SyncResult>();
        // Devices are synced one after another; inactive and ADMS devices are excluded.
        foreach (var d in Repo.Devices().Where(d => d.Active && !d.IsAdms))
            results.Add(await SyncLogsAsync(d));
        return results;
    }

    /// <summary>Users enrolled on the device.</summary>
    public static Task<List<UserEntry>> GetUsersAsync(Device device) =>
        WithDevice(device, async s => Unwrap(await s.GetUsersAsync(), "Read users"));

    /// <summary>Remove users by device PIN. Returns the count removed and the failures.</summary>
    public static Task<(int ok, List<string> failed)> DeleteUsersAsync(
        Device device, IEnumerable<long> pins) =>
        WithDevice(device, async s =>
        {
            int ok = 0; var failed = new List<string>();
            foreach (var pin in pins)
            {
                var r = await s.DeleteUserAsync((int)pin);
                // A failed PIN is recorded and the rest of the batch still runs in the same
                // session.
                if (r.ok) ok++; else failed.Add($"{pin}: {r.error}");
            }
            return (ok, failed);
        });

    /// <summary>Push employees to the device as users. Privilege, password and card number
    /// already on the device are carried over.</summary>
    public static Task<(int ok, List<string> failed)> UploadEmployeesAsync(
        Device device, IEnumerable<Employee> employees) =>
        WithDevice(device, async s =>
        {
            // Existing users are read first so their privilege/password/card are kept.
            var onDevice = await UsersByPinAsync(s);
            int ok = 0; var failed = new List<string>();
            foreach (var e in employees)
            {
                // A PIN not yet on the device gets privilege 0, an empty password and card "0".
                var r = await s.SetUserAsync(StaffEntry(e, onDevice.GetValueOrDefault(e.DevicePin)));
                if (r.ok) ok++; else failed.Add($"{e.Name} [{e.DevicePin}]: {r.error}");
            }
            return (ok, failed);
        });

    /// <summary>The user record to write for an employee, keeping the privilege, password and
    /// card number the device already holds for that PIN.</summary>
    public static UserEntry StaffEntry(Employee e, UserEntry? onDevice) => new()
    {
        enrollNumber = (int)e.DevicePin,
        name = e.Name.Length > 24 ? e.Name[..24] : e.Name,
        enabled = true,
        privilege = onDevice?.privilege ?? 0,
        password = onDevice?.password ?? "",
        cardNumber = string.IsNullOrWhiteSpace(onDevice?.cardNumber) ? "0" : onDevice!.cardNumber,
    };

    /// <summary>Users already enrolled on the device, keyed by enroll number. A failed listing
    /// on a device reporting zero users is treated as an empty device.</summary>
    internal static async Task<Dictionary<long, UserEntry>> UsersByPinAsync(DeviceSession s)
    {
        var users = await s.GetUsersAsync();
        // Only a failed listing on a device whose status starts with "0 user(s)" becomes empty;
        // any other failure throws through Unwrap.
        if (!users.ok && ((await s.GetCapacityAsync()).data?.StartsWith("0 user(s)") ?? false))
            return new();
        // Duplicate enroll numbers keep the first entry.
        return Unwrap(users, "Read users").GroupBy(u => u.enrollNumber)
                                          .ToDictionary(g => (long)g.Key, g => g.First());
    }

    /// <summary>Enable or disable members on the device. Users whose state already matches are
    /// left alone. Returns (rewritten, failed PINs).</summary>
    public static Task<(int changed, HashSet<long> failed)> SetMemberAccessAsync(
        Device device, List<(long pin, string name, bool enabled)> members) =>
        WithDevice(device, async s =>
        {
            // Unlike UsersByPinAsync, a failed listing here always throws.
            var onDevice = Unwrap(await s.GetUsersAsync(), "Read users")
                                .GroupBy(u => u.enrollNumber)
                                .ToDictionary(g => (long)g.Key, g => g.First());
            int changed = 0; var failed = new HashSet<long>();
            foreach (var (pin, name, enabled) in members)
            {
                var shortName = name.Length > 24 ? name[..24] : name;
                onDevice.TryGetValue(pin, out var existing);
                // A PIN missing from the device has no enabled state, so it is always written. A
                // nameless user is rewritten even when its state already matches.
                if (existing?.enabled == enabled && !string.IsNullOrEmpty(existing.name)) continue;
                var r = await s.SetUserAsync(new UserEntry
                {
                    enrollNumber = (int)pin,
                    name = string.IsNullOrEmpty(existing?.name) ? shortName : existing!.name,
                    enabled = enabled,
                    password = existing?.password, privilege = existing?.privilege ?? 0,
                    cardNumber = existing?.cardNumber,
                });
                if (r.ok) changed++; else failed.Add(pin);
            }
            return (changed, failed);
        });

    /// <summary>Set the device clock to now.</summary>
    public static Task SetTimeToNowAsync(Device device) =>
        WithDevice(device, async s =>
            Unwrap(await s.SetTimeAsync(new TimeRequest()), "Set time"));

    /// <summary>The device clock as reported by the device.</summary>
    public static Task<string> GetTimeAsync(Device device) =>
        WithDevice(device, async s => Unwrap(await s.GetTimeAsync(), "Read time"));

    /// <summary>Wipe the device's attendance logs, then reset the per-device download
    /// watermark since nothing is left on the unit.</summary>
    public static async Task ClearLogsAsync(Device device)
    {
        // The watermark is reset only after the clear succeeds; if the clear throws, the stored
        // count is left as it was.
        await WithDevice(device, async s => Unwrap(await s.ClearLogsAsync(), "Clear logs"));
        // With LogCount 0, the next sync cannot skip and reads from the start.
        Repo.SetDeviceWatermark(device.Id, 0, false);
    }
}

/// <summary>One read snapshot: device identity, the attendance-record count the device
/// reported, the logs themselves, and whether the download was skipped.</summary>
internal sealed record LogRead(DeviceInfo? Info, int? ReportedCount, List<AttLogEntry>? Logs, bool Skipped);
