/*
 * Holds plain settable data for text messaging: a settings object with provider details, quiet
 * hours, automatic-send switches and message templates with brace placeholders; a row for one
 * queued message and its delivery state; and a record describing a bulk send filtered by status
 * and member, with a preview flag.
 */
using System.Net.Http;
using Dapper;
using DalleVan.Data;

namespace DalleVan.Services;

public sealed class FitSmsConfig
{
    public string Provider { get; set; } = "None";
    public string Token { get; set; } = "";
    public string From { get; set; } = "";
    public string CustomUrl { get; set; } = ""; // may contain {to} {text} {from} {token}
    public string CustomMethod { get; set; } = "GET"; // GET | POST
    /// <summary>
    /// The quiet-hour bounds are kept as hour:minute text and are not parsed here, so any format
    /// check is left to the code that reads them.
    /// </summary>
    public string QuietFrom { get; set; } = "08:00";
    public string QuietTo { get; set; } = "20:00";
    public int SendHour { get; set; } = 9;
    public bool AutoRenewal { get; set; }
    public bool AutoDues { get; set; }
    /// <summary>
    /// Interval in days between repeat dues reminders; it defaults to 7 and nothing here limits its
    /// range.
    /// </summary>
    public int DuesEveryDays { get; set; } = 7;
    public bool AutoBirthday { get; set; }
    public bool AutoWelcome { get; set; }
    public bool AutoReceipt { get; set; }
    public string Welcome { get; set; } = "Welcome to {company}, {name}! Your member no. is {memberno}. We're glad to have you. {phone}";
    public string Receipt { get; set; } = "Dear {name}, we received Rs. {amount} (receipt {receipt}) on {date}. Thank you! - {company}";
    public string Dues { get; set; } = "Dear {name}, Rs. {due} is due at {company} since {date}. Please pay at the front desk. {phone}";
    public string Birthday { get; set; } = "Happy Birthday {name}! Wishing you a healthy and strong year ahead. - {company}";
}

public sealed class FitSmsRow
{
    public long Id { get; set; }
    public long? MemberId { get; set; }
    public string Phone { get; set; } = "";
    public string Text { get; set; } = "";
    public string Kind { get; set; } = "";
    public string Status { get; set; } = "Queued"; // Queued | Sent | Failed
    /// <summary>
    /// Defaults to 1, so a row counts as a single message until it is set otherwise.
    /// </summary>
    public int Parts { get; set; } = 1;
    public string? RefKind { get; set; }
    public string? RefId { get; set; }
    public int Attempts { get; set; }
    public string? Response { get; set; }
    public string? CreatedBy { get; set; }
    public string? CreatedAt { get; set; }
    public string? SentAt { get; set; }
    public string? MemberName { get; set; }
    public string? MemberNo { get; set; }
}

public sealed record FitBulkRequest(string Text, List<string> Statuses, List<long> MemberIds, bool Preview);
