/*
 * Registers attendance report endpoints on the given route group. Every handler turns its from/to
 * query strings into a date pair through Range, then hands that pair and its filters to a
 * ReportMatrix method and returns the result as 200 OK. Map also calls MapPunchLog, so one call
 * registers all four routes.
 */
using DalleVan.Services;

namespace DalleVan.Web;

public static class ReportMatrixApi
{
    public static void Map(RouteGroupBuilder attendance)
    {
        MapPunchLog(attendance);
        attendance.MapGet("/report-matrix", (string from, string to, bool? active, string? ids) =>
        {
            // Bad dates throw a 400 ApiException here, before any report is built.
            var (a, b) = Range(from, to);
            return Results.Ok(ReportMatrix.Build(a, b, ReportMatrix.Staff(active, ids)));
        });

        attendance.MapGet("/report-absent-days", (string from, string to, bool? active, string? ids) =>
        {
            var (a, b) = Range(from, to);
            return Results.Ok(ReportMatrix.AbsentDays(a, b, ReportMatrix.Staff(active, ids)));
        });
    }

    public static void MapPunchLog(RouteGroupBuilder attendance)
    {
        attendance.MapGet("/punch-log", (string from, string to, long? dept, long? emp) =>
        {
            var (a, b) = Range(from, to);
            return Results.Ok(ReportMatrix.PunchLog(a, b, dept, emp));
        });

        attendance.MapGet("/device-log", (string from, string to, string? device, long? dept) =>
        {
            var (a, b) = Range(from, to);
            return Results.Ok(ReportMatrix.DeviceLog(a, b, device, dept));
        });
    }

    private static (DateOnly, DateOnly) Range(string from, string to)
    {
        if (!DateOnly.TryParseExact(from, "yyyy-MM-dd", out var a) || !DateOnly.TryParseExact(to, "yyyy-MM-dd", out var b))
            throw new ApiException("Dates must be yyyy-MM-dd.", 400);
        // Reversed bounds are swapped rather than rejected.
        if (b < a) (a, b) = (b, a);
        // The limit is on the day-number difference, so an end 370 days after the start passes and
        // 371 fails.
        if (b.DayNumber - a.DayNumber > 370) throw new ApiException("Pick a period of one year or less.", 400);
        return (a, b);
    }
}
