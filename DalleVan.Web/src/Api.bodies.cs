/*
 * Declares immutable records nested in Api for punches, day remarks, overtime decisions, user
 * accounts and exports; they carry data only and have no behavior.
 */
using DalleVan.Services;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Mvc;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.Extensions.FileProviders;

namespace DalleVan.Web;

public static partial class Api
{
    /// <summary>
    /// Date and both times stay plain strings here; InTime and OutTime may be null, so one side can
    /// be missing.
    /// </summary>
    public sealed record ManualPunchBody(long EmployeeId, string Date, string? InTime, string? OutTime, string Reason = "");
    public sealed record DayRemarkBody(long EmployeeId, string Date, string Remarks);

    public sealed record OtDecision(long EmployeeId, string Date, int OtMinutes, int? ApprovedMinutes, string Status, string Remarks);
    public sealed record UserBody(string Username, string FullName, string Role, bool Active, string Password, long? EmployeeId = null);
    public sealed record ExportColumn(string Header, int Width = 100, Align Align = Align.Left, string? Sub = null, string? Back = null, bool Money = false);
    /// <summary>
    /// Each row cell stays a raw JsonElement; record equality compares these lists by reference,
    /// not by contents.
    /// </summary>
    public sealed record ExportBody(string Title, string Subtitle, string Note, List<ExportColumn> Columns, List<List<JsonElement>> Rows, List<ReportInfoLine>? Info = null, string? Sheet = null);
}
