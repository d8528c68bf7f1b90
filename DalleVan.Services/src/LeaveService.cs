using DalleVan.Core;
using DalleVan.Data;

namespace DalleVan.Services;

/// <summary>Leave balances & validation.</summary>
public sealed record LeaveBalance(int Entitled, double CarriedForward, double Used, (DateOnly From, DateOnly To) Year)
{
    /// <summary>
    /// Entitled is whole days but carry-forward may hold halves, e.g. 18 + 4.5 gives 22.5.
    /// </summary>
    public double Total => Entitled + CarriedForward;
    public double Remaining => Total - Used;
}

public static class LeaveService
{
    /// <summary>Leave year containing <paramref name="date"/>: configured fiscal year → Nepali year → calendar year.</summary>
    public static (DateOnly From, DateOnly To) LeaveYear(DateOnly date)
    {
        var fy = FiscalYears.Containing(date);
        if (fy != null) return (fy.From, fy.To);
        var nd = NepaliDate.FromAd(date);
        // The Nepali year runs from the start of month 1 to the end of month 12 of that year.
        if (nd != null) return (NepaliDate.MonthRange(nd.Value.Year, 1).From, NepaliDate.MonthRange(nd.Value.Year, 12).To);
        return (new DateOnly(date.Year, 1, 1), new DateOnly(date.Year, 12, 31));
    }

    /// <summary>A date that counts against a leave type = not a weekend/holiday when the type says so.</summary>
    public static bool ConsumesLeave(DateOnly day, LeaveType? type,
        ISet<DayOfWeek> weekends, ISet<DateOnly> holidays)
    {
        // With no type, every date counts, weekends and holidays included.
        if (type == null) return true;
        if (type.ReduceWeekend && weekends.Contains(day.DayOfWeek)) return false;
        if (type.ReduceHoliday && holidays.Contains(day)) return false;
        return true;
    }

    /// <summary>Days a leave consumes: weekend/holiday dates excluded per the type's flags (intersected with an optional
    /// window). Same rule the balance's "Used" count applies — kept in one place so a new window rule can't drift.</summary>
    public static int CountDays(DateOnly from, DateOnly to, LeaveType type, Employee? emp,
        (DateOnly From, DateOnly To)? window = null)
    {
        // Clamp the range to the window; a leave wholly outside it leaves to < from and counts 0.
        if (window is var (ws, we))
        {
            if (from < ws) from = ws;
            if (to > we) to = we;
        }
        if (to < from) return 0;
        var weekends = AppSettings.Current.WeekendDays;
        // Holidays are looked up only for the clamped range; the gender passed may be null.
        var holidays = AttendanceEngine.HolidayDays(Repo.Holidays(from, to), emp?.Gender, from, to).Keys.ToHashSet();
        int n = 0;
        for (var d = from; d <= to; d = d.AddDays(1))
            if (ConsumesLeave(d, type, weekends, holidays)) n++;
        return n;
    }

    /// <summary>Days this leave consumes: <see cref="CountDays"/> for its date range, halved for a (single-day) half-day
    /// leave. <paramref name="window"/> intersects the range first, for a leave straddling two leave years.</summary>
    public static double LeaveDays(Leave l, LeaveType type, Employee? emp,
        (DateOnly From, DateOnly To)? window = null)
        => CountDays(l.From, l.To, type, emp, window) * (l.HalfDay ? 0.5 : 1);

    /// <summary>Entitlement + carry-forward − used this year, for an "only within balance" leave type.
    /// Carry-forward: unused days from the previous leave year (capped at the type's days-per-year, and only when the
    /// employee was on the books then). Null when the type has no entitlement (unlimited).</summary>
    public static LeaveBalance? Balance(Employee emp, LeaveType type, DateOnly asOf, long? excludeLeaveId = null)
    {
        // Zero or negative days per year means unlimited; Validate then skips the balance check.
        if (type.DaysPerYear <= 0) return null;
        var year = LeaveYear(asOf);
        double used = UsedIn(emp, type, year, excludeLeaveId);
        double carried = 0;
        if (type.CarryForward)
        {
            // The day before this year's start finds the previous year from whichever source
            // covers that date; where that reaches into this year, the year of the same length
            // ending the day before is used.
            var prevYear = LeaveYear(year.From.AddDays(-1));
            if (prevYear.To >= year.From) prevYear = (year.From.AddDays(year.From.DayNumber - year.To.DayNumber - 1), year.From.AddDays(-1));
            // An unknown join date counts as employed last year. Carry is the unused part floored
            // at 0: 18 allowed and 5 used carries 13; 20 used carries 0.
            if (emp.Joined == null || emp.Joined <= prevYear.To)
                carried = Math.Max(0, type.DaysPerYear - UsedIn(emp, type, prevYear, excludeLeaveId));
        }
        return new LeaveBalance(type.DaysPerYear, carried, used, year);
    }

    /// <summary>Days this employee's other leaves of the given type consumed inside the year (each days-counted like its
    /// own leave — a half-day counts half). Excludes <paramref name="excludeLeaveId"/> (the leave being edited).</summary>
    private static double UsedIn(Employee emp, LeaveType type, (DateOnly From, DateOnly To) year, long? excludeLeaveId)
        => Repo.Leaves(year.From, year.To, emp.Id)
            .Where(l => l.LeaveTypeId == type.Id && (excludeLeaveId is not long ex || l.Id != ex))
            .Sum(l => LeaveDays(l, type, emp, year));

    /// <summary>Why this leave can't be saved, or null.</summary>
    public static string? Validate(Leave l)
    {
        var emp = Repo.Employees(false).FirstOrDefault(e => e.Id == l.EmployeeId);
        if (emp == null) return "Choose a staff member.";
        var type = l.LeaveTypeId is long tid ? Repo.LeaveTypes().FirstOrDefault(t => t.Id == tid) : null;
        if (type == null) return "Choose a leave type.";
        if (l.To < l.From) return "To date is before From date.";
        if (l.HalfDay && l.To != l.From) return "A half-day leave must be a single day (From = To).";
        if (l.HalfDay && l.HalfPart is not ("First" or "Second")) return "Choose First half or Second half.";
        if (!type.AppliesTo(emp)) return $"{type.Name} isn't available to {emp.Name} (gender / staff mode rule).";
        if (Repo.LeaveOverlaps(l)) return "This staff member already has leave overlapping those dates.";
        if (type.OnlyOnBalance)
        {
            // Id 0 marks an unsaved leave, so nothing is excluded; an edited leave must not count
            // against itself.
            var bal = Balance(emp, type, l.From, l.Id is not 0 ? l.Id : null);
            // Only the part inside the balance year is compared; a half day needs 0.5.
            if (bal != null && LeaveDays(l, type, emp, bal.Year) is var d && d > bal.Remaining)
                return $"Only {bal.Remaining} day(s) of {type.Name} left this year; this leave needs {d}.";
        }
        return null;
    }
}
