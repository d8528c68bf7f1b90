/*
 * Turns a period choice (year, month or half-month, in BS or AD) into a date range, builds
 * per-staff attendance figures from the engine's daily rows, and derives top-five rankings, text
 * insights and, for a year, a month-by-month trend. Build calls Range first, and that range drives
 * employee loading, attendance computation, holiday lookup and the working-day count. Everything
 * is read from Repo and AppSettings.Current, so the weekend setting must be loaded before Build
 * runs.
 */
using DalleVan.Core;
using DalleVan.Data;

namespace DalleVan.Services;

/// <summary>Computes whole-staff attendance analytics and actionable insights for a period.</summary>
public static class Analytics
{
    /// <summary>Resolves a period selection to an inclusive date range plus display labels.</summary>
    public static (DateOnly from, DateOnly to, string label) Range(AnalyticsKind kind, bool bs, int year, int month, int half)
    {
        const int halfSplit = 15; // 1st half = day 1–15, 2nd half = day 16–end

        if (kind == AnalyticsKind.Year)
        {
            DateOnly from, to;
            string label;
            if (bs)
            {
                // A BS year runs from the start of BS month 1 to the end of BS month 12, so its AD
                // bounds come from the calendar table rather than fixed dates.
                from = NepaliDate.MonthRange(year, 1).From;
                to = NepaliDate.MonthRange(year, 12).To;
                label = $"{year} BS";
            }
            else
            {
                from = new DateOnly(year, 1, 1);
                to = new DateOnly(year, 12, 31);
                label = $"{year}";
            }
            return (from, to, label);
        }
        {
            DateOnly f, t;
            string label;
            if (bs)
            {
                (f, t) = NepaliDate.MonthRange(year, month);
                label = $"{NepaliDate.MonthsEn[month - 1]} {year} BS";
            }
            else
            {
                f = new DateOnly(year, month, 1);
                t = f.AddMonths(1).AddDays(-1);
                label = $"{new DateTime(year, month, 1):MMMM} {year}";
            }
            // The half split cuts the month range built above. For February 2024 AD, half 1 gives
            // Feb 1–15 and half 2 gives Feb 16–29.
            if (kind == AnalyticsKind.Half)
            {
                if (half == 1) t = f.AddDays(halfSplit - 1);
                else f = f.AddDays(halfSplit);
                label += half == 1 ? " · 1st Half" : " · 2nd Half";
            }
            return (f, t, label);
        }
    }

    public static string? FiscalYear(DateOnly d)
    {
        var name = FiscalYears.Containing(d)?.Name;
        if (name is not null) return name;
        var nd = NepaliDate.FromAd(d);
        if (nd is not { } n) return null;
        // The fallback treats BS months 1–3 as the tail of the fiscal year that began the previous
        // BS year. For example, BS 2081 month 2 gives "FY 2080/081" and month 5 gives "FY
        // 2081/082"; the :000 format keeps the zero in "081".
        return n.Month < 4 ? $"FY {n.Year - 1}/{n.Year % 1000:000}" : $"FY {n.Year}/{(n.Year + 1) % 1000:000}";
    }

    public static object Build(AnalyticsKind kind, bool bs, int year, int month, int half, long? departmentId)
    {
        var (from, to, label) = Range(kind, bs, year, month, half);
        var emps = Repo.Employees(true, departmentId);
        var days = AttendanceEngine.Compute(from, to, emps);

        var weekends = AppSettings.Current.WeekendDays;
        // Only holidays for all genders count, and holidays on a weekend are dropped so no day is
        // subtracted twice. For example, a 30-day range with 4 weekend days and 2 holidays, one on
        // a weekend, gives 30 - 4 - 1 = 25 working days.
        var holidays = AttendanceEngine.HolidayDays(
            Repo.Holidays(from, to).Where(h => h.Gender == "All"), null, from, to).Keys
            .Where(d => !weekends.Contains(d.DayOfWeek)).ToHashSet();
        // DayNumber difference plus one makes the count inclusive, so Jan 1 to Jan 31 gives 31.
        var total = to.DayNumber - from.DayNumber + 1;
        var weekendDays = Enumerable.Range(0, total).Count(i => weekends.Contains(from.AddDays(i).DayOfWeek));
        var period = new AnalyticsPeriod(label, FiscalYear(from),
            Fmt.ToDb(from), Fmt.ToDb(to), total, total - weekendDays - holidays.Count, weekendDays, holidays.Count);

        // Per-person figures
        var stats = AttendanceEngine.Summarize(days).Select(s =>
        {
            var working = s.Present + s.Absent + s.Leave;
            // Leave counts as attended. For example, 18 present, 2 absent and 2 leave gives
            // working 22 and rate round(2000/22) = 91; zero working days gives 0.
            var rate = working > 0 ? (int)Math.Round((s.Present + s.Leave) * 100.0 / working) : 0;
            // Punctuality is the on-time share of present days, so 18 present with 3 late gives
            // round(1500/18) = 83.
            var punctuality = s.Present > 0 ? (int)Math.Round((s.Present - s.LateCount) * 100.0 / s.Present) : 0;
            return new StaffStat(s.Employee.Id, s.Employee.Name, s.Employee.DepartmentName, s.Employee.JoinDate,
                working, s.Present, s.Absent, s.Leave, s.LateCount, s.EarlyOutCount, s.LateMinutes, s.EarlyOutMinutes,
                s.OvertimeMinutes, rate, punctuality);
        }).ToList();

        // Rankings keep at most five entries and break ties by name, so the order is stable. The
        // keep filter drops staff with zero of the measure so they do not fill the list.
        List<StaffStat> Top(Func<StaffStat, int> key, Func<StaffStat, bool> keep, bool asc = false) =>
            (asc ? stats.Where(keep).OrderBy(key) : stats.Where(keep).OrderByDescending(key))
                .ThenBy(s => s.Name).Take(5).ToList();

        var topPunctual = Top(s => s.PunctualityScore, s => s.Present > 0);
        var topLate = Top(s => s.LateCount, s => s.LateCount > 0);
        var topEarly = Top(s => s.EarlyCount, s => s.EarlyCount > 0);
        var topAbsent = Top(s => s.Absent, s => s.Absent > 0);
        var topPresent = Top(s => s.Present, s => s.Present > 0);
        var topLeave = Top(s => s.Leave, s => s.Leave > 0);
        var topOt = Top(s => s.OtMinutes, s => s.OtMinutes > 0);
        // Ascending order makes this the lowest five attendance rates, not the best.
        var topRate = Top(s => s.AttendanceRate, s => s.WorkingDays > 0, asc: true);
        // Requiring Present == WorkingDays also rules out any leave days.
        var perfect = stats.Where(s => s.WorkingDays > 0 && s.Absent == 0 && s.LateCount == 0 && s.Present == s.WorkingDays)
            .OrderByDescending(s => s.Present).ToList();

        // Insights
        var periodName = kind == AnalyticsKind.Half ? "half-month" : kind == AnalyticsKind.Month ? "month" : "year";
        var insights = new List<Insight>();
        var withData = stats.Where(s => s.WorkingDays > 0).ToList();
        // The overall rate is the mean of each person's rounded rate, not pooled days, so every
        // staff member with working days weighs the same.
        var overallRate = withData.Count > 0 ? (int)Math.Round(withData.Average(s => s.AttendanceRate)) : 0;
        if (withData.Count > 0)
        {
            // Thresholds are 90% and above positive, 75–89% neutral, and below 75% warning.
            if (overallRate >= 90)
                insights.Add(new("positive", "🌟", $"Excellent {periodName}! Average attendance rate is {overallRate}% — above the 90% target."));
            else if (overallRate >= 75)
                insights.Add(new("neutral", "📊", $"Average attendance rate is {overallRate}%. {Math.Ceiling((90 - overallRate) / 100.0 * withData.Count)} more staff needed for the 90%+ target."));
            else
                insights.Add(new("warning", "⚠️", $"Attendance rate is {overallRate}% — significantly below the 90% target. Immediate action needed."));
        }
        if (perfect.Count > 0)
            insights.Add(new("positive", "🏆", $"{perfect.Count} staff member{(perfect.Count > 1 ? "s" : "")} achieved perfect attendance this {periodName} — zero absences and zero late arrivals!"));
        if (topLate.Count > 0)
        {
            // The share is taken over staff with working days, not over everyone returned, and
            // more than half being late raises it to a warning.
            var latePct = (int)Math.Round(withData.Count(s => s.LateCount > 0) * 100.0 / withData.Count);
            insights.Add(new(latePct > 50 ? "warning" : "neutral", "⏰", $"{latePct}% of staff had at least one late arrival. Top offender: {topLate[0].Name} ({topLate[0].LateCount} times)."));
        }
        // Both absence insights appear only when the worst absentee has at least 3 absences; the
        // count in the first one spans all staff.
        if (topAbsent.Count > 0 && topAbsent[0].Absent >= 3)
        {
            insights.Add(new("warning", "📅", $"{stats.Count(s => s.Absent >= 3)} staff with 3+ absences. {topAbsent[0].Name} has the most at {topAbsent[0].Absent} days."));
            insights.Add(new("warning", "📋", $"{topAbsent[0].Name} was absent {topAbsent[0].Absent} days this {periodName} — follow up recommended."));
        }
        var totalOt = stats.Sum(s => s.OtMinutes);
        // A positive total means at least one person has positive overtime, so topOt[0] exists
        // here.
        if (totalOt > 0)
            insights.Add(new("positive", "💪", $"Total team overtime: {Fmt.Hm(totalOt)} hours. {topOt[0].Name} contributed the most ({Fmt.Hm(topOt[0].OtMinutes)})."));

        // Year trend — one point per month
        var trend = new List<TrendPoint>();
        if (kind == AnalyticsKind.Year)
        {
            for (int m = 1; m <= 12; m++)
            {
                // Each trend month reuses Range with the Month kind, so BS years follow BS month
                // boundaries; the half argument is ignored for months.
                var (mf, mt, _) = Range(AnalyticsKind.Month, bs, year, m, 0);
                // Only daily rows that AttendanceEngine.Counts accepts are tallied.
                var md = days.Where(r => r.Date >= mf && r.Date <= mt && AttendanceEngine.Counts(r)).ToList();
                trend.Add(new TrendPoint(bs ? NepaliDate.MonthsEn[m - 1][..3] : new DateTime(year, m, 1).ToString("MMM"),
                    md.Count(r => r.Status == DayStatus.Present), md.Count(r => r.Status == DayStatus.Absent), md.Count(r => r.Status == DayStatus.Leave)));
            }
        }

        // The result is an anonymous object whose property names and nesting define its shape; the
        // summary totals are summed over all staff, not only those with working days.
        return new { period, summary = new
        {
            totalStaff = stats.Count,
            overallRate,
            perfectAttendance = perfect.Count,
            totalPresent = stats.Sum(s => s.Present),
            totalAbsent = stats.Sum(s => s.Absent),
            totalLeave = stats.Sum(s => s.Leave),
            totalLate = stats.Sum(s => s.LateCount),
            totalOvertimeMinutes = totalOt,
        }, top = new { punctuality = topPunctual, late = topLate, earlyOut = topEarly, absent = topAbsent, present = topPresent, leave = topLeave, overtime = topOt, attendance = topRate, perfect },
        insights, trend };
    }
}
