/*
 * Wires the device-facing iClock push endpoints and the admin ADMS management API into the web
 * app. Device requests on cdata, getrequest and devicecmd go anonymously through one handler. It
 * requires an SN, checks the ADMS switch and records the device via AdmsService.TouchAsync, then
 * dispatches by method and path to the handshake, command polling, command results or data upload.
 * Admin routes hang off the supplied group and delegate to AdmsService, Repo and DeviceAdmin. The
 * command route checks a second credential for sensitive actions before queuing and auditing per
 * target device.
 */
using System.Net;
using System.Net.NetworkInformation;
using DalleVan.Core;
using DalleVan.Data;
using DalleVan.Services;
using Microsoft.AspNetCore.Mvc;

namespace DalleVan.Web;

public static class AdmsApi
{
    /// <summary>
    /// Falls back to an empty string, so actor labels never carry null.
    /// </summary>
    static string User(HttpContext ctx) => ctx.User.Identity?.Name ?? "";

    public static void MapAdms(this WebApplication app, RouteGroupBuilder admin)
    {
        // Each of the three paths is registered with and without ".aspx", giving six routes that
        // accept GET and POST and all reach Handle.
        foreach (var g in new[] { "cdata", "getrequest", "devicecmd" })
            foreach (var k in new[] { "/iclock/" + g, "/iclock/" + g + ".aspx" })
                app.MapMethods(k, new[] { "GET", "POST" }, (Delegate)Handle).AllowAnonymous();

        // A plain reachability probe — answers GET without logging in.
        app.MapGet("/iclock/ping", () => Results.Text("OK\n")).AllowAnonymous();
        app.MapGet("/iclock/ping.aspx", () => Results.Text("OK\n")).AllowAnonymous();

        // Reports the port this admin request arrived on alongside local IPv4 addresses, so the
        // values can be typed into a device.
        admin.MapGet("/adms/settings", (HttpContext ctx) => Results.Ok(new
        {
            Settings = AdmsSettings.Load(), Addresses = Addresses(), ctx.Connection.LocalPort,
        }));
        admin.MapPut("/adms/settings", (AdmsSettings s) => Results.Ok(AdmsService.SaveSettings(s)));

        admin.MapGet("/adms/commands", (long? deviceId) => Results.Ok(AdmsService.Commands(deviceId, 300)));
        // Either an action (clear-logs / clear-data / delete-user) or a free-form command.
        admin.MapPost("/adms/commands", (CommandBody b, HttpContext ctx) =>
        {
            // A non-blank Command wins: when it is set, Action is ignored for both queuing and the
            // audit label.
            var custom = !string.IsNullOrWhiteSpace(b.Command);
            // Deleting a user needs an admin or super admin; other sensitive actions and
            // custom commands need a super admin. Verify before the targets.
            var isDelete = !custom && b.Action == "delete-user";
            // Any action outside SensitiveActions leaves gated null, so no second credential is
            // checked and no audit entries are written.
            var gated = isDelete ? SuperGate.AdminOrSuper(b.Username, b.Password, ctx)
                      : custom || SensitiveActions.Contains(b.Action) ? SuperGate.Check(b.Username, b.Password, ctx)
                      : null;
            // With a verified "boss" and signed-in "alice" this yields "boss (signed in: alice)".
            var actor = gated is null ? User(ctx) : $"{gated.Username} (signed in: {User(ctx)})";

            // The deletability check runs only when Arg parses as a number, and before any device
            // is targeted, so a refusal queues nothing.
            if (isDelete && long.TryParse(b.Arg, out var delEmpId))
                DeviceAdmin.RequireDeletable([delEmpId]);

            var targets = AdmsService.Targets(b.DeviceId, b.AreaId);
            var count = 0;
            foreach (var d in targets)
            {
                // A custom command counts 1 per device when Queue returns a positive id; its label
                // is the first word, e.g. " reboot now" gives "Custom: reboot".
                count += custom
                    ? AdmsService.Queue(d.Id, b.Command!, "Custom: " + b.Command!.Trim().Split(' ')[0], actor) > 0 ? 1 : 0
                    : AdmsService.Action(d, b.Action ?? "", actor, b.Arg);
                // One audit entry per target device; the fallback label "Delete Users" can only be
                // reached by delete-user, since only sensitive actions are gated.
                if (gated is not null)
                    DeviceAdmin.Audit(custom ? "Custom Command"
                        : b.Action switch { "clear-logs" => "Clear Log", "clear-data" => "Clear All Data", _ => "Delete Users" }, d, actor,
                        ctx.Connection.RemoteIpAddress?.ToString(),
                        custom ? "ADMS: " + b.Command!.Trim() : ("ADMS page: " + b.Action + " " + b.Arg).TrimEnd());
            }
            // queued can be lower than targets when some devices queued nothing.
            return Results.Ok(new { queued = count, targets = targets.Count });
        });
        admin.MapPost("/adms/commands/cancel", (CancelBody b) => Results.Ok(new { cancelled = AdmsService.CancelPending(b.DeviceId, b.CommandId) }));

        admin.MapGet("/adms/users", (long? deviceId) => Results.Ok(AdmsService.Users(deviceId)));
        // Reuses CancelBody only for its DeviceId.
        admin.MapPost("/adms/users/import", (CancelBody b) => Results.Ok(new { imported = AdmsService.ImportUsers(b.DeviceId) }));
        admin.MapPost("/adms/upload", (UploadBody b, HttpContext ctx) =>
        {
            var all = Repo.Employees(true, null);
            // A null or empty id list sends every employee returned by Repo.Employees(true, null).
            var staff = b.EmployeeIds is { Count: > 0 } ids ? all.Where(e => ids.Contains(e.Id)).ToList() : all;
            var targets = AdmsService.Targets(b.DeviceId, b.AreaId);
            return Results.Ok(new
            {
                queued = targets.Sum(d => AdmsService.UploadUsers(d, staff, b.WithFingerprints, User(ctx))),
                employees = staff.Count, targets = targets.Count,
            });
        });

        admin.MapGet("/adms/areas", () => Results.Ok(AdmsService.Areas()));
        // Id 0 marks a new area; PUT passes the route id instead.
        admin.MapPost("/adms/areas", (Area a) => Results.Ok(AdmsService.SaveArea(0, a)));
        admin.MapPut("/adms/areas/{id:long}", (long id, Area a) => Results.Ok(AdmsService.SaveArea(id, a)));
        admin.MapDelete("/adms/areas/{id:long}", (long id) => { AdmsService.DeleteArea(id); return Results.Ok(); });
        // An unknown device id throws a 404 ApiException before anything is queued.
        admin.MapPost("/adms/devices/{id:long}/area-sync", (long id, HttpContext ctx) =>
            Results.Ok(new { queued = AdmsService.SyncAreaTo(Repo.Devices().FirstOrDefault(x => x.Id == id)
                ?? throw new ApiException("Device not found.", 404), User(ctx)) }));
    }

    // The iClock protocol. Errors are swallowed behind "OK" on purpose: a parse
    // hiccup must never make the device go offline or start re-pushing in a loop.
    static async Task<IResult> Handle(HttpContext ctx)
    {
        var req = ctx.Request;
        var sn = req.Query["SN"].ToString().Trim();
        // These two replies and the 400/403 codes are the only non-OK answers, and both come
        // before the body is read.
        if (sn.Length == 0) { ctx.Response.StatusCode = 400; return Results.Text("ERROR: Missing SN\n"); }
        if (!AdmsSettings.Load().Enabled) { ctx.Response.StatusCode = 403; return Results.Text("ERROR: ADMS is turned off on this server\n"); }

        string body;
        using (var reader = new StreamReader(req.Body)) body = await reader.ReadToEndAsync();
        var ip = ctx.Connection.RemoteIpAddress is { IsIPv4MappedToIPv6: true } mapped
            ? mapped.MapToIPv4() : ctx.Connection.RemoteIpAddress;
        var clientIp = ip?.ToString() ?? "";
        var path = req.Path.Value?.ToLowerInvariant() ?? "";
        ctx.Response.Headers["Date"] = DateTime.UtcNow.ToString("R");

        try
        {
            var dev = await AdmsService.TouchAsync(sn, clientIp, req.Query["pushver"].FirstOrDefault());
            // Unknown devices, and devices not in ADMS mode, get a bare OK.
            if (dev is null || !dev.IsAdms) return Text("OK");

            if (HttpMethods.IsGet(req.Method))
                return req.Query["options"] == "all"
                    ? Text(AdmsService.Handshake(dev))      // first call from a device
                    : Text(AdmsService.NextCommand(dev));   // queue poll

            // Only POSTs reach here, since every GET returned above.
            if (path.Contains("devicecmd")) // "ID=7&Return=0&CMD=DATA"
            {
                AdmsService.CommandResults(dev, body);
                return Text("OK");
            }

            // Accepts the stamp under either "Stamp" or "stamp", preferring the capitalised one.
            return Text(AdmsService.Data(dev, req.Query["table"], req.Query["Stamp"].FirstOrDefault()
                                                               ?? req.Query["stamp"].FirstOrDefault(), body));
        }
        catch (Exception ex)
        {
            AppLog.Error($"ADMS {sn} {req.Method} {path} failed", ex);
            return Text("OK");
        }
    }

    static readonly string[] SensitiveActions = ["clear-logs", "clear-data", "delete-user"];

    /// <summary>
    /// Ensures a trailing newline, so "OK" is sent as "OK\n".
    /// </summary>
    static IResult Text(string s) => Results.Text(s.EndsWith('\n') ? s : s + "\n", "text/plain; charset=utf-8");

    // Every IPv4 address the device could reach us on.
    static List<string> Addresses() => NetworkInterface.GetAllNetworkInterfaces()
        .Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
        .SelectMany(n => n.GetIPProperties().UnicastAddresses)
        .Where(a => a.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork && !IPAddress.IsLoopback(a.Address))
        .Select(a => a.Address.ToString()).Distinct().ToList();

    /// <summary>
    /// Username and Password are read only for gated actions.
    /// </summary>
    public sealed record CommandBody(long? DeviceId, long? AreaId, string? Action, string? Arg, string? Command,
        string? Username = null, string? Password = null);
    public sealed record CancelBody(long? DeviceId, long? CommandId);
    public sealed record UploadBody(long? DeviceId, long? AreaId, List<long>? EmployeeIds, bool WithFingerprints);
    public sealed record AreaBody(long? AreaId);
}
