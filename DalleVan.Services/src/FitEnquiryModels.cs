using Dapper;

namespace DalleVan.Services;

/// <summary>A lead — someone who enquired, had a trial and hasn't joined yet.</summary>
public sealed class FitEnquiry
{
    public long Id { get; set; }
    /// <summary>yyyy-MM-dd (IST). When they enquired.</summary>
    public string Date { get; set; } = "";
    /// <summary>
    /// Name and Phone default to empty strings rather than null, so they can be read without null
    /// checks.
    /// </summary>
    public string Name { get; set; } = "";
    public string Phone { get; set; } = "";
    /// <summary>
    /// Optional contact and profile details stay null when not given.
    /// </summary>
    public string? Email { get; set; }
    public string? Gender { get; set; }
    public int? Age { get; set; }
    /// <summary>Comma-separated session types they're interested in.</summary>
    public string? Interests { get; set; }
    /// <summary>Preferred time of day — Morning / Afternoon / Evening / Any.</summary>
    public string? PreferredTime { get; set; }
    /// <summary>Where the lead came from — a fit_lead_sources row.</summary>
    public long? SourceId { get; set; }
    /// <summary>
    /// Kept alongside SourceId but separate from it, so changing one leaves the other as it was.
    /// </summary>
    public string? SourceName { get; set; }
    /// <summary>Which staff member owns the lead.</summary>
    public string? AssignedTo { get; set; }
    /// <summary>New, Follow-up, Trial, Joined or Lost.</summary>
    public string Status { get; set; } = "New";
    /// <summary>yyyy-MM-dd. The next follow-up — what the "Due" views key off.</summary>
    public string? NextFollowup { get; set; }
    /// <summary>yyyy-MM-dd — when the lead is booked to try a batch. Empty until booked.</summary>
    public string? TrialDate { get; set; }
    /// <summary>The booked batch (week-specific).</summary>
    public long? TrialBatchId { get; set; }
    /// <summary>
    /// Separate from TrialBatchId, so whatever fills one has to keep the other in step.
    /// </summary>
    public string? TrialBatchName { get; set; }
    /// <summary>The conducted session's outcome — Pending, Attended, Absent or Rescheduled.</summary>
    public string? TrialStatus { get; set; }
    /// <summary>Why a dropped lead was lost — a fit_lead_outcomes (lost_reason) value.</summary>
    public string? LostReason { get; set; }
    /// <summary>Set once the lead joins — they're now a member.</summary>
    public long? MemberId { get; set; }
    /// <summary>The member's admission number, when converted.</summary>
    public string? MemberNo { get; set; }
    /// <summary>yyyy-MM-dd HH:mm:ss (IST). When converted.</summary>
    public string? ConvertedAt { get; set; }
    /// <summary>
    /// IsOpen compares Status text exactly and case-sensitively: only "New", "Follow-up" and
    /// "Trial" count as open, any other spelling as closed.
    /// </summary>
    public string? Notes { get; set; }
    public string? CreatedBy { get; set; }
    /// <summary>yyyy-MM-dd HH:mm:ss (IST).</summary>
    public string? CreatedAt { get; set; }

    /// <summary>The most recent followup's outcome, for the list.</summary>
    public string? LastOutcome { get; set; }
    /// <summary>Date of the most recent followup.</summary>
    public string? LastContact { get; set; }
    /// <summary>How many followups have been logged.</summary>
    public int Followups { get; set; }

    /// <summary>True while the lead hasn't joined or been dropped.</summary>
    public bool IsOpen => Status is "New" or "Follow-up" or "Trial";
}

/// <summary>One contact movement against a lead. The running log — most recent first.</summary>
public sealed class FitFollowup
{
    public long Id { get; set; }
    /// <summary>
    /// The lead this entry is logged against.
    /// </summary>
    public long EnquiryId { get; set; }
    /// <summary>yyyy-MM-dd (IST).</summary>
    public string Date { get; set; } = "";
    /// <summary>Call, WhatsApp, Visit or Email.</summary>
    public string Kind { get; set; } = "Call";
    /// <summary>Connected, No answer, Busy, Call back or Not interested.</summary>
    public string Outcome { get; set; } = "";
    public string? Notes { get; set; }
    /// <summary>yyyy-MM-dd — when to ring again. Only meaningful with Call back.</summary>
    public string? NextDate { get; set; }
    public string? ByUser { get; set; }
    /// <summary>
    /// A plain string like the other timestamps here; nothing in this type checks its format.
    /// </summary>
    public string? CreatedAt { get; set; }
}

/// <summary>Fields for a new or edited lead. Kept as a record so the two endpoints take the same shape.</summary>
public sealed record FitEnquiryBody(
    string Date, string Name, string Phone, string? Email, string? Gender, int? Age,
    List<string> Interests, string? PreferredTime, long? SourceId, string? AssignedTo,
    string? NextFollowup, string? Notes);

/// <summary>What Lead followups takes.</summary>
public sealed record FitFollowupBody(string Kind, string Outcome, string? Notes, string? NextDate);

/// <summary>What Lead trial takes.</summary>
public sealed record FitTrialBody(string? TrialDate, long? BatchId, string? Notes);
