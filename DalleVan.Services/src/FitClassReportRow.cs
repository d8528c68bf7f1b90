namespace DalleVan.Services;

/// <summary>
/// Per-class report row — every figure the reports need in one shape.
/// Nullables = "not applicable" (to-capacity with no cap, attendance
/// with no attendance records), never "zero".
/// </summary>
public sealed record FitClassReportRow(
    long ClassId, string Name, string? TypeName, string? TrainerName,
    int Sessions, int Cancelled, int Places, int Booked, int Attended,
    int NoShow, int NotMarked, int LateCancels, int Waitlisted,
    double? FillPct, double? AttendancePct);
