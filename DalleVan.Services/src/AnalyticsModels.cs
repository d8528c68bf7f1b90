/*
 * Immutable records hold per-staff attendance statistics, insight messages, trend chart points and
 * reporting-period summaries; only StaffStat computes values, deriving per-incident averages from
 * its totals.
 */
using System.Text.Json;

namespace DalleVan.Services;

public sealed record StaffStat(
    long Id,
    string Name,
    string Department,
    string JoinDate,
    int WorkingDays,
    int Present,
    int Absent,
    int Leave,
    int LateCount,
    int EarlyCount,
    int LateMinutes,
    int EarlyMinutes,
    int OtMinutes,
    int AttendanceRate,
    int PunctualityScore)
{
    /// <summary>
    /// Integer division truncates, so 25 late minutes over 4 late arrivals gives 6; a zero count
    /// returns 0 instead of dividing by zero.
    /// </summary>
    public int AvgLateMinutes => LateCount > 0 ? LateMinutes / LateCount : 0;
    /// <summary>
    /// Early departures follow the same truncating, zero-guarded rule.
    /// </summary>
    public int AvgEarlyMinutes => EarlyCount > 0 ? EarlyMinutes / EarlyCount : 0;
}

public sealed record Insight(string Type, string Icon, string Text);

public sealed record TrendPoint(string Label, int Present, int Absent, int Leave);

public sealed record AnalyticsPeriod(
    string Label,
    string FiscalYear,
    string From,
    string To,
    int TotalDays,
    int WorkingDays,
    int WeekendDays,
    int HolidayDays);
