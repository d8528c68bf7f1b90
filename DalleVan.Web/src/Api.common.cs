/*
 * Registers the shared read and export HTTP endpoints on two route groups: one for general
 * settings, broadcasts and exports, and one for attendance lookups, dashboards, daily sheets,
 * ledgers, analytics and reports. The attendance views follow one path: load employees from Repo,
 * run AttendanceEngine.Compute over the requested dates, filter the DayRecord rows, and shape them
 * into anonymous response objects. Analytics and report endpoints first check the calendar, year
 * and period, then hand off to Analytics.Build or Reports.Build. Export endpoints turn posted
 * bodies into tables with ToTable and render them through Output or ReportExport. Bad input raises
 * ApiException with a status code.
 */
using System.Net.NetworkInformation;
using System.Security.Claims;
using DalleVan.Core;
using DalleVan.Data;
using DalleVan.Services;

namespace DalleVan.Web;

public static partial class Api
{
    static void MapCommon(RouteGroupBuilder auth, RouteGroupBuilder attendance)
    {
        // The string from Broadcasts.Get is written out as-is with a JSON content type, so it is
        // not serialized a second time.
        auth.MapGet("/broadcasts", () => Results.Content(Broadcasts.Get(), "application/json"));
        auth.MapGet("/settings", () => Results.Ok(AppSettings.Current));

        // Most lists are passed to LoadList as Repo method groups. Staff and Device are passed as
        // lambdas that project only the listed fields, so the full employee and device objects are
        // not sent.
        attendance.MapGet("/lookups", () =>
        {
            // This list is shared by every LoadList call below and returned as Errors alongside the
            // lists.
            var errors = new List<string>();
            return Results.Ok(new
            {
                Departments = LoadList("Department", Repo.Departments, errors),
                Posts = LoadList("Post", Repo.Posts, errors),
                FiscalYears = LoadList("Fiscal Year", Repo.FiscalYears, errors),
                Shifts = LoadList("Shift", Repo.Shifts, errors),
                LeaveTypes = LoadList("Leave Type", Repo.LeaveTypes, errors),
                Branches = LoadList("Branch", Repo.Branches, errors),
                Staff = LoadList("Staff", () => Repo.Employees(false)
                    .Select(e => new
                    {
                        e.Id, e.Name, e.DevicePin, e.DepartmentId, e.Active, e.Gender,
                        e.EmploymentMode, e.RankOrder, e.Designation, e.Code, e.Branch, e.HasPhoto,
                    }), errors),
                Device = LoadList("Device", () => Repo.Devices().Select(d => new { d.Id, d.Name, d.Active, d.SerialNumber }), errors),
                Errors = errors,
            });
        });

        attendance.MapGet("/dashboard", (string? date) =>
        {
            // A missing or empty date means today's local date. Any other value goes through Date,
            // with "date" as its parameter label.
            var day = string.IsNullOrEmpty(date) ? DateOnly.FromDateTime(DateTime.Today) : Date(date, "date");
            var prev = day.AddDays(-1);
            // Only active employees are loaded. Headcount counts all of them, while every status
            // tally below uses only the dayWorked rows.
            var employees = Repo.Employees(activeOnly: true);
            // One Compute call over prev..day serves both the day's figures and the trend.
            // dayWorked holds rows dated day, and prevWorked holds the day before.
            var all = AttendanceEngine.Compute(prev, day, employees);
            // Records that AttendanceEngine.Counts rejects are left out of every tally and out of
            // TotalStaff, for both the day and the trend.
            var dayWorked = all.Where(r => r.Date == day && AttendanceEngine.Counts(r)).ToList();
            var prevWorked = all.Where(r => r.Date == prev && AttendanceEngine.Counts(r)).ToList();
            var dayLeaves = Repo.Leaves(day, day);
            var devices = Repo.Devices();
            // PunchStats returns a pair: the number of archived punches and the oldest archived
            // value. Both are passed through unchanged.
            var (archivedPunches, oldestArchived) = Repo.PunchStats();

            // Modes yields one count per entry in Employee.Modes, plus an Unspecified count for a
            // null mode. A non-null mode missing from Employee.Modes lands in no bucket, so the
            // Modes counts can add up to less than Count. Absent merges the Absent and Holiday
            // statuses. Trend gives plain counts for the previous day, not Tally results. For
            // Holidays, In is the number of days from day to the holiday's Day: 5 when Day is five
            // days later, clamped to 0 when Day falls before day. At most the next six holidays
            // within 365 days are listed.
            return Results.Ok(new
            {
                Day = day, DayNp = NepaliDate.FromAd(day)?.ToString(), IsToday = day == DateOnly.FromDateTime(DateTime.Today),
                Headcount = new
                {
                    employees.Count,
                    Male = employees.Count(e => e.Gender == "Male"),
                    Female = employees.Count(e => e.Gender == "Female"),
                    Modes = Employee.Modes.Select(m => new { Mode = m, Count = employees.Count(e => e.EmploymentMode == m) })
                        .Append(new { Mode = "Unspecified", Count = employees.Count(e => e.EmploymentMode is null) }),
                },
                Present = Tally(dayWorked.Where(r => r.Status == DayStatus.Present)),
                Partial = Tally(dayWorked.Where(r => r.Status == DayStatus.PartialDay)),
                Leave = Tally(dayWorked.Where(r => r.Status == DayStatus.Leave)),
                Late = Tally(dayWorked.Where(r => r.IsLate)),
                Absent = Tally(dayWorked.Where(r => r.Status is DayStatus.Absent or DayStatus.Holiday)),
                TotalStaff = dayWorked.Count,
                Trend = new
                {
                    Present = prevWorked.Count(r => r.Status == DayStatus.Present),
                    Partial = prevWorked.Count(r => r.Status == DayStatus.PartialDay),
                    Leave = prevWorked.Count(r => r.Status == DayStatus.Leave),
                    Late = prevWorked.Count(r => r.IsLate),
                    TotalStaff = prevWorked.Count,
                },
                LatestLate = dayWorked.Where(r => r.IsLate).OrderByDescending(r => r.LateMinutes)
                    .Select(r => new { r.Employee.Name, r.Employee.DevicePin, r.Employee.DepartmentName, InTime = Fmt.Time(r.In),
                        Shift = r.Shift is null ? null : r.Shift.StartTime + "-" + r.Shift.EndTime, LateBy = Fmt.Hm(r.LateMinutes) }),
                AbsentList = dayWorked.Where(r => r.Status == DayStatus.Leave)
                    .Select(r => { var l = dayLeaves.FirstOrDefault(x => x.EmployeeId == r.Employee.Id);
                        // AbsentList lists Leave-status rows. Each is matched to the first leave
                        // in dayLeaves with the same employee id, so From and To are null when no
                        // leave record matches.
                        return new { r.Employee.Name, r.Employee.DepartmentName, Reason = r.StatusDetail, From = l?.FromDate, To = l?.ToDate }; }),
                FieldList = dayWorked.Where(r => r.Status == DayStatus.PartialDay).Select(r => new { r.Employee.Name, r.Employee.DevicePin, r.Employee.DepartmentName, r.Employee.Phone }),
                Holidays = Repo.Holidays(day, day.AddDays(365)).Take(6).Select(h => new { h.Date, h.ToDate, h.Name, h.Gender, h.Days, Np = NepaliDate.FromAd(h.Day)?.ToString(), In = Math.Max(0, h.Day.DayNumber - day.DayNumber) }),
                Devices = devices.Count,
                LastSync = devices.Max(d => d.LastSyncAt),
                ArchivedPunches = archivedPunches,
                OldestArchived = oldestArchived,
                AutoSync = new { LastAttempt = AutoSyncService.LastRun, LastResult = AutoSyncService.LastResult, AppSettings.Current.AutoSyncMinutes },
            });
        });

        // When dept is given, only that department's active employees are computed, and
        // UnassignedPins is left empty.
        attendance.MapGet("/daily", (string? date, long? dept) =>
        {
            var day = Date(date, "date");
            var employees = Repo.Employees(activeOnly: true, departmentId: dept);
            var records = AttendanceEngine.Compute(day, day, employees);
            // A lookup returns an empty sequence for a missing key, so the leaves[...] read below
            // works for employees with no leave that day.
            var leaves = Repo.Leaves(day, day).ToLookup(l => l.EmployeeId);
            var holiday = Repo.Holidays(day, day).FirstOrDefault();
            // ToDictionary needs at most one remark per employee for the day. A repeated
            // EmployeeId throws.
            var notes = Repo.DayRemarks(day, day).ToDictionary(n => n.EmployeeId, n => n.Remarks);
            var deptShort = Repo.Departments().ToDictionary(d => d.Id, d => d.ShortName);
            // Posts are grouped by name ignoring case, and the first ShortName wins. "Officer" and
            // "officer" therefore share one key instead of making ToDictionary throw, and
            // designation lookups ignore case.
            var postShort = Repo.Posts().GroupBy(p => p.Name, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.First().ShortName, StringComparer.OrdinalIgnoreCase);

            var rows = records.Select(r =>
            {
                // Notes are gathered in a fixed order: the day remark, the leave type and reason,
                // the holiday or present detail, the manual punch flag, and the single punch flag.
                // They are joined with " | ".
                var notesList = new List<string>();
                if (notes.TryGetValue(r.Employee.Id, out var text)) notesList.Add(text);
                if (r.Status == DayStatus.Leave)
                {
                    // Only the first leave for the employee is used. A null LeaveTypeName falls
                    // back to "Leave", and a blank reason is skipped.
                    var lv = leaves[r.Employee.Id].FirstOrDefault();
                    if (lv is not null) { notesList.Add(lv.LeaveTypeName ?? "Leave"); if (!string.IsNullOrWhiteSpace(lv.Reason)) notesList.Add(lv.Reason); }
                }
                // A holiday row that still has an In punch is labelled "Worked on <detail>", which
                // separates staff who came in from those who stayed off.
                if (r.Status == DayStatus.Holiday && r.StatusDetail is { } holidayDetail) notesList.Add(r.In is not null ? $"Worked on {holidayDetail}" : holidayDetail);
                if (r.Status == DayStatus.Present && r.StatusDetail is { } presentDetail) notesList.Add(presentDetail);
                if (r.HasManualPunch) notesList.Add("Manual punch");
                if (r.PunchCount == 1) notesList.Add("Single punch only");
                // Role is null when there is no designation or when no post has that name.
                // DeptShort is null for a missing department id or an unknown one.
                string? role = r.Employee.Designation is { } d ? postShort.GetValueOrDefault(d) : null;
                var emp = r.Employee;
                // Ot is blank unless overtime is above zero, so both null and 0 show as "".
                // NotJoined rows get an empty Status, so they read as blank in the sheet.
                return new
                {
                    Id = emp.Id, PIN = emp.DevicePin, Name = emp.Name, Gender = emp.Gender, Rank = emp.RankOrder,
                    Designation = emp.Designation, Department = emp.DepartmentName, CompanyBranch = emp.Branch,
                    Role = role, DeptShort = emp.DepartmentId is { } did ? deptShort.GetValueOrDefault(did) : null,
                    Shift = r.Shift is null ? "" : r.Shift.StartTime + " - " + r.Shift.EndTime,
                    InTime = In(r.In), OutTime = Out(r.Out), Count = r.PunchCount,
                    Hours = Fmt.Hm(r.WorkedMinutes), Ot = r.OvertimeMinutes is > 0 ? Fmt.Hm(r.OvertimeMinutes) : "",
                    InStatus = r.InStatus, OutStatus = r.OutStatus,
                    IsLate = r.IsLate, IsEarlyOut = r.IsEarlyOut,
                    Status = r.Status switch { DayStatus.NotJoined => "", DayStatus.Upcoming => "Upcoming",
                        DayStatus.Holiday => "Holiday", _ => r.Status.ToString() },
                    Notes = string.Join(" | ", notesList),
                };
            }).ToList();

            // The counts below skip NotJoined and Upcoming rows, while Total counts every row, so
            // the status counts need not add up to Total.
            var inService = records.Where(r => r.Status is not (DayStatus.NotJoined or DayStatus.Upcoming)).ToList();
            // IsWeekend comes from the configured weekend days, not from the records. Holiday is
            // the name of the first holiday the repository returns for that day, or null.
            return Results.Ok(new
            {
                Day = Fmt.ToDb(day), IsWeekend = AppSettings.Current.WeekendDays.Contains(day.DayOfWeek),
                Holiday = holiday?.Name,
                Counts = new
                {
                    Total = rows.Count,
                    Present = inService.Count(r => r.Status == DayStatus.Present),
                    OnDuty = inService.Count(r => r.Status == DayStatus.PartialDay),
                    Leave = inService.Count(r => r.Status == DayStatus.Leave),
                    Absent = inService.Count(r => r.Status == DayStatus.Absent),
                    Holiday2 = inService.Count(r => r.Status == DayStatus.Holiday),
                    Late = inService.Count(r => r.IsLate),
                    Early = inService.Count(r => r.IsEarlyOut),
                },
                Rows = rows,
                UnassignedPins = dept is null ? Repo.UnassignedPins(day, day) : [],
            });
        });

        attendance.MapGet("/unassigned-pins", (string? from, string? to) =>
        {
            var a = Date(from, "from"); var b = Date(to, "to");
            // The span must run forward and be at most 400 days. from equal to to gives 0 and is
            // accepted, 400 days is accepted, and 401 days is rejected with 400.
            if (b < a || b.DayNumber - a.DayNumber > 400) throw new ApiException("Choose a period of up to one year.", 400);
            return Results.Ok(Repo.UnassignedPins(a, b));
        });

        // The parsed range goes straight to Repo.DayRemarks with no order or length check.
        attendance.MapGet("/day-remarks", (string? from, string? to) =>
            Results.Ok(Repo.DayRemarks(Date(from, "from"), Date(to, "to"))));

        attendance.MapGet("/analytics", (AnalyticsKind kind, string? cal, int year, int? month, int? half, long? dept) =>
        {
            // Any cal value other than "AD", in any letter case and including null, selects the BS
            // calendar and its supported year range.
            var np = !string.Equals(cal, "AD", StringComparison.OrdinalIgnoreCase);
            if (np && !NepaliDate.IsSupportedYear(year))
                throw new ApiException($"BS year {year} is outside the supported range {NepaliDate.MinYear}–{NepaliDate.MaxYear}.", 400);
            // AD years must fall within 2000–2100 inclusive.
            if (!np && (year < 2000 || year > 2100)) throw new ApiException("Year is out of range.", 400);
            // Month defaults to 1 and is only range-checked for kinds other than Year. Any
            // half other than 2 is treated as 1.
            var m = month ?? 1;
            if (kind != AnalyticsKind.Year && (m < 1 || m > 12)) throw new ApiException("Month must be 1–12.", 400);
            return Results.Ok(Analytics.Build(kind, np, year, m, half == 2 ? 2 : 1, dept));
        });

        attendance.MapGet("/ledger", (long employeeId, string? from, string? to) =>
        {
            var a = Date(from, "from"); var b = Date(to, "to");
            if (b < a || b.DayNumber - a.DayNumber > 400) throw new ApiException("Choose a period of up to a year.", 400);
            // Employees(false) includes inactive staff, so a ledger can still be pulled for
            // someone who has left.
            var emp = Found(Repo.Employees(false).FirstOrDefault(x => x.Id == employeeId), "Staff");
            var records = AttendanceEngine.Compute(a, b, [emp]);
            var weekends = AppSettings.Current.WeekendDays;
            var holidays = AttendanceEngine.HolidayDays(Repo.Holidays(a, b), emp.Gender, a, b);
            var leaves = Repo.Leaves(a, b, emp.Id);
            // Remarks are keyed by their Date and later looked up with Fmt.ToDb(r.Date), so both
            // must use the same form. Two remarks on one date make ToDictionary throw.
            var notes = Repo.DayRemarks(a, b, emp.Id).ToDictionary(n => n.Date, n => n.Remarks);
            // Days lists every computed record, including ones Counts rejects. LateMinutes and
            // OutMinutes are null unless their flag is set, and Status prefers StatusDetail over
            // the enum name.
            var days = records.Select(r => new
            {
                Date = Fmt.ToDb(r.Date), Np = NepaliDate.FromAd(r.Date)?.ToString(),
                In = In(r.In), Out = Out(r.Out),
                r.PunchCount, r.WorkedMinutes, Worked = Fmt.Hm(r.WorkedMinutes),
                r.IsLate, LateMinutes = r.IsLate ? r.LateMinutes : null,
                r.IsEarlyOut, OutMinutes = r.IsEarlyOut ? r.EarlyOutMinutes : null,
                Ot = r.OvertimeMinutes > 0 ? Fmt.Hm(r.OvertimeMinutes) : "",
                OtMinutes = r.OvertimeMinutes ?? 0,
                Status = r.StatusDetail is not null ? r.StatusDetail : r.Status.ToString(),
                Note = notes.GetValueOrDefault(Fmt.ToDb(r.Date)),
            }).ToList();

            // Every summary figure and count below uses only the records that pass
            // AttendanceEngine.Counts.
            var counted = records.Where(AttendanceEngine.Counts).ToList();
            var present = counted.Count(r => r.Status == DayStatus.Present);
            var partial = counted.Count(r => r.Status == DayStatus.PartialDay);
            var leaveDays = counted.Count(r => r.Status == DayStatus.Leave);
            // Percentage is (present + leave) × 100 / (present + partial + leave), rounded. For 18
            // present, 2 partial and 2 leave days this is 2000 / 22 ≈ 90.9, shown as 91. Partial
            // days lower the figure, and a zero total gives 0.
            var total = present + partial + leaveDays;
            var countedDays = counted.Select(r => Fmt.ToDb(r.Date)).ToHashSet();
            // Approved overtime is summed only for this employee, and only on counted days. The
            // approval Date is compared with the Fmt.ToDb form in countedDays.
            var otApproved = Repo.OtApprovals(a, b).Where(x => x.EmployeeId == emp.Id && countedDays.Contains(x.Date)).Sum(a => a.ApprovedMinutes);
            // A leave is paid unless its type (StatusDetail without " (½ day)") is known and unpaid, as in Payroll.
            var paidByName = Repo.LeaveTypes().GroupBy(t => t.Name, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.First().Paid, StringComparer.OrdinalIgnoreCase);
            // A detail of "Sick (½ day)" is looked up as "Sick". If the Sick type has Paid false,
            // the day counts as unpaid. A name with no matching leave type counts as paid.
            bool IsPaid(DayRecord r) => !paidByName.TryGetValue((r.StatusDetail ?? "").Replace(" (½ day)", ""), out var p) || p;
            // AbsentMins below is the sum of late and early-out minutes: 30 minutes late plus 15
            // minutes early out gives 45 minutes, formatted with Fmt.Hhmm.
            int lateMins = counted.Where(r => r.IsLate).Sum(r => r.LateMinutes ?? 0);
            int earlyOutMins = counted.Where(r => r.IsEarlyOut).Sum(r => r.EarlyOutMinutes ?? 0);
            return Results.Ok(new
            {
                Days = days,
                Summary = new
                {
                    Worked = Fmt.Hhmm(counted.Sum(r => r.WorkedMinutes ?? 0)), Late = Fmt.Hhmm(lateMins),
                    LateCount = counted.Count(r => r.IsLate), Early = Fmt.Hhmm(earlyOutMins), EarlyCount = counted.Count(r => r.IsEarlyOut),
                    AbsentMins = Fmt.Hhmm(lateMins + earlyOutMins), Ot = Fmt.Hhmm(counted.Sum(r => r.OvertimeMinutes ?? 0)), OtApproved = Fmt.Hhmm(otApproved),
                },
                Counts = new { Present = present, Partial = partial, OnLeave = leaveDays, Absent = counted.Count(r => r.Status == DayStatus.Absent),
                    Holiday = counted.Count(r => r.Status == DayStatus.Holiday), Late = counted.Count(r => r.IsLate), EarlyOut = counted.Count(r => r.IsEarlyOut),
                    Percentage = total > 0 ? (int)Math.Round((present + leaveDays) * 100.0 / total) : 0,
                    Paid = counted.Count(r => r.Status == DayStatus.Leave && IsPaid(r)),
                    Unpaid = counted.Count(r => r.Status == DayStatus.Leave && !IsPaid(r)),
                    WorkedHours = Fmt.Hm(counted.Sum(r => r.WorkedMinutes ?? 0)),
                    OtHours = Fmt.Hm(counted.Sum(r => r.OvertimeMinutes ?? 0)) },
            });
        });

        attendance.MapGet("/reports/catalog", () => Results.Ok(Reports.Catalog));
        ReportMatrixApi.Map(attendance);

        attendance.MapGet("/reports/{kind}", (string kind, string? from, string? to, long? dept, long? emp, string? label, string? months, string? format) =>
        {
            // The kind is parsed ignoring case. IsDefined also rejects numeric strings such as
            // "99" that parse but match no member, so both cases give 404.
            if (!Enum.TryParse<ReportKind>(kind, true, out var k) || !Enum.IsDefined(k)) throw new ApiException("Unknown report.", 404);
            var a = Date(from, "from"); var b = Date(to, "to");
            // Reversed dates are swapped instead of rejected. The span is then capped at 370 days.
            if (b < a) { (a, b) = (b, a); }
            if (b.DayNumber - a.DayNumber > 370) throw new ApiException("Pick a period of one year or less.", 400);
            // months is a comma-separated list of "label:from:to" entries. An entry without
            // exactly three colon-separated parts fails with 400, including a label that contains
            // a colon. A null or empty value gives an empty list.
            var parsedMonths = (months ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries)
                .Select(m => m.Split(':'))
                .Select(m => m.Length == 3
                    ? (m[0], Date(m[1], "month from"), Date(m[2], "month to"))
                    : throw new ApiException("Bad months parameter.", 400)).ToList();
            // With no label given, the period is labelled from the formatted from and to dates.
            var rf = new ReportFilter(a, b, dept, emp, label ?? Fmt.Date(a) + " to " + Fmt.Date(b)) { Months = parsedMonths };
            var tbl = Reports.Build(k, rf);
            // The output name is the table title followed by the start date as yyyy-MM-dd.
            return Output(tbl, format, $"{tbl.Title} {a:yyyy-MM-dd}");
        });

        // The format defaults to xlsx for a single posted table.
        auth.MapPost("/export", (ExportBody b, string? format) => Output(ToTable(b), format ?? "xlsx", b.Title));
        auth.MapPost("/export/print-all", (List<ExportBody> bodies) =>
        {
            // Between 1 and 2000 bodies are accepted. All pages go into one HTML document that is
            // set to print automatically.
            if (bodies is null || bodies.Count <= 0) throw new ApiException("Nothing to print.", 400);
            if (bodies.Count > 2000) throw new ApiException("Too many pages to print at once.", 400);
            return Results.Content(
                ReportExport.ToHtml(bodies.Select(ToTable).ToList(), autoPrint: true), "text/html; charset=utf-8");
        });
        auth.MapPost("/export/excel-all", (List<ExportBody> bodies, string? fileName) =>
        {
            if (bodies is null || bodies.Count <= 0) throw new ApiException("Nothing to export.", 400);
            if (bodies.Count > 2000) throw new ApiException("Too many sheets to export at once.", 400);
            // Characters not allowed in file names are dropped by splitting on them and joining
            // the pieces. A null or empty fileName falls back to the first body's Title.
            var baseName = string.Concat((fileName is { Length: > 0 } ? fileName : bodies[0].Title)
                .Split(Path.GetInvalidFileNameChars()));
            // A new GUID in the name keeps concurrent exports from writing to the same temporary
            // file.
            var path = Path.Combine(Path.GetTempPath(), $"ehl-{Guid.NewGuid():N}.xlsx");
            try
            {
                // The workbook is read fully into memory before the finally block deletes it, so
                // the response does not depend on the file. The file is also deleted when ToExcel
                // throws.
                ReportExport.ToExcel(bodies.Select(ToTable).ToList(), path, bodies.Select(b => b.Sheet).ToList());
                return Results.File(File.ReadAllBytes(path), Xlsx, baseName + ".xlsx");
            }
            finally { File.Delete(path); }
        });
    }
}
