/*
 * Holds the data for member check-ins. FitGate is an immutable decision: whether entry is allowed,
 * with status, reason, membership figures, amount due and an optional recent FitCheckin.
 * FitCheckin is a mutable check-in row.
 */
namespace DalleVan.Services;

public sealed record FitGate(bool Allowed, string Status, string Reason, long? MembershipId,
    string? PackageName, string? EndDate, int? DaysLeft, int? SessionsLeft, double Due, FitCheckin? Recent);

public sealed class FitCheckin
{
    public long Id { get; set; }
    public string Time { get; set; } = "";
    public string Date { get; set; } = "";
    public long MemberId { get; set; }
    public long? MembershipId { get; set; }
    public long? PunchId { get; set; }
    public long? DeviceId { get; set; }
    /// <summary>
    /// Unless set otherwise, a new check-in is recorded as a desk entry with result "Allowed".
    /// </summary>
    public string Source { get; set; } = "Desk";
    public string? Reason { get; set; }
    public string Result { get; set; } = "Allowed";
    public bool SessionCounted { get; set; }
    public string? ByUser { get; set; }
    public string? MemberName { get; set; }
    public string? MemberNo { get; set; }
    public string? Phone { get; set; }
    public string? PackageName { get; set; }
    public string? DeviceName { get; set; }
}
