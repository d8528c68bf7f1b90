/*
 * Tests attendance, leave, reports, overtime, calendars, staff import and backups against one
 * fixed November 2026 data set. November() recreates the database and reloads settings. It then
 * writes a default shift, two employees, a holiday, Ram's punches and his sick leave. Every test
 * calls it first, so each one begins from the same rows. The engine and leave tests call
 * AttendanceEngine and LeaveService directly. The rest start the server without the licence gate
 * through Host() and check its JSON, xlsx and HTML answers. The expected numbers follow from the
 * shift times and grace minutes.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Dapper;
using DalleVan.Data;
using DalleVan.Services;
using Microsoft.AspNetCore.Builder;
using Xunit;

namespace DalleVan.Tests;

public class AttendanceTests
{
    /// <summary>November 2026 (Saturday weekend): shift 09:00–17:00 with 10/5 grace; Ram (male, pin 1) punched
    /// 09:05–17:30 on the 2nd, worked Saturday the 7th 10:00–14:00, 09:30–16:30 on the 9th, sick leave on the 3rd–4th;
    /// Sita (female, pin 2) joined on the 5th; Tihar on the 10th.</summary>
    static (Employee Ram, Employee Sita) November()
    {
        TestData.FreshDb();
        // AppSettings.Current is a static member, so it is reloaded and its formatting applied
        // right after the fresh database.
        AppSettings.Current = AppSettings.Load();
        AppSettings.Current.ApplyFormatting();
        Repo.Save(new Shift { Name = "Day", StartTime = "09:00", EndTime = "17:00", GraceIn = 10, GraceOut = 5, IsDefault = true });
        var ram = new Employee { Name = "Ram", DevicePin = 1, Gender = "Male", JoinDate = "2025-01-01" };
        var sita = new Employee { Name = "Sita", DevicePin = 2, Gender = "Female", JoinDate = "2026-11-05" };
        Repo.Save(ram); Repo.Save(sita);
        Repo.Save(new Holiday { Date = "2026-11-10", Name = "Tihar" });
        // The punches are built as "2026-11-" plus "DD HH:mm" plus ":00". For example, "02 09:05"
        // becomes "2026-11-02 09:05:00". They all belong to pin 1, which is Ram.
        Repo.InsertPunches(new[] { "02 09:05", "02 17:30", "07 10:00", "07 14:00", "09 09:30", "09 16:30" }
            .Select(t => new Punch { DevicePin = 1, PunchTime = $"2026-11-{t}:00" }));
        Repo.Save(new Leave { EmployeeId = ram.Id, LeaveTypeId = Type("Sick Leave").Id, FromDate = "2026-11-03", ToDate = "2026-11-04" });
        return (ram, sita);
    }

    static LeaveType Type(string name) => Repo.LeaveTypes().First(t => t.Name == name);

    /// <summary>The server's routes without the licence gate, signed in as the default admin.</summary>
    static async Task<(WebApplication App, HttpClient C)> Host()
    {
        var app = await TestData.Serve();
        return (app, await TestData.SignedIn(app));
    }

    [Fact]
    public void The_engine_gives_each_day_its_status_minutes_and_half_day_detail()
    {
        var (ram, sita) = November();
        Repo.Save(new Leave { EmployeeId = ram.Id, LeaveTypeId = Type("Casual Leave").Id, FromDate = "2026-11-19", ToDate = "2026-11-19", HalfDay = true, HalfPart = "First" });
        Repo.InsertPunches([new Punch { DevicePin = 1, PunchTime = "2026-11-19 12:30:00" }, new Punch { DevicePin = 1, PunchTime = "2026-11-19 17:00:00" }]);
        // The range runs from 2 to 19 November. Results are keyed by name and day of month, so
        // each assertion picks one employee-day.
        var r = AttendanceEngine.Compute(new DateOnly(2026, 11, 2), new DateOnly(2026, 11, 19), [ram, sita])
            .ToDictionary(x => (x.Employee.Name, x.Date.Day));
        // 09:05 is within the 10-minute grace, so LateMinutes is null. Leaving at 17:30 gives 30
        // minutes of overtime past the 17:00 end.
        Assert.Equal((DayStatus.Present, 30, (int?)null), (r[("Ram", 2)].Status, r[("Ram", 2)].OvertimeMinutes, r[("Ram", 2)].LateMinutes));
        Assert.Equal((DayStatus.Leave, "Sick Leave"), (r[("Ram", 3)].Status, r[("Ram", 3)].StatusDetail));
        // The 5th is a Thursday with no punch and no leave, so it counts as Absent.
        Assert.Equal(DayStatus.Absent, r[("Ram", 5)].Status);
        // Saturday 7th is a weekend day, but the 10:00–14:00 punches still count as 240 worked
        // minutes.
        Assert.Equal((DayStatus.Weekend, 240), (r[("Ram", 7)].Status, r[("Ram", 7)].WorkedMinutes));
        // Arriving at 09:30 is 30 minutes late, less the 10-minute grace, which gives 20. Leaving
        // at 16:30 is 30 minutes early, less the 5-minute out grace, which gives 25.
        Assert.Equal((true, 20, 25), (r[("Ram", 9)].IsLate, r[("Ram", 9)].LateMinutes, r[("Ram", 9)].EarlyOutMinutes));
        Assert.Equal((DayStatus.Holiday, "Tihar"), (r[("Ram", 10)].Status, r[("Ram", 10)].StatusDetail));
        // The half off was the morning, so the 12:30 arrival is not late.
        Assert.Equal((DayStatus.Present, "½ Casual Leave", (int?)null), (r[("Ram", 19)].Status, r[("Ram", 19)].StatusDetail, r[("Ram", 19)].LateMinutes));
        // Sita joined on the 5th. The 4th before her join date is NotJoined, and the 5th without
        // punches is Absent.
        Assert.Equal((DayStatus.NotJoined, DayStatus.Absent), (r[("Sita", 4)].Status, r[("Sita", 5)].Status));
        var ahead = DateOnly.FromDateTime(DateTime.Today).AddDays(3);
        // A date three days after today is Upcoming, whatever punches or leave exist.
        Assert.Equal(DayStatus.Upcoming, AttendanceEngine.Compute(ahead, ahead, [ram]).Single().Status);
    }

    [Fact]
    public void LeaveService_counts_working_days_and_refuses_overlap_balance_half_day_and_gender_slips()
    {
        var (ram, _) = November();
        var earned = new LeaveType { Name = "Earned", Code = "EL", DaysPerYear = 3, OnlyOnBalance = true, ReduceWeekend = true, ReduceHoliday = true };
        Repo.Save(earned);
        var maternity = new LeaveType { Name = "Maternity", Code = "ML", Gender = "Female" };
        Repo.Save(maternity);
        // 3rd–10th less Saturday the 7th and Tihar on the 10th.
        Assert.Equal(6, LeaveService.CountDays(new DateOnly(2026, 11, 3), new DateOnly(2026, 11, 10), earned, ram));
        Leave L(string from, string to, LeaveType t, bool half = false, string? part = null) =>
            new() { EmployeeId = ram.Id, LeaveTypeId = t.Id, FromDate = from, ToDate = to, HalfDay = half, HalfPart = part };
        Repo.Save(L("2026-11-16", "2026-11-17", earned));
        // The saved leave covers the 16th–17th, so the 17th–18th overlaps on the 17th.
        Assert.Equal("This staff member already has leave overlapping those dates.", LeaveService.Validate(L("2026-11-17", "2026-11-18", earned)));
        // Three days a year, less the two already taken on the 16th and 17th, leaves 1. The
        // 23rd–24th (a Monday and Tuesday) needs 2.
        Assert.Equal("Only 1 day(s) of Earned left this year; this leave needs 2.", LeaveService.Validate(L("2026-11-23", "2026-11-24", earned)));
        Assert.Equal("A half-day leave must be a single day (From = To).", LeaveService.Validate(L("2026-11-23", "2026-11-24", earned, true, "First")));
        Assert.Equal("Choose First half or Second half.", LeaveService.Validate(L("2026-11-23", "2026-11-23", earned, true)));
        Assert.Contains("gender / staff mode rule", LeaveService.Validate(L("2026-11-25", "2026-11-25", maternity)));
        var half = L("2026-11-23", "2026-11-23", earned, true, "Second");
        Assert.Null(LeaveService.Validate(half));
        Repo.Save(half);
        // Balance is 3 − 2 − 0.5 for the second-half day on the 23rd, which leaves 0.5.
        Assert.Equal(0.5, LeaveService.Balance(ram, earned, new DateOnly(2026, 11, 30))!.Remaining);

        // Only this fiscal year is defined: last year is the year of the same length before it, with nothing used.
        Repo.Save(new FiscalYear { Name = "2083/84", FromDate = "2026-07-17", ToDate = "2027-07-16" });
        var home = new LeaveType { Name = "Home", Code = "HL", DaysPerYear = 5, OnlyOnBalance = true, CarryForward = true };
        Repo.Save(home);
        Repo.Save(L("2026-11-25", "2026-11-26", home));
        var carried = LeaveService.Balance(ram, home, new DateOnly(2026, 11, 30))!;
        // Nothing was used in the previous year, so its 5 days carry forward in full. That gives 5
        // + 5 − 2 for the 25th–26th, which leaves 8.
        Assert.Equal((5.0, 8.0), (carried.CarriedForward, carried.Remaining));
    }

    [Fact]
    public async Task Every_report_kind_builds_as_json_xlsx_and_html_with_the_known_days()
    {
        November();
        var (app, c) = await Host();
        await using var _ = app;
        // What each kind must show for 2nd–10th November (Daily covers the 2nd only).
        var expect = new Dictionary<ReportKind, string>
        {
            [ReportKind.Daily] = "Late Out 0:30", [ReportKind.HalfMonthly] = "\"H\"", [ReportKind.MonthlyPresentAbsent] = "\"L\"",
            [ReportKind.Yearly] = "[1,\"Ram\",null,null,2,2,3,2,1,1,\"19:25\"]", [ReportKind.MonthlySummary] = "\"0:20\"",
            [ReportKind.InOut] = "Sick Leave", [ReportKind.LateEarly] = "Early Out", [ReportKind.Absent] = "\"Absent\"",
            [ReportKind.Leave] = "Sick Leave", [ReportKind.PunchLog] = "17:30:00", [ReportKind.Overtime] = "\"0:30\"", [ReportKind.DeviceWise] = "16:30",
        };
        var catalog = await c.GetFromJsonAsync<JsonElement>("/api/reports/catalog");
        // The catalog lists 12 kinds, one for each key of the expected map. An unknown kind in the
        // catalog would make expect[...] throw.
        Assert.Equal(12, catalog.GetArrayLength());
        foreach (var kind in catalog.EnumerateArray().Select(k => k.GetProperty("kind").GetString()!))
        {
            var q = $"/api/reports/{kind}?from=2026-11-02&to=2026-11-10";
            // For Yearly, "19:25" matches the time between punches on the 2nd (8:25), the 7th
            // (4:00) and the 9th (7:00) added together.
            Assert.Contains(expect[Enum.Parse<ReportKind>(kind)], await c.GetStringAsync(q));
            // An xlsx file is a zip package, so its first two bytes are "PK".
            Assert.Equal("PK", System.Text.Encoding.ASCII.GetString((await c.GetByteArrayAsync(q + "&format=xlsx"))[..2]));
            Assert.StartsWith("<!doctype html>", await c.GetStringAsync(q + "&format=html"));
        }
        Assert.Equal(HttpStatusCode.NotFound, (await c.GetAsync("/api/reports/Nope?from=2026-11-02&to=2026-11-10")).StatusCode);
        await app.StopAsync();
    }

    [Fact]
    public async Task Manual_punches_overtime_decisions_and_the_ledger_follow_one_employee()
    {
        var (ram, sita) = November();
        var (app, c) = await Host();
        await using var _ = app;
        var body = new { employeeId = sita.Id, date = "2026-11-11", inTime = "09:00", outTime = "17:45", reason = "Card left home" };
        // Manual in and out punches count as 2 added. Posting the same body again adds nothing and
        // reports both as duplicates.
        Assert.Equal(2, (await (await c.PostAsJsonAsync("/api/punches/manual", body)).Content.ReadFromJsonAsync<JsonElement>()).GetProperty("added").GetInt32());
        Assert.Equal(2, (await (await c.PostAsJsonAsync("/api/punches/manual", body)).Content.ReadFromJsonAsync<JsonElement>()).GetProperty("duplicates").GetInt32());
        var punches = (await c.GetFromJsonAsync<JsonElement>("/api/punches?from=2026-11-02&to=2026-11-11")).EnumerateArray().ToList();
        var device = punches.First(p => p.GetProperty("source").GetString() == "device").GetProperty("id").GetInt64();
        // A punch whose source is "device" cannot be deleted, so the request gets 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await c.DeleteAsync($"/api/punches/{device}")).StatusCode);

        // A working day counts minutes past the shift end; a Saturday counts every worked minute.
        var ot = (await c.GetFromJsonAsync<JsonElement>("/api/overtime?from=2026-11-01&to=2026-11-11")).EnumerateArray()
            .ToDictionary(o => (o.GetProperty("name").GetString(), o.GetProperty("date").GetString()), o => o.GetProperty("overtimeMinutes").GetInt32());
        // Overtime is 17:30 − 17:00 = 30 on the 2nd, the whole 10:00–14:00 (240) on Saturday the
        // 7th, and 17:45 − 17:00 = 45 for Sita on the 11th.
        Assert.Equal((30, 240, 45), (ot[("Ram", "2026-11-02")], ot[("Ram", "2026-11-07")], ot[("Sita", "2026-11-11")]));
        // Only 20 of Ram's 30 minutes on the 2nd are approved. The ledger below must show that
        // approved figure, not the computed one.
        var decide = new[] { (ram.Id, "2026-11-02", 20), (sita.Id, "2026-11-11", 45) }
            .Select(d => new { employeeId = d.Item1, date = d.Item2, otMinutes = d.Item3, approvedMinutes = d.Item3, status = "Approved", remarks = "" });
        Assert.Equal(HttpStatusCode.OK, (await c.PostAsJsonAsync("/api/overtime/decide", decide)).StatusCode);
        var ledger = await c.GetFromJsonAsync<JsonElement>($"/api/ledger?employeeId={ram.Id}&from=2026-11-01&to=2026-11-11");
        Assert.Equal("00:20", ledger.GetProperty("summary").GetProperty("otApproved").GetString());
        // The two leave days are the 3rd and 4th, and the one holiday is Tihar on the 10th.
        Assert.Equal((2, 1), (ledger.GetProperty("counts").GetProperty("onLeave").GetInt32(), ledger.GetProperty("counts").GetProperty("holiday").GetInt32()));
        await app.StopAsync();
    }

    [Fact]
    public async Task BS_years_and_months_pick_their_AD_dates_for_holidays_and_analytics()
    {
        November();
        Repo.Save(new Holiday { Date = "2027-05-01", Name = "Labour Day" });
        var (app, c) = await Host();
        await using var _ = app;
        // BS 2083 runs 14 Apr 2026 – 13 Apr 2027.
        var bs = await c.GetFromJsonAsync<JsonElement>("/api/holidays?bsYear=2083");
        // BS 2083 takes in Tihar (10 Nov 2026) but ends before Labour Day (1 May 2027). AD 2027
        // holds only Labour Day.
        Assert.Equal("Tihar", bs.EnumerateArray().Single().GetProperty("name").GetString());
        var ad = await c.GetFromJsonAsync<JsonElement>("/api/holidays?year=2027");
        Assert.Equal("Labour Day", ad.EnumerateArray().Single().GetProperty("name").GetString());
        var (from, to, _) = Analytics.Range(AnalyticsKind.Month, true, 2083, 7, 0);
        // BS 2083 month 7 spans 18 Oct–16 Nov 2026, which is 30 days.
        Assert.Equal((new DateOnly(2026, 10, 18), new DateOnly(2026, 11, 16)), (from, to));
        var half = await c.GetFromJsonAsync<JsonElement>("/api/analytics?kind=Half&cal=BS&year=2083&month=7&half=2");
        // The second half of that month starts 15 days after 18 Oct, on 2 Nov. It holds the two
        // sick-leave days, the 3rd and 4th.
        Assert.Equal(("2026-11-02", "2026-11-16"), (half.GetProperty("period").GetProperty("from").GetString(), half.GetProperty("period").GetProperty("to").GetString()));
        Assert.Equal(2, half.GetProperty("summary").GetProperty("totalLeave").GetInt32());
        await app.StopAsync();
    }

    [Fact]
    public async Task A_device_ID_held_by_a_fitness_member_is_refused_on_the_form_and_in_the_import()
    {
        November();
        // The fitness member is inserted with plain SQL and holds device ID 7. Ram already holds
        // 1, so both POSTs below clash on their device ID.
        using (var cn = Db.Open()) cn.Execute("INSERT INTO fit_members(member_no, name, join_date, device_pin) VALUES ('M-1', 'Gita', '2026-01-01', 7)");
        var (app, c) = await Host();
        await using var _ = app;
        Assert.Equal(HttpStatusCode.Conflict, (await c.PostAsJsonAsync("/api/employees", new { devicePin = 1, name = "Dup" })).StatusCode);
        Assert.Equal(HttpStatusCode.Conflict, (await c.PostAsJsonAsync("/api/employees", new { devicePin = 7, name = "Dup" })).StatusCode);
        using var book = new ClosedXML.Excel.XLWorkbook();
        var ws = book.Worksheets.Add("Staff");
        ws.Cell(1, 1).Value = "Device ID";
        ws.Cell(2, 1).Value = 7; ws.Cell(2, 2).Value = "Hari";
        ws.Cell(3, 1).Value = 8; ws.Cell(3, 2).Value = "Shyam";
        using var ms = new MemoryStream();
        book.SaveAs(ms);
        var form = new MultipartFormDataContent { { new ByteArrayContent(ms.ToArray()), "file", "staff.xlsx" } };
        var result = await (await c.PostAsync("/api/employees/import", form)).Content.ReadFromJsonAsync<JsonElement>();
        // Sheet row 2 (ID 7) is refused with the member's name and number. Row 3 (ID 8) is added,
        // so the count is 1.
        Assert.Equal((1, "Row 2: Device ID 7 is used by fitness member Gita (M-1)"),
            (result.GetProperty("added").GetInt32(), result.GetProperty("errors")[0].GetString()));
        await app.StopAsync();
    }

    [Fact]
    public void Settings_survive_a_reload_and_a_backup_restores_the_data_it_holds()
    {
        November();
        var s = AppSettings.Load();
        (s.DateFormat, s.DateDisplay, s.WeekendDays) = ("dd/MM/yyyy", DalleVan.Core.DateDisplay.Both, [DayOfWeek.Friday, DayOfWeek.Saturday]);
        s.Save();
        var back = AppSettings.Load();
        // All three settings come back after a fresh Load: the date format, Both for date display,
        // and two weekend days.
        Assert.Equal(("dd/MM/yyyy", DalleVan.Core.DateDisplay.Both, 2), (back.DateFormat, back.DateDisplay, back.WeekendDays.Count));

        var file = Path.Combine(Path.GetTempPath(), $"att-backup-{Guid.NewGuid():N}.db");
        BackupService.Backup(file);
        Repo.DeleteEmployee(Repo.EmployeeByPin(2)!.Id);
        BackupService.Restore(file);
        // Db.Init is called again after Restore, and the restored employee is read after it.
        Db.Init(Db.FilePath);
        Assert.Equal("Sita", Repo.EmployeeByPin(2)?.Name);
        File.WriteAllBytes(file, [1, 2, 3]);
        // A file of three junk bytes is not a backup, so Restore throws InvalidOperationException.
        Assert.Throws<InvalidOperationException>(() => BackupService.Restore(file));
        File.Delete(file);
    }
}
