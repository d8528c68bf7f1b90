namespace DalleVan.Services;

/// <summary>One renewal reminder for a member, with the member and package details shown beside it.</summary>
public sealed class FitReminder
{
    public long Id { get; set; }
    public long MemberId { get; set; }
    /// <summary>
    /// This may be null, so a reminder need not point at a membership.
    /// </summary>
    public long? MembershipId { get; set; }
    public string? Channel { get; set; }
    public string? Note { get; set; }
    public string? DoneBy { get; set; }
    public string? DoneAt { get; set; }
    public string? CreatedAt { get; set; }
    /// <summary>
    /// MemberName through EndDate are display copies of the member and package, not reminder data.
    /// </summary>
    public string? MemberName { get; set; }
    public string? MemberNo { get; set; }
    public string? Phone { get; set; }
    public string? PackageName { get; set; }
    public string? EndDate { get; set; }
    public string Kind { get; set; } = "";
    public string DueDate { get; set; } = "";
    public string Message { get; set; } = "";
    /// <summary>
    /// A new reminder starts as Pending until it is marked done.
    /// </summary>
    public string Status { get; set; } = "Pending";
}

/// <summary>The four reminder message bodies, and the lapsed window in days.</summary>
public sealed record FitTemplates(string Before, string Today, string Grace, string Lapsed, int LapsedDays);
