/*
 * Registers the admin-group routes for overtime review, day remarks, updates, settings, branding,
 * backup and restore, and user accounts, plus small helpers used by other parts of the Api class.
 * The overtime list recomputes attendance with AttendanceEngine and merges it with saved approvals
 * keyed by employee and database-form date string. Decisions posted back are stored through
 * Repo.Save with the caller's name and one shared timestamp. The user routes refuse any change
 * that would leave no active admin. Restore swaps in the uploaded database, reinitialises and
 * reseeds it, then signs the caller out.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Security.Claims;
using System.Threading.Tasks;
using DalleVan.Core;
using DalleVan.Data;
using DalleVan.Services;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Routing;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.Data.Sqlite;

namespace DalleVan.Web;

public static partial class Api
{
    static void MapOvertime(RouteGroupBuilder admin)
    {
        admin.MapGet("/overtime", (string from, string to) =>
        {
            var f = Date(from, nameof(from));
            var t = Date(to, nameof(to));
            // Rejects reversed ranges and spans whose day-number difference exceeds 400; for
            // example, 2024-01-01 to 2025-02-05 differs by 401 and throws, while a difference of
            // exactly 400 passes.
            if (t < f || t.DayNumber - f.DayNumber > 400) throw new ApiException("Choose a period of up to a year.");
            var emps = Repo.Employees();
            var rows = AttendanceEngine.Compute(f, t, emps);
            var weekend = AppSettings.Current.WeekendDays;
            var holidayList = Repo.Holidays(f, t);
            // Holiday days are resolved per employee because HolidayDays takes gender; the indexer
            // below assumes every computed row's employee is present in emps, and ToDictionary
            // throws on a duplicate id.
            var holidays = emps.ToDictionary(e => e.Id, e => AttendanceEngine.HolidayDays(holidayList, e.Gender, f, t));
            // Keyed by (EmployeeId, Date), so the lookup below only matches when stored dates use
            // the same Fmt.ToDb form; a duplicate pair makes ToDictionary throw.
            var approvals = Repo.OtApprovals(f, t).ToDictionary(a => (a.EmployeeId, a.Date));
            var departments = Repo.Departments().ToDictionary(d => d.Id);
            var list = new List<object>();
            foreach (var r in rows)
            {
                // Days missing either punch are dropped, even if an approval was saved for them.
                if (r.In is null || r.Out is null) continue;
                var key = Fmt.ToDb(r.Date);
                var holiday = holidays[r.Employee.Id].GetValueOrDefault(r.Date);
                // Weekend wins over holiday when a date is both.
                var day = weekend.Contains(r.Date.DayOfWeek) ? "Weekend" : holiday is not null ? "Holiday" : "Working";
                // On weekends and holidays all worked time counts as overtime; for example, 480
                // worked minutes on a weekend gives ot 480, while a working day uses only
                // OvertimeMinutes.
                var ot = day == "Working" ? r.OvertimeMinutes ?? 0 : r.WorkedMinutes ?? 0;
                var saved = approvals.GetValueOrDefault((r.Employee.Id, key));
                // A row is kept when it has overtime or an existing decision, so decided days stay
                // visible even if recomputation drops overtime to zero.
                if (ot <= 0 && saved is null) continue;
                var dept = r.Employee.DepartmentId is { } did ? departments.GetValueOrDefault(did) : null;
                // The id joins employee id and database date to give the client one key per
                // employee-day; "approved" text is only filled for Approved decisions.
                list.Add(new {
                    id = $"{r.Employee.Id}-{key}", employeeId = r.Employee.Id, name = r.Employee.Name,
                    pin = r.Employee.DevicePin, designation = r.Employee.Designation,
                    department = dept?.ShortName ?? dept?.Name,
                    date = key, day = r.Date.DayOfWeek.ToString(), dayType = day, holiday,
                    shift = r.Shift is null ? "" : $"{r.Shift.StartTime} - {r.Shift.EndTime}",
                    inTime = r.In is { } dti ? dti.ToString("HH:mm") : null,
                    outTime = r.Out is { } dto ? dto.ToString("HH:mm") : null,
                    worked = Fmt.Hm(r.WorkedMinutes), overtimeMinutes = ot, overtime = Fmt.Hm(ot),
                    status = saved?.Status ?? "Pending",
                    approvedMinutes = saved?.ApprovedMinutes,
                    approved = saved is { Status: "Approved" } ? Fmt.Hm(saved.ApprovedMinutes) : "",
                    remarks = saved?.Remarks, decidedBy = saved?.DecidedBy, decidedAt = saved?.DecidedAt,
                });
            }
            return Results.Ok(list);
        });

        // Each item is validated and saved in turn, so an invalid item throws after earlier items
        // in the batch have already been saved.
        admin.MapPost("/overtime/decide", (List<OtDecision> items, HttpContext ctx) =>
        {
            var by = ctx.User.Identity?.Name ?? "";
            // One timestamp is shared by every decision in the batch.
            var now = Fmt.ToDb(DateTime.Now);
            foreach (var it in items)
            {
                // The parsed value is discarded; it.Date is stored exactly as the client sent it.
                Date(it.Date, nameof(it.Date));
                if (it.Status is not ("Approved" or "Rejected" or "Pending")) throw new ApiException("Status must be Approved, Rejected or Pending.");
                // Approved rows default to the requested OT minutes when ApprovedMinutes is null,
                // clamped to 0–1440; for example, OtMinutes 90 gives 90 and 2000 gives 1440.
                // Rejected and Pending store 0.
                var approved = it.Status == "Approved" ? Math.Clamp(it.ApprovedMinutes ?? it.OtMinutes, 0, 1440) : 0;
                Repo.Save(new OtApproval {
                    EmployeeId = it.EmployeeId, Date = it.Date, OtMinutes = it.OtMinutes,
                    ApprovedMinutes = approved, Status = it.Status,
                    Remarks = Opt(it.Remarks), DecidedBy = by, DecidedAt = now,
                });
            }
            // Reached only when every item saved, so the count equals the number written.
            AppLog.Info($"OT decisions saved by {by}: {items.Count} row(s)");
            return Results.Ok(new { saved = items.Count });
        });

        admin.MapPut("/day-remarks", (DayRemarkBody b, HttpContext ctx) =>
        {
            // The lookup result is unused; Found is called so a missing staff member fails before
            // the remark is written.
            Found(Repo.Employees(false).FirstOrDefault(e => e.Id == b.EmployeeId), "Staff");
            // Null stays null and passes the length check, since null?.Length > 500 is false.
            var text = b.Remarks?.Trim();
            if (text?.Length > 500) throw new ApiException("Remarks can be at most 500 characters.");
            Repo.SetDayRemark(b.EmployeeId, Date(b.Date, nameof(b.Date)), text, ctx.User.Identity?.Name);
            return Results.Ok(new { saved = true });
        });
    }

    static void MapAdmin(RouteGroupBuilder admin)
    {
        // ── Updates ────────────────────────────────────────────────
        admin.MapGet("/updates", async (bool? check) => Results.Ok(await Updates.GetAsync(check == true)));
        admin.MapGet("/updates/progress", () => Results.Ok(new { progress = Updates.GetProgress() }));
        admin.MapPost("/updates/install", async () => Results.Ok(new { message = await Updates.InstallAsync() }));

        // ── Settings / licence ─────────────────────────────────────
        admin.MapPut("/settings", (SettingsBody b) =>
        {
            // Builds a fresh settings object rather than editing Current. Licence and distributor
            // fields keep their current values when omitted, contact fields become empty, and an
            // unknown DateFormat falls back to the current one.
            var s = new AppSettings
            {
                CompanyName = Req(b.CompanyName, "Company name"),
                CompanyAddress = b.CompanyAddress?.Trim() ?? "",
                CompanyPhone = b.CompanyPhone?.Trim() ?? "",
                CompanyEmail = b.CompanyEmail?.Trim() ?? "",
                CompanyWebsite = b.CompanyWebsite?.Trim() ?? "",
                LicenseNo = b.LicenseNo?.Trim() ?? AppSettings.Current.LicenseNo,
                DistributorName = b.DistributorName?.Trim() ?? AppSettings.Current.DistributorName,
                DistributorContact = b.DistributorContact?.Trim() ?? AppSettings.Current.DistributorContact,
                WeekendDays = [.. b.WeekendDays],
                DateDisplay = b.DateDisplay,
                AutoSyncMinutes = Math.Clamp(b.AutoSyncMinutes, 0, 1440),
                DateFormat = b.DateFormat is not null && Fmt.DisplayFormats.Contains(b.DateFormat)
                    ? b.DateFormat : AppSettings.Current.DateFormat,
            };
            // Captured before Current is replaced, so the comparison sees the old values; the
            // website field is not part of this comparison.
            var prev = AppSettings.Current;
            var companyChanged = s.CompanyName != prev.CompanyName || s.CompanyAddress != prev.CompanyAddress
                || s.CompanyPhone != prev.CompanyPhone || s.CompanyEmail != prev.CompanyEmail;
            // Persisted first, then published as Current, then formatting applied from the new
            // values.
            s.Save();
            AppSettings.Current = s;
            s.ApplyFormatting();
            // The licence check-in runs in the background without being awaited, so the response
            // does not wait for it, and a failure is only logged.
            if (companyChanged && LiteLicense.Evaluate().State != LicState.Inactive)
                _ = Task.Run(async () =>
                {
                    try { await LiteLicense.CheckInAsync(); }
                    catch (Exception ex) { AppLog.Error("Sending the company details to the licence server failed", ex); }
                });
            return Results.Ok(s);
        });

        // ── Branding (logo & login banners) ────────────────────────
        admin.MapPost("/branding/logo", async (IFormFile file) =>
        {
            await using var stream = file.OpenReadStream();
            // Branding signals a non-image with ArgumentException, which is turned into a
            // user-facing error.
            try { Branding.SetLogo(stream); }
            catch (ArgumentException) { throw new ApiException("That file isn't an image."); }
            return Results.Ok();
        }).DisableAntiforgery();

        admin.MapDelete("/branding/logo", () => { Branding.ClearLogo(); return Results.Ok(); });

        admin.MapPost("/branding/banners", async (IFormFileCollection files) =>
        {
            // Files are added in order; the first non-image stops the loop with its name, leaving
            // earlier banners already added.
            foreach (var file in files)
            {
                await using var stream = file.OpenReadStream();
                try { Branding.AddBanner(stream); }
                catch (ArgumentException) { throw new ApiException(file.FileName + " isn't an image."); }
            }
            return Results.Ok();
        }).DisableAntiforgery();

        admin.MapDelete("/branding/banners/{name}", (string name) =>
        {
            Branding.DeleteBanner(name);
            return Results.Ok();
        });

        // ── Backup / restore ───────────────────────────────────────
        admin.MapGet("/backup", () =>
        {
            // A GUID-named temp file avoids clashes between concurrent backups; it is read fully
            // into memory, and the finally block deletes it whether or not the backup succeeds.
            var temp = Path.Combine(Path.GetTempPath(), $"ehl-backup-{Guid.NewGuid():N}.db");
            try
            {
                BackupService.Backup(temp);
                var bytes = File.ReadAllBytes(temp);
                return Results.File(bytes, "application/octet-stream",
                    $"dallevan-backup-{DateTime.Now:yyyyMMdd-HHmm}.db");
            }
            finally { if (File.Exists(temp)) File.Delete(temp); }
        });

        admin.MapPost("/restore", async (IFormFile file, HttpContext ctx) =>
        {
            var path = Path.Combine(Path.GetTempPath(), $"ehl-restore-{Guid.NewGuid():N}.db");
            try
            {
                // The using block closes the temp file before Restore reads it.
                await using (var fs = File.Create(path))
                    await file.CopyToAsync(fs);
                BackupService.Restore(path);
                // Reopen the restored database and re-seed anything the backup might
                // not contain, so the admin isn't locked out by their own restore.
                Db.Init(AppPaths.DatabaseFile);
                Program.Seed();
                AppLog.Info("Database restored via web by " + ctx.User.Identity?.Name);
            }
            catch (InvalidOperationException ex) { throw new ApiException(ex.Message); }
            finally { if (File.Exists(path)) File.Delete(path); }
            // Runs only after a successful restore, ending the caller's cookie session so they log
            // in again against the restored database.
            await ctx.SignOutAsync("Cookies");
            return Results.Ok();
        }).DisableAntiforgery();

        // ── Users ──────────────────────────────────────────────────
        admin.MapGet("/users", () => Results.Ok(Repo.Users().Select(UserView)));

        admin.MapPost("/users", (UserBody b) =>
        {
            // New accounts always have MustChange set.
            var user = new AppUser
            {
                Username = Req(b.Username, "Username"), FullName = Opt(b.FullName),
                Role = Roles.All.Contains(b.Role) ? b.Role : throw new ApiException("Unknown user role."),
                Active = b.Active,
                PasswordHash = AuthService.Hash(Req(b.Password, "Password")),
                MustChange = true,
                EmployeeId = b.EmployeeId,
            };
            // Checked after hashing but before Repo.Save, so a short password is rejected without
            // anything being stored.
            if ((b.Password ?? "").Length < 4) throw new ApiException("Use at least 4 characters for the password.");
            Repo.Save(user);
            return Results.Ok(UserView(user));
        });

        admin.MapPut("/users/{id:long}", (long id, UserBody b, HttpContext ctx) =>
        {
            var user = Found(Repo.UserById(id), "User");
            GuardSuperUser(user);
            var role = Roles.All.Contains(b.Role) ? b.Role : throw new ApiException("Unknown user role.");
            // Blocks demoting or deactivating a currently active admin when the active-admin count
            // is at most one; for example, the only admin switching to viewer throws.
            if (user.IsAdmin && user.Active && (role != "admin" || !b.Active) && Repo.ActiveAdminCount() <= 1)
                throw new ApiException("Keep at least one active admin.");
            // Compared against the caller's own id, so an admin cannot lock themselves out.
            if (id == WebAuth.UserId(ctx.User) && !b.Active)
                throw new ApiException("You can't deactivate your own account.");

            user.Username = Req(b.Username, "Username");
            user.FullName = Opt(b.FullName);
            user.Role = role;
            user.Active = b.Active;
            user.EmployeeId = b.EmployeeId;
            // A null or empty password keeps the existing hash; a new one also forces a change at
            // next login.
            if (!string.IsNullOrEmpty(b.Password))
            {
                if (b.Password.Length < 4) throw new ApiException("Use at least 4 characters for the password.");
                user.PasswordHash = AuthService.Hash(b.Password);
                user.MustChange = true;
            }
            Repo.Save(user);
            return Results.Ok(UserView(user));
        });

        admin.MapPost("/users/{id:long}/reset-password", (long id) =>
        {
            var user = Found(Repo.UserById(id), "User");
            var temp = AuthService.Reset(user);
            AppLog.Info("Password reset for " + user.Username);
            // created is always false here, giving the same response shape as the staff reset
            // route.
            return Results.Ok(new { user.Username, temp, created = false });
        });

        // Staff logins use the device PIN as the username and start on a random
        // temporary password. Creates the login on demand.
        admin.MapPost("/employees/{id:long}/reset-password", (long id) =>
        {
            var emp = Found(Repo.Employees(false).FirstOrDefault(x => x.Id == id), "Staff");
            var user = Repo.UserByEmployee(id);
            var created = false;
            // Lookup order: first a login already linked to the employee, then one whose username
            // equals the device PIN, otherwise a new active viewer login.
            if (user is null)
            {
                var name = emp.DevicePin.ToString();
                var existing = Repo.UserByName(name);
                if (existing is not null)
                {
                    // An existing login is reused only when it is unlinked or already linked to
                    // this employee.
                    if (existing.EmployeeId is { } owner && owner != id)
                        throw new ApiException($"Username {name} already belongs to another staff member.");
                    user = existing;
                    user.EmployeeId = id;
                }
                else
                {
                    user = new AppUser { Username = name, FullName = emp.Name, Role = "viewer", Active = true, EmployeeId = id };
                    created = true;
                }
            }
            // The same Reset call serves both new and existing logins, and its temporary password
            // is returned to the caller.
            var temp = AuthService.Reset(user);
            AppLog.Info($"Password reset for staff {emp.Name} (login {user.Username}{(created ? ", created" : "")})");
            return Results.Ok(new { user.Username, temp, created });
        });

        admin.MapDelete("/users/{id:long}", (long id, HttpContext ctx) =>
        {
            var user = Found(Repo.UserById(id), "User");
            GuardSuperUser(user);
            if (id == WebAuth.UserId(ctx.User)) throw new ApiException("You can't delete your own account.");
            // Unlike the update route, deleting any active admin counts against the last-admin
            // rule.
            if (user.IsAdmin && user.Active && Repo.ActiveAdminCount() <= 1)
                throw new ApiException("Keep at least one active admin.");
            Repo.DeleteUser(id);
            return Results.Ok();
        });
    }

    // ── Helpers ────────────────────────────────────────────────────

    /// <summary>Load one list for the Lookups page, recording it as failed if the query errors.</summary>
    static List<T> LoadList<T>(string name, Func<IEnumerable<T>> load, List<string> errors)
    {
        // ToList forces enumeration inside the try block, so errors from deferred queries are
        // caught too; on failure the error is recorded and an empty list is returned so other
        // lists still load.
        try { return load().ToList(); }
        catch (Exception ex)
        {
            AppLog.Error($"Lookups: {name} could not be loaded", ex);
            errors.Add($"{name}: {ex.Message}");
            return [];
        }
    }

    /// <summary>
    /// Enumerates rs three times; genders other than "Male" or "Female" count only toward total.
    /// </summary>
    internal static object Tally(IEnumerable<DayRecord> rs) => new
    {
        total = rs.Count(),
        male = rs.Count(r => r.Employee.Gender == "Male"),
        female = rs.Count(r => r.Employee.Gender == "Female"),
    };

    /// <summary>
    /// A null time gives an empty string; Out formats the same way.
    /// </summary>
    internal static string In(DateTime? t) => t?.ToString("HH:mm") ?? "";

    internal static string Out(DateTime? x) => x?.ToString("HH:mm") ?? "";

    /// <summary>Keep only colours the page can't turn into markup; fall back to the default tint.</summary>
    internal static string? Hue(string? c) => c is not null && System.Text.RegularExpressions.Regex.IsMatch(c, "^#[0-9a-fA-F]{3,8}$") ? c : null;
}
