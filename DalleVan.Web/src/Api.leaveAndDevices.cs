/*
 * Registers the admin HTTP endpoints for leave types, leave records, attendance punches and
 * devices on the route group passed in. The leave listing loads types, employees, departments and
 * posts into dictionaries once per request and joins them to each leave row, adding names and a
 * computed day count. Manual punches are created here tagged "manual", and the punch delete route
 * removes only rows carrying that tag. Most per-device routes branch on IsAdms: for those devices,
 * AdmsService queues the work for the device's next contact; otherwise DeviceService or
 * DeviceAdmin reaches the device during the request. The clearing and deleting routes check the
 * credential lengths first, then resolve an actor through SuperGate, and pass that label and the
 * caller's IP to DeviceAdmin.
 */
using System.Data;
using Dapper;
using DalleVan.Core;
using DalleVan.Data;
using DalleVan.Services;

namespace DalleVan.Web;

public static partial class Api
{
  /// <summary>
  /// For both leave types and leaves, POST forces Id to 0 and PUT takes it from the route, so an id
  /// in the body is always ignored; the object is echoed back after the Check helper has passed it
  /// to Repo.Save.
  /// </summary>
  static void MapLeave(RouteGroupBuilder admin)
  {
    admin.MapGet("/leave-types", () => Results.Ok(Repo.LeaveTypes()));
    admin.MapPost("/leave-types", (LeaveType t) => { t.Id = 0; Repo.Save(CheckLeaveType(t)); return Results.Ok(t); });
    admin.MapPut("/leave-types/{id:long}", (long id, LeaveType t) => { t.Id = id; Repo.Save(CheckLeaveType(t)); return Results.Ok(t); });
    admin.MapDelete("/leave-types/{id:long}", (long id) => { Repo.DeleteLeaveType(id); return Results.Ok(); });

    admin.MapGet("/leaves", (string from, string to) =>
    {
      // Both from and to are required query strings, parsed by Date with the parameter name passed
      // along.
      var rows = Repo.Leaves(Date(from, nameof(from)), Date(to, nameof(to)));
      // The lookups are built once, so each row costs dictionary reads rather than another
      // repository call.
      var types = Repo.LeaveTypes().ToDictionary(t => t.Id);
      var emps = Repo.Employees().ToDictionary(e => e.Id);
      var depts = Repo.Departments().ToDictionary(d => d.Id);
      // Posts are grouped by name ignoring case, keeping the first, so "Clerk" and "clerk" become
      // one entry instead of making ToDictionary throw on a duplicate key.
      var posts = Repo.Posts().GroupBy(p => p.Name, StringComparer.OrdinalIgnoreCase)
                      .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
      return Results.Ok(rows.Select(l =>
      {
        // An unknown employee id leaves emp null, which turns the department and post fields into
        // nulls rather than failing the request.
        var emp = emps.GetValueOrDefault(l.EmployeeId);
        var dept = emp?.DepartmentId is { } di ? depts.GetValueOrDefault(di) : null;
        var post = emp?.Designation is { } ds ? posts.GetValueOrDefault(ds) : null;
        // days comes from LeaveService.LeaveDays with the leave's type, or null when the leave has
        // no type id or the id is not in the lookup.
        return new
        {
          l.Id,
          l.EmployeeId,
          l.LeaveTypeId,
          l.FromDate,
          l.ToDate,
          l.Reason,
          l.EmployeeName,
          l.LeaveTypeName,
          l.LeaveTypeCode,
          l.HalfDay,
          l.HalfPart,
          employeeDesignation = emp?.Designation,
          employeePostShortName = post?.ShortName,
          employeeDepartmentName = dept?.Name,
          employeeDepartmentShortName = dept?.ShortName,
          days = LeaveService.LeaveDays(l, l.LeaveTypeId is { } x ? types.GetValueOrDefault(x) : null, emp),
        };
      }));
    });

    // Live duration for the form: returns the day count, whether the type reduces weekends/holidays, and
    // the employee's remaining balance (when the type counts against one). For a half-day, halves the count.
    admin.MapGet("/leaves/preview", (long employeeId, long leaveTypeId, string from, string to,
                                      long? excludeId, bool? halfDay) =>
    {
      var emp = Found(Repo.Employees().FirstOrDefault(x => x.Id == employeeId), "Staff");
      var type = Found(Repo.LeaveTypes().FirstOrDefault(x => x.Id == leaveTypeId), "Leave type");
      // A range with to before from gives 0 days without calling CountDays; only halfDay == true
      // halves, so null and false both count full, and a count of 3 becomes 1.5.
      var f = Date(from, nameof(from)); var t = Date(to, nameof(to));
      var days = t < f ? 0 : LeaveService.CountDays(f, t, type, emp) * (halfDay == true ? 0.5 : 1);
      var b = LeaveService.Balance(emp, type, f, excludeId);
      return Results.Ok(new
      {
        days,
        reduces = type.ReduceWeekend || type.ReduceHoliday,
        balance = b is null ? null : new { b.Entitled, b.CarriedForward, b.Used, b.Total, b.Remaining },
        tracks = type.AppliesTo(emp),
      });
    });
    admin.MapPost("/leaves", (Leave l) => { l.Id = 0; Repo.Save(CheckLeave(l)); return Results.Ok(l); });
    admin.MapPut("/leaves/{id:long}", (long id, Leave l) => { l.Id = id; Repo.Save(CheckLeave(l)); return Results.Ok(l); });
    admin.MapDelete("/leaves/{id:long}", (long id) => { Repo.DeleteLeave(id); return Results.Ok(); });
  }

  static void MapPunches(RouteGroupBuilder admin)
  {
    // pin is optional and passed to Repo.Punches as given, null included.
    admin.MapGet("/punches", (string from, string to, long? pin) => Results.Ok(Repo.Punches(Date(from, nameof(from)), Date(to, nameof(to)), pin)));

    // Manually add the actual in/out punches for one employee on one day. First/last time punches, so they
    // reuse the same work-day pairing as every other punch.
    admin.MapPost("/punches/manual", (ManualPunchBody b, HttpContext ctx) =>
    {
      var emp = Found(Repo.Employees().FirstOrDefault(x => x.Id == b.EmployeeId), "Staff");
      var day = Date(b.Date, nameof(b.Date));
      var inTime = Time(b.InTime, "In time");
      // The reason is required, and the same remark, holding the signed-in name and "(web)", goes
      // on both punches.
      var remarks = $"{Req(b.Reason, "Reason")} — by {ctx.User.Identity?.Name} (web)";
      var punches = new List<Punch> { Manual(emp, day, inTime, remarks) };
      // Out time is optional, but when given it must be strictly later on the same day: in 09:00
      // with out 09:00 is rejected, so a shift crossing midnight cannot be entered as one pair
      // here.
      if (!string.IsNullOrEmpty(b.OutTime))
      {
        var outTime = Time(b.OutTime, "Out time");
        if (outTime <= inTime) throw new ApiException("Out time must be after In time.", 400);
        punches.Add(Manual(emp, day, outTime, remarks));
      }
      // duplicates is derived from the returned count: with two punches and one already stored,
      // added is 1 and duplicates is 1.
      var added = Repo.InsertPunches(punches);
      AppLog.Info($"Manual punch(es) for {emp.Name} on {day} by {ctx.User.Identity?.Name}: {added} added");
      return Results.Ok(new { added, duplicates = punches.Count - added });
    });

    // Remove one web-added punch. Only rows tagged "manual" are deletable — punches imported from the
    // device log stay untouched, so there's no path to destroy real attendance data.
    admin.MapDelete("/punches/{id:long}", (long id) =>
    {
      using var con = Db.Open();
      // ExecuteScalar yields null both when no row matches and when the row's source is null;
      // either case answers 404.
      var src = con.ExecuteScalar<string?>("SELECT source FROM punches WHERE id=@id", new { id });
      if (src is null) throw new ApiException("Punch not found.", 404);
      if (src != "manual") throw new ApiException("Only manual punches can be deleted.", 400);
      // The source check runs on its own connection before Repo.DeletePunch is called.
      Repo.DeletePunch(id);
      return Results.Ok();
    });
  }

  /// <summary>
  /// The employee's device PIN and the day plus time form the punch; the "manual" source is what
  /// the punch delete route requires.
  /// </summary>
  static Punch Manual(Employee e, DateOnly day, TimeOnly time, string remarks) => new()
  {
    DevicePin = e.DevicePin,
    PunchTime = day.ToDateTime(time).ToDb(),
    Source = "manual",
    Remarks = remarks,
  };

  static void MapDevices(RouteGroupBuilder admin)
  {
    admin.MapPost("/devices/check", HealthCheckAsync);
    admin.MapGet("/devices", ListDevices);
    admin.MapPost("/devices", AddDeviceAsync);
    admin.MapPut("/devices/{id:long}", UpdateDeviceAsync);
    admin.MapDelete("/devices/{id:long}", DeleteDevice);
    admin.MapPost("/devices/sync-all", SyncAllDevicesAsync);
    admin.MapPost("/devices/{id:long}/test", TestDeviceAsync);
    // forceFull is an optional query flag forwarded unchanged to the sync.
    admin.MapPost("/devices/{id:long}/sync", (long id, bool? forceFull, HttpContext ctx) => SyncDeviceLogsAsync(id, forceFull, ctx));
    // Download staff from a device: PINs not yet on file become new staff.
    admin.MapPost("/devices/{id:long}/import-users", async (long id, HttpContext ctx) =>
    {
      var device = FindDevice(id);
      if (device.IsAdms)
      {
        // The device cannot be reached: import what it has pushed, and queue a "get user" for its next contact.
        var count = AdmsService.ImportUsers(device.Id);
        AdmsService.Action(device, "users", ctx.User.Identity?.Name, null);
        return Results.Ok(new { found = AdmsService.Users(device.Id).Count, added = count, pending = true });
      }
      // Users are deduplicated by enrollNumber, keeping the first, so two entries with the same
      // PIN count once in found.
      var unique = (await DeviceService.GetUsersAsync(device)).GroupBy(u => u.enrollNumber).Select(g => g.First()).ToList();
      var existing = Repo.EmployeePins();
      // Only PINs with no employee become new staff; existing employees are not changed.
      var fresh = unique.Where(u => !existing.Contains(u.enrollNumber)).ToList();
      // New staff go into the first department Repo.Departments returns, or none when there are no
      // departments; a blank device name becomes "User " plus the PIN, and Active copies the
      // device's enabled flag.
      var firstDept = Repo.Departments().FirstOrDefault();
      foreach (var u in fresh)
        Repo.Save(new Employee { DevicePin = u.enrollNumber, Name = string.IsNullOrWhiteSpace(u.name) ? $"User {u.enrollNumber}" : u.name.Trim(), DepartmentId = firstDept?.Id, Active = u.enabled });
      return Results.Ok(new { found = unique.Count, added = fresh.Count });
    });
    // Write staff names to a device: the working staff with the chosen PINs, or every working one when none are chosen.
    admin.MapPost("/devices/{id:long}/sync-names", async (long id, List<long> pins, HttpContext ctx) =>
    {
      var device = FindDevice(id);
      // An empty pins list selects all active staff; chosen PINs that belong to no active employee
      // are left out without error.
      var staff = Repo.Employees(activeOnly: true).Where(e => pins.Count == 0 || pins.Contains(e.DevicePin)).ToList();
      if (device.IsAdms)
      {
        AdmsService.UploadUsers(device, staff, false, ctx.User.Identity?.Name);
        // For queued devices every selected employee is reported as uploaded with no errors, since
        // nothing has reached the device yet.
        return Results.Ok(new { uploaded = staff.Count, total = staff.Count, errors = new List<string>(), pending = true });
      }
      var (uploaded, errors) = await DeviceService.UploadEmployeesAsync(device, staff);
      return Results.Ok(new { uploaded, total = staff.Count, errors });
    });
    admin.MapPost("/devices/{id:long}/set-time", async (long id, HttpContext ctx) =>
    {
      var device = FindDevice(id);
      if (device.IsAdms) AdmsService.Action(device, "time", ctx.User.Identity?.Name, null);
      else await DeviceService.SetTimeToNowAsync(device);
      // The returned time is this server's local clock when the response is built, not a value
      // read back from the device.
      return Results.Ok(new { now = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") });
    });
    admin.MapPost("/devices/{id:long}/clear-all", async (long id, AdminCreds cred, HttpContext ctx) =>
    {
      // Username must be 1 to 31 characters and password 1 to 11; both are checked before the
      // device lookup or SuperGate is reached.
      if (string.IsNullOrEmpty(cred.Username) || cred.Username.Length >= 32)
        throw new ApiException("Admin username validation error.");
      if (string.IsNullOrEmpty(cred.Password) || cred.Password.Length >= 12)
        throw new ApiException("Admin password validation error.");
      var device = FindDevice(id);
      // This route resolves the actor through SuperGate.Check, whereas the user, staff and admin
      // clearing routes use AdminOrSuper.
      var actor = SuperGate.Check(cred.Username, cred.Password, ctx);
      return Results.Ok(new { message = await DeviceAdmin.ClearAllDataAsync(device, UserLabel(actor, ctx), ctx.Connection.RemoteIpAddress?.ToString()) });
    });
    admin.MapPost("/devices/{id:long}/clear-logs", async (long id, AdminCreds cred, HttpContext ctx) =>
    {
      if (string.IsNullOrEmpty(cred.Username) || cred.Username.Length >= 32)
        throw new ApiException("Admin username validation error.");
      if (string.IsNullOrEmpty(cred.Password) || cred.Password.Length >= 12)
        throw new ApiException("Admin password validation error.");
      var device = FindDevice(id);
      var actor = SuperGate.Check(cred.Username, cred.Password, ctx);
      return Results.Ok(new { message = await DeviceAdmin.ClearLogsOnlyAsync(device, UserLabel(actor, ctx), ctx.Connection.RemoteIpAddress?.ToString()) });
    });
    admin.MapPost("/devices/{id:long}/sample-download", async (long id, HttpContext ctx) =>
      Results.Ok(new { message = await DeviceAdmin.DownloadSampleAsync(FindDevice(id), ctx.User.Identity?.Name, ctx.Connection.RemoteIpAddress?.ToString()) }));
    admin.MapPost("/devices/{id:long}/sample-upload", async (long id, HttpContext ctx) =>
      Results.Ok(new { message = await DeviceAdmin.UploadSampleAsync(FindDevice(id), ctx.User.Identity?.Name, ctx.Connection.RemoteIpAddress?.ToString()) }));
    // The device's users, each with whether its PIN belongs to staff or a member on this PC.
    admin.MapGet("/devices/{id:long}/users", async (long id) =>
    {
      var users = await DeviceAdmin.UsersAsync(FindDevice(id));
      // PinStatus returns a function from PIN to a (state, name) pair, applied to each device user
      // after ordering by PIN.
      var status = DeviceAdmin.PinStatus();
      return Results.Ok(users.OrderBy(u => u.pin).Select(u => { var (state, name) = status(u.pin); return new { u.pin, u.name, state, on_pc = name }; }));
    });

    // The route id here is an employee id, not a device id; the count of removals comes from
    // DeviceAdmin.RemoveStaffAsync.
    admin.MapPost("/employees/{id:long}/remove-from-devices", async (long id, AdminCreds cred, HttpContext ctx) =>
    {
      if (string.IsNullOrEmpty(cred.Username) || cred.Username.Length >= 32)
        throw new ApiException("Admin username validation error.");
      if (string.IsNullOrEmpty(cred.Password) || cred.Password.Length >= 12)
        throw new ApiException("Admin password validation error.");
      var employee = Found(Repo.Employees().FirstOrDefault(e => e.Id == id), "Staff");
      var actor = SuperGate.AdminOrSuper(cred.Username, cred.Password, ctx);
      return Results.Ok(new { removed = await DeviceAdmin.RemoveStaffAsync(employee, UserLabel(actor, ctx), ctx.Connection.RemoteIpAddress?.ToString()) });
    });

    admin.MapPost("/devices/{id:long}/delete-users-secure", async (long id, DeleteUsersBody body, HttpContext ctx) =>
    {
      // These limits use >, so usernames up to 32 and passwords up to 12 characters pass; a null
      // Pins list is treated as empty both for the delete and for the log line.
      if (string.IsNullOrEmpty(body.Username) || body.Username.Length > 32)
        throw new ApiException("Admin username validation error.");
      if (string.IsNullOrEmpty(body.Password) || body.Password.Length > 12)
        throw new ApiException("Admin password validation error.");
      var device = FindDevice(id);
      var actor = SuperGate.AdminOrSuper(body.Username, body.Password, ctx);
      var message = await DeviceAdmin.DeleteUsersAsync(device, body.Pins ?? new(), UserLabel(actor, ctx), ctx.Connection.RemoteIpAddress?.ToString());
      AppLog.Info($"Secure delete executed for users {string.Join(",", body.Pins ?? new())} on device {id} by {ctx.User.Identity?.Name}: {message}");
      return Results.Ok(new { message });
    });
    admin.MapPost("/devices/{id:long}/clear-admin", async (long id, AdminCreds cred, HttpContext ctx) =>
    {
      if (string.IsNullOrEmpty(cred.Username) || cred.Username.Length >= 32)
        throw new ApiException("Admin username validation error.");
      if (string.IsNullOrEmpty(cred.Password) || cred.Password.Length >= 12)
        throw new ApiException("Admin password validation error.");
      var device = FindDevice(id);
      var actor = SuperGate.AdminOrSuper(cred.Username, cred.Password, ctx);
      return Results.Ok(new { message = await DeviceAdmin.ClearAdminAsync(device, UserLabel(actor, ctx), ctx.Connection.RemoteIpAddress?.ToString()) });
    });

    // Check an admin or super login before the custom-command screen opens.
    admin.MapPost("/devices/custom/unlock", (AdminCreds cred, HttpContext ctx) =>
    {
      if (string.IsNullOrEmpty(cred.Username) || cred.Username.Length >= 32)
        throw new ApiException("Admin username validation error.");
      if (string.IsNullOrEmpty(cred.Password) || cred.Password.Length >= 12)
        throw new ApiException("Admin password validation error.");
      SuperGate.AdminOrSuper(cred.Username, cred.Password, ctx);
      return Results.Ok();
    });

    admin.MapPost("/devices/{id:long}/custom-command", async (long id, CustomCommandBody body, HttpContext ctx) =>
    {
      // Command must be 1 to 31 characters: "custom" parses the caller's text, a preset key uses
      // that preset's title and options, and anything else answers 400.
      if (string.IsNullOrEmpty(body.Command) || body.Command.Length >= 32)
        throw new ApiException("Custom command validation error.");
      var device = FindDevice(id);
      var actor = SuperGate.AdminOrSuper(body.Username, body.Password, ctx);
      IReadOnlyList<DeviceOption> options;
      string name;
      if (body.Command == "custom") { options = DeviceCommands.Parse(body.Text, body.ReadOnly); name = "Own command"; }
      else if (DeviceCommands.Presets.TryGetValue(body.Command, out var preset)) { name = preset.Title; options = preset.Options; }
      else throw new ApiException("Unknown command.", 400);
      return Results.Ok(await DeviceCommands.RunAsync(device, name, options, body.Restart, body.ReadOnly, UserLabel(actor, ctx), ctx.Connection.RemoteIpAddress?.ToString()));
    });

    // Admin operation log: who ran what on which device.
    admin.MapGet("/devices/audit", () => { var (name, mac) = DeviceAdmin.Machine(); return Results.Ok(new { machine = new { name, mac }, rows = DeviceAdmin.AuditLog(200) }); });

    // The area id goes straight to AreaSync.RunAsync, and its result is returned as the response
    // body.
    admin.MapPost("/devices/area-sync/{areaId:long}", async (long areaId) => Results.Ok(await AreaSync.RunAsync(areaId)));
  }
}
