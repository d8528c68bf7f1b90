/*
 * Carries one personal-training session for the schedule: the session's own columns plus the
 * member and trainer display fields read alongside it. New instances default to 60 minutes and
 * status Done, and Date and StartTime are held as strings.
 */
using Dapper;
using Microsoft.Data.Sqlite;
using DalleVan.Data;

namespace DalleVan.Services;

/// <summary>One held/planned personal-training session, as the schedule shows it.</summary>
public sealed class FitPtSession
{
    public long Id { get; set; }
    public long MemberId { get; set; }
    public long TrainerId { get; set; }
    public string Date { get; set; } = "";
    public string StartTime { get; set; } = "";
    public int Minutes { get; set; } = 60;
    public string Status { get; set; } = "Done";
    public string? Focus { get; set; }
    public string? Notes { get; set; }
    public string? ByUser { get; set; }
    public string? MemberName { get; set; }
    public string? MemberNo { get; set; }
    public string? TrainerName { get; set; }
}
