/*
 * Holds one stored membership pause whose dates are kept as text and parsed into DateOnly on
 * demand, so StatusOf can test whether today falls inside it.
 */
using Dapper;
using DalleVan.Data;

namespace DalleVan.Services;

/// <summary>A span a membership was paused, with its reason.</summary>
public sealed class FitFreeze
{
    public long Id { get; set; }
    public long MembershipId { get; set; }
    public string FromDate { get; set; } = "";
    public string ToDate { get; set; } = "";
    public int Days { get; set; }
    public string? Reason { get; set; }
    public string? CreatedBy { get; set; }
    public string? CreatedAt { get; set; }

    /// <summary>
    /// Parses on every read, so an empty or malformed date string throws FormatException here.
    /// </summary>
    public DateOnly From => DateOnly.Parse(FromDate);
    public DateOnly To => DateOnly.Parse(ToDate);
}
