using System.Data;
using DalleVan.Core;
using DalleVan.Data;

namespace DalleVan.Services;

/// <summary>One employee on one calendar date, after shift rules were applied.</summary>
public sealed class DayRecord
{
    /// <summary>
    /// Required, so every record carries its employee; Summarize groups on Employee.Id.
    /// </summary>
    public required Employee Employee { get; init; }
    public required DateOnly Date { get; init; }
    public Shift? Shift { get; init; }
    public DateTime? In { get; set; }
    public DateTime? Out { get; set; }
    public int PunchCount { get; set; }
    public bool HasManualPunch { get; set; }

    public int? LateMinutes { get; set; }       // arrived after shift start + grace
    public int? EarlyInMinutes { get; set; }    // arrived before shift start (informational)
    public int? EarlyOutMinutes { get; set; }   // left before shift end - grace
    public int? OvertimeMinutes { get; set; }   // stayed after shift end
    public int? WorkedMinutes { get; set; }

    public DayStatus Status { get; set; }
    public string? StatusDetail { get; set; }   // leave type / holiday name

    /// <summary>
    /// Only Present days count as late or early-out, so minutes kept on a Weekend, Holiday or Leave
    /// day never reach LateCount or EarlyOutCount.
    /// </summary>
    public bool IsLate => Status == DayStatus.Present && LateMinutes > 0;
    public bool IsEarlyOut => Status == DayStatus.Present && EarlyOutMinutes > 0;
    public string StatusText => Status switch
    {
        DayStatus.Leave => StatusDetail ?? "Leave",
        DayStatus.Holiday => StatusDetail is null ? "Holiday" : $"Holiday ({StatusDetail})",
        DayStatus.Present when StatusDetail is not null => $"Present ({StatusDetail})",
        DayStatus.NotJoined => "",
        DayStatus.Upcoming => "",
        _ => Status.ToString(),
    };
    /// <summary>
    /// "P*" marks a present day that was also late.
    /// </summary>
    public string Code => Status switch
    {
        DayStatus.Present => IsLate ? "P*" : "P",
        DayStatus.Absent => "A",
        DayStatus.Leave => "L",
        DayStatus.Weekend => "W",
        DayStatus.Holiday => "H",
        _ => "",
    };
    public string InStatus =>
        In is null || Shift is null ? ""
        : LateMinutes > 0 ? $"Late By {Fmt.Hm(LateMinutes)}"
        : EarlyInMinutes > 0 ? $"Early In {Fmt.Hm(EarlyInMinutes)}"
        : "On Time";
    public string OutStatus =>
        Out is null || Shift is null ? ""
        : EarlyOutMinutes > 0 ? $"Early Out {Fmt.Hm(EarlyOutMinutes)}"
        : OvertimeMinutes > 0 ? $"Late Out {Fmt.Hm(OvertimeMinutes)}"
        : "On Time";
}

/// <summary>Counts for one employee across a range.</summary>
public sealed class AttendanceSummary
{
    public required Employee Employee { get; init; }
    public int Days, Present, Absent, Leave, Weekend, Holiday;
    public int LateCount, EarlyOutCount;
    public int LateMinutes, EarlyOutMinutes, OvertimeMinutes, WorkedMinutes;
    public int WorkedOnOffDay, WeekendPresent, HolidayPresent; // came in on a weekend / holiday
}

/// <summary>
/// Turns raw punches + employees + shifts + leaves + holidays into per-employee,
/// per-day attendance. Pure logic: no database writes, no device access.
/// </summary>
public static class AttendanceEngine
{
    public static List<DayRecord> Compute(DateOnly from, DateOnly to, IReadOnlyList<Employee> employees)
    {
        var shifts = Repo.Shifts();
        var shiftById = shifts.ToDictionary(s => s.Id);
        // Fallback is the shift flagged IsDefault, else the first shift; with no shifts at all
        // this is null and only worked minutes are recorded.
        var defaultShift = shifts.FirstOrDefault(s => s.IsDefault) ?? shifts.FirstOrDefault();

        // One grouped query per table instead of a query per (employee x day).
        var punches = Repo.Punches(from, to)
            .GroupBy(p => (p.DevicePin, Day: DateOnly.FromDateTime(p.Time)))
            .ToDictionary(g => g.Key, g => g.OrderBy(p => p.PunchTime).ToList());
        var holidayRows = Repo.Holidays(from, to);
        var leavesByEmp = Repo.Leaves(from, to).ToLookup(l => l.EmployeeId);
        var leaveTypes = Repo.LeaveTypes().ToDictionary(t => t.Id);
        // Weekends are a company-wide setting, read once for the whole pass.
        var weekends = AppSettings.Current.WeekendDays;
        var today = DateOnly.FromDateTime(DateTime.Today);                // never mark the future as Absent
        var records = new List<DayRecord>();

        foreach (var emp in employees)
        {
            // A null ShiftId or one that matches no shift falls back to the default shift.
            var shift = (emp.ShiftId is long sid && shiftById.TryGetValue(sid, out var s)) ? s : defaultShift;
            // A lookup returns an empty sequence for a missing key, so an employee without leave
            // needs no special case.
            var empLeaves = leavesByEmp[emp.Id].ToList();
            // Built per employee because the gender rule filters holiday rows.
            var holidays = HolidayDays(holidayRows, emp.Gender, from, to);
            var holidayDays = holidays.Keys.ToHashSet();

            for (var d = from; d <= to; d = d.AddDays(1))
            {
                // Added before any status is resolved, so the list always holds one record per
                // employee per date: 3 employees over 1 to 31 Jan give 93 records.
                var rec = new DayRecord { Employee = emp, Date = d, Shift = shift };
                records.Add(rec);

                // The joining date itself is a normal day; only earlier dates are NotJoined.
                if (emp.Joined is { } joined && d < joined)
                {
                    rec.Status = DayStatus.NotJoined;                     // before the joining date: skip entirely
                    continue;
                }

                // --- attendance -------------------------------------------------------
                if (punches.TryGetValue((emp.DevicePin, d), out var pl))
                {
                    // Punches are ordered, so the first is In and the last is Out; a single punch
                    // leaves Out null, with no worked, early-out or overtime minutes.
                    rec.PunchCount = pl.Count;
                    rec.HasManualPunch = pl.Any(p => p.Source == "manual");
                    rec.In = pl[0].Time;
                    if (pl.Count >= 2) rec.Out = pl[^1].Time;
                    // Shift rules run before leave resolution so the half-day branch below can
                    // clear late or early-out minutes.
                    ApplyShiftRules(rec, shift, d);
                }

                // --- leave / holiday / weekend ----------------------------------------
                var leave = empLeaves.FirstOrDefault(l => l.From <= d && l.To >= d &&
                    LeaveService.ConsumesLeave(d, l.LeaveTypeId is long id ? leaveTypes.GetValueOrDefault(id) : null,
                                               weekends, holidayDays));

                // A half-day leave whose half the person actually worked: don't let the leave
                // win the day. Drop the late/early minutes for the half that wasn't taken, and
                // note it. (A full-day leave still wins - they were away all day.)
                if (leave is { HalfDay: true } && rec.In is not null)
                {
                    // "First" half off means a late arrival is expected; any other HalfPart clears
                    // early-out instead.
                    if (leave.HalfPart == "First") rec.LateMinutes = null;      // they came in late, which is now moot
                    else rec.EarlyOutMinutes = null;                            // they left early, which is now moot
                    rec.StatusDetail = "½ " + (leave.LeaveTypeName ?? "Leave");
                    leave = null;                                               // back to normal status resolution below
                }

                // Precedence is leave, then weekend, then holiday, then punches; a punched weekend
                // or holiday keeps that status and its punch times.
                if (leave is not null)
                {
                    rec.Status = DayStatus.Leave;
                    rec.StatusDetail = (leave.LeaveTypeName ?? "Leave") + (leave.HalfDay ? " (½ day)" : "");
                }
                else if (weekends.Contains(d.DayOfWeek))
                    rec.Status = DayStatus.Weekend;
                else if (holidays.TryGetValue(d, out var hol))
                {
                    rec.Status = DayStatus.Holiday;
                    rec.StatusDetail = hol;
                }
                else
                    rec.Status = rec.In is not null ? DayStatus.Present
                               : d > today ? DayStatus.Upcoming
                               : DayStatus.Absent;
            }
        }
        return records;
    }

    /// <summary>
    /// Each holiday's span, intersected with the range and with that person's gender rule.
    /// First holiday wins if two rows cover the same date.
    /// </summary>
    public static Dictionary<DateOnly, string> HolidayDays(IEnumerable<Holiday> holidays, string gender,
                                                           DateOnly from, DateOnly to)
    {
        var map = new Dictionary<DateOnly, string>();
        // A holiday whose span lies outside the range adds nothing, because its loop never runs.
        foreach (var h in holidays.Where(h => h.AppliesTo(gender)))
        {
            // Clamp the span to the range: a holiday of 28 Dec to 3 Jan queried for 1 to 31 Jan
            // yields 1, 2 and 3 Jan.
            var last = h.LastDay < to ? h.LastDay : to;
            for (var d = h.Day > from ? h.Day : from; d <= last; d = d.AddDays(1))
                map.TryAdd(d, h.Name);
        }
        return map;
    }

    private static void ApplyShiftRules(DayRecord rec, Shift? shift, DateOnly date)
    {
        // Without an In punch there are no minutes of any kind.
        if (rec.In is not { } tIn) return;

        // Out earlier than In gives 0 worked minutes, never a negative.
        if (rec.Out is { } tOut)
            rec.WorkedMinutes = Math.Max(0, (int)Math.Round((tOut - tIn).TotalMinutes));

        if (shift is null) return; // no rules defined - just record times

        var scheduledIn = date.ToDateTime(shift.Start);
        var scheduledOut = date.ToDateTime(shift.End);
        // A 22:00 to 06:00 shift ends at 06:00 next day; equal start and end make a 24-hour shift.
        if (scheduledOut <= scheduledIn) scheduledOut = scheduledOut.AddDays(1); // overnight shift

        // Start 09:00, GraceIn 10: in at 09:25 gives 15 late; 09:08 gives nothing; 08:50 gives 10
        // early-in.
        var lateBy = (int)Math.Round((tIn - scheduledIn).TotalMinutes);
        if (lateBy < 0) rec.EarlyInMinutes = -lateBy;
        else if (lateBy > shift.GraceIn) rec.LateMinutes = lateBy - shift.GraceIn; // grace tolerated, rest counts late

        if (rec.Out is not { } tOut2) return;
        var outBy = (int)Math.Round((tOut2 - scheduledOut).TotalMinutes);
        if (outBy < 0)
        {
            // End 17:00, GraceOut 5: out at 16:40 gives outBy -20 and 15 early-out minutes; 16:57
            // gives none.
            var early = -outBy - shift.GraceOut;
            if (early > 0) rec.EarlyOutMinutes = early;
        }
        else if (outBy > 0)
            rec.OvertimeMinutes = outBy;
    }

    /// <summary>True when the status is real data (not NotJoined/Upcoming) and the date is
    /// not in the future - used by the summary counts.</summary>
    public static bool Counts(DayRecord r) =>
        r.Status is not (DayStatus.NotJoined or DayStatus.Upcoming) && r.Date <= DateOnly.FromDateTime(DateTime.Today);

    public static List<AttendanceSummary> Summarize(IEnumerable<DayRecord> records) =>
        records.GroupBy(r => r.Employee.Id)
               .Select(g =>
               {
                   var s = new AttendanceSummary { Employee = g.First().Employee };
                   foreach (var r in g)
                   {
                       // NotJoined, Upcoming and future dates are left out of every count,
                       // including Days.
                       if (!Counts(r)) continue;
                       s.Days++;
                       switch (r.Status)
                       {
                           case DayStatus.Present: s.Present++; break;
                           case DayStatus.Absent: s.Absent++; break;
                           case DayStatus.Leave: s.Leave++; break;
                           case DayStatus.Weekend: s.Weekend++; break;
                           case DayStatus.Holiday: s.Holiday++; break;
                       }
                       // WorkedOnOffDay is always WeekendPresent plus HolidayPresent.
                       if (r.Status == DayStatus.Weekend && r.In is not null) { s.WorkedOnOffDay++; s.WeekendPresent++; }
                       if (r.Status == DayStatus.Holiday && r.In is not null) { s.WorkedOnOffDay++; s.HolidayPresent++; }
                       // IsLate implies LateMinutes is above zero, so the value is present.
                       if (r.IsLate) { s.LateCount++; s.LateMinutes += r.LateMinutes!.Value; }
                       if (r.IsEarlyOut) { s.EarlyOutCount++; s.EarlyOutMinutes += r.EarlyOutMinutes!.Value; }
                       // Overtime and worked minutes add up on every counted status, not just
                       // Present.
                       s.OvertimeMinutes += r.OvertimeMinutes ?? 0;
                       s.WorkedMinutes += r.WorkedMinutes ?? 0;
                   }
                   return s;
               })
               .ToList();
}
