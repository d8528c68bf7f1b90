/*
 * Part of the static Api class. It turns a page's posted export body into a ReportTable and
 * returns it as an Excel file, an HTML page or JSON. It also checks and saves employees, and sends
 * active ones to attendance devices in the background. The rest maps the admin endpoints for
 * staff, fingerprint enrolment, photos, bulk import and the setup lists. Every create route forces
 * Id to 0 and every update route takes Id from the URL, so the body can never choose which row is
 * written; validation runs before each Repo.Save.
 */
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Security.Claims;
using Dapper;
using DalleVan.Core;
using DalleVan.Data;
using DalleVan.Services;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Routing;
using Microsoft.AspNetCore.StaticFiles;

namespace DalleVan.Web;

/// <summary>HTTP bodies for the browser-backed report and employee actions.</summary>
public static partial class Api
{
    // ---------- Report export ----------
    /// <summary>Build the shared <see cref="ReportTable"/> from the page's body, HTML and Excel agree.</summary>
    static ReportTable ToTable(ExportBody b)
    {
        // A missing subtitle becomes an empty string, while Title and Note are passed through
        // unchanged.
        var table = new ReportTable { Title = b.Title, Subtitle = b.Subtitle ?? "" };
        // A null Info list simply adds no lines. Each line is copied with Items filtered: a Color
        // is kept only if it is '#' plus 3 to 8 hex digits, so "#1a2b3c" survives while "red" is
        // set to null and the rest of that item is kept.
        foreach (var d in b.Info ?? new List<ReportInfoLine>())
        {
            table.Info.Add(d with
            {
                // Clean values only; anything unsafe falls back to the default.
                // This is a styling payload, not general HTML.
                Items = d.Items.Select(i => i.Color is null || System.Text.RegularExpressions.Regex
                        .IsMatch(i.Color, "^#[0-9a-fA-F]{3,8}$") ? i : i with { Color = null }).ToList(),
            });
        }
        // Column background colours go through Hue, the same as a styled cell's color and bg.
        foreach (var c in b.Columns) table.Col(c.Header, c.Width, c.Align, c.Sub, Hue(c.Back), c.Money);
        // A number that fits in a long becomes a long (12 gives 12L), otherwise a double (12.5).
        // Booleans become "Yes" or "No". Objects become a ReportCell whose text defaults to "".
        // Arrays and JSON null become null.
        foreach (var row in b.Rows)
        {
            // Each cell may be plain (number/string) or styled {t, sup, color, bg}.
            table.Add(row.Select<System.Text.Json.JsonElement, object?>(v => v.ValueKind switch
            {
                System.Text.Json.JsonValueKind.Number  =>
                    v.TryGetInt64(out var l) ? (object)l : v.GetDouble(),
                System.Text.Json.JsonValueKind.String  => v.GetString(),
                System.Text.Json.JsonValueKind.True    => "Yes",
                System.Text.Json.JsonValueKind.False   => "No",
                System.Text.Json.JsonValueKind.Object  =>
                    new ReportCell(JsonText(v, "t") ?? "", JsonText(v, "sup"), Hue(JsonText(v, "color")),
                                   Hue(JsonText(v, "bg")), true),
                _ => null,
            }).ToArray());
        }
        table.Note = b.Note;
        return table;
    }

    /// <summary>Turn a built report table into the requested file or data response.</summary>
    static IResult Output(ReportTable table, string format, string fileName)
    {
        // Splitting on every invalid file-name character and joining the pieces drops those
        // characters, so "May/June" becomes "MayJune".
        fileName = string.Concat(fileName.Split(Path.GetInvalidFileNameChars()));
        // A null format means JSON, and matching ignores case; any unknown format also falls to
        // the default and returns the table as JSON.
        switch ((format ?? "json").ToLowerInvariant())
        {
            case "xlsx":
                // A fresh GUID name per request keeps concurrent exports apart. The bytes are read
                // fully into memory before the finally block deletes the temp file, so the
                // response does not need the file to still exist.
                var path = Path.Combine(Path.GetTempPath(), $"ehl-{Guid.NewGuid():N}.xlsx");
                try
                {
                    ReportExport.ToExcel(table, path);
                    return Results.File(File.ReadAllBytes(path), Xlsx, fileName + ".xlsx");
                }
                finally { File.Delete(path); }

            case "html":
                // HTML is returned inline as page content, so fileName is not used on this path.
                return Results.Content(ReportExport.ToHtml(table, true), "text/html; charset=utf-8");

            default:
                return Results.Ok(table);
        }
    }

    /// <summary>
    /// Inactive employees are never pushed. The user name is read before Task.Run because the
    /// HttpContext should not be used after the request has finished. The push is fire-and-forget:
    /// the request returns at once, and a failure is only logged.
    /// </summary>
    static void PushStaff(Employee e, HttpContext ctx)
    {
        if (!e.Active) return;
        var user = ctx.User.Identity?.Name;
        _ = Task.Run(async () =>
        {
            try { await StaffEnrol.PushToDevicesAsync(e, user); }
            catch (Exception ex) { AppLog.Info("Staff push failed: " + ex.Message); }
        });
    }

    /// <summary>
    /// Mutates and returns the same instance. Bad input throws ApiException with status 400, and a
    /// device ID clash throws it with status 409.
    /// </summary>
    static Employee CleanEmployee(Employee e)
    {
        e.Name = Req(e.Name, "Full name");
        if (e.DevicePin <= 0) throw new ApiException("ZKTeco Attendance Device ID must be a positive number.", 400);
        if (e.RankOrder < 0) throw new ApiException("Ranking order can't be negative.", 400);
        // An empty JoinDate is stored as null. A non-empty one is only checked by Date, whose
        // result is discarded, so the original string is kept.
        if (e.JoinDate is { Length: > 0 }) Date(e.JoinDate, "Attendance date");
        else e.JoinDate = null;

        e.Code = Opt(e.Code);
        e.Designation = Opt(e.Designation);
        e.Phone = Opt(e.Phone);
        e.Email = Opt(e.Email);
        e.Branch = Opt(e.Branch);
        // The email check only requires an '@' somewhere in the trimmed value.
        if (e.Email != null && !e.Email.Contains('@'))
            throw new ApiException("Enter a valid email address.", 400);
        // Values not found in the allowed lists are replaced by FirstOrDefault's default rather
        // than rejected.
        e.Gender = Employee.Genders.FirstOrDefault(g => g == e.Gender);
        e.EmploymentMode = Employee.Modes.FirstOrDefault(m => m == e.EmploymentMode);

        // A device ID must be unique among employees, except for the employee being updated, and
        // must not be used by any fitness member at all.
        var owner = Repo.EmployeeByPin(e.DevicePin);
        if (owner != null && owner.Id != e.Id)
            throw new ApiException($"Device ID {e.DevicePin} already belongs to {owner.Name}.", 409);
        var conflict = Repo.MemberNameByPin(e.DevicePin);
        if (conflict != null)
            throw new ApiException($"Device ID {e.DevicePin} is used by fitness member {conflict}.", 409);
        return e;
    }

    static void MapStaff(RouteGroupBuilder admin)
    {
        admin.MapGet("/employees", () => Results.Ok(Repo.Employees()));
        admin.MapGet("/employees/next-pin", () =>
            Results.Ok(new { pin = Repo.NextFreePin(), rank = Repo.NextRank() }));
        admin.MapPost("/employees", (Employee e, HttpContext ctx) =>
        {
            // Forcing Id to 0 makes a POST always create, even if the body carries an id.
            e.Id = 0;
            Repo.Save(CleanEmployee(e));
            PushStaff(e, ctx);
            return Results.Ok(e);
        });
        admin.MapPut("/employees/{id:long}", (long id, Employee e, HttpContext ctx) =>
        {
            // The route id overrides any id in the body, so a PUT always updates the row named in
            // the URL.
            e.Id = id;
            Repo.Save(CleanEmployee(e));
            PushStaff(e, ctx);
            return Results.Ok(e);
        });

        // Attendance devices that staff can be enrolled on (for a picker)
        admin.MapGet("/employees/enrol-devices",
            () => Results.Ok(StaffEnrol.DeviceList()));
        // Fingerprint samples each device holds for an employee.
        admin.MapGet("/employees/{id:long}/samples",
            async (long id) => Results.Ok(await StaffEnrol.SamplesAsync(id)));

        // Start enrolling an employee's fingerprint on a chosen attendance device.
        admin.MapPost("/employees/{id:long}/device-enrol", async (long id, StaffEnrol.EnrolRequest r, HttpContext ctx) =>
            Results.Ok(await StaffEnrol.StartAsync(id, r, ctx.User.Identity?.Name ?? "")));
        // Progress of an enrolment started above.
        admin.MapGet("/employees/{id:long}/enrol-status", async (long id, long deviceId, string kind, int? finger) =>
            Results.Ok(await StaffEnrol.StatusAsync(id, deviceId, kind, finger ?? 0)));
        // The stored portrait is removed along with the employee record.
        admin.MapDelete("/employees/{id:long}", (long id) =>
        {
            Repo.DeleteEmployee(id);
            Branding.ClearStaffPhoto(id);
            return Results.Ok();
        });

        // Portrait (multipart).
        admin.MapPost("/employees/{id:long}/photo", async (long id, IFormFile file) =>
        {
            // The size limit is checked from the declared upload length before the stream is read.
            // An ArgumentException from SetStaffPhoto is reported to the client as a 400 error
            // meaning the file is not an image.
            const int maxBytes = 5 * 1024 * 1024;
            if (file.Length > maxBytes) throw new ApiException("Photo must be 5 MB or smaller.", 400);
            await using var s = file.OpenReadStream();
            try { Branding.SetStaffPhoto(id, s); }
            catch (ArgumentException) { throw new ApiException("That file isn't an image.", 400); }
            return Results.Ok();
        }).DisableAntiforgery();
        admin.MapDelete("/employees/{id:long}/photo", (long id) =>
        {
            Branding.ClearStaffPhoto(id);
            return Results.Ok();
        });

        // Bulk staff import/export
        admin.MapGet("/employees/template", () =>
        {
            // The template is built in memory and sent as a byte array.
            using var ws = new MemoryStream();
            StaffExcel.WriteTemplate(ws);
            return Results.File(ws.ToArray(), Xlsx, "staff-template.xlsx");
        });
        admin.MapPost("/employees/import", async (IFormFile file) =>
        {
            // The upload is copied into a seekable MemoryStream and rewound to position 0 before
            // Import reads it.
            await using var s = file.OpenReadStream();
            using var ms = new MemoryStream();
            await s.CopyToAsync(ms); ms.Position = 0;
            return Results.Ok(StaffExcel.Import(ms));
        }).DisableAntiforgery();
    }

    /// <summary>
    /// A blank short name becomes null, and anything else is trimmed.
    /// </summary>
    static string? ShortOf(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();

    static void MapSetup(RouteGroupBuilder admin)
    {
        // Setup lists
        admin.MapPost("/departments", (Department d) => { d.Id = 0; d.Name = Req(d.Name, "Department name"); d.ShortName = ShortOf(d.ShortName); Repo.Save(d); return Results.Ok(d); });
        // Departments and posts follow the same pattern: name required, short name normalised
        // through ShortOf, and the entity echoed back after saving.
        admin.MapPut("/departments/{id:long}", (long id, Department d) => { d.Id = id; d.Name = Req(d.Name, "Department name"); d.ShortName = ShortOf(d.ShortName); Repo.Save(d); return Results.Ok(d); });
        admin.MapDelete("/departments/{id:long}", (long id) => { Repo.DeleteDepartment(id); return Results.Ok(); });

        admin.MapPost("/fiscal-years", (FiscalYear f) => { f.Id = 0; Repo.Save(CheckFiscalYear(f)); return Results.Ok(f); });
        admin.MapPut("/fiscal-years/{id:long}", (long id, FiscalYear f) => { f.Id = id; Repo.Save(CheckFiscalYear(f)); return Results.Ok(f); });
        admin.MapDelete("/fiscal-years/{id:long}", (long id) =>
        {
            // The default fiscal year cannot be deleted. An id that matches no fiscal year still
            // goes on to DeleteFiscalYear.
            var fy = Repo.FiscalYears().FirstOrDefault(x => x.Id == id);
            if (fy != null && fy.IsDefault) throw new ApiException("Make another fiscal year the default before deleting this one.", 400);
            Repo.DeleteFiscalYear(id); return Results.Ok();
        });

        admin.MapPost("/posts", (Post p) => { p.Id = 0; p.Name = Req(p.Name, "Post name"); p.ShortName = ShortOf(p.ShortName); Repo.Save(p); return Results.Ok(p); });
        admin.MapPut("/posts/{id:long}", (long id, Post p) => { p.Id = id; p.Name = Req(p.Name, "Post name"); p.ShortName = ShortOf(p.ShortName); Repo.Save(p); return Results.Ok(p); });
        admin.MapDelete("/posts/{id:long}", (long id) => { Repo.DeletePost(id); return Results.Ok(); });

        admin.MapPost("/shifts", (Shift s) => { s.Id = 0; Repo.Save(CheckShift(s)); return Results.Ok(s); });
        admin.MapPut("/shifts/{id:long}", (long id, Shift s) => { s.Id = id; Repo.Save(CheckShift(s)); return Results.Ok(s); });
        admin.MapDelete("/shifts/{id:long}", (long id) => { Repo.DeleteShift(id); return Results.Ok(); });

        admin.MapGet("/holidays", (int? year, int? bsYear, string? from, string? to) =>
        {
            // Filters are applied in priority order: a from and to pair, then a supported Nepali
            // year, then a Gregorian year. If only one of from and to is given, both are ignored,
            // and an unsupported bsYear falls through to the Gregorian year.
            if (from != null && to != null) return Results.Ok(Repo.Holidays(Date(from, "from"), Date(to, "to")));
            if (bsYear is int b && NepaliDate.IsSupportedYear(b))
            {
                // A Nepali year runs from the start of its first month to the end of its twelfth.
                var (s, _) = NepaliDate.MonthRange(b, 1);
                // Only the start of month 1 and the end of month 12 are kept, giving the whole
                // Nepali year's span.
                var (_, e) = NepaliDate.MonthRange(b, 12);
                return Results.Ok(Repo.Holidays(s, e));
            }
            // Without a year, the current calendar year is used; year y queries from 1 January to
            // 31 December of y.
            var y = year ?? DateTime.Today.Year;
            return Results.Ok(Repo.Holidays(new DateOnly(y, 1, 1), new DateOnly(y, 12, 31)));
        });
        // Holidays are checked by CheckHoliday before every create and update.
        admin.MapPost("/holidays", (Holiday h) => { h.Id = 0; Repo.Save(CheckHoliday(h)); return Results.Ok(h); });
        admin.MapPut("/holidays/{id:long}", (long id, Holiday h) => { h.Id = id; Repo.Save(CheckHoliday(h)); return Results.Ok(h); });
        admin.MapDelete("/holidays/{id:long}", (long id) => { Repo.DeleteHoliday(id); return Results.Ok(); });
    }
}
