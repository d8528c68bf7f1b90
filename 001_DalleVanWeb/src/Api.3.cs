using System.Data;
using Dapper;
using DalleVan.Core;
using DalleVan.Data;
using DalleVan.Devices;
using DalleVan.Services;

namespace DalleVan.Web;

public static partial class Api
{
  static void MapLeave(RouteGroupBuilder admin)
  {
    admin.MapGet("/leave-types", () => Results.Ok(Repo.LeaveTypes()));
    admin.MapPost("/leave-types", (LeaveType t) => { t.Id = 0; Repo.Save(CheckLeaveType(t)); return Results.Ok(t); });
    admin.MapPut("/leave-types/{id:long}", (long id, LeaveType t) => { t.Id = id; Repo.Save(CheckLeaveType(t)); return Results.Ok(t); });
    admin.MapDelete("/leave-types/{id:long}", (long id) => { Repo.DeleteLeaveType(id); return Results.Ok(); });

    admin.MapGet("/leaves", (string from, string to) =>
    {
      var rows = Repo.Leaves(Date(from, nameof(from)), Date(to, nameof(to)));
      var types = Repo.LeaveTypes().ToDictionary(t => t.Id);
      var emps = Repo.Employees().ToDictionary(e => e.Id);
      var depts = Repo.Departments().ToDictionary(d => d.Id);
      var posts = Repo.Posts().GroupBy(p => p.Name, StringComparer.OrdinalIgnoreCase)
                      .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
      return Results.Ok(rows.Select(l =>
      {
        var emp = emps.GetValueOrDefault(l.EmployeeId);
        var dept = emp?.DepartmentId is { } di ? depts.GetValueOrDefault(di) : null;
        var post = emp?.Designation is { } ds ? posts.GetValueOrDefault(ds) : null;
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
      var f = Date(from, nameof(from)); var t = Date(to, nameof(to));
      var days = t < f ? 0 : LeaveService.CountDays(f, t, type, emp) * (halfDay == true ? 0.5 : 1);
      var reduce = type.ReduceWeekend || type.ReduceHoliday;
      var b = LeaveService.Balance(emp, type, f, excludeId);
      return Results.Ok(new
      {
        days,
        reduces = reduce,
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
    admin.MapGet("/punches", (string from, string to, long? pin) => Results.Ok(Repo.Punches(Date(from, nameof(from)), Date(to, nameof(to)), pin)));

    // Manually add the actual in/out punches for one employee on one day. First/last time punches, so they
    // reuse the same work-day pairing as every other punch.
    admin.MapPost("/punches/manual", (ManualPunchBody b, HttpContext ctx) =>
    {
      var emp = Found(Repo.Employees().FirstOrDefault(x => x.Id == b.EmployeeId), "Staff");
      var day = Date(b.Date, nameof(b.Date));
      var inTime = Time(b.InTime, "In time");
      var remarks = $"{Req(b.Reason, "Reason")} — by {ctx.User.Identity?.Name} (web)";
      var punches = new List<Punch> { Manual(emp, day, inTime, remarks) };
      if (!string.IsNullOrEmpty(b.OutTime))
      {
        var outTime = Time(b.OutTime, "Out time");
        if (outTime <= inTime) throw new ApiException("Out time must be after In time.", 400);
        punches.Add(Manual(emp, day, outTime, remarks));
      }
      var added = Repo.InsertPunches(punches);
      AppLog.Info($"Manual punch(es) for {emp.Name} on {day} by {ctx.User.Identity?.Name}: {added} added");
      return Results.Ok(new { added, duplicates = punches.Count - added });
    });

    // Remove one web-added punch. Only rows tagged "manual" are deletable — punches imported from the
    // device log stay untouched, so there's no path to destroy real attendance data.
    admin.MapDelete("/punches/{id:long}", (long id) =>
    {
      using var con = Db.Open();
      var src = con.ExecuteScalar<string?>("SELECT source FROM punches WHERE id=@id", new { id });
      if (src is null) throw new ApiException("Punch not found.", 404);
      if (src != "manual") throw new ApiException("Only manual punches can be deleted.", 400);
      Repo.DeletePunch(id);
      return Results.Ok();
    });
  }

  static Punch Manual(Employee e, DateOnly day, TimeOnly time, string remarks) => new()
  {
    DevicePin = e.DevicePin,
    PunchTime = day.ToDateTime(time).ToDb(),
    Source = "manual",
    Remarks = remarks,
  };

  static void MapDevices(RouteGroupBuilder admin)
  {
    admin.MapPost("/devices/check", async () =>
    {
      await new DeviceFleet().CheckAll();
      return Results.Ok();
    });
    admin.MapGet("/devices", () => Results.Ok(Repo.Devices()));
    admin.MapPost("/devices", async (Device d) => { d.Id = 0; Repo.Save(d); await new DeviceFleet().ProvisionAll(); return Results.Ok(d); });
    admin.MapPut("/devices/{id:long}", async (long id, Device d, HttpContext ctx) =>
    {
      var t = Admin.PageToken(ctx);
      if (!Admin.Verify(ctx.Session, t, "devices")) throw new ApiException("Your session timed out. Refresh this page else the changes will not applied.");
      d.Id = id; Repo.Save(d); await new DeviceFleet().ProvisionAll(); return Results.Ok(d);
    });
    admin.MapDelete("/devices/{id:long}", (long id) => { Repo.DeleteDevice(id); return Results.Ok(); });
    admin.MapPost("/devices/sync-all", async () =>
    {
      await new DeviceFleet().SyncAll();
      return Results.Ok();
    });
    admin.MapPost("/devices/{id:long}/test", async (long id) => Results.Ok(new { lastSeen = await new DeviceFleet().TestConnection(id) }));
    admin.MapPost("/devices/{id:long}/sync", async (long id, bool? forceFull, HttpContext ctx) =>
    {
      var t = Admin.PageToken(ctx);
      if (!Admin.Verify(ctx.Session, t, "devices")) throw new ApiException("Your session timed out. Refresh this page else the changes will not applied.");
      return Results.Ok(new { count = await new DeviceFleet().SincePunches(id, forceFull == true) });
    });
    admin.MapPost("/devices/{id:long}/import-users", async (long id, HttpContext ctx) =>
    {
      var t = Admin.PageToken(ctx);
      if (!Admin.Verify(ctx.Session, t, "devices")) throw new ApiException("Your session timed out. Refresh this page else the changes will not applied.");
      return Results.Ok(new { count = await new DeviceFleet().ImportTodeviceUsers(id) });
    });
    admin.MapPost("/devices/{id:long}/sync-names", async (long id, List<long> pins, HttpContext ctx) =>
    {
      var t = Admin.PageToken(ctx);
      if (!Admin.Verify(ctx.Session, t, "devices")) throw new ApiException("Your session timed out. Refresh this page else the changes will not applied.");
      return Results.Ok(new { count = await new DeviceFleet().SyncNames(id, pins) });
    });
    admin.MapPost("/devices/{id:long}/set-time", async (long id, HttpContext ctx) =>
    {
      var t = Admin.PageToken(ctx);
      if (!Admin.Verify(ctx.Session, t, "devices")) throw new ApiException("Your session timed out. Refresh this page else the changes will not applied.");
      await new DeviceFleet().SetDate(id); return Results.Ok();
    });
    admin.MapPost("/devices/{id:long}/clear-all", async (long id, AdminCreds cred, HttpContext ctx) =>
    {
      var t = Admin.PageToken(ctx);
      if (!Admin.Verify(ctx.Session, t, "devices")) throw new ApiException("Your session timed out. Refresh this page else the changes will not applied.");

      if (string.IsNullOrEmpty(cred.Username) || cred.Username.Length >= 32)
        throw new ApiException("Admin username validation error.");
      if (string.IsNullOrEmpty(cred.Password) || cred.Password.Length >= 12)
        throw new ApiException("Admin password validation error.");
      return Results.Ok(new { ok = await new DeviceFleet().ClearAll(id, cred.Username, cred.Password) });
    });
    admin.MapPost("/devices/{id:long}/clear-logs", async (long id, AdminCreds cred, HttpContext ctx) =>
    {
      var t = Admin.PageToken(ctx);
      if (!Admin.Verify(ctx.Session, t, "devices")) throw new ApiException("Your session timed out. Refresh this page else the changes will not applied.");

      if (string.IsNullOrEmpty(cred.Username) || cred.Username.Length >= 32)
        throw new ApiException("Admin username validation error.");
      if (string.IsNullOrEmpty(cred.Password) || cred.Password.Length >= 12)
        throw new ApiException("Admin password validation error.");
      return Results.Ok(new { ok = await new DeviceFleet().ClearLogs(id, cred.Username, cred.Password) });
    });
    admin.MapPost("/devices/{id:long}/sample-download", async (long id, HttpContext ctx) =>
    {
      var t = Admin.PageToken(ctx);
      if (!Admin.Verify(ctx.Session, t, "devices")) throw new ApiException("Your session timed out. Refresh this page else the changes will not applied.");
      return Results.Ok(new { ok = await new DeviceFleet().SampleUsersScriptRun(id) });
    });
    admin.MapPost("/devices/{id:long}/sample-upload", async (long id, HttpContext ctx) =>
    {
      var t = Admin.PageToken(ctx);
      if (!Admin.Verify(ctx.Session, t, "devices")) throw new ApiException("Your session timed out. Refresh this page else the changes will not applied.");
      return Results.Ok(new { ok = await new DeviceFleet().SampleUsersScriptUpload(id) });
    });
    admin.MapGet("/devices/{id:long}/users", async (long id) => Results.Ok(new { users = await new DeviceFleet().DeviceUsers(id) }));

    admin.MapPost("/employees/{id:long}/remove-from-devices", async (long id, AdminCreds cred, HttpContext ctx) =>
    {
      var t = Admin.PageToken(ctx);
      if (!Admin.Verify(ctx.Session, t, "employees")) throw new ApiException("Your session timed out. Refresh this page else the changes will not applied.");

      if (string.IsNullOrEmpty(cred.Username) || cred.Username.Length >= 32)
        throw new ApiException("Admin username validation error.");
      if (string.IsNullOrEmpty(cred.Password) || cred.Password.Length >= 12)
        throw new ApiException("Admin password validation error.");
      return Results.Ok(new { removed = await new DeviceFleet().Remove(id, cred.Username, cred.Password) });
    });

    admin.MapPost("/devices/{id:long}/delete-users-secure", async (long id, DeleteUsersBody body, HttpContext ctx) =>
    {
      var t = Admin.PageToken(ctx);
      if (!Admin.Verify(ctx.Session, t, "devices")) throw new ApiException("Your session timed out. Refresh this page else the changes will not applied.");

      if (string.IsNullOrEmpty(body.userPin) || body.userPin.Length > 255)
        throw new ApiException("Invalid User PIN parameter.");
      if (string.IsNullOrEmpty(body.adminUser) || body.adminUser.Length > 32)
        throw new ApiException("Admin username validation error.");
      if (string.IsNullOrEmpty(body.adminPass) || body.adminPass.Length > 12)
        throw new ApiException("Admin password validation error.");
      var removed = await new DeviceFleet().DeleteUserSecureAsync(id, body.userPin, body.adminUser, body.adminPass);
      AppLog.Info($"Secure delete executed for user {body.userPin} on device {id} by {ctx.User.Identity?.Name}. Success: {removed}");
      return Results.Ok(new { removed });
    });
    admin.MapPost("/devices/{id:long}/clear-admin", async (long id, AdminCreds cred, HttpContext ctx) =>
    {
      var t = Admin.PageToken(ctx);
      if (!Admin.Verify(ctx.Session, t, "devices")) throw new ApiException("Your session timed out. Refresh this page else the changes will not applied.");

      if (string.IsNullOrEmpty(cred.Username) || cred.Username.Length >= 32)
        throw new ApiException("Admin username validation error.");
      if (string.IsNullOrEmpty(cred.Password) || cred.Password.Length >= 12)
        throw new ApiException("Admin password validation error.");
      return Results.Ok(new { cleared = await new DeviceFleet().ClearAdmin(id, cred.Username, cred.Password) });
    });

    admin.MapGet("/devices/custom/super", (HttpContext ctx) =>
    {
      var cred = new AdminCreds(Settings.DevicesUsername, Settings.DevicesPassword);
      return Results.Ok(new { cred });
    });

    admin.MapPost("/devices/custom/unlock", (AdminCreds cred, HttpContext ctx) =>
    {
      if (string.IsNullOrEmpty(cred.Username) || cred.Username.Length >= 32)
        throw new ApiException("Admin username validation error.");
      if (string.IsNullOrEmpty(cred.Password) || cred.Password.Length >= 12)
        throw new ApiException("Admin password validation error.");

      Settings.DevicesUsername = cred.Username;
      Settings.DevicesPassword = cred.Password;
      return Results.Ok();
    });

    admin.MapPost("/devices/{id:long}/custom-command", async (long id, CustomCommandBody body, HttpContext ctx) =>
    {
      var t = Admin.PageToken(ctx);
      if (!Admin.Verify(ctx.Session, t, "devices custom cmd")) throw new ApiException("Your session timed out. Refresh this page else the changes will not applied.");

      if (string.IsNullOrEmpty(body.command) || body.command.Length >= 32)
        throw new ApiException("Custom command validation error.");

      var resp = await new DeviceFleet().LoginScreen(body.command);
      return Results.Ok(new { resp });
    });

    admin.MapGet("/devices/audit", () => Results.Ok(Repo.Config(key => key.StartsWith("audit.", StringComparison.Ordinal))));

    admin.MapPost("/devices/area-sync/{areaId:long}", async (long areaId) =>
    {
      return Results.Ok(await new DeviceFleet().AreaSync(areaId));
    });
  }
}
