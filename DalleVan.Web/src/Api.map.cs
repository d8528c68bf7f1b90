/*
 * Registers the web API's routes on the WebApplication in one Map call: health and UI pages, login
 * and device tokens, device management and admin operations, staff and enrollment, reports and
 * exports, settings, benefits and fitness check-in. Most handlers are thin lambdas. They look up
 * the target record through Repo, hand it to a service class such as DeviceService, DeviceAdmin,
 * AdmsService or AttendanceService, and shape the result into an anonymous object for JSON.
 * Failures are raised as ApiException with a message and usually an HTTP status code. Operations
 * that change or wipe device data first pass posted credentials through SuperGate, and the
 * returned actor goes through Audit together with the caller's IP.
 */
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.StaticFiles;
using System.Security.Claims;
using System.Text.Json;
using System.Text.RegularExpressions;
using DalleVan.Auth;
using DalleVan.Data;
using DalleVan.Core;
using DalleVan.Services;
using DalleVan.Comms;

namespace DalleVan.Web;

public static partial class Api
{
    /// <summary>
    /// Adds the routes straight onto app, so it belongs in startup before the app begins serving
    /// requests.
    /// </summary>
    public static void Map(WebApplication app)
    {
        // ---------- probes / pages ----------
        app.MapGet("/api/health", (HttpContext http) => Ok(new
        {
            ok = true,
            name = AppInfo.Name,
            version = AppInfo.Version,
            machine = Environment.MachineName,
            client = http.Connection.RemoteIpAddress?.ToString(),
        }));

        // The development environment gets the unminified index.html and every other environment
        // gets index.min.html, both read from AppPaths.WebRoot.
        app.MapGet("/", ([FromServices] IWebHostEnvironment env) =>
        {
            var file = env.IsDevelopment() ? "index.html" : "index.min.html";
            var page = Path.Combine(AppPaths.WebRoot, file);
            // A missing UI file still answers with status 200 and a plain-text line naming the
            // file, not with a 404.
            return File.Exists(page)
                ? Results.File(page, "text/html; charset=utf-8")
                : Results.Text($"UI file missing: {file}", "text/plain");
        });

        // ---------- auth ----------
        app.MapGet("/cap", () => Results.File(
            Path.Combine(AppPaths.WebRoot, "cap.html"), "text/html; charset=utf-8"));
        // Login, logout and password change return whatever LoginHandler produces; only /api/me is
        // wrapped in Ok.
        app.MapPost("/api/login", (LoginCredentials body, HttpContext http) => LoginHandler.Login(body, http));
        app.MapPost("/api/logout", (HttpContext http) => LoginHandler.Logout(http));
        app.MapGet("/api/me", (HttpContext http) => Ok(LoginHandler.Me(http)));
        app.MapPost("/api/change-password",
            (PasswordChange body, HttpContext http) => LoginHandler.ChangePassword(body, http));

        // device tokens (separate channel for the desktop agent)
        app.MapGet("/api/tokens", () => Ok(Repo.DeviceTokens().Select(t => new
        {
            t.Id, t.Machine, t.Exe, t.Added, t.LastSeen, t.Connections,
            t.LastIp, t.Admin, t.Active,
        })));
        // The machine name defaults to "Unknown" when absent and is trimmed; the raw token string
        // is sent back in the response body.
        app.MapPost("/api/tokens", (TokenBody b) =>
        {
            var raw = DeviceTokenService.Create((b.Machine ?? "Unknown").Trim(), b.Exe);
            return Ok(new { ok = true, message = "Token created.", token = raw });
        });
        // Pairing creates a token with an empty exe, writes a JSON file holding the report URL
        // (this server's local URL plus /api/device/report) and the token, and sends that file
        // back as a download named dalleVan_RECPair.json.
        app.MapPost("/api/tokens/pair", (TokenBody b) =>
        {
            var raw = DeviceTokenService.Create((b.Machine ?? "Unknown").Trim(), "");
            var url = SystemGuard.LocalUrl();
            var json = "{" + $"\"rec_url\":\"{url}/api/device/report\",\"token\":\"{raw}\"" + "}";
            var file = Path.Combine(AppPaths.ReportsDir, "dalleVan_RECPair.json");
            try
            {
                // CreateDirectory does nothing when the folder exists, and WriteAllText replaces
                // the file, so repeated pairings keep overwriting the same file.
                Directory.CreateDirectory(AppPaths.ReportsDir);
                File.WriteAllText(file, json);
            }
            catch (Exception ex)
            {
                // A failed folder creation or write is logged as a warning rather than ending the
                // request.
                AppLog.Warn("Pair: write " + file, ex);
            }
            return Results.File(file, "application/json", "dalleVan_RECPair.json");
        });
        // The {id:long} constraint means a non-numeric id matches no route at all; revoke,
        // unrevoke and delete differ only in the DeviceTokenService call and the message.
        app.MapPost("/api/tokens/{id:long}/revoke", (long id) => Do(() =>
        {
            DeviceTokenService.Revoke(id);
            return "Token revoked — that agent can no longer send reports.";
        }));
        app.MapPost("/api/tokens/{id:long}/unrevoke", (long id) => Do(() =>
        {
            DeviceTokenService.Unrevoke(id);
            return "Token re-enabled.";
        }));
        app.MapPost("/api/tokens/{id:long}/delete", (long id) => Do(() =>
        {
            DeviceTokenService.Delete(id);
            return "Token deleted — that agent is unregistered.";
        }));

        // PIN rules: min length + allow non-numeric. Applied in agent hub AND agent pages (PHP parity).
        app.MapPost("/api/pin/settings", (PinSettingsBody b) =>
        {
            // Edits the shared AppSettings.Current object in place and then persists it. A minimum
            // below 1 is raised to 1: Min=0 stores 1, while Min=6 stores 6.
            var a = AppSettings.Current;
            a.AllowedPinMin = Math.Max(1, b.Min);
            a.AllowAlphaPin = b.Allow;
            AppSettings.Save();
            AppLog.Info($"PIN settings updated: min={a.AllowedPinMin}, alphanumeric={a.AllowAlphaPin}");
            // A plain string returned from a minimal API handler is written as text/plain, not as
            // JSON.
            return "PIN settings saved.";
        });

        // Punch push — live Device→Device check-in/out delivery (replaces Fitness Check-In)
        app.MapGet("/api/punchpush/status", () => Ok(new
        {
            configured = !string.IsNullOrWhiteSpace(PushService.BaseUrl)
                         && !string.IsNullOrWhiteSpace(PushService.ApiKey),
            base_url = PushService.BaseUrl,
            machine_user = PushService.MachineUser,
            queued = Repo.PunchPushCount(),
        }));
        // Sends a test through PushService and wraps its message as {ok, message}.
        app.MapPost("/api/punchpush/test", (System.Threading.CancellationToken ct) => Task(async () =>
        {
            var msg = await PushService.TestAsync();
            return new { ok = true, message = msg };
        }));
        // Retries at most 500 queued punches in one request; remaining is read after the retry, so
        // it shows what is still queued.
        app.MapPost("/api/punchpush/force", (System.Threading.CancellationToken ct) => Task(async () =>
        {
            var sent = await PushService.RetryPendingAsync(limit: 500);
            return new { ok = true, sent, remaining = Repo.PunchPushCount() };
        }));

        app.MapGet("/api/pay-policy", () => Ok(PayPolicy.Default()));

        // ---------- dashboard ----------
        app.MapGet("/api/dashboard", () => Ok(Repo.Overview()));

        // ---------- devices ----------
        app.MapGet("/api/devices", () => Ok(Repo.Devices().Select(d => new
        {
            d.Id, d.Name, d.Ip, d.Port, d.Location, d.Active, d.Timeout, d.Password,
            kind = d.Kind, d.ConnectionString, d.DepartmentId, d.AreaId, d.LastSync, d.IsAdms,
        })));
        // Every device is saved through Repo.Save, whose return value is sent back as id. ADMS
        // devices also get push_url: the local server URL, then /api/iclock/cdata?SN=, then the
        // URL-escaped serial from AdmsService.SerialOf.
        app.MapPost("/api/devices", (Device d) =>
            d.IsAdms
                ? Ok(new
                {
                    id = Repo.Save(d),
                    message = "Saved.",
                    push_url = SystemGuard.LocalUrl() + "/api/iclock/cdata?SN=" + Uri.EscapeDataString(AdmsService.SerialOf(d)),
                    push_hint = "Point the device's ADMS URL at the push_url above (set mode first, then save).",
                })
                : Ok(new { id = Repo.Save(d), message = "Saved." }));
        // Removes the device by id and returns a confirmation string through Do.
        app.MapPost("/api/devices/{id:long}/delete", (long id) => Do(() =>
        {
            Repo.DeleteDevice(id);
            return "Device removed.";
        }));

        // Loads the whole device list, picks the one with this id and passes it through Found with
        // the label "Device" before probing it.
        app.MapPost("/api/devices/{id:long}/ping", async (long id) => Ok(new
        {
            online = await DeviceService.ProbeAsync(Found(Repo.Devices().FirstOrDefault(x => x.Id == id), "Device")),
        }));

        // Pulls attendance logs from one device and reports the added and total counts, the
        // message, and the device's id and name taken from the result.
        app.MapPost("/api/devices/{id:long}/sync", async (long id) =>
        {
            var r = await DeviceService.SyncLogsAsync(Found(
                Repo.Devices().FirstOrDefault(x => x.Id == id), "Device"));
            return Ok(new
            {
                ok = r.Ok, added = r.Added, total = r.Total,
                message = r.Message,
                device = new { r.Device.Id, r.Device.Name },
            });
        });

        // Devices that should receive a push but don't yet have one via the firmware
        // SDK — full agent update, one-time suite install (Inbio/BioStar2/ZK), or
        // admin PIN — see CalloutFor in DeviceService.SyncUsersAsync.
        app.MapGet("/api/devices/needing-agent", () => Ok(Repo.Devices()
            .Where(d => d.Active && DeviceService.IsAgentKind(d.Kind))
            .Where(d => d.LastPushed is null)
            // Skip the SyncUsers/SyncTime dials entirely — no credentials, so no callout.
            .Where(d => !Sdks.For(d.Kind)!.NeedsCredentials || !string.IsNullOrWhiteSpace(d.Password))
            .Select(d => new { d.Id, d.Name, d.Ip, d.Location, d.Kind })));

        // Pushes the device's own department's active staff to it. A kind without push support is
        // refused with 422 before any staff are loaded.
        app.MapPost("/api/devices/{id:long}/push", async (long id) =>
        {
            var device = Found(Repo.Devices().FirstOrDefault(x => x.Id == id), "Device");
            if (!Sdks.PushSupported(device.Kind))
                throw new ApiException($"Push isn't supported for {device.Kind} devices.", 422);

            // Staff are limited to the device's DepartmentId here, while push-all below passes
            // null instead.
            var employees = Repo.Employees(onlyActive: true, departmentId: device.DepartmentId);
            var r = await DeviceService.SyncUsersAsync(device, employees);
            // The device is marked as pushed only when the user sync reports success.
            if (r.Ok) Repo.SetDevicePushed(id);

            // staff_synced is the number of employees sent, and it is reported even when moved is
            // false.
            return Ok(new
            {
                moved = r.Ok,
                message = r.Message,
                callout = r.Callout,
                device = new { device.Id, device.Name },
                staff_synced = employees.Count,
            });
        });

        // Same flow as the push route above, except that departmentId is null for the staff query
        // and the reply adds scope "all".
        app.MapPost("/api/devices/{id:long}/push-all", async (long id) =>
        {
            var device = Found(Repo.Devices().FirstOrDefault(x => x.Id == id), "Device");
            if (!Sdks.PushSupported(device.Kind))
                throw new ApiException($"Push isn't supported for {device.Kind} devices.", 422);

            var employees = Repo.Employees(onlyActive: true, departmentId: null);
            var r = await DeviceService.SyncUsersAsync(device, employees);
            if (r.Ok) Repo.SetDevicePushed(id);

            return Ok(new
            {
                moved = r.Ok,
                message = r.Message,
                callout = r.Callout,
                device = new { device.Id, device.Name },
                staff_synced = employees.Count,
                scope = "all",
            });
        });

        // Punch codes (check-in/out/break) for every employee across all campuses.
        // Returns details so the client can show: who moved, who was skipped and why
        // (no role / no code / department block), and which devices it was pushed to.
        app.MapPost("/api/devices/sync-punch-codes-all", async () => Ok(await DeviceService.SyncPunchCodesAllAsync()));

        // Push admin role only to devices that support admin, by stored device password.
        app.MapPost("/api/devices/sync-admin-all", async () => Ok(await DeviceService.SyncAdminAllAsync()));

        // upload staff to a device: the chosen ones, or every active one when none are chosen
        app.MapPost("/api/devices/{id:long}/upload", async (long id, [FromBody] List<long>? employeeIds, HttpContext ctx) =>
        {
            // Uploads staff to a device, either the chosen ones or all active staff.
            var device = FindDevice(id);
            var all = Repo.Employees(onlyActive: true);
            // A null or empty id list means all active staff. Otherwise only active staff whose id
            // is in the list are kept, so ids of inactive or unknown staff drop out: ids [3, 99]
            // with 99 inactive upload employee 3 alone.
            var staff = employeeIds != null && employeeIds.Count > 0
                ? all.Where(e => employeeIds.Contains(e.Id)).ToList()
                : all;
            // ADMS devices get the upload queued through AdmsService under the signed-in user's
            // name. The reply counts every selected person as uploaded and sets pending, because
            // nothing has reached the device yet.
            if (device.IsAdms)
            {
                AdmsService.UploadUsers(device, staff, false, ctx.User.Identity?.Name);
                return Results.Ok(new { uploaded = staff.Count, total = staff.Count, errors = new List<string>(), pending = true });
            }

            // Directly reachable devices report the number actually uploaded and one error string
            // per failure.
            var (uploaded, errors) = await DeviceService.UploadEmployeesAsync(device, staff);
            return Results.Ok(new { uploaded, total = staff.Count, errors });
        });

        // For ADMS devices a "time" action is queued; other devices have their clock set now.
        app.MapPost("/api/devices/{id:long}/time", async (long id, HttpContext ctx) =>
        {
            var device = FindDevice(id);
            if (device.IsAdms)
                AdmsService.Action(device, "time", ctx.User.Identity?.Name, null);
            else
                await DeviceService.SetTimeToNowAsync(device);
            // The time returned is the server's local clock formatted here, not a value read back
            // from the device.
            return Results.Ok(new { now = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") });
        });

        // Clearing data and clearing logs use SuperGate.Check, whereas remove-staff, delete-users,
        // clear-admin, verify and command use SuperGate.AdminOrSuper.
        app.MapPost("/api/devices/{id:long}/clear-data", async (long id, AdminCreds b, HttpContext ctx) =>
        {
            var device = FindDevice(id);
            // The device work starts only after Check returns. Its actor, run through Audit, is
            // passed into the device call together with the caller's IP.
            var actor = SuperGate.Check(b.Username, b.Password, ctx);
            return Results.Ok(new
            {
                message = await DeviceAdmin.ClearAllDataAsync(device, Audit(actor, ctx), ctx.Connection.RemoteIpAddress?.ToString()),
            });
        });

        // 29. Clear Logs Only — super login
        app.MapPost("/api/devices/{id:long}/clear-logs", async (long id, AdminCreds b, HttpContext ctx) =>
        {
            // Same credential and audit flow as clear-data, but only the attendance logs are
            // cleared.
            var device = FindDevice(id);
            var actor = SuperGate.Check(b.Username, b.Password, ctx);
            return Results.Ok(new
            {
                message = await DeviceAdmin.ClearLogsOnlyAsync(device, Audit(actor, ctx), ctx.Connection.RemoteIpAddress?.ToString()),
            });
        });

        // 30. Download Sample — guests too (harmless)
        app.MapPost("/api/devices/{id:long}/download-sample", async (long id, HttpContext ctx) =>
        {
            // No credentials are asked for. The user name comes from the request's identity, if
            // there is one, and may be null.
            var device = FindDevice(id);
            return Results.Ok(new
            {
                message = await DeviceAdmin.DownloadSampleAsync(
                    device, ctx.User.Identity?.Name, ctx.Connection.RemoteIpAddress?.ToString()),
            });
        });

        // 31. Upload Sample — guests too
        app.MapPost("/api/devices/{id:long}/upload-sample", async (long id, HttpContext ctx) =>
        {
            // Like download-sample, this takes no credentials and passes the identity name, which
            // may be null, and the caller's IP.
            var device = FindDevice(id);
            return Results.Ok(new
            {
                message = await DeviceAdmin.UploadSampleAsync(
                    device, ctx.User.Identity?.Name, ctx.Connection.RemoteIpAddress?.ToString()),
            });
        });

        // 32. Device Users
        app.MapGet("/api/devices/{id:long}/users", async (long id) =>
        {
            // Lists the users stored on the device and compares each one with the PC side.
            var device = FindDevice(id);
            var users = await DeviceAdmin.UsersAsync(device);
            // PinStatus returns a function from pin to (state, name). It is fetched once and
            // applied to each user, and rows are ordered by pin with on_pc holding the name that
            // function gives.
            var status = DeviceAdmin.PinStatus();
            var report = users.OrderBy(u => u.pin).Select(u =>
            {
                var (state, name) = status(u.pin);
                return new { u.pin, u.name, state, on_pc = name };
            });
            return Results.Ok(report);
        });

        // The {id} segment is looked up as an employee id among active and inactive staff, and
        // that employee is what DeviceAdmin removes.
        app.MapPost("/api/devices/{id:long}/remove-staff", async (long id, AdminCreds b, HttpContext ctx) =>
        {
            var employee = Found(
                Repo.Employees(onlyActive: false).FirstOrDefault(e => e.Id == id), "Staff");
            // The employee lookup runs before the credential check, so an unknown id is reported
            // before credentials are examined.
            var actor = SuperGate.AdminOrSuper(b.Username, b.Password, ctx);
            var removed = await DeviceAdmin.RemoveStaffAsync(
                employee, Audit(actor, ctx), ctx.Connection.RemoteIpAddress?.ToString());
            return Results.Ok(new { removed });
        });

        // Deletes chosen users from one device; a null pin list becomes an empty list before
        // DeviceAdmin.DeleteUsersAsync is called.
        app.MapPost("/api/devices/{id:long}/delete-users", async (long id, DeleteUsersBody b, HttpContext ctx) =>
        {
            var device = FindDevice(id);
            var actor = SuperGate.AdminOrSuper(b.Username, b.Password, ctx);
            return Results.Ok(new
            {
                message = await DeviceAdmin.DeleteUsersAsync(
                    device, b.Pins ?? new(), Audit(actor, ctx), ctx.Connection.RemoteIpAddress?.ToString()),
            });
        });

        // Same admin-or-super credential and audit flow as delete-users, applied to the device's
        // admin role.
        app.MapPost("/api/devices/{id:long}/clear-admin", async (long id, AdminCreds b, HttpContext ctx) =>
        {
            var device = FindDevice(id);
            var actor = SuperGate.AdminOrSuper(b.Username, b.Password, ctx);
            return Results.Ok(new
            {
                message = await DeviceAdmin.ClearAdminAsync(
                    device, Audit(actor, ctx), ctx.Connection.RemoteIpAddress?.ToString()),
            });
        });

        // 33. Who am I (server or PC)
        app.MapGet("/api/environment", (HttpContext ctx) => Results.Ok(new
        {
            is_pc = ServerPc.Is(ctx),
        }));

        // login only (super or admin)
        app.MapPost("/api/verify", (AdminCreds b, HttpContext ctx) =>
        {
            // Only runs the credential check; its result is discarded and an empty JSON object is
            // returned.
            SuperGate.AdminOrSuper(b.Username, b.Password, ctx);
            return Results.Ok(new { });
        });

        // 34. Custom Command — admin or super login
        app.MapPost("/api/devices/{id:long}/command", async (long id, CustomCommandBody b, HttpContext ctx) =>
        {
            // Runs either a custom command parsed from posted text or a named preset against one
            // device.
            var device = FindDevice(id);
            var actor = SuperGate.AdminOrSuper(b.Username, b.Password, ctx);

            IReadOnlyList<DeviceOption> options;
            string name;
            // "custom" parses b.Text with the read-only flag under the label "Own command". Any
            // other value must be a key of DeviceCommands.Presets, and a null or unknown command
            // ends with 400.
            if (b.Command == "custom")
            {
                options = DeviceCommands.Parse(b.Text, b.ReadOnly);
                name = "Own command";
            }
            else if (b.Command != null && DeviceCommands.Presets.TryGetValue(b.Command, out var preset))
            {
                name = preset.Name;
                options = preset.Options;
            }
            else throw new ApiException("Unknown command.", 400);

            // Restart and ReadOnly are passed through with the audit actor and IP, and RunAsync's
            // result is returned as is.
            return Results.Ok(await DeviceCommands.RunAsync(device, name, options,
                b.Restart, b.ReadOnly, Audit(actor, ctx), ctx.Connection.RemoteIpAddress?.ToString()));
        });

        // admin operation logs (who ran what on which device)
        app.MapGet("/api/devices/audit", () => Results.Ok(new
        {
            machine = DeviceAdmin.Machine(),
            rows = DeviceAdmin.AuditLog(200),
        }));

        // Runs AreaSync for the given area id and returns its result.
        app.MapPost("/api/areas/{areaId:long}/sync", async (long areaId) =>
            Results.Ok(await AreaSync.RunAsync(areaId)));

        // ---------- employees ----------
        app.MapGet("/api/employees", (bool all) => Ok(Repo.Employees(!all)));
        // Deletes the employee by id and returns a confirmation string through Do.
        app.MapPost("/api/employees/{id:long}/delete", (long id) => Do(() =>
        {
            Repo.DeleteEmployee(id);
            return "Staff deleted.";
        }));
        // Department and area ids are normalised against the current registries before stamping
        // and saving, so the stored row carries the normalised values.
        app.MapPost("/api/employees", (Employee e) => Do(() =>
        {
            e.DepartmentId = NormBranchForRegistry(Repo.Departments(), e.DepartmentId);
            e.AreaId = NormCompanyForRegistry(Repo.AreasList(), e.AreaId);
            // StampStaffRequest runs before Save. The hub fields below are read from e after Save,
            // so they show whatever those two calls left on it.
            var (ok, conflicts) = DeviceService.StampStaffRequest(e);
            Repo.Save(e);

            // hub_push_at is formatted by HubDateTime only when it has a value, else it is null; a
            // null reject reason is sent as an empty string.
            var r = new
            {
                hub_pushed = e.HubPushed,
                hub_push_at = e.HubPushAt is { } t ? DeviceService.HubDateTime(t) : null,
                hub_reject_reason = e.HubRejectReason ?? "",
                devices_clean = ok,
                conflicts,
            };

            // When the devices are clean the employee is settled through RecordEnroll and
            // SyncResolve; otherwise SyncPending gets the hub fields and the conflicts.
            return ok ? SyncResolve(RecordEnroll(e, null)) : SyncPending(r);
        }));

        // ---------- enrollment ----------
        app.MapGet("/api/enroll/pending", (HttpContext ctx) =>
        {
            // A pending person is listed when any of these holds: inactive, no department, caller
            // without Claims, caller is admin, caller has no departments, or caller's departments
            // contain the person's. A non-admin limited to {2, 5} sees active people in 2 or 5 and
            // anyone without a department. Devices are offered only with an area id above zero and
            // a kind that keeps users on the device or prefers pushed check-in.
            var me = LoginHandler.Me(ctx);
            return Ok(new
            {
                people = Repo.PendingEnroll().Where(x =>
                    !x.Active || x.EmpDeptId is not { } ed
                    || me is not Claims c || c.IsAdmin || c.DepartmentIds.Count == 0
                    || c.DepartmentIds.Contains(ed)),
                devices = Repo.Devices().Where(d =>
                    d.AreaId is { } a && a > 0
                    && (DeviceSdk.OnDeviceUsers(d.Kind)
                        || DeviceService.PreferredPushCheckIn(d.Kind)))
                    .Select(d => new { d.Id, d.Name, d.Kind, d.AreaId }),
            });
        });
        // ToActive is nullable and only an explicit true passes true; null and false both pass
        // false.
        app.MapPost("/api/enroll/resolve/{employeeId:long}", (long employeeId, ResolveBody b) =>
            Do(() => Repo.ResolveEnroll(employeeId, b.ToActive == true)));
        // Matches the staff member, active or not, on both device PIN and the device's area, so
        // the same PIN at another company is not picked.
        app.MapPost("/api/enroll/{deviceId:long}/{pin:long}", async (long deviceId, long pin) =>
        {
            var device = Repo.Devices().FirstOrDefault(x => x.Id == deviceId)
                ?? throw new ApiException("Device not found.", 404);
            var e = Repo.Employees(onlyActive: false)
                .FirstOrDefault(x => x.DevicePin == pin && x.AreaId == device.AreaId)
                ?? throw new ApiException($"No staff with PIN {pin} at this device's company.", 404);
            // The change is queued before the enrollment is resolved with the employee's current
            // Active flag, and ir.Moved decides which message the reply shows.
            var ir = QueueStaffIfChanged(e);
            Repo.ResolveEnroll(e.Id, e.Active);
            return Ok(new { ok = true, message = ir.Moved ? "Pushed to device." : "Registry updated.", intent = new { ok = ir.Moved, message = ir.Message, d = "" } });
        });

        // ---------- intended push panel ----------
        app.MapGet("/api/staff-intent/summary", () => Ok(Repo.IntentSummary()));
        app.MapGet("/api/staff-intent/achieved", (int page, int size) =>
        {
            // Paging is clamped: a page below 1 becomes 1, a size below 1 becomes 50, and size is
            // capped at 200. For example, page=0,size=500 asks the repository for zero-based page
            // 0 of 200 rows.
            if (page < 1) page = 1;
            if (size < 1) size = 50;
            size = Math.Min(size, 200);
            var total = Repo.IntentAchievedCount();
            var pages = Math.Max(1, (total + size - 1) / size);
            return Ok(Repo.IntentAchievedPage(page - 1, size));
        });

        // Device kinds that support Device->Device check-in/out push vs in-SDK user query/delete.
        app.MapGet("/api/intent/device-kinds", () =>
        {
            // One entry per distinct kind among stored devices. Distinct keeps ToDictionary from
            // meeting the same key twice when several devices share a kind.
            var kinds = Repo.Devices().Select(x => x.Kind).Distinct()
                .ToDictionary(kind => kind, kind => new
                {
                    push = DeviceService.PreferredPushCheckIn(kind),
                    users = DeviceSdk.OnDeviceUsers(kind),
                });
            return Ok(new { kinds });
        });

        // ---------- card/fingerprint directory import (ZKTeco / Inbio / BioStar2) ----------
        // Series-safe: each SDK has its own method IDs, user/fingerprint reader, scanners.
        app.MapPost("/api/devices/{id:long}/cards", async (long id) =>
        {
            // Devices of the Admiral kind are refused with 422 before the device is queried.
            var device = Repo.Devices().FirstOrDefault(x => x.Id == id)
                ?? throw new ApiException("Device not found.", 404);
            if (DeviceSdk.Is(device.Kind, DeviceSdk.Admiral))
                throw new ApiException("Card import isn't available from this device.", 422);

            var users = await DeviceService.GetUsersAsync(device);
            // Maps every device PIN in use to one employee name. When several employees share a
            // PIN, OrderByDescending on the bool puts the one in this device's area first;
            // otherwise the first in list order wins.
            var existing = Repo.Employees(onlyActive: false).Where(e => e.DevicePin is not null)
                .GroupBy(e => (long)e.DevicePin!)
                .ToDictionary(g => g.Key, g => g.OrderByDescending(e => e.AreaId == device.AreaId).First().Name,
                    EqualityComparer<long>.Default);

            // matched is that name or null, and isNew is true when no employee holds the pin;
            // hasFinger treats privilege value 2 as having a fingerprint.
            var rows = users.Select(u => new
            {
                pin = u.enrollNumber,
                name = u.name,
                cards = u.cards,
                // True only for real card/credential numbers. Fingerprint/face template
                // locators (bit-flags like 259) would render as a bogus, huge card value.
                cardLikely = LooksLikeCard(u.cards),
                hasFinger = u.privilege == 2,
                enabled = u.enabled,
                matched = existing.TryGetValue(u.enrollNumber, out var mn) ? mn : null,
                isNew = !existing.ContainsKey(u.enrollNumber),
            });
            return Ok(rows);
        });

        // Imports card numbers read from a device into staff records.
        app.MapPost("/api/devices/{id:long}/cards/import", async (long id, ImportCardsBody b) =>
        {
            var device = Repo.Devices().FirstOrDefault(x => x.Id == id)
                ?? throw new ApiException("Device not found.", 404);
            if (DeviceSdk.Is(device.Kind, DeviceSdk.Admiral))
                throw new ApiException("Card import isn't available from this device.", 422);

            var users = await DeviceService.GetUsersAsync(device);
            // An empty or missing pin list selects every user read from the device; otherwise only
            // users whose enroll number is in the set are taken.
            var wanted = (b.Pins ?? new List<long>()).ToHashSet();
            var selected = wanted.Count == 0 ? users : users.Where(u => wanted.Contains(u.enrollNumber));

            static string DeviceBadgeNo(StandaloneBridge.Models.UserEntry u)
            {
                // Only values that look like a card become a badge number. Anything else,
                // including null, yields an empty string.
                var c = (u.cards ?? "").Trim();
                return LooksLikeCard(c) ? c : ""; // fingerprint/face locators aren't badges
            }

            // Each selected user adds exactly one to added, updated or skipped, so the three
            // totals sum to the number selected.
            int added = 0, updated = 0, skipped = 0;
            foreach (var u in selected)
            {
                var deviceCard = DeviceBadgeNo(u);

                // This match ignores area, unlike the preview route, and takes the first employee
                // with the pin. The list is reloaded for each user, so an employee created earlier
                // in the loop is found by a later user with the same pin.
                var existing = Repo.Employees(onlyActive: false)
                    .FirstOrDefault(e => e.DevicePin == u.enrollNumber);

                if (existing is null)
                {
                    // Without CreateMissing, users unknown to the registry are skipped rather than
                    // created.
                    if (!b.CreateMissing) { skipped++; continue; }
                    // New staff get no department or area, and a blank device name becomes "User
                    // <pin>".
                    Repo.Save(new Employee
                    {
                        DevicePin = u.enrollNumber,
                        Name = string.IsNullOrWhiteSpace(u.name) ? $"User {u.enrollNumber}" : u.name.Trim(),
                        BadgeNo = deviceCard,
                        Active = u.enabled,
                    });
                    added++;
                }
                else if (b.Overwrite || string.IsNullOrWhiteSpace(existing.BadgeNo))
                {
                    // Runs when Overwrite is set or the existing badge is blank; with Overwrite, a
                    // non-card device value clears an existing badge to an empty string.
                    existing.BadgeNo = deviceCard;
                    Repo.Save(existing);
                    updated++;
                }
                else skipped++;
            }

            return Ok(new { added, updated, skipped });
        });

        // ---------- download staff from a device ----------
        app.MapPost("/api/devices/{id:long}/import", async (long id, HttpContext ctx) =>
        {
            var device = FindDevice(id);
            if (device.IsAdms)
            {
                // pull: the device cannot be reached; import what it has pushed to us,
                // queueing a "get user" for the next sync
                var count = AdmsService.ImportUsers(device.Id);
                AdmsService.Action(device, "users", ctx.User.Identity?.Name, null);
                return Results.Ok(new { found = AdmsService.Users(device.Id).Count, added = count, pending = true });
            }

            var users = await DeviceService.GetUsersAsync(device);
            // Duplicate enroll numbers keep their first entry: pins 7, 7, 9 give two unique users.
            var unique = users.GroupBy(u => u.enrollNumber).Select(g => g.First()).ToList();

            var existing = Repo.EmployeePins();
            // Only pins unknown to the whole registry are added, across all areas; existing staff
            // are not changed by this route.
            var fresh = unique.Where(u => !existing.Contains(u.enrollNumber)).ToList();
            // New staff go into the first department Repo.Departments returns, or into none when
            // there are no departments.
            var firstDept = Repo.Departments().FirstOrDefault();

            foreach (var u in fresh)
            {
                Repo.Save(new Employee
                {
                    DevicePin = u.enrollNumber,
                    Name = string.IsNullOrWhiteSpace(u.name) ? $"User {u.enrollNumber}" : u.name.Trim(),
                    DepartmentId = firstDept?.Id,
                    Active = u.enabled,
                });
            }

            return Results.Ok(new { found = unique.Count, added = fresh.Count });
        });

        // ---------- reports ----------
        app.MapPost("/api/reports", (ReportFilter f) =>
        {
            // Activity and StaffType strings map to filter values by exact, case-sensitive match;
            // any other value, including null, means All.
            var records = AttendanceService.Process(f.From, f.To, new AttendanceOptions(
                f.EmployeeId,
                f.DepartmentId,
                f.Activity switch
                {
                    "In" => ActivityFilter.In,
                    "Out" => ActivityFilter.Out,
                    "Incomplete" => ActivityFilter.Incomplete,
                    _ => ActivityFilter.All,
                },
                f.Location,
                f.StaffType switch
                {
                    "Employee" => StaffTypeFilter.Employee,
                    "Contractor" => StaffTypeFilter.Contractor,
                    _ => StaffTypeFilter.All,
                },
                f.Absences));

            // worked_hours adds up WorkedMinutes with null counted as 0 and casts the sum to int
            // for Fmt.Hours. The staff list for drilling down comes from Repo.Employees with the
            // report's area and department.
            return Ok(new
            {
                from = f.From.ToString("yyyy-MM-dd"),
                to = f.To.ToString("yyyy-MM-dd"),
                rows = records.Count,
                summary = new
                {
                    absent = records.Count(r => r.IsAbsent),
                    late = records.Count(r => r.IsLate),
                    early = records.Count(r => r.IsEarlyOut),
                    incomplete = records.Count(r => r.Status == DayStatus.Incomplete),
                    worked_hours = Fmt.Hours((int)records.Sum(r => r.WorkedMinutes ?? 0)),
                },
                // the job of the Department control was always to slice the
                // report; to drill into one staff head you had to pick them from
                // a separate list that knew nothing of the selected department
                // or company. the branch above knows both, so offer its people.
                employees = Repo.Employees(false, null, f.AreaId, f.DepartmentId).Select(e => new
                {
                    id = e.Id, name = e.Name, dept = e.DepartmentName,
                }),
            });
        });

        // Builds the attendance table for the posted filter and returns it as JSON.
        app.MapPost("/api/reports/table", (ReportFilter f) =>
            Ok(AttendanceReport.Build(f)));

        // the report as a document, for mailing. json is the default because the
        // sender is a server-side task, not a script.
        app.MapPost("/api/reports/table/export", (ExportBody b) =>
        {
            // A missing filter raises an ApiException before anything is built, and a blank name
            // becomes "report".
            var table = AttendanceReport.Build(b.Filter ?? throw new ApiException("Choose a report period."));
            var name = string.IsNullOrWhiteSpace(b.Name) ? "report" : b.Name!.Trim();
            var stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss");
            // "xlsx" and "pdf" pick those composers; any other Format, including null, gives JSON.
            // The file name is dalleVan_, the stamp, the name, then the time again and the
            // extension.
            var user = Current(b.Format == "xlsx"
                ? Compose.ReportXlsx(table, name, "",
                    $"dalleVan_{stamp}_{name}_{DateTime.Now.ToString("yyyyMMdd_HHmmss")}.xlsx")
                : b.Format == "pdf"
                    ? Compose.ReportPdf(table, name, "",
                        $"dalleVan_{stamp}_{name}_{DateTime.Now.ToString("yyyyMMdd_HHmmss")}.pdf")
                    : Compose.ReportJson(table, name, "",
                        $"dalleVan_{stamp}_{name}_{DateTime.Now.ToString("yyyyMMdd_HHmmss")}.json"));
            return Ok(new { message = user.Message, file = user.File, name = user.File });
        });

        // ---------- settings ----------
        // returns the saved profile in full, every group, including the
        // database details, so the app can hold it and put it straight back.
        app.MapGet("/api/db/profile", () => Ok(DbConn.Profile()));
        // Saves the posted database profile through DbConn and returns a confirmation string.
        app.MapPost("/api/db/profile", (Profile b) => Do(() =>
        {
            DbConn.SaveProfile(b);
            return "Profile saved.";
        }));
        app.MapPost("/api/db/profile/delete", (Profile b) => Do(() =>
        {
            // Deletes the profile by b.Name and echoes that name in the message.
            DbConn.DeleteProfile(b.Name!);
            return $"Removed profile '{b.Name}'.";
        }));

        // server-side logos, offered once the staff app has asked for them
        app.MapGet("/api/settings/logos", () =>
        {
            var dir = AppPaths.LogosDir;
            // A missing logos folder yields an empty list rather than an error. Files detected as
            // PNG are listed only if the extension is also .png, other types pass, and a logo
            // counts as active when its fingerprint equals the stored LogoHash.
            var rows = Directory.Exists(dir) ? Directory.EnumerateFiles(dir)
                .Where(f => Compose.LogoMime(f) != "image/png" || Path.GetExtension(f).ToLowerInvariant() is ".png")
                .OrderBy(Path.GetFileName).Select(f =>
                    new { name = Path.GetFileName(f), active = FileData.Fingerprint(f) == AppSettings.Current.LogoHash })
                : Enumerable.Empty<object>();
            return Ok(new { dir, files = rows });
        });
        // a logo chosen from the machine's file dialog. the browser never sees
        // the finished image, so every later report, pdf and mail uses it.
        app.MapPost("/api/settings/logo-upload", (LogoUpload b) => Do(() =>
        {
            // Stores the uploaded data under the given name through Compose.StoreLogo.
            Compose.StoreLogo(b.Data!, b.Name);
            return $"Logo {b.Name} adopted for all documents.";
        }));
        app.MapPost("/api/settings/logo/delete", (LogoUpload b) => Do(() =>
        {
            // GetFileName strips any directory part. Names that are empty, start with a dot or
            // still hold a separator are refused with 422, so the combined path is a direct child
            // of LogosDir.
            var name = Path.GetFileName(b.Name?.Trim() ?? "");
            if (name is { Length: 0 } || name is { } n && (n.StartsWith('.') || n.Contains(Path.DirectorySeparatorChar)))
                throw new ApiException("Choose a logo file first.", 422);
            var path = Path.Combine(AppPaths.LogosDir, name);
            if (!File.Exists(path)) throw new ApiException("No such logo.", 404);

            // The step-in check and the admin log write share AdminLog.Gate. An entry is written
            // only when StepInRequired returns true, and the file is deleted after the lock is
            // released either way.
            lock (AdminLog.Gate)
            {
                if (AdminLog.StepInRequired("Delete logo", new
                {
                    name,
                    active = FileData.Fingerprint(path) == AppSettings.Current.LogoHash,
                }))
                {
                    AdminLog.WriteLocked("logo", null, null, "Logo deleted", new() { name });
                }
            }
            File.Delete(path);
            return $"Removed logo {name}.";
        }));
        // Reports the app's working folders so the client can show them and name them back to
        // open-folder.
        app.MapGet("/api/settings/meta", () => Ok(new
        {
            exe_dir = AppPaths.ExeDir,
            bak_dir = AppPaths.BakDir,
            logs_dir = AppPaths.LogsDir,
            data_dir = AppPaths.DataDir,
            logo_dir = AppPaths.LogosDir,
            reports_dir = AppPaths.ReportsDir,
            tmp_dir = AppPaths.TmpDir,
        }));
        app.MapPost("/api/settings/open-folder", (OpenFolder f) => Do(() =>
        {
            // The client names a fixed key, never a path; an unknown key gets 422, and a folder
            // that doesn't exist yet gets 422 as well.
            var path = f.Path switch
            {
                "exe_dir" => AppPaths.ExeDir,
                "bak_dir" => AppPaths.BakDir,
                "logs_dir" => AppPaths.LogsDir,
                "data_dir" => AppPaths.DataDir,
                "logo_dir" => AppPaths.LogosDir,
                "reports_dir" => AppPaths.ReportsDir,
                "tmp_dir" => AppPaths.TmpDir,
                _ => throw new ApiException("Unknown folder.", 422),
            };
            if (!Directory.Exists(path)) throw new ApiException($"Folder doesn't exist: {path}", 422);

            // The folder opens on the machine running the server, with explorer, open or xdg-open
            // depending on the platform.
            if (OperatingSystem.IsWindows()) System.Diagnostics.Process.Start("explorer.exe", path);
            else if (OperatingSystem.IsMacOS()) System.Diagnostics.Process.Start("open", path);
            else System.Diagnostics.Process.Start("xdg-open", path);
            return $"Opened {path}.";
        }));
        app.MapPost("/api/settings/test-mail", (Settings s) => Do(() =>
        {
            // The posted settings are saved before the test mail is sent.
            AppSettings.Save(s);
            Mailer.Test();
            return $"A test mail has been sent to {AoD(AppSettings.Current.AdminMail, "the admin")}.";
        }));
        // Sends a test push report and returns its result as ok.
        app.MapPost("/api/settings/test-push-mail", async () => Ok(
            new { ok = await EnrollPushReport.SendTestAsync() }));
        app.MapPost("/api/settings/test-smtp", (Settings s) => Do(() =>
        {
            // The posted settings are saved before the SMTP connection is tried.
            AppSettings.Save(s);
            Mailer.Connect();
            return "SMTP server connected OK. dalleVan is ready to send the Timecard Report automatically.";
        }));
        app.MapPost("/api/settings/bank-file", (BankFileBody b) => Do(() =>
        {
            // Format defaults to "sap" and Mark to true when they are omitted.
            var r = BankFile.Run(b.Format ?? "sap", mark: b.Mark ?? true);
            return $"Bank file created: {r.Count} employees / {r.Rows} rows — saved to {r.File}.";
        }));
        app.MapPost("/api/settings/email-reports", () => Do(() =>
        {
            // Sends the report mailings and reports how many reports went to how many recipients.
            var r = Mailing.Send();
            return $"{r.Sent} report(s) emailed to {r.Recipients} recipient(s).";
        }));
        app.MapPost("/api/settings/lan-ip", (LanIpBody b) => Do(() =>
        {
            // The posted IP text goes through ParseLanIp before Lan.Save stores it.
            Lan.Save(ParseLanIp(b.Ip));
            return "LAN IP saved.";
        }));
        app.MapPost("/api/settings/test-sms", (TestSmsBody b) => Do(() =>
        {
            // Settings are saved after the test SMS has been sent.
            Sms.Test(b.Recipient, b.Sender);
            AppSettings.Save();
            return $"Test SMS sent to {b.Recipient}.";
        }));
        app.MapPost("/api/settings/bulk", (SettingsBulk b) => Do(() =>
        {
            if (b.Backup is { BackupTime: not null })
                _ = TimeSpan.TryParse(b.Backup.BackupTime, out _);
            // Scheduler.Reset runs after Apply, so it works from the settings just applied.
            AppSettings.Apply(b);
            Scheduler.Reset();
            return "All settings saved.";
        }));
        app.MapPost("/api/settings", (Settings s) => Do(() =>
        {
            // Saves the posted settings object and returns a confirmation string.
            AppSettings.Save(s);
            return "Settings saved.";
        }));

        // ---------- benefits (adjusts paid pay; states + physical pass needed) ----------
        app.MapGet("/api/benefits", () => Ok(Benefits.All()));
        // Returns the list of benefit states held by the Benefits service.
        app.MapGet("/api/benefits/states", () => Ok(DalleVan.Services.Benefits.States));
        app.MapPost("/api/benefits", (Benefit b) =>
        {
            // A null Id produces the "added" message, and any other Id produces "updated".
            DalleVan.Services.Benefits.Save(b);
            return Ok(new { ok = true, message = b.Id is null ? "Benefit added." : "Benefit updated." });
        });
        app.MapPost("/api/benefits/{id:long}/delete", (long id) =>
        {
            // Removes the benefit by id and returns the fixed confirmation message.
            DalleVan.Services.Benefits.Delete(id);
            return Ok(new { ok = true, message = "Benefit removed (cut-off kept for the payroll)." });
        });
        // Reports the ineffective result and the department result for one benefit.
        app.MapGet("/api/benefits/{id:long}/intent", (long id) => Ok(new
        {
            ineffective = DalleVan.Services.Benefits.Ineffective(id),
            department = DalleVan.Services.Benefits.IneffectiveDepartment(id),
        }));

        // fitness check-in (Khiche, below) fetches member photos from the Fitness
        // app fine (RawWeb) but ZKTeco can't negotiate its SSL (device_ping fails).
        // Checking in from an attendance device needs the device to PUSH the punch
        // to us — ZKTeco's Work Code push (needs a device push reconfig) OR an
        // HTTP-capable attendance terminal. This uses the latter: the device pushes
        // the punch over HTTP + photo (JSON, iClock/IClocking-style) and Lite does
        // the two-provider check-in itself. Switching is fully optional.
        app.MapPost("/api/fitness/checkin", (CheckinForm f) =>
        {
            // Only active staff are searched, and the PIN's string form must equal BadgeNo exactly
            // under ordinal comparison, so PIN 1234 matches only "1234".
            var emp = Repo.Employees(onlyActive: true)
                .FirstOrDefault(e => string.Equals(e.BadgeNo, f.Pin.ToString(), StringComparison.Ordinal));
            if (emp is null) throw new ApiException("No registered employee matches that PIN.", 422);

            // The member lookup runs before Checkin, so a PIN the fitness service doesn't know
            // ends with 422 and is never checked in.
            var member = FitClient.RawWeb(emp.BadgeNo!);
            if (member is null) throw new ApiException("The Fitness app doesn't recognise that member PIN.", 422);

            var ci = FitClient.Checkin(emp.BadgeNo!);

            JsonElement el = default;
            // hasJson is true only when Checkin returned a value with a message property, and el
            // then holds that property.
            var hasJson = ci is not null && ci.Value.TryGetProperty("message", out el);

            // The fitness member list (/api/fitness/member/list) is the admin-managed authority
            // for membership status — /raw_web only reflects the single member's own record and
            // is NOT refreshed by admin fee payments, which means someone who just paid in the
            // Fitness app would still look suspended (ind=1) until their raw_web row was synced.
            // If this member IS in the admin list, trust that record over the stale single lookup.
            var listed = FitClient.FindMemberInList(emp.BadgeNo!);
            // A member found in the admin list overwrites the single record's period with the
            // list's period, or empty, and its photo with the list's email field.
            if (listed is not null)
            {
                member["period"] = listed.period ?? "";
                member["photo"] = listed.email;
            }

            // treat the display name the same way every other app does: trim,
            // then squash all whitespace to single spaces — the Fitness app's
            // names often come padded or double-spaced, which read badly on screen
            var name = Regex.Replace((member["name"] ?? "").Trim(), @"\s+", " ");
            // TrimMoney strips whitespace and then leading zeros: " 0050 " becomes "50", and "0"
            // becomes empty and is then dropped from the joined line.
            string TrimMoney(string? v) => (v ?? "").Trim().TrimStart('0');

            // A missing ind counts as "0"; the member is suspended when ind is "1" or the period
            // is the literal "0000-00-00".
            var ind = member["ind"] ?? "0";
            var period = member["period"] ?? "";
            var suspended = ind == "1" || period == "0000-00-00";

            // The message is the reply's string message, empty when that property isn't a string,
            // or the unreachable text when there was no JSON.
            var message = !hasJson ? $"Could not reach the Fitness app ({FitClient.Base})."
                : el.ValueKind == JsonValueKind.String
                    ? el.GetString()!
                    : "";

            // Patterns are tried in order, case-insensitively, and the first match wins: "Welcome
            // back" gives welcome, while an empty or unmatched message gives error.
            var outcome = message switch
            {
                _ when message.Length == 0 => "error",
                _ when Regex.IsMatch(message, @"^Welcome\b", RegexOptions.IgnoreCase) => "welcome",
                _ when Regex.IsMatch(message, @"reached criteria", RegexOptions.IgnoreCase) => "criteria",
                _ when Regex.IsMatch(message, @"active members? only", RegexOptions.IgnoreCase) => "not_member",
                _ when Regex.IsMatch(message, @"breaks weight measurement", RegexOptions.IgnoreCase) => "weight_flagged",
                _ => "error",
            };

            // These are written by hand into the Python/MySQL strings below — phrasebook
            // texts are data, not part of those literals, so they arrive already translated
            // and are passed in through the PHRASES halves rather than substituted.
            var welcomeHello = WebLoc.ForApp("Web", "fit.welcomeHello");
            // Both greetings come from the "Web" phrasebook, so they arrive already translated.
            var welcomeGoodLuck = WebLoc.ForApp("Web", "fit.welcomeGoodLuck");

            // Only a welcome builds a card, in checkout mode with the suspended flag and the
            // posted photo.
            if (hasJson && outcome == "welcome")
            {
                var card = FitClient.Card(
                    emp.BadgeNo!, "checkout", "", "", "",
                    suspended,
                    "",
                    f.Photo);

                // the "•" separator is plain text data, not a phrasebook string, so
                // PHRASES can't carry it; only its two words are translated.
                var line = string.Join(" • ", new[]
                {
                    member["plan"],
                    TrimMoney(member["fee"]),
                    TrimMoney(member["balance"]),
                }.Where(x => !string.IsNullOrWhiteSpace(x)));

                // Adds two parts under the card's python.parts: a greeting with first name, PIN
                // and the optional plan, fee and balance line, and a good-luck note.
                JsonArray(card, "python", "parts",
                    JsonObject(
                        "title", welcomeHello,
                        "body", $"{member["first_name"]}\nPIN: {member["pin"]}{(line != "" ? $"\n{line}" : "")}",
                        "color", "text-2xl font-extrabold text-emerald-800 tracking-wide"),
                    JsonObject(
                        "title", welcomeGoodLuck,
                        "body", "Your appointment & payment logged.",
                        "color", "text-xs text-emerald-700"));

                return Ok(new
                {
                    present = PresentRecord(emp, card),
                });
            }

            // Any other JSON reply still returns present, but without a card.
            if (hasJson) return Ok(new
            {
                present = PresentRecord(emp, null),
            });

            // Reached only when Checkin gave no JSON; message then already holds the unreachable
            // text.
            throw new ApiException(message.Length > 0 ? message : $"Could not reach the Fitness app ({FitClient.Base}).", 422);
        });

        // Device-side check-in by badge. An ApiException becomes an ok reply with ok false and the
        // error text, so the device reads the outcome from the body; other exceptions are not
        // caught here.
        app.MapPost("/api/fitness/device/checkin", (CheckinForm f) =>
        {
            try
            {
                var result = DalleVan.Services.FitCheckins.CheckinByBadge(f.Pin.ToString());
                return Ok(new
                {
                    ok = true,
                    present = result.Message,
                });
            }
            catch (ApiException ex)
            {
                return Ok(new
                {
                    ok = false,
                    error = ex.Message,
                });
            }
        });
    }
}
