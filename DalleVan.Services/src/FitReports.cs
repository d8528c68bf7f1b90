/*
 * Builds and tracks membership-expiry reminders for a gym front desk, with wording, thresholds,
 * grace and lapsed windows read from settings that fall back to built-in defaults. Run takes each
 * active member's newest non-cancelled plan, asks StageOf which stage applies today, fills that
 * stage's template with Fill and stores a Pending reminder, retiring older ones in the same
 * transaction. Reminders lists stored rows, and Close moves ticked Pending rows to a final status.
 */
namespace DalleVan.Services;

using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Text.RegularExpressions;
using Core;
using Dapper;
using Data;

/// <summary>
/// Input for Close: the ids to settle, the contact channel (required only for Done) and a note that
/// is stored trimmed, or as null when blank.
/// </summary>
public sealed record FitReminderAction(List<long> Ids, string Channel, string Note);

/// <summary>Keeps a fitness gym's front desk aware of members close to (or past) expiry.</summary>
public static class FitExpiry
{
    /// <summary>
    /// Held for all of Run, so concurrent runs in this process cannot interleave their inserts and
    /// status changes.
    /// </summary>
    static readonly object Gate = new();

    /// <summary>Built-in wording — first match wins. {phone} is the studio number (Settings);
    /// when that's blank its sentence is cut out rather than shown empty.</summary>
    public const string DefBefore = "Dear {name}, your {package} membership at {company} expires on {date} ({days} days left). Renew now to keep training without a break. Call {phone}.";
    public const string DefToday  = "Dear {name}, your {package} membership at {company} expires today ({date}). Please renew to continue training. Call {phone}.";
    public const string DefGrace  = "Dear {name}, your {package} membership at {company} expired on {date}. You are in the grace period — renew soon to keep your access. Call {phone}.";
    public const string DefLapsed = "Dear {name}, we miss you at {company}! Your membership ended on {date}. Come back and ask us about our renewal offers. Call {phone}.";

    static string D(DateOnly d) => d.ToString("yyyy-MM-dd");

    /// <summary>
    /// A lapsed-days setting that doesn't parse as an integer becomes 30; a parsed value is used as
    /// is, without the 7–365 clamp that SaveTemplates applies.
    /// </summary>
    public static FitTemplates Templates() => new(
        Repo.Setting("fit_msg_before", DefBefore), Repo.Setting("fit_msg_today", DefToday),
        Repo.Setting("fit_msg_grace", DefGrace), Repo.Setting("fit_msg_lapsed", DefLapsed),
        int.TryParse(Repo.Setting("fit_lapsed_days", "30"), out var l) ? l : 30);

    /// <summary>
    /// Each message passes through Need, and lapsed days are clamped to 7–365, so 3 is stored as 7
    /// and 400 as 365; the result is read back through Templates.
    /// </summary>
    public static FitTemplates SaveTemplates(FitTemplates t)
    {
        Repo.SetSetting("fit_msg_before", Need(t.Before, "before-expiry"));
        Repo.SetSetting("fit_msg_today", Need(t.Today, "expiry-day"));
        Repo.SetSetting("fit_msg_grace", Need(t.Grace, "grace"));
        Repo.SetSetting("fit_msg_lapsed", Need(t.Lapsed, "lapsed"));
        Repo.SetSetting("fit_lapsed_days", Math.Clamp(t.LapsedDays, 7, 365).ToString());
        return Templates();
    }

    static string Need(string? s, string label) => string.IsNullOrWhiteSpace(s)
        ? throw new FitValidationException($"The {label} message can't be empty.", 400) : s.Trim();

    /// <summary>
    /// Unparsable or negative settings give 0, which turns the Grace stage off in StageOf.
    /// </summary>
    public static int GraceDays() => int.TryParse(Repo.Setting("fit_expiry_grace_days", "0"), out var g) ? Math.Max(0, g) : 0;

    /// <summary>
    /// For example, "7,3,x,3,0" gives [3,7]; StageOf needs this ascending order and relies on zero
    /// never appearing, since zero is its no-match value.
    /// </summary>
    public static int[] ReminderDays() => Repo.Setting("fit_reminder_days", "7,3,1").Split(',')
        .Select(x => int.TryParse(x, out var v) ? v : 0).Where(v => v > 0).Distinct().OrderBy(v => v).ToArray();

    public static string Fill(string template, string name, string package, DateOnly end, int days)
    {
        // No studio number → drop its whole sentence instead of printing a dangling "at ." / ", call".
        var s = AppSettings.Current;
        // Removes the run of non-terminator characters around {phone} plus its closing
        // punctuation, so "...break. Call {phone}." becomes "...break.".
        if (string.IsNullOrWhiteSpace(s.CompanyPhone))
            template = Regex.Replace(template, @"\s*[^.!?]*\{phone\}[^.!?]*[.!?]?", "");
        return template.Replace("{name}", name).Replace("{package}", package)
            .Replace("{date}", Fmt.Date(end)).Replace("{days}", days.ToString())
            .Replace("{company}", s.CompanyName).Replace("{phone}", s.CompanyPhone);
    }

    /// <summary>Which reminder (if any) a membership should have today. Null when it just lapsed
    /// or isn't close enough yet — the reminder is for people still inside the window.</summary>
    public static string? StageOf(int daysLeft, int[] reminderDays, int grace, int lapsed)
    {
        // With reminder days [1,3,7], 5 days left picks 7, the smallest threshold not below it,
        // giving "Before 7d"; 10 days left matches nothing, so FirstOrDefault yields 0 and null is
        // returned.
        if (daysLeft > 0)
        {
            var a = reminderDays.FirstOrDefault(r => r >= daysLeft);
            return a == 0 ? null : $"Before {a}d";
        }
        if (daysLeft == 0) return "Expiry day";
        var ago = -daysLeft;
        if (grace > 0 && ago <= grace) return "Grace";
        // With lapsed set to 30, plans that ended 30 to 60 days ago are Lapsed; the gap after the
        // grace window, and anything older than 60 days, return null.
        if (ago >= lapsed && ago <= lapsed + 30) return "Lapsed";
        return null;
    }

    /// <summary>Recompute today's to-do list. Idempotent: a member already waiting gets another one
    /// only when the reminder wording has moved on to a later stage. Older ones still Pending are
    /// superseded rather than left nagging.</summary>
    public static int Run(DateOnly today)
    {
        lock (Gate)
        {
            var days = ReminderDays();
            var grace = GraceDays();
            var tpl = Templates();
            using var cn = Db.Open();
            var members = cn.Query<FitMember>("SELECT * FROM fit_members WHERE active = 1")
                .ToDictionary(m => m.Id);
            var memberships = cn.Query<FitMembership>("SELECT * FROM fit_memberships WHERE status <> 'Cancelled'").ToList();
            // Memberships frozen today; the inclusive bounds count both the first and the last
            // freeze day.
            var frozenToday = cn.Query<long>("SELECT membership_id FROM fit_freezes WHERE from_date <= @d AND to_date >= @d", new { d = D(today) }).ToHashSet();
            var made = 0;

            // Inserts and status changes commit together, so a failure part way changes nothing.
            using var tx = cn.BeginTransaction();

            // What to say when expiry is near. Only a member's newest plan counts; one frozen
            // today gets nothing.
            foreach (var g in memberships.GroupBy(m => m.MemberId))
            {
                if (!members.TryGetValue(g.Key, out var mem)) continue;
                // The latest-ending plan stands for the member; older plans are never checked.
                var current = g.OrderByDescending(m => m.End).First();
                if (current.EndedReason != null || frozenToday.Contains(current.Id)) continue;
                // Whole days to the end date: an end three days ahead gives 3, and one two days
                // past gives -2.
                int left = current.End.DayNumber - today.DayNumber;
                var stage = StageOf(left, days, grace, tpl.LapsedDays);
                if (stage is null) continue;
                // The days value is floored at 0, so after-expiry messages never show a negative
                // count.
                var msg = Fill(stage.StartsWith("Before") ? tpl.Before : stage == "Expiry day" ? tpl.Today : stage == "Grace" ? tpl.Grace : tpl.Lapsed,
                    mem.Name, current.PackageName, current.End, Math.Max(0, left));
                const string add = @"INSERT OR IGNORE INTO fit_reminders(member_id, membership_id, kind, due_date, message)
                                     VALUES (@MemberId, @Id, @stage, @d, @msg)";
                // A row skipped by INSERT OR IGNORE reports 0 affected rows, so a reminder that
                // already exists is neither counted nor allowed to supersede anything.
                if (cn.Execute(add, new { current.MemberId, current.Id, stage, d = D(today), msg }, tx) > 0)
                {
                    // Counts only real inserts; each one marks this membership's other Pending
                    // reminders of a different stage as Superseded.
                    made++;
                    // That former stage is moot now — the newest one says it all.
                    cn.Execute(@"UPDATE fit_reminders SET status='Superseded' WHERE membership_id=@Id AND status='Pending' AND kind<>@stage",
                        new { current.Id, stage }, tx);
                }
            }

            // Renewed for real (a later plan exists) — close those loops.
            cn.Execute(@"UPDATE fit_reminders SET status='Renewed', done_at=datetime('now','localtime')
                         WHERE status='Pending' AND EXISTS (
                             SELECT 1 FROM fit_memberships n JOIN fit_memberships o ON o.id = fit_reminders.membership_id
                             WHERE n.member_id = fit_reminders.member_id AND n.status <> 'Cancelled' AND n.end_date > o.end_date)", null, tx);
            // Pending reminders whose plan is cancelled or carries an ended reason are retired,
            // after the Renewed pass has already claimed those covered by a later plan.
            cn.Execute(@"UPDATE fit_reminders SET status='Superseded'
                         WHERE status='Pending' AND EXISTS (SELECT 1 FROM fit_memberships o WHERE o.id = fit_reminders.membership_id AND (o.status='Cancelled' OR o.ended_reason IS NOT NULL))", null, tx);
            tx.Commit();
            if (made > 0) AppLog.Info($"Fitness expiry job: {made} reminder(s) added for {D(today)}");
            return made;
        }
    }

    /// <summary>
    /// A null status lists every row, Pending first, then newest due date and id, capped at 2000;
    /// the LEFT JOIN leaves package and end date null when the membership row is missing.
    /// </summary>
    public static List<FitReminder> Reminders(string? status)
    {
        using var cn = Db.Open();
        return cn.Query<FitReminder>(@"SELECT r.*, m.name AS member_name, m.member_no, m.phone, ms.package_name, ms.end_date
                                  FROM fit_reminders r JOIN fit_members m ON m.id = r.member_id LEFT JOIN fit_memberships ms ON ms.id = r.membership_id
                                  WHERE (@status IS NULL OR r.status = @status)
                                  ORDER BY CASE r.status WHEN 'Pending' THEN 0 ELSE 1 END, r.due_date DESC, r.id DESC
                                  LIMIT 2000", new { status }).ToList();
    }

    /// <summary>Tick off reminders: Done needs to say how.</summary>
    public static int Close(FitReminderAction a, string status, string? user)
    {
        if (a.Ids is not { Count: > 0 }) throw new FitValidationException("Tick at least one reminder.", 400);
        // Only Done requires a non-blank channel; other statuses store null as the channel.
        var channel = status == "Done"
            ? (!string.IsNullOrWhiteSpace(a.Channel) ? a.Channel.Trim() : throw new FitValidationException("How was the member reminded?", 400))
            : null;
        using var cn = Db.Open();
        // Only rows still Pending change, so ids already closed are skipped and the count returned
        // can be lower than the number ticked.
        return cn.Execute(@"UPDATE fit_reminders SET status=@status, channel=@channel, note=@note, done_by=@user, done_at=datetime('now','localtime')
                            WHERE id IN @Ids AND status='Pending'",
            new { status, channel, note = string.IsNullOrWhiteSpace(a.Note) ? null : a.Note.Trim(), user, a.Ids });
    }
}
