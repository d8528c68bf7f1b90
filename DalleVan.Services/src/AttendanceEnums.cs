namespace DalleVan.Services;

/// <summary>What the attendance engine makes of one employee-day. The engine sets the first seven;
/// PartialDay is only read by the dashboard, daily and ledger counts (nothing sets it yet, so they show 0).</summary>
public enum DayStatus { Present, Absent, Leave, Weekend, Holiday, NotJoined, Upcoming, PartialDay }

/// <summary>The period an analytics view covers: a month, a half month or a year.</summary>
public enum AnalyticsKind { Month, Half, Year }
