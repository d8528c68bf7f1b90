using System.Security.Claims;
using System.Text.Json;
using System.Text.Json.Serialization;
using DalleVan.Data;
using DalleVan.Services;
using StandaloneBridge.Models;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http.Extensions;

namespace DalleVan.Web;

public static partial class Api
{
    // ════════════════════════════════ OPS ════════════════════════════════

    /// <summary>Reconnect every active network device and refresh its link status.</summary>
    public static async Task<IResult> HealthCheckAsync()
    {
        // Only active network devices are probed, all at once; ADMS devices are skipped. The list
        // is materialized first so every probe starts before any is awaited.
        await Task.WhenAll(Repo.Devices()
            .Where(d => d.Active && !d.IsAdms)
            .ToList()
            .Select(async d => { bool ok = await DeviceService.ProbeAsync(d); Repo.SetDeviceLink(d.Id, ok); }));
        // The devices are read again so the response carries the link status just written.
        return Results.Ok(Repo.Devices().Select(DeviceView));
    }

    // ════════════════════════════════ DEVICES ════════════════════════════════

    public static IResult ListDevices() => Results.Ok(Repo.Devices().Select(DeviceView));

    /// <summary>
    /// Id is forced to 0 so any id sent by the client is ignored.
    /// </summary>
    public static async Task<IResult> AddDeviceAsync(Device d) { d.Id = 0; CheckDevice(d); await VerifyDeviceSerialAsync(d); Repo.Save(d); return Results.Ok(DeviceView(d)); }

    public static async Task<IResult> UpdateDeviceAsync(long id, Device d, HttpContext ctx)
    {
        var existing = FindDevice(id);
        d.Id = id;
        // A blank password keeps the stored one rather than clearing it.
        if (string.IsNullOrWhiteSpace(d.CommPassword)) d.CommPassword = existing.CommPassword;
        CheckDevice(d);
        // The serial is verified again only when the link changed (mode, serial for ADMS, IP/port otherwise)
        // or an ADMS device was just switched on; otherwise a network device keeps the serial on file.
        bool linkChanged = d.Mode != existing.Mode
            || (d.IsAdms
                ? !string.Equals(d.SerialNumber, existing.SerialNumber, StringComparison.OrdinalIgnoreCase)
                : d.Ip != existing.Ip || d.Port != existing.Port);
        // This applies only to an ADMS device going from inactive to active.
        bool activeChanged = d.IsAdms && d.Active && !existing.Active;
        if (linkChanged || activeChanged) await VerifyDeviceSerialAsync(d);
        else if (!d.IsAdms) d.SerialNumber = existing.SerialNumber;
        // The save must come before the area sync, because the sync reads the saved device back
        // through FindDevice.
        Repo.Save(d);
        // A changed area on an ADMS device is synced out to match.
        if (d.IsAdms && d.AreaId is { } newArea && newArea != existing.AreaId)
            AdmsService.SyncAreaTo(FindDevice(id), ctx.User.Identity?.Name);
        // The device is read back so the response shows the stored state after the save and any
        // area sync.
        return Results.Ok(DeviceView(FindDevice(id)));
    }

    public static IResult DeleteDevice(long id) { Repo.DeleteDevice(id); return Results.Ok(); }

    public static async Task<IResult> SyncAllDevicesAsync() => Results.Ok(await DeviceService.SyncAllAsync());

    // ════════════════════════════════ DEVICE COMMANDS / CONSOLE ════════════════════════════════

    /// <summary>Full diagnostics on one device: link/info, free capacity and its clock.
    /// A failed capacity or clock step doesn't sink the rest.</summary>
    public static async Task<IResult> TestDeviceAsync(long id)
    {
        var d = FindDevice(id);
        if (d.IsAdms)
        {
            // An ADMS device is not contacted here; the result comes from stored fields and queued
            // commands.
            return Results.Ok(new
            {
                ok = true, name = d.Name, serialNumber = d.SerialNumber, ip = d.Ip, firmware = d.Firmware,
                userCount = d.UserCount, fpCount = d.FpCount, faceCount = d.FaceCount,
                lastSeenAt = d.LastSeenAt, linkStatus = d.LinkStatus,
                pending = AdmsService.Commands(d.Id, 500).Count(k => k.Status is "Pending" or "Sent"),
                checkedAt = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
            });
        }
        var info = await DeviceService.TestAsync(d);
        string capacity;
        // A failed capacity read is returned as its error message instead of failing the whole
        // test.
        try { capacity = await DeviceService.CapacityAsync(d); } catch (Exception e) { capacity = e.Message; }
        string clock;
        try { clock = await DeviceService.GetTimeAsync(d); } catch (Exception e) { clock = e.Message; }
        // The connect-and-disconnect of the Test button doubles as a verification: persist the result.
        Repo.UpdateDeviceSync(d.Id, d.LastSyncStatus ?? "Connected", info.serialNumber);
        return Results.Ok(new { test = info, capacity, clock, checkedAt = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") });
    }

    /// <summary>Pull the device recordings — new (and incremental) logs, or everything.</summary>
    public static async Task<IResult> SyncDeviceLogsAsync(long id, bool? all, HttpContext ctx)
    {
        var d = FindDevice(id);
        if (d.IsAdms)
        {
            // ADMS push has no batch download command, so this queues a request: the device uploads its
            // recordings the next time it contacts the server.
            if (all == true) { AdmsService.Action(d, "all-logs", ctx.User.Identity?.Name); return Results.Ok(new { ok = true, message = "Asked the device to send its whole log history — it arrives within a minute or two (the Logs Saved count goes up)." }); }
            return Results.Ok(new { ok = true, message = $"ADMS devices send new logs by themselves as they happen (last contact {d.LastSeenAt ?? "never"})." });
        }
        // A null or false value for all means an incremental pull.
        return Results.Ok(await DeviceService.SyncLogsAsync(d, all == true));
    }
}
