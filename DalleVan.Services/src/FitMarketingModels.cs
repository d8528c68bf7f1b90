using System.Collections.Generic;

namespace DalleVan.Services;

/// <summary>Marketing settings + campaign rows (stored in app_settings).</summary>
public sealed class FitMarketingConfig
{
    /// <summary>
    /// Off by default.
    /// </summary>
    public bool PointsEnabled { get; set; }
    /// <summary>
    /// A double, so fractional rates such as 0.5 point per RM100 can be stored.
    /// </summary>
    public double PointsPer100 { get; set; } = 1;      // points per RM100 paid
    /// <summary>
    /// With the defaults, the smallest redemption of 100 points is worth 100 × RM1 = RM100.
    /// </summary>
    public double PointValue  { get; set; } = 1;       // RM value of one point when redeeming
    public int MinRedeem { get; set; } = 100;
    public int ReferralPoints { get; set; } = 500;     // awarded to referrer when friend signs up
    public int ReferredPoints { get; set; } = 100;     // awarded to the friend themselves
    public bool AutoAnniversary { get; set; }          // annual "thank you" on the join date
    /// <summary>
    /// This template uses {years}, {company} and {name}, a different set from the campaign message
    /// placeholders.
    /// </summary>
    public string Anniversary { get; set; } = "Happy {years}-year anniversary at {company}, {name}! Thank you for training with us.";
    // Email (SMTP) - used by campaigns when Channel = Email
    public string? SmtpHost { get; set; }
    public int SmtpPort { get; set; } = 587;
    public bool SmtpSsl { get; set; } = true;
    public string? SmtpUser { get; set; }
    public string? SmtpPassword { get; set; }
    public string? FromEmail { get; set; }
    public string? FromName { get; set; }
}

public sealed class FitPointRow
{
    public long Id { get; set; }
    public long MemberId { get; set; }
    public string Date { get; set; } = "";
    public string Kind { get; set; } = "";   // Earn | Spend | Adjust | Expire
    public int Points { get; set; }           // signed
    public string? Ref { get; set; }
    public string? Note { get; set; }
    public string? ByUser { get; set; }
    public string? MemberName { get; set; }
    public string? MemberNo { get; set; }
}

/// <summary>Audience builder filters - which members a campaign targets (all optional, AND-ed).</summary>
public sealed record FitAudience(
    List<string>? Statuses, List<long>? PackageIds, string? Gender, int? NoVisitDays,
    bool OnlyDue, string? JoinedFrom, string? JoinedTo, int? BirthdayMonth, List<long>? MemberIds);

/// <summary>What the campaign modal sends to create/save.</summary>
public sealed record FitCampaignBody(
    string Name, string Channel, string? Subject, string Message, FitAudience Audience,
    long? DiscountId, long? SurveyId, bool Preview);

/// <summary>A segmentation row used to build an audience (members + optional due balance).</summary>
public sealed record MarketingTarget(
    long Id, string Name, string? MemberNo, string? Phone, string? Email, string? Status,
    long? PackageId, string? Gender, string? JoinDate, string? Dob, string? LastVisit, double Due);

/// <summary>
/// A saved campaign, with its discount code, survey title and per-status send counts beside the
/// stored fields.
/// </summary>
public sealed class FitCampaign
{
    public long Id { get; set; }
    public string Name { get; set; } = "";
    public string Channel { get; set; } = "SMS";     // SMS | WhatsApp | Email
    public string? Subject { get; set; }
    public string Message { get; set; } = "";         // supports {name} {member_no} {package} {due} {campaign}
    /// <summary>
    /// The default "{}" is a filter object with no fields set.
    /// </summary>
    public string Audience { get; set; } = "{}";      // JSON filter snapshot
    public long? DiscountId { get; set; }
    public long? SurveyId { get; set; }
    public int Recipients { get; set; }
    public string? CreatedBy { get; set; }
    public string? CreatedAt { get; set; }
    public string? DiscountCode { get; set; }          // from joined discount
    public int CodeUsed { get; set; }
    public string? SurveyTitle { get; set; }           // from joined survey
    public int Sent { get; set; }
    public int Failed { get; set; }
    public int Waiting { get; set; }
}

public sealed class FitRecipient
{
    public long Id { get; set; }
    public long CampaignId { get; set; }
    /// <summary>
    /// Nullable, so a recipient row can exist without a linked member.
    /// </summary>
    public long? MemberId { get; set; }
    public string Name { get; set; } = "";
    /// <summary>
    /// Which one depends on the campaign Channel: an email address for Email, a phone number for
    /// SMS or WhatsApp.
    /// </summary>
    public string Address { get; set; } = "";          // phone or email
    /// <summary>
    /// Stored after substitution, so each row keeps the exact text this member got even if the
    /// campaign message is edited later.
    /// </summary>
    public string Text { get; set; } = "";             // message after {placeholder} substitution
    public string Status { get; set; } = "Queued";     // Queued | Sent | Failed
    public string? Response { get; set; }
    public string? SentAt { get; set; }
}
