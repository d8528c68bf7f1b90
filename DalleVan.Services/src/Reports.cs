/*
 * Turns a report kind and a shared filter into a printable ReportTable, with Build sending each
 * kind to one builder method. Most builders take the selected employees from EmployeesFor and
 * compute per-day records with AttendanceEngine.Compute. They then declare columns and add one
 * cell list per row in the same column order. The leave, punch and device reports read Repo or
 * ReportMatrix directly instead of using day records. An OrgNames lookup, where a builder creates
 * one, loads post and department short names once for that report, and a Note under the table
 * carries the counts.
 */
using DalleVan.Core;
using DalleVan.Data;

namespace DalleVan.Services;

/// <summary>Which report is being produced.</summary>
public enum ReportKind
{
    // Attendance-register reports (Nepali-office style — calendar months, AD + BS dates)
    Daily, HalfMonthly, MonthlyPresentAbsent, Yearly,
    // Broken-down reports
    MonthlySummary, InOut, LateEarly, Absent, Leave, PunchLog, Overtime, DeviceWise
}

/// <summary>How the user picks a date range for a report.</summary>
public enum PeriodKind { Day, HalfMonth, Month, Year, Flexible }

/// <summary>
/// One report in the catalogue: what it is and which date picker it needs.
/// </summary>
public sealed record ReportInfo(ReportKind Kind, string Name, string Description, PeriodKind Period,
                                string Icon);

/// <summary>
/// Every report the app can produce, and the engine that builds each one into a
/// printable <see cref="ReportTable"/>. All of them share one filter model
/// (departments → employees → dates); each report takes only the filters that
/// make sense for it.
/// </summary>
public static class Reports
{
    /// <summary>The report catalogue, in the order it is shown in the launcher.</summary>
    public static readonly ReportInfo[] Catalog =
    [
        new(ReportKind.Daily,              "Daily Attendance Report",    "In / out, late and early status of every employee for one day.", PeriodKind.Day, ""),
        new(ReportKind.HalfMonthly,        "Half Monthly Attendance Report", "Present / absent grid for the 1st–15th or 16th–end of a month.", PeriodKind.HalfMonth, ""),
        new(ReportKind.MonthlyPresentAbsent, "Monthly Attendance Report", "Day-by-day present / absent grid for a whole month, with totals.", PeriodKind.Month, ""),
        new(ReportKind.Yearly,             "Yearly Attendance Report",   "Present days per month across a full year, with yearly totals.",    PeriodKind.Year, ""),

        new(ReportKind.PunchLog,           "Raw Punch Log",        "Every punch from devices and manual postings.",            PeriodKind.Flexible, ""),
        new(ReportKind.MonthlySummary,     "Monthly Summary",      "Present, absent, leave, late, early-out and OT totals per employee.", PeriodKind.Flexible, ""),
        new(ReportKind.InOut,              "In-Out Detail",        "Every employee-day with in / out times, worked hours and status.",   PeriodKind.Flexible, ""),
        new(ReportKind.LateEarly,          "Late In / Early Out",  "Only the days someone arrived late or left early.",        PeriodKind.Flexible, ""),
        new(ReportKind.Absent,             "Absent Report",        "Only the days someone was absent without leave.",          PeriodKind.Flexible, ""),
        new(ReportKind.Leave,              "Leave Report",         "Leave records with type, dates and reason.",               PeriodKind.Flexible, ""),
        new(ReportKind.Overtime,           "Over Time Report",     "Only the days someone worked past their shift end.",       PeriodKind.Flexible, ""),
        new(ReportKind.DeviceWise,         "Device Wise Report",   "Logs per device: time in, time out and every punch on each device.", PeriodKind.Flexible, "")
    ];

    /// <summary>
    /// First throws if a kind has no catalogue entry; each of the twelve ReportKind members
    /// currently has exactly one.
    /// </summary>
    public static ReportInfo Info(ReportKind kind) => Catalog.First(c => c.Kind == kind);

    /// <summary>Build any of the reports into a printable table.</summary>
    public static ReportTable Build(ReportKind kind, ReportFilter f) => kind switch
    {
        ReportKind.Daily                => Daily(f),
        ReportKind.HalfMonthly          => MonthGrid(f, "Half Monthly Attendance Report"),
        ReportKind.MonthlyPresentAbsent => MonthGrid(f, "Monthly Attendance Report"),
        ReportKind.Yearly               => Yearly(f),
        ReportKind.MonthlySummary       => Summary(f),
        ReportKind.InOut                => InOut(f, _ => true, "In-Out Detail"),
        ReportKind.LateEarly            => InOut(f, r => r.IsLate || r.IsEarlyOut, "Late In / Early Out"),
        ReportKind.Absent               => InOut(f, r => r.Status == DayStatus.Absent, "Absent Report"),
        ReportKind.Leave                => LeaveReport(f),
        ReportKind.PunchLog             => PunchLog(f),
        ReportKind.Overtime             => InOut(f, r => r.OvertimeMinutes is > 0, "Over Time Report"),
        ReportKind.DeviceWise           => DeviceWise(f),
        _                               => throw new ArgumentOutOfRangeException(nameof(kind))
    };

    // ──────────────────────────────────────────────────────────────────────

    private static List<Employee> EmployeesFor(ReportFilter f) =>
        [.. Repo.Employees(true, f.DepartmentId).Where(e => f.EmployeeId is null || e.Id == f.EmployeeId)];

    /// <summary>
    /// If a department id is set but not found, the department part is an empty string, not "All
    /// departments".
    /// </summary>
    private static string Subtitle(ReportFilter f)
    {
        var dept = f.DepartmentId is { } d
            ? Repo.Departments().FirstOrDefault(x => x.Id == d)?.Name ?? ""
            : "All departments";
        return $"{f.PeriodLabel}   ·   {dept}";
    }

    /// <summary>
    /// A Present day is split into Late or Present by IsLate, and any status not listed here gets
    /// no tint.
    /// </summary>
    public static Tint TintFor(DayRecord r) => r.Status switch
    {
        DayStatus.Present  => r.IsLate ? Tint.Late : Tint.Present,
        DayStatus.Absent   => Tint.Absent,
        DayStatus.Leave    => Tint.Leave,
        DayStatus.Weekend  => Tint.Weekend,
        DayStatus.Holiday  => Tint.Holiday,
        _                  => Tint.None
    };

    /// <summary>
    /// Only f.From is used, as both start and end, so the report covers a single day whatever f.To
    /// holds.
    /// </summary>
    private static ReportTable Daily(ReportFilter f)
    {
        var recs = AttendanceEngine.Compute(f.From, f.From, EmployeesFor(f));
        var org = new OrgNames();
        var t = new ReportTable { Title = "Daily Attendance Report", Subtitle = Subtitle(f), FrozenColumns = 2 };
        t.Col("S.N.", 42, Align.Right).Col("Employee", 165).Col("Post", 90).Col("Dept.", 90)
         .Col("Shift", 108).Col("In", 55, Align.Center).Col("Out", 55, Align.Center)
         .Col("Worked", 60, Align.Right).Col("In Status", 110).Col("Out Status", 110)
         .Col("OT", 50, Align.Right).Col("Status", 120);
        // The serial number is pre-incremented, so rows are numbered from 1.
        var sn = 0;
        // The cell order must match the twelve columns declared above; the shift cell stays blank
        // when the record has no shift.
        foreach (var r in recs)
            t.Add(TintFor(r), ++sn, r.Employee.Name, org.Post(r.Employee), org.Dept(r.Employee),
                r.Shift is null ? "" : $"{r.Shift.StartTime}-{r.Shift.EndTime}",
                Fmt.Time(r.In), Fmt.Time(r.Out), Fmt.Hm(r.WorkedMinutes),
                r.InStatus, r.OutStatus, Fmt.Hm(r.OvertimeMinutes),
                r.StatusText + (r.HasManualPunch ? " (manual)" : ""));

        // Weekend and holiday records are left out of the note counts. For example, 10 employees
        // with 2 on a weekend gives Total 8.
        var working = recs.Where(r => r.Status is not (DayStatus.Weekend or DayStatus.Holiday)).ToList();
        t.Note = $"Total {working.Count}  ·  Present {working.Count(r => r.Status == DayStatus.Present)}  ·  " +
                 $"Absent {working.Count(r => r.Status == DayStatus.Absent)}  ·  Leave {working.Count(r => r.Status == DayStatus.Leave)}  ·  " +
                 $"Late {working.Count(r => r.IsLate)}  ·  Early out {working.Count(r => r.IsEarlyOut)}";
        return t;
    }

    /// <summary>Half-month / Monthly: employees down, days across, P & A cells.</summary>
    private static ReportTable MonthGrid(ReportFilter f, string title)
    {
        var emps = EmployeesFor(f);
        var recs = AttendanceEngine.Compute(f.From, f.To, emps).ToLookup(r => r.Employee.Id);
        // Dates are inclusive: From on the 1st and To on the 15th gives 15 − 1 + 1 = 15 day
        // columns.
        var dates = Enumerable.Range(0, f.To.DayNumber - f.From.DayNumber + 1)
                              .Select(i => f.From.AddDays(i)).ToList();

        // In BS display mode, day headers show the BS day number when the conversion succeeds;
        // otherwise they show the AD day.
        var showBs = Fmt.Display == DateDisplay.BS;

        var org = new OrgNames();
        var t = new ReportTable { Title = title, Subtitle = Subtitle(f), FrozenColumns = 2 };
        t.Col("S.N.", 42, Align.Right).Col("Employee", 170).Col("Post", 80).Col("Dept.", 80);
        foreach (var d in dates)
            t.Col((showBs && NepaliDate.FromAd(d) is { } bs ? bs.Day : d.Day) + "\n" + Fmt.DayName(d)[..2],
                  34, Align.Center);
        t.Col("P", 38, Align.Right).Col("A", 38, Align.Right).Col("L", 38, Align.Right)
         .Col("W", 38, Align.Right).Col("H", 38, Align.Right).Col("Late", 42, Align.Right);

        var sn = 0;
        foreach (var e in emps)
        {
            // Sorting by date keeps the day cells in the same order as the date columns. They line
            // up only when Compute yields one record per employee per date in the range.
            var rows = recs[e.Id].OrderBy(r => r.Date).ToList();
            // Summarize gets just this employee's rows. With no rows it yields nothing, s is null,
            // and the total cells stay empty.
            var s = AttendanceEngine.Summarize(rows).FirstOrDefault();
            var cells = new List<object?> { ++sn, e.Name, org.Post(e), org.Dept(e) };
            // Tints are kept parallel to cells, so the four leading identity columns get no tint.
            var tints = new List<Tint> { Tint.None, Tint.None, Tint.None, Tint.None };
            foreach (var r in rows) { cells.Add(r.Code); tints.Add(TintFor(r)); }
            // These six totals must stay in the same order as the P, A, L, W, H and Late columns.
            cells.AddRange([s?.Present, s?.Absent, s?.Leave, s?.Weekend, s?.Holiday, s?.LateCount]);
            t.Rows.Add(new ReportRow { Cells = [.. cells], CellTints = [.. tints] });
        }
        t.Note = "P = Present  ·  P* = Present (late)  ·  A = Absent  ·  L = Leave  ·  W = Weekend  ·  H = Holiday";
        return t;
    }

    private static ReportTable Yearly(ReportFilter f)
    {
        var emps = EmployeesFor(f);
        var recs = AttendanceEngine.Compute(f.From, f.To, emps).ToLookup(r => r.Employee.Id);
        // With no month ranges supplied, one "Period" column covers the whole From–To range.
        var months = f.Months.Count > 0 ? f.Months : [("Period", f.From, f.To)];

        var org = new OrgNames();
        var t = new ReportTable { Title = "Yearly Attendance Report", Subtitle = Subtitle(f), FrozenColumns = 2 };
        t.Col("S.N.", 42, Align.Right).Col("Employee", 170).Col("Post", 90).Col("Dept.", 90);
        foreach (var (label, _, _) in months) t.Col(label, 70, Align.Center);
        t.Col("Present", 64, Align.Right).Col("Absent", 62, Align.Right).Col("Leave", 56, Align.Right)
         .Col("Holiday", 64, Align.Right).Col("Late", 52, Align.Right).Col("Worked (hrs)", 84, Align.Right);

        var sn = 0;
        foreach (var e in emps)
        {
            var all = recs[e.Id].ToList();
            var cells = new List<object?> { ++sn, e.Name, org.Post(e), org.Dept(e) };
            var tints = new List<Tint> { Tint.None, Tint.None, Tint.None, Tint.None };
            foreach (var (_, from, to) in months)
            {
                // Both month bounds are inclusive.
                var inm = all.Where(d => d.Date >= from && d.Date <= to).ToList();
                // If no record in the month passes AttendanceEngine.Counts, the cell stays blank
                // and untinted instead of showing 0. A month that has such records but no present
                // days is tinted Absent.
                var has = inm.Any(AttendanceEngine.Counts);
                var p = inm.Count(d => d.Status == DayStatus.Present);
                cells.Add(has ? p : null);
                tints.Add(has ? (p > 0 ? Tint.Present : Tint.Absent) : Tint.None);
            }
            // Yearly totals come from every record in the range, not just from the month columns.
            var s = AttendanceEngine.Summarize(all).FirstOrDefault();
            cells.AddRange([s?.Present, s?.Absent, s?.Leave, s?.Holiday, s?.LateCount, Fmt.Hm(s?.WorkedMinutes)]);
            // Six untinted entries keep the tints list the same length as the six totals cells.
            tints.AddRange([Tint.None, Tint.None, Tint.None, Tint.None, Tint.None, Tint.None]);
            t.Rows.Add(new ReportRow { Cells = [.. cells], CellTints = [.. tints] });
        }
        t.Note = "Month columns show the number of days present in that month.";
        return t;
    }

    private static ReportTable Summary(ReportFilter f)
    {
        // The summaries come from day records over the full From–To range for the filtered
        // employees.
        var sums = AttendanceEngine.Summarize(AttendanceEngine.Compute(f.From, f.To, EmployeesFor(f)));
        var org = new OrgNames();
        var t = new ReportTable { Title = "Attendance Summary", Subtitle = Subtitle(f), FrozenColumns = 2 };
        t.Col("S.N.", 45, Align.Right).Col("Employee", 170).Col("Post", 90).Col("Dept.", 90)
         .Col("Days", 50, Align.Right).Col("Present", 60, Align.Right).Col("Absent", 60, Align.Right)
         .Col("Leave", 55, Align.Right).Col("Weekend", 65, Align.Right).Col("Holiday", 60, Align.Right)
         .Col("Worked on Weekend / Holiday", 90, Align.Right).Col("Late (times)", 70, Align.Right).Col("Late (hrs)", 70, Align.Right)
         .Col("Early Out (times)", 80, Align.Right).Col("Early Out (hrs)", 80, Align.Right).Col("OT (hrs)", 65, Align.Right).Col("Worked (hrs)", 75, Align.Right);
        var sn = 0;
        foreach (var s in sums)
            t.Add(++sn, s.Employee.Name, org.Post(s.Employee), org.Dept(s.Employee), s.Days, s.Present, s.Absent, s.Leave, s.Weekend,
                s.Holiday, s.WorkedOnOffDay, s.LateCount, Fmt.Hm(s.LateMinutes), s.EarlyOutCount, Fmt.Hm(s.EarlyOutMinutes), Fmt.Hm(s.OvertimeMinutes), Fmt.Hm(s.WorkedMinutes));
        // Each total sums one column across all summaries. Minute totals are summed first and
        // formatted afterwards, and the cell order must match the header columns.
        t.Total = new ReportRow
        {
            RowTint = Tint.Total,
            Cells =
            [
                "", "Total", "", "", sums.Sum(s => s.Days), sums.Sum(s => s.Present), sums.Sum(s => s.Absent), sums.Sum(s => s.Leave),
                sums.Sum(s => s.Weekend), sums.Sum(s => s.Holiday), sums.Sum(s => s.WorkedOnOffDay), sums.Sum(s => s.LateCount), Fmt.Hm(sums.Sum(s => s.LateMinutes)),
                sums.Sum(s => s.EarlyOutCount), Fmt.Hm(sums.Sum(s => s.EarlyOutMinutes)), Fmt.Hm(sums.Sum(s => s.OvertimeMinutes)), Fmt.Hm(sums.Sum(s => s.WorkedMinutes))
            ]
        };
        return t;
    }

    /// <summary>In-Out Detail / Late / Early / Absent / Over Time — one row per staff-day.</summary>
    private static ReportTable InOut(ReportFilter f, Func<DayRecord, bool> include, string title)
    {
        // Weekend and holiday records are dropped before the include predicate runs, so no variant
        // of this report lists off days. Employees with RankOrder 0 or below sort after ranked
        // ones: ranks 3, 0 and 1 come out as 1, 3, 0, then by name and date.
        var rows = AttendanceEngine.Compute(f.From, f.To, EmployeesFor(f))
            .Where(r => r.Status is not (DayStatus.Weekend or DayStatus.Holiday))
            .Where(include)
            .OrderBy(r => r.Employee.RankOrder <= 0 ? 1 : 0)
            .ThenBy(r => r.Employee.RankOrder)
            .ThenBy(r => r.Employee.Name)
            .ThenBy(r => r.Date)
            .ToList();

        var org = new OrgNames();
        var t = new ReportTable { Title = title, Subtitle = Subtitle(f), FrozenColumns = 2 };
        t.Col("S.N.", 45, Align.Right).Col("Employee", 170).Col("Post", 90).Col("Dept.", 90);
        // With both calendars on, the columns are labelled AD and BS; with one on, it is labelled
        // "Date". The cells below use the same conditions, so the row widths stay matched.
        if (Fmt.ShowAd) t.Col(Fmt.ShowBs ? "Date (AD)" : "Date", 100);
        if (Fmt.ShowBs) t.Col(Fmt.ShowAd ? "Miti (BS)" : "Date", 100);
            t.Col("Day", 45)
         .Col("In", 60, Align.Center).Col("Out", 60, Align.Center).Col("Worked", 65, Align.Right)
         .Col("Late By", 65, Align.Right).Col("Early Out", 70, Align.Right).Col("OT", 55, Align.Right).Col("Status", 140);
        var sn = 0;
        foreach (var r in rows)
        {
            var cells = new List<object?> { ++sn, r.Employee.Name, org.Post(r.Employee), org.Dept(r.Employee) };
            if (Fmt.ShowAd) cells.Add(Fmt.Ad(r.Date));
            if (Fmt.ShowBs) cells.Add(Fmt.Bs(r.Date));
            cells.AddRange([
                Fmt.DayName(r.Date), Fmt.Time(r.In), Fmt.Time(r.Out), Fmt.Hm(r.WorkedMinutes),
                Fmt.Hm(r.LateMinutes), Fmt.Hm(r.EarlyOutMinutes), Fmt.Hm(r.OvertimeMinutes),
                r.StatusText + (r.HasManualPunch ? " (manual)" : "")
            ]);
            t.Add(TintFor(r), [.. cells]);
        }
        t.Note = $"{rows.Count} row(s)";
        return t;
    }

    private static ReportTable LeaveReport(ReportFilter f)
    {
        var emps = EmployeesFor(f);
        // pos maps each selected employee's id to its place in EmployeesFor order. It serves both
        // to keep only their leaves and to sort them in roster order.
        var pos = emps.Select((e, i) => (e.Id, i)).ToDictionary(x => x.Id, x => x.i);
        var byEmp = emps.ToDictionary(e => e.Id);

        var leaves = Repo.Leaves(f.From, f.To)
            .Where(l => pos.ContainsKey(l.EmployeeId))
            .OrderBy(l => pos[l.EmployeeId]).ThenBy(l => l.FromDate)
            .ToList();
        var org = new OrgNames();
        var t = new ReportTable { Title = "Leave Report", Subtitle = Subtitle(f), FrozenColumns = 2 };
        t.Col("S.N.", 45, Align.Right).Col("Employee", 170).Col("Post", 90).Col("Dept.", 90).Col("Leave Type", 130)
         .Col("From", 200).Col("To", 200).Col("Days", 50, Align.Right).Col("Reason", 250);
        // The leave-type lookup is keyed by id. A missing LeaveTypeId, or one not in the lookup,
        // passes null to LeaveDays.
        var types = Repo.LeaveTypes().ToDictionary(x => x.Id);
        // Days are added up as double, so the note can show fractional totals.
        var sn = 0; double total = 0;
        foreach (var l in leaves)
        {
            // byEmp holds every id in pos, so this lookup cannot miss for a leave that passed the
            // filter.
            var days = LeaveService.LeaveDays(l, l.LeaveTypeId is { } tid ? types.GetValueOrDefault(tid) : null,
                byEmp[l.EmployeeId]);
            total += days;
            var empP = byEmp[l.EmployeeId];
            t.Add(Tint.Leave, ++sn, l.EmployeeName, org.Post(empP), org.Dept(empP), l.LeaveTypeName, Fmt.Date(l.From), Fmt.Date(l.To), days, l.Reason);
        }
        t.Note = $"{leaves.Count} leave record(s), {total} day(s)";
        return t;
    }

    private static ReportTable PunchLog(ReportFilter f)
    {
        // The map goes from device PIN to the employee's position in the filtered roster and is
        // used for both filtering and ordering.
        var pos = EmployeesFor(f)
            .Select((e, i) => (e.DevicePin, i))
            .ToDictionary(x => x.DevicePin, x => x.i);
        // With no department or employee chosen, every punch is kept, including those whose PIN
        // matches no listed employee.
        var filtered = f.DepartmentId is not null || f.EmployeeId is not null;

        // Punches with unlisted PINs sort last through int.MaxValue; within each employee they
        // sort by punch time.
        var punches = Repo.Punches(f.From, f.To)
            .Where(p => !filtered || pos.ContainsKey(p.DevicePin))
            .OrderBy(p => pos.TryGetValue(p.DevicePin, out var i) ? i : int.MaxValue)
            .ThenBy(p => p.PunchTime)
            .ToList();

        var org = new OrgNames();
        // Grouping by PIN and taking the first match keeps the lookup from failing when two
        // employees share a PIN.
        var byPin = Repo.Employees(false).GroupBy(e => e.DevicePin).ToDictionary(g => g.Key, g => g.First());
        var t = new ReportTable { Title = "Raw Punch Log", Subtitle = Subtitle(f), FrozenColumns = 2 };
        t.Col("S.N.", 50, Align.Right).Col("Employee", 170).Col("Post", 90).Col("Dept.", 90);
        if (Fmt.ShowAd) t.Col(Fmt.ShowBs ? "Date (AD)" : "Date", 100);
        if (Fmt.ShowBs) t.Col(Fmt.ShowAd ? "Miti (BS)" : "Date", 100);
        t.Col("Time", 70, Align.Center).Col("Source", 70).Col("Device", 130).Col("Remarks", 200);
        var sn = 0;
        foreach (var p in punches)
        {
            // The date column is taken from the punch's own timestamp.
            var d = DateOnly.FromDateTime(p.Time);
            var emp = byPin.GetValueOrDefault(p.DevicePin);
            var cells = new List<object?>
            {
                ++sn, p.EmployeeName ?? $"(unknown ID {p.DevicePin})",
                org.Post(emp), org.Dept(emp)
            };
            if (Fmt.ShowAd) cells.Add(Fmt.Ad(d));
            if (Fmt.ShowBs) cells.Add(Fmt.Bs(d));
            cells.AddRange([p.Time.ToString("HH:mm:ss"), p.Source, p.DeviceName, p.Remarks]);
            // Punches with no employee name are tinted Absent so they stand out.
            t.Add(p.EmployeeName is null ? Tint.Absent : Tint.None, [.. cells]);
        }
        t.Note = $"{punches.Count} punch(es)";
        return t;
    }

    /// <summary>Device Wise Report — the device logs of every employee on every date.</summary>
    private static ReportTable DeviceWise(ReportFilter f)
    {
        // Device and department filters are passed to ReportMatrix.DeviceLog, while the employee,
        // category and log-count filters are applied below.
        var data = ReportMatrix.DeviceLog(f.From, f.To, f.DeviceKey, f.DepartmentId);

        // The category applies only to staff already on the roster.
        var byId = Repo.Employees(false).ToDictionary(e => e.Id);
        // When StaffMatch is set, rows without an employee id, or with an id not on the roster,
        // are dropped. Logs "multi" keeps rows with more than one punch, "single" keeps rows with
        // exactly one, and any other value keeps all rows.
        var rows = data.Rows.Where(r =>
            (f.EmployeeId is null || r.EmployeeId == f.EmployeeId) &&
            (f.StaffMatch is null || (r.EmployeeId is { } id && byId.TryGetValue(id, out var e) && f.StaffMatch(e))) &&
            (f.Logs == "multi" ? r.Punches.Count > 1 :
             f.Logs == "single" ? r.Punches.Count == 1 : true))
            .ToList();

        // The device name falls back to the raw key when no device in the data has that key.
        var deviceName = string.IsNullOrEmpty(f.DeviceKey)
            ? "All Devices" : data.Devices.FirstOrDefault(d => d.Key == f.DeviceKey)?.Name ?? f.DeviceKey;

        // One more frozen column is needed when the Device column is present, because it sits
        // before Staff ID.
        var t = new ReportTable
        {
            Title = "Device Wise Report",
            Subtitle = $"{Subtitle(f)}   ·   {deviceName}",
            FrozenColumns = string.IsNullOrEmpty(f.DeviceKey) ? 3 : 2
        };
        // The columns added below must keep the same order as the cells built for each row.
        t.Col("S.N.", 50, Align.Right);
        if (string.IsNullOrEmpty(f.DeviceKey)) t.Col("Device", 140);
        t.Col("Staff ID", 90, Align.Center).Col("Employee", 170).Col("Post", 80).Col("Dept.", 80);
        if (Fmt.ShowAd) t.Col(Fmt.ShowBs ? "Date (AD)" : "Date", 100);
        if (Fmt.ShowBs) t.Col(Fmt.ShowAd ? "Miti (BS)" : "Date", 100);
        t.Col("Time In", 75, Align.Center).Col("Time Out", 75, Align.Center).Col("Hours", 60, Align.Center).Col("Logs", 50, Align.Center);

        // One column per punch slot, so the grid stays rectangular whatever the staff log.
        var slots = Math.Max(4, rows.Count == 0 ? 0 : rows.Max(r => r.Punches.Count));
        // There are always at least four punch slots. A busiest row with 6 punches gives 6 slots,
        // and no rows gives 4.
        for (int i = 1; i <= slots; i++) t.Col($"Punch {i}", 75, Align.Center);

        var sn = 0;
        foreach (var r in rows)
        {
            // Dates arrive as text and must be exactly yyyy-MM-dd, or ParseExact throws
            // FormatException.
            var d = DateOnly.ParseExact(r.Date, "yyyy-MM-dd");
            var cells = new List<object?> { ++sn };
            if (string.IsNullOrEmpty(f.DeviceKey)) cells.Add(r.Device);
            cells.AddRange([r.Pin, r.Name, r.PostShort ?? r.Post, r.DeptShort ?? r.Dept]);
            if (Fmt.ShowAd) cells.Add(Fmt.Ad(d));
            if (Fmt.ShowBs) cells.Add(Fmt.Bs(d));
            // A missing Out shows a dash. Worked minutes of 125 become "02:05", and null worked
            // minutes leave the cell blank.
            cells.AddRange([r.In, r.Out ?? "—",
                r.WorkedMinutes is { } w ? $"{w / 60:00}:{w % 60:00}" : "",
                r.Punches.Count]);
            // Slots past this row's punch count are filled with blanks, and manual punches get a
            // pen mark.
            for (int i = 0; i < slots; i++)
                cells.Add(i < r.Punches.Count ? r.Punches[i].Time + (r.Punches[i].Source == "manual" ? " ✍" : "") : "");

            // Rows with no roster employee are tinted Absent, and single-punch rows are tinted
            // Late.
            t.Add(r.EmployeeId is null ? Tint.Absent : r.Punches.Count == 1 ? Tint.Late : Tint.None,
                [.. cells]);
        }
        var punches = rows.Sum(r => r.Punches.Count);
        // Staff counts distinct PINs, so one person across several dates counts once.
        var staff = rows.Select(r => r.Pin).Distinct().Count();
        t.Note = $"{rows.Count} row(s)   ·   {staff} staff   ·   {punches} log(s)";
        return t;
    }

    // ──────────────────────────────────────────────────────────────────────

    /// <summary>Resolves designations and department display-names via the masters, if present.</summary>
    private sealed class OrgNames
    {
        /// <summary>
        /// Post names are matched ignoring case.
        /// </summary>
        private readonly Dictionary<string, string> _posts = new(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<long, string> _depts = [];

        public OrgNames()
        {
            // Names are trimmed before they are stored as keys. With duplicate names the first
            // post wins, and a blank short name falls back to the full name.
            foreach (var p in Repo.Posts())
                _posts.TryAdd(p.Name.Trim(), string.IsNullOrWhiteSpace(p.ShortName) ? p.Name : p.ShortName.Trim());
            // For a repeated department id, the later entry overwrites the earlier one.
            foreach (var d in Repo.Departments())
                _depts[d.Id] = string.IsNullOrWhiteSpace(d.ShortName) ? d.Name : d.ShortName.Trim();
        }

        /// <summary>
        /// A blank designation yields null. Otherwise the trimmed designation is looked up, and an
        /// unknown post falls back to the designation as written.
        /// </summary>
        public string? Post(Employee? e) => string.IsNullOrWhiteSpace(e?.Designation)
            ? null
            : _posts.GetValueOrDefault(e.Designation.Trim(), e.Designation);

        /// <summary>
        /// A known department id gives its short name. An unknown id gives DepartmentName or "",
        /// and a missing id gives DepartmentName, which is null for a null employee.
        /// </summary>
        public string? Dept(Employee? e) => e?.DepartmentId is { } d
            ? _depts.GetValueOrDefault(d, e.DepartmentName ?? "")
            : e?.DepartmentName;
    }
}
