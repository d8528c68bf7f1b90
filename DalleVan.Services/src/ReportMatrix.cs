/*
 * Turns employee, leave, overtime, holiday, punch and device records read through Repo into report
 * rows. Build runs AttendanceEngine.Compute over the date range and groups the day records per
 * employee into a row of coded cells plus totals, and AbsentDays filters the same computed records
 * down to counted absences. PunchLog and DeviceLog skip the engine and group raw punches by device
 * PIN and date (DeviceLog also by device), matching each PIN to an employee. All four call Org,
 * which reads posts and departments again on every call, to get short display names.
 */
using System.Text.RegularExpressions;
using DalleVan.Core;
using DalleVan.Data;

namespace DalleVan.Services;

/// <summary>
/// Shared report computation: the attendance matrix with per-employee totals, absentee days,
/// the raw punch log and the device-wise biometric log.
/// </summary>
public static class ReportMatrix
{
    /// <summary>
    /// Matches case-insensitively anywhere in the text, so any leave name or code containing
    /// "visit", in any case, counts, as do the two non-Latin terms.
    /// </summary>
    private static readonly Regex OfficialVisit = new("visit|भ्रमण|काज", RegexOptions.Compiled | RegexOptions.IgnoreCase);

    /// <summary>Is this leave an official visit (desk + employee letter)? Shared rule.</summary>
    public static bool IsOfficialVisit(string? leaveTypeName, string? leaveTypeCode)
        => OfficialVisit.IsMatch(leaveTypeName ?? "") || OfficialVisit.IsMatch(leaveTypeCode ?? "");

    /// <summary>
    /// A null active selects active staff. Ids is a comma list in which unparsable or non-positive
    /// entries are dropped, so "3,x,0,5" filters to {3,5}. An empty resulting set means no id
    /// filter, so "x" alone returns every employee with the chosen Active flag.
    /// </summary>
    public static List<Employee> Staff(bool? active, string ids)
    {
        var working = active ?? true;
        var only = (ids ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries).Select(s => long.TryParse(s, out var v) ? v : 0).Where(v => v > 0).ToHashSet();
        return Repo.Employees().Where(e => e.Active == working && (only.Count == 0 || only.Contains(e.Id))).ToList();
    }

    /// <summary>
    /// Worked, Lack, LateMinutes, EarlyMinutes and Ot are minutes. AttRate is a whole-number
    /// percentage.
    /// </summary>
    public record Totals(int Total, int Weekend, int WeekendPresent, int Holiday, int HolidayPresent, int Leave, int OfficialVisit, int Present, int Absent, int Worked, int Lack, int Late, int Early, int LateMinutes, int EarlyMinutes, int Ot, int AttRate);
    /// <summary>
    /// C is one of "", U, L, OV, W, H, P or AB, set by the status switch in Build.
    /// </summary>
    public record Cell(string C, string? In, string? Out, int? Wh, int? Ot, int? Late, int? Early, bool One, bool Man, string? Lv, string? LvName, string? Half, string? Hol);
    public record Row(long Id, long Pin, string Name, string? Gender, string? EmploymentMode, string? Branch, string? Phone, string? Email,
        int RankOrder, bool Active, long? DepartmentId, string? JoinDate, string? Post, string? PostShort, string? Dept, string? DeptShort, long? ShiftId, string? Shift,
        List<Cell> Days, Totals Totals);

    public record Day(string Date, string Dow, bool Weekend, string? Holiday);
    public record Result(string From, string To, List<Day> Days, List<Row> Rows);

    public static Result Build(DateOnly f, DateOnly t, List<Employee> emps)
    {
        var records = AttendanceEngine.Compute(f, t, emps);
        var leaves = Repo.Leaves(f, t).ToLookup(l => l.EmployeeId);
        // The key's date is a string and is matched later through Fmt.ToDb(r.Date). Two approved
        // entries for the same employee and date make ToDictionary throw.
        var ot = Repo.OtApprovals(f, t).Where(a => a.Status == "Approved")
            .ToDictionary(a => (a.EmployeeId, a.Date), a => a.ApprovedMinutes);
        var org = Org();
        var weekendSet = AppSettings.Current.WeekendDays;
        // Only holidays with Gender "All" mark the column headers. A row cell still shows H
        // wherever the computed record's status is Holiday.
        var holidays = AttendanceEngine.HolidayDays(Repo.Holidays(f, t).Where(h => h.Gender == "All"), null, f, t);
        var days = new List<Day>();
        // The range is inclusive and yields one header per date. Dow takes the first three letters
        // of the enum name, for example "Mon".
        for (var d = f; d <= t; d = d.AddDays(1))
            days.Add(new Day(Fmt.ToDb(d), d.DayOfWeek.ToString()[..3], weekendSet.Contains(d.DayOfWeek), holidays.GetValueOrDefault(d)));

        // Rows exist only for employees that Compute returned records for, in the order of their
        // first record.
        var rows = records.GroupBy(r => r.Employee.Id).Select(g =>
        {
            var e = g.First().Employee;
            var empLeaves = leaves[e.Id].ToList();
            int total = 0, weekend = 0, weekendP = 0, holiday = 0, holidayP = 0, leave = 0, ov = 0, present = 0;
            int absent = 0, worked = 0, required = 0;
            int late = 0, early = 0, otMin = 0, lateMin = 0, earlyMin = 0;
            var cells = g.Select(r =>
            {
                // If several leaves cover the date, the first one in the repository order is used.
                var lv = empLeaves.FirstOrDefault(l => l.From <= r.Date && l.To >= r.Date);
                var ovFlag = lv is not null && IsOfficialVisit(lv.LeaveTypeName, lv.LeaveTypeCode);
                // Absent and any status not listed fall through to AB.
                var status = r.Status switch
                {
                    DayStatus.NotJoined => "",
                    DayStatus.Upcoming => "U",
                    DayStatus.Leave => ovFlag ? "OV" : "L",
                    DayStatus.Weekend => "W",
                    DayStatus.Holiday => "H",
                    DayStatus.Present => "P",
                    _ => "AB"
                };
                var otDay = ot.TryGetValue((e.Id, Fmt.ToDb(r.Date)), out var approved) ? approved : 0;
                // Every record gets a cell, but only days that Counts accepts add to the totals,
                // including the late, early and overtime sums.
                if (AttendanceEngine.Counts(r))
                {
                    total++;
                    switch (status)
                    {
                        // A weekend or holiday day with a first punch is counted as worked on that
                        // day, but it still stays in the weekend or holiday total.
                        case "W": weekend++; if (r.In is not null) weekendP++; break;
                        case "H": holiday++; if (r.In is not null) holidayP++; break;
                        case "L": leave++; break;
                        case "OV": ov++; break;
                        case "P":
                            present++;
                            worked += r.WorkedMinutes ?? 0;
                            // Required minutes per present day come from the shift, or 480 without
                            // one, and are halved when the covering leave is half-day. For
                            // example, 480 becomes 240.
                            required += (r.Shift?.WorkMinutes ?? 480) / (lv?.HalfDay == true ? 2 : 1);
                            break;
                        case "AB": absent++; break;
                    }
                    if (r.IsLate) { late++; lateMin += r.LateMinutes ?? 0; }
                    if (r.IsEarlyOut) { early++; earlyMin += r.EarlyOutMinutes ?? 0; }
                    otMin += otDay;
                }
                // Days before joining keep their code but show no times, flags or leave details.
                var h = r.Status != DayStatus.NotJoined;
                // Lv shows the leave code, else the name, else "Leave". Half defaults to "First"
                // when no part is set. Hol carries the record's StatusDetail only on holiday days.
                return new Cell(status, h ? r.In?.ToString("HH:mm") : null,
                    h ? r.Out?.ToString("HH:mm") : null, h ? r.WorkedMinutes : null,
                    otDay > 0 ? otDay : null, r.IsLate ? r.LateMinutes : null, r.IsEarlyOut ? r.EarlyOutMinutes : null,
                    h && r.PunchCount == 1,
                    h && r.HasManualPunch,
                    lv is not null && h ? (!string.IsNullOrEmpty(lv.LeaveTypeCode) ? lv.LeaveTypeCode : lv.LeaveTypeName ?? "Leave") : null,
                    lv is not null && h ? lv.LeaveTypeName : null,
                    lv is not null && lv.HalfDay && h ? lv.HalfPart ?? "First" : null,
                    r.Status == DayStatus.Holiday ? r.StatusDetail : null);
            }).ToList();
            // Weekends and holidays are left out of the rate's base, and absences appear only in
            // the base. For example, 30 counted days with 4 weekend and 1 holiday days give 25
            // workable days, and 20 present plus 2 leave plus 1 OV give round(2300/25) = 92.
            var workableDays = total - weekend - holiday;
            // Lack never goes negative. For example, 9600 required and 9000 worked give 600, while
            // overtime worked gives 0.
            var totals = new Totals(total, weekend, weekendP, holiday, holidayP, leave, ov, present, absent, worked,
                Math.Max(0, required - worked), late, early, lateMin, earlyMin, otMin,
                workableDays > 0 ? (int)Math.Round((present + leave + ov) * 100.0 / workableDays) : 0);
            // The shift label comes from the first record's shift as "start-end", or is empty when
            // there is none.
            return new Row(e.Id, e.DevicePin, e.Name, e.Gender, e.EmploymentMode, e.Branch, e.Phone, e.Email, e.RankOrder, e.Active,
                e.DepartmentId, e.JoinDate, e.Designation, org.Post(e), e.DepartmentName, org.Dept(e),
                e.ShiftId, g.First().Shift is { } sh ? sh.StartTime + "-" + sh.EndTime : "", cells, totals);
        }).ToList();
        return new Result(Fmt.ToDb(f), Fmt.ToDb(t), days, rows);
    }

    // ---- Absentee report ----
    public record AbsentDay(long EmployeeId, long Pin, string Name, string? Post, string? PostShort, string? Dept, string? DeptShort, string? Branch,
        string? Phone, string? Email, string Date, string Day);

    /// <summary>
    /// Sorted by date, then by RankOrder with 0 treated as last, then by name. Day is the full
    /// weekday name.
    /// </summary>
    public static List<AbsentDay> AbsentDays(DateOnly f, DateOnly t, List<Employee> emps)
    {
        var org = Org();
        return AttendanceEngine.Compute(f, t, emps)
            .Where(r => r.Status == DayStatus.Absent && AttendanceEngine.Counts(r))
            .OrderBy(r => r.Date).ThenBy(r => r.Employee.RankOrder == 0 ? int.MaxValue : r.Employee.RankOrder).ThenBy(r => r.Employee.Name)
            .Select(r => new AbsentDay(r.Employee.Id, r.Employee.DevicePin, r.Employee.Name, r.Employee.Designation, org.Post(r.Employee),
                r.Employee.DepartmentName, org.Dept(r.Employee), r.Employee.Branch, r.Employee.Phone, r.Employee.Email, Fmt.ToDb(r.Date), r.Date.DayOfWeek.ToString()))
            .ToList();
    }

    /// <summary>Humanise raw biometric VerifyMode codes — biometric_logs shows names, not codes.
    /// Uses the machine proxies every ZKTeco machine shares; manual posts are their own source.</summary>
    public static string VerifyName(int? mode, string? source) => source == "manual" ? "Manual posting" : mode switch
    {
        null => "",
        0 or 3 => "Password", 1 => "Fingerprint", 2 or 4 => "RFID Card", 15 => "Face", 25 => "Palm", _ => $"Mode {mode}"
    };

    /// <summary>Raw punch log over a range — one line per employee-day, the day's punches joined.</summary>
    public record PunchItem(string Time, string? Device, string? Verify, string? Source, string? Remarks);
    /// <summary>
    /// EmployeeId is null when the punch's PIN matches no employee.
    /// </summary>
    public record PunchDay(long? EmployeeId, long Pin, string Name, string? Post, string? PostShort, string? Dept, string? DeptShort,
        string? Branch, string Date, List<PunchItem> Punches);

    public static List<PunchDay> PunchLog(DateOnly f, DateOnly t, long? departmentId, long? employeeId)
    {
        var org = Org();
        // When several employees share a PIN, the first one listed wins for every lookup below.
        var byPin = Repo.Employees().GroupBy(e => e.DevicePin).ToDictionary(g => g.Key, g => g.First());
        // When an employeeId is given but matches no employee, -1 is passed instead of null.
        // Without an employeeId, null is passed.
        long? pin = employeeId.HasValue ? byPin.Values.FirstOrDefault(e => e.Id == employeeId)?.DevicePin ?? -1 : null;
        // The first 10 characters of PunchTime form the day key. The time shown is characters 11
        // to 18, or the whole tail when the string is shorter than 19 characters.
        return Repo.Punches(f, t, pin)
            .GroupBy(p => (p.DevicePin, Day: p.PunchTime[..10])).Select(g =>
            {
                // An unmatched PIN gives a placeholder name. Such a row is dropped whenever a
                // department filter is set, because its null DepartmentId never equals the filter
                // value.
                var e = byPin.GetValueOrDefault(g.Key.DevicePin);
                return (Emp: e, Row: new PunchDay(e?.Id, g.Key.DevicePin, e?.Name ?? $"(unknown ID {g.Key.DevicePin})", e?.Designation, e is null ? null : org.Post(e),
                    e?.DepartmentName, e is null ? null : org.Dept(e), e?.Branch, g.Key.Day,
                    g.OrderBy(p => p.PunchTime).Select(p => new PunchItem(p.PunchTime.Length < 19 ? p.PunchTime[11..] : p.PunchTime[11..19],
                        p.DeviceName, VerifyName(p.VerifyMode, p.Source), p.Source, p.Remarks)).ToList()));
            })
            .Where(x => !departmentId.HasValue || x.Emp?.DepartmentId == departmentId)
            .OrderBy(x => x.Row.Date).ThenBy(x => x.Emp is null ? 1 : 0).ThenBy(x => x.Emp?.RankOrder is > 0 and var r ? r : int.MaxValue).ThenBy(x => x.Row.Name)
            .Select(x => x.Row).ToList();
    }

    // ---- Biometric device-wise log ----
    public record DeviceRef(string Key, string Name, string? Ip, string? Mode, bool Active);
    public record DeviceLogRow(string DeviceKey, string Device, long? EmployeeId, long Pin, string Name, string? Post, string? PostShort,
        string? Dept, string? DeptShort, long? DepartmentId, string? Branch, string? Gender, string? EmploymentMode, long? ShiftId, bool Active,
        string Date, string In, string? Out, int? WorkedMinutes, List<PunchItem> Punches);
    public record DeviceLogResult(List<DeviceRef> Devices, List<DeviceLogRow> Rows);

    /// <summary>
    /// Punches without a device share the key "manual", so manual postings group together as one
    /// pseudo-device.
    /// </summary>
    private static string DeviceKey(Punch p) => p.DeviceId?.ToString() ?? "manual";

    public static DeviceLogResult DeviceLog(DateOnly f, DateOnly t, string? device, long? departmentId)
    {
        var org = Org();
        var byPin = Repo.Employees().GroupBy(e => e.DevicePin).ToDictionary(g => g.Key, g => g.First());
        // Loaded without the device filter, so the device list below covers every key seen in the
        // range, not just the selected one.
        var punches = Repo.Punches(f, t);
        var devices = Repo.Devices().Select(d => new DeviceRef(d.Id.ToString(), d.Name, d.Ip, d.Mode, d.Active)).ToList();
        // Keys found in punches but missing from the registered devices are added. "manual"
        // becomes an active pseudo-device. Other keys are marked inactive and take the name from
        // their first punch, or a "deleted device" label.
        foreach (var k in punches.Select(DeviceKey).Distinct().Where(k => devices.All(d => d.Key != k)))
            devices.Add(k == "manual" ? new DeviceRef(k, "Manual Posting / No Device", null, null, true)
                : new DeviceRef(k, punches.First(p => DeviceKey(p) == k).DeviceName ?? $"(deleted device #{k})", null, null, false));
        // The filter compares against the key, so passing "manual" selects the punches that have
        // no device.
        var rows = punches.Where(p => string.IsNullOrEmpty(device) || DeviceKey(p) == device)
            .GroupBy(p => (DeviceKey: DeviceKey(p), p.DevicePin, Day: p.PunchTime[..10])).Select(g =>
            {
                var e = byPin.GetValueOrDefault(g.Key.DevicePin);
                var ds = g.OrderBy(p => p.PunchTime).ToList();
                // Out and WorkedMinutes need at least two punches. Worked time is last minus
                // first, truncated, so 09:00:00 to 17:30:45 gives 510.
                var first = ds[0].Time;
                var last = ds[^1].Time;
                bool multi = ds.Count >= 2;
                // The device name falls back to the raw key when the key is not in the device
                // list.
                return (Emp: e, Row: new DeviceLogRow(g.Key.DeviceKey, devices.FirstOrDefault(d => d.Key == g.Key.DeviceKey)?.Name ?? g.Key.DeviceKey,
                    e?.Id, g.Key.DevicePin, e?.Name ?? $"(unknown ID {g.Key.DevicePin})", e?.Designation, e is null ? null : org.Post(e), e?.DepartmentName, e is null ? null : org.Dept(e),
                    e?.DepartmentId, e?.Branch, e?.Gender, e?.EmploymentMode, e?.ShiftId, e?.Active ?? false, g.Key.Day,
                    first.ToString("HH:mm:ss"), multi ? last.ToString("HH:mm:ss") : null,
                    multi ? (int)(last - first).TotalMinutes : null,
                    ds.Select(p => new PunchItem(p.PunchTime.Length < 19 ? p.PunchTime[11..] : p.PunchTime[11..19],
                        p.DeviceName, VerifyName(p.VerifyMode, p.Source), p.Source, p.Remarks)).ToList()));
            })
            .Where(x => !departmentId.HasValue || x.Emp?.DepartmentId == departmentId)
            .OrderBy(x => x.Row.Device).ThenBy(x => x.Row.Date).ThenBy(x => x.Emp is null ? 1 : 0).ThenBy(x => x.Emp?.RankOrder is > 0 and var r ? r : int.MaxValue).ThenBy(x => x.Row.Name)
            .Select(x => x.Row).ToList();
        // The manual pseudo-device sorts last, and the others sort by name.
        return new DeviceLogResult(devices.OrderBy(d => d.Key == "manual" ? 1 : 0).ThenBy(d => d.Name).ToList(), rows);
    }

    // ---- Designation / department display names (short names configured under Posts & Shifts) ----
    private record OrgNames(Dictionary<string, string> Posts, Dictionary<long, string> Depts)
    {
        /// <summary>
        /// A blank designation gives null. Otherwise the trimmed name is looked up
        /// case-insensitively, and the untrimmed designation is returned when no post matches.
        /// </summary>
        public string? Post(Employee e) => string.IsNullOrWhiteSpace(e.Designation) ? null : Posts.GetValueOrDefault(e.Designation.Trim(), e.Designation);
        /// <summary>
        /// With a DepartmentId, an unknown id falls back to DepartmentName, or "" when that is
        /// null. Without an id, DepartmentName is returned as is.
        /// </summary>
        public string? Dept(Employee e) => e.DepartmentId is { } id ? Depts.GetValueOrDefault(id, e.DepartmentName ?? "") : e.DepartmentName;
    }
    private static OrgNames Org()
    {
        var posts = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // TryAdd keeps the first post among names that differ only in case or surrounding spaces.
        // A blank short name falls back to the full, untrimmed name.
        foreach (var p in Repo.Posts()) posts.TryAdd(p.Name.Trim(), string.IsNullOrWhiteSpace(p.ShortName) ? p.Name : p.ShortName.Trim());
        // Two departments with the same Id would make ToDictionary throw.
        var depts = Repo.Departments().ToDictionary(d => d.Id, d => string.IsNullOrWhiteSpace(d.ShortName) ? d.Name : d.ShortName.Trim());
        return new OrgNames(posts, depts);
    }
}
