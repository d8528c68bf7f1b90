/*
 * Runs the membership enquiry funnel over the fit_enquiries table, with a running contact log in
 * fit_followups, using Dapper on connections from Db.Open. Save validates and then inserts or
 * updates a lead. LogFollowup, BookTrial, TrialResult, MarkLost, Reopen and MarkConverted each
 * load the current row through Get and check its status first; they then change the status or
 * next_followup and append a followup row, all except Reopen inside one transaction. Every read
 * goes through the shared Select, so list and detail views also carry the source, batch, member
 * number and latest-contact figures. Report and Duplicates are read-only summaries computed in
 * memory, and bad input surfaces as FitValidationException.
 */
using System.Text.RegularExpressions;
using Dapper;
using DalleVan.Core;
using DalleVan.Data;

namespace DalleVan.Services;

/// <summary>
/// FITNESS → EMPLOYEES → Enquiries: the membership funnel — a walk-in / call / WhatsApp that
/// may become a member. Statuses: New → Follow-up → Trial (free pass) → Converted | Lost.
/// </summary>
public static class FitEnquiries
{
    /// <summary>
    /// Order follows the funnel; IsOpen treats the first three as still workable and Converted and
    /// Lost as closed.
    /// </summary>
    public static readonly string[] Statuses = ["New", "Follow-up", "Trial", "Converted", "Lost"];
    /// <summary>
    /// LogFollowup matches the submitted kind case-insensitively against this list and stores the
    /// list's own spelling.
    /// </summary>
    public static readonly string[] ContactKinds = ["Call", "Visit", "WhatsApp", "SMS", "Email"];
    /// <summary>
    /// LogFollowup does not check against this list; it accepts any non-blank outcome text.
    /// </summary>
    public static readonly string[] Outcomes =
        ["Interested", "Will visit", "Thinking", "Call back later", "Price too high", "Not reachable", "Joined elsewhere", "Not interested"];
    /// <summary>
    /// Save stores the preferred time as trimmed free text without checking it against this list.
    /// </summary>
    public static readonly string[] Times =
        ["Early morning (5–8)", "Morning (8–11)", "Afternoon (11–4)", "Evening (4–8)", "Night (after 8)", "Flexible"];
    /// <summary>
    /// MarkLost accepts any non-blank reason, and Report groups on the stored text, so picking from
    /// this list keeps the report's groups together.
    /// </summary>
    public static readonly string[] LostReasons =
        ["Price too high", "Joined another gym", "Location / too far", "Timing doesn't suit", "Not interested any more", "Not reachable", "Other"];

    /// <summary>
    /// The three subqueries add the followup count and the newest contact's outcome and date;
    /// ordering by date then id makes two contacts on the same day resolve to the later-inserted
    /// one. The LEFT JOINs keep enquiries with no source, batch or member, returning null for those
    /// names.
    /// </summary>
    private const string Select = """
SELECT e.*, s.name AS source_name, b.name AS trial_batch_name, m.member_no,
       (SELECT COUNT(*) FROM fit_followups f WHERE f.enquiry_id = e.id) AS followups,
       (SELECT f.outcome FROM fit_followups f WHERE f.enquiry_id = e.id ORDER BY f.date DESC, f.id DESC LIMIT 1) AS last_outcome,
       (SELECT f.date FROM fit_followups f WHERE f.enquiry_id = e.id ORDER BY f.date DESC, f.id DESC LIMIT 1) AS last_contact
FROM fit_enquiries e
LEFT JOIN fit_lead_sources s ON s.id = e.source_id
LEFT JOIN fit_batches b ON b.id = e.trial_batch_id
LEFT JOIN fit_members m ON m.id = e.member_id
""";

    /// <summary>
    /// Accepts 6 to 20 characters made only of digits, plus, hyphen, spaces and parentheses, so
    /// "(022) 555-0101" passes and anything with letters fails.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex PhoneRx = new(@"^[0-9+\-\s()]{6,20}$");
    /// <summary>
    /// Taken from the local machine clock; every "today" check and stamp in this class uses it.
    /// </summary>
    private static DateOnly Today => DateOnly.FromDateTime(DateTime.Today);
    /// <summary>
    /// The yyyy-MM-dd form sorts as text in date order, which Report's ordinal string comparisons
    /// rely on.
    /// </summary>
    private static string D(DateOnly d) => d.ToString("yyyy-MM-dd");

    /// <summary>
    /// Newest enquiry date first, with higher ids first within a day.
    /// </summary>
    public static List<FitEnquiry> List()
    {
        using var db = Db.Open();
        return db.Query<FitEnquiry>(Select + " ORDER BY e.date DESC, e.id DESC").ToList();
    }

    /// <summary>
    /// Unknown ids throw a 404 validation error, which the funnel methods rely on to reject a bad
    /// id before writing anything.
    /// </summary>
    public static FitEnquiry Get(long id)
    {
        using var db = Db.Open();
        return db.QueryFirstOrDefault<FitEnquiry>(Select + " WHERE e.id = @id", new { id })
               ?? throw new FitValidationException("Enquiry not found.", 404);
    }

    /// <summary>
    /// An unknown enquiry id gives an empty list, not an error.
    /// </summary>
    public static List<FitFollowup> Followups(long enquiryId)
    {
        using var db = Db.Open();
        return db.Query<FitFollowup>(
            "SELECT * FROM fit_followups WHERE enquiry_id=@enquiryId ORDER BY date DESC, id DESC",
            new { enquiryId }).ToList();
    }

    /// <summary>Possible duplicates by phone — members first, then other enquiries.</summary>
    public static object Duplicates(string? phone, long? exceptId)
    {
        // Only the digits are compared, so spacing, brackets and plus signs never affect a match;
        // under seven digits, no search is made.
        var digits = new string((phone ?? "").Where(char.IsDigit).ToArray());
        if (digits.Length < 7) return new { members = Array.Empty<object>(), enquiries = Array.Empty<object>() };
        // Keeps the last ten digits, or all of them if fewer; a 12-digit number with a country
        // code keeps its final 10, so it still matches a stored 10-digit number.
        var tail = digits[^Math.Min(10, digits.Length)..];
        using var db = Db.Open();
        // All members with a phone are loaded and filtered in C#, because the digit normalisation
        // happens here and not in SQL.
        var members = db.Query<(long Id, string? member_no, string Name, string? Phone)>(
            "SELECT id, member_no, name, phone FROM fit_members WHERE phone IS NOT NULL")
            .Where(m => new string((m.Phone ?? "").Where(char.IsDigit).ToArray()).EndsWith(tail))
            .Select(m => new { m.Id, m.member_no, m.Name }).ToList();
        // exceptId leaves out the enquiry being edited; a null exceptId leaves out none, since no
        // id equals null.
        var enquiries = db.Query<(long Id, string Name, string? Phone, string Status, string Date)>(
            "SELECT id, name, phone, status, date FROM fit_enquiries")
            .Where(e => e.Id != exceptId && new string(e.Phone!.Where(char.IsDigit).ToArray()).EndsWith(tail))
            .Select(e => new { e.Id, e.Name, e.Status, e.Date }).ToList();
        return new { members, enquiries };
    }

    /// <summary>
    /// An id of 0 inserts a new lead; any other id updates that lead. All validation runs before
    /// the connection opens.
    /// </summary>
    public static FitEnquiry Save(long id, FitEnquiryBody b, string user)
    {
        // Values are trimmed, and blank counts as missing.
        var name = TrimOrNull(b.Name) ?? throw new FitValidationException("Name is required.");
        var phone = TrimOrNull(b.Phone) ?? throw new FitValidationException("Phone is required.");
        if (!PhoneRx.IsMatch(phone)) throw new FitValidationException("Phone doesn't look like a phone number.");
        // A blank date defaults to today, while a malformed one throws.
        var date = ParseDate(b.Date, "Enquiry date") ?? Today;
        if (date > Today) throw new FitValidationException("Enquiry date can't be in the future.");
        // On update a blank value clears next_followup, because the column is always written from
        // this value.
        var next = ParseDate(b.NextFollowup, "Next follow-up");
        // A null age passes; 4 or 101 is rejected, and 5 and 100 are accepted.
        if (b.Age is < 5 or > 100) throw new FitValidationException("Age must be between 5 and 100.");
        // Matched case-insensitively against FitMasters.Genders and stored in that list's
        // spelling; blank stores null.
        var gender = TrimOrNull(b.Gender) is { } g
            ? FitMasters.Genders.FirstOrDefault(x => x.Equals(g, StringComparison.OrdinalIgnoreCase))
              ?? throw new FitValidationException("Unknown gender.")
            : null;
        // Interests are trimmed, with empties and exact duplicates dropped and the rest joined
        // with ", ": ["Yoga ", " ", "Zumba", "Yoga"] becomes "Yoga, Zumba". An unassigned lead
        // goes to the saving user.
        var p = new
        {
            id,
            date = D(date),
            name,
            phone,
            email = TrimOrNull(b.Email),
            gender,
            age = b.Age,
            interests = b.Interests is { Count: > 0 } list
                ? string.Join(", ", list.Select(x => x.Trim()).Where(x => x.Length > 0).Distinct())
                : null,
            preferred = TrimOrNull(b.PreferredTime),
            SourceId = b.SourceId,
            assigned = TrimOrNull(b.AssignedTo) ?? user,
            next = next is { } nd ? D(nd) : null,
            notes = TrimOrNull(b.Notes),
            user,
        };
        using var db = Db.Open();
        if (id == 0)
        {
            // The insert sets no status, trial or member columns; in this class those change only
            // through the funnel methods.
            id = db.ExecuteScalar<long>("""
INSERT INTO fit_enquiries(date, name, phone, email, gender, age, interests, preferred_time, source_id, assigned_to, next_followup, notes, created_by)
VALUES (@date, @name, @phone, @email, @gender, @age, @interests, @preferred, @SourceId, @assigned, @next, @notes, @user) RETURNING id
""", p);
        }
        else
        {
            // Get also throws for an unknown id here. A closed lead can still be edited, but it
            // can't get a next follow-up.
            var cur = Get(id);
            if (!cur.IsOpen && next is not null)
                throw new FitValidationException("This enquiry is " + cur.Status.ToLowerInvariant() + " — reopen it to plan a follow-up.");
            // Status, trial, lost and conversion columns are left untouched by an edit.
            db.Execute("""
UPDATE fit_enquiries SET date=@date, name=@name, phone=@phone, email=@email, gender=@gender, age=@age, interests=@interests,
       preferred_time=@preferred, source_id=@SourceId, assigned_to=@assigned, next_followup=@next, notes=@notes WHERE id=@id
""", p);
        }
        AppLog.Info($"Fitness enquiry saved: {name} ({phone}) by {user}");
        // Re-read so the caller gets the joined and computed fields.
        return Get(id);
    }

    /// <summary>
    /// There is no existence check, so an unknown id deletes nothing and raises no error.
    /// </summary>
    public static void Delete(long id)
    {
        using var db = Db.Open();
        db.Execute("DELETE FROM fit_enquiries WHERE id=@id", new { id });
    }

    /// <summary>A contact made — logged as a follow-up, optionally setting the next one.</summary>
    public static FitEnquiry LogFollowup(long id, FitFollowupBody b, string user)
    {
        var e = Get(id);
        if (!e.IsOpen) throw new FitValidationException("This enquiry is " + e.Status.ToLowerInvariant() + " — reopen it first.");
        // Blank or unknown kinds are rejected.
        var kind = ContactKinds.FirstOrDefault(k => k.Equals((b.Kind ?? "").Trim(), StringComparison.OrdinalIgnoreCase))
                   ?? throw new FitValidationException("Choose how they were contacted.");
        var outcome = !string.IsNullOrWhiteSpace(b.Outcome)
            ? b.Outcome.Trim()
            : throw new FitValidationException("Write the outcome of the follow-up.");
        var next = ParseDate(b.NextDate, "Next follow-up");
        // The next follow-up may be today or later.
        if (next is { } nd && nd < Today) throw new FitValidationException("The next follow-up can't be in the past.");
        using var db = Db.Open();
        // The transaction makes the log row and the enquiry update land together or not at all.
        using var tx = db.BeginTransaction();
        db.Execute("INSERT INTO fit_followups(enquiry_id, date, kind, outcome, notes, next_date, by_user) VALUES (@id, @d, @kind, @outcome, @notes, @next, @user)",
            new { id, d = D(Today), kind, outcome, notes = string.IsNullOrWhiteSpace(b.Notes) ? null : b.Notes!.Trim(), next = next is { } n ? D(n) : null, user }, tx);
        // The first contact moves New to Follow-up, while Trial stays Trial. next_followup is
        // overwritten, so a blank next date clears it.
        db.Execute("UPDATE fit_enquiries SET status = CASE WHEN status='New' THEN 'Follow-up' ELSE status END, next_followup=@next WHERE id=@id",
            new { id, next = next is { } nd2 ? D(nd2) : null }, tx);
        tx.Commit();
        return Get(id);
    }

    /// <summary>Book the free pass / drop-in trial.</summary>
    public static FitEnquiry BookTrial(long id, FitTrialBody b, string user)
    {
        var e = Get(id);
        if (!e.IsOpen) throw new FitValidationException("This enquiry is " + e.Status.ToLowerInvariant() + " — reopen it first.");
        // A trial date is required and can't be earlier than today.
        var d = ParseDate(b.TrialDate, "Trial date") ?? throw new FitValidationException("Choose the trial date.");
        if (d < Today) throw new FitValidationException("The trial date can't be in the past.");
        using var db = Db.Open();
        // Checked before the transaction: a given batch must exist and be active, and no batch
        // stores null.
        if (b.BatchId is { } bid && db.ExecuteScalar<int>("SELECT COUNT(*) FROM fit_batches WHERE id=@bid AND active=1", new { bid }) == 0)
            throw new FitValidationException("That batch is inactive or no longer exists.");
        using var tx = db.BeginTransaction();
        // next_followup becomes the trial day, so the lead shows as due then. Booking again on a
        // Trial lead overwrites the earlier booking.
        db.Execute("UPDATE fit_enquiries SET status='Trial', trial_date=@d, trial_batch_id=@bid, trial_status='Booked', next_followup=@d WHERE id=@id",
            new { id, d = D(d), bid = b.BatchId }, tx);
        db.Execute("INSERT INTO fit_followups(enquiry_id, date, kind, outcome, notes, next_date, by_user) VALUES (@id, @t, 'Visit', @o, @notes, @d, @user)",
            new { id, t = D(Today), o = "Trial / free pass booked for " + Fmt.Date(d),
                notes = string.IsNullOrWhiteSpace(b.Notes) ? null : b.Notes!.Trim(), d = D(d), user }, tx);
        tx.Commit();
        return Get(id);
    }

    /// <summary>Record whether they came for the trial.</summary>
    public static FitEnquiry TrialResult(long id, string result, string user)
    {
        var e = Get(id);
        // Only a lead in Trial status can take a result, and the status stays Trial afterwards.
        if (e.Status != "Trial") throw new FitValidationException("No trial is booked for this enquiry.");
        // The comparison is exact and case-sensitive.
        if (result != "Attended" && result != "No-show")
            throw new FitValidationException("Result must be Attended or No-show.");
        using var db = Db.Open();
        using var tx = db.BeginTransaction();
        // A follow-up is set for the next day: a result recorded on the 10th makes the lead due on
        // the 11th.
        db.Execute("UPDATE fit_enquiries SET trial_status=@result, next_followup=@n WHERE id=@id",
            new { id, result, n = D(Today.AddDays(1)) }, tx);
        db.Execute("INSERT INTO fit_followups(enquiry_id, date, kind, outcome, next_date, by_user) VALUES (@id, @t, 'Visit', @o, @n, @user)",
            new { id, t = D(Today), o = result == "Attended" ? "Attended the trial" : "Did not come for the trial",
                n = D(Today.AddDays(1)), user }, tx);
        tx.Commit();
        return Get(id);
    }

    /// <summary>Lost — a lost lead with a reason for the report. Reopen later to work it again.</summary>
    public static FitEnquiry MarkLost(long id, string reason, string user)
    {
        var e = Get(id);
        if (!e.IsOpen) throw new FitValidationException("This enquiry is already " + e.Status.ToLowerInvariant() + ".");
        // Any non-blank reason is accepted and stored trimmed.
        if (string.IsNullOrWhiteSpace(reason)) throw new FitValidationException("Choose why the lead was lost.");
        using var db = Db.Open();
        using var tx = db.BeginTransaction();
        // Clearing next_followup removes the lead from the due views.
        db.Execute("UPDATE fit_enquiries SET status='Lost', lost_reason=@reason, next_followup=NULL WHERE id=@id",
            new { id, reason = reason.Trim() }, tx);
        db.Execute("INSERT INTO fit_followups(enquiry_id, date, kind, outcome, by_user) VALUES (@id, @t, 'Call', @o, @user)",
            new { id, t = D(Today), o = "Marked lost — " + reason.Trim(), user }, tx);
        tx.Commit();
        return Get(id);
    }

    public static FitEnquiry Reopen(long id, string user)
    {
        // Converted leads can't be reopened.
        if (Get(id).Status != "Lost") throw new FitValidationException("Only a lost enquiry can be reopened.");
        using var db = Db.Open();
        // next_followup becomes today, so a reopened lead is due at once. The two statements run
        // without a transaction.
        db.Execute("UPDATE fit_enquiries SET status='Follow-up', lost_reason=NULL, next_followup=@t WHERE id=@id",
            new { id, t = D(Today) });
        db.Execute("INSERT INTO fit_followups(enquiry_id, date, kind, outcome, by_user) VALUES (@id, @t, 'Call', 'Reopened', @user)",
            new { id, t = D(Today), user });
        return Get(id);
    }

    /// <summary>They joined — mark converted to an existing member (the source is carried over).</summary>
    public static FitEnquiry MarkConverted(long id, long memberId, string user)
    {
        var e = Get(id);
        // Conversion is allowed from any other status, including Lost.
        if (e.Status == "Converted") throw new FitValidationException("Already converted (member " + e.MemberNo + ").");
        using var db = Db.Open();
        // The member is checked before the transaction starts.
        if (db.ExecuteScalar<int>("SELECT COUNT(*) FROM fit_members WHERE id=@memberId", new { memberId }) == 0)
            throw new FitValidationException("Member not found.", 404);
        using var tx = db.BeginTransaction();
        // converted_at uses the database's local clock, not Today.
        db.Execute("UPDATE fit_enquiries SET status='Converted', member_id=@memberId, converted_at=datetime('now','localtime'), next_followup=NULL WHERE id=@id",
            new { id, memberId }, tx);
        // COALESCE only fills a member's empty source and never replaces one already set.
        db.Execute("UPDATE fit_members SET lead_source_id = COALESCE(lead_source_id, @SourceId) WHERE id=@memberId",
            new { memberId, e.SourceId }, tx);
        db.Execute("INSERT INTO fit_followups(enquiry_id, date, kind, outcome, by_user) VALUES (@id, @t, 'Visit', 'Joined — converted to member', @user)",
            new { id, t = D(Today), user }, tx);
        tx.Commit();
        AppLog.Info($"Fitness enquiry {id} ({e.Name}) converted to member {memberId} by {user}");
        return Get(id);
    }

    /// <summary>Conversion by source and by assignee over a date range, and the lost-reason breakdown.</summary>
    public static object Report(string from, string to)
    {
        // from and to are compared as text and are both inclusive, so they must be yyyy-MM-dd
        // strings; an enquiry dated exactly on to is counted.
        var all = List().Where(e => string.CompareOrdinal(e.Date, from) >= 0 && string.CompareOrdinal(e.Date, to) <= 0).ToList();
        // Rate is the converted share as a percentage to one decimal: 3 of 8 gives 37.5, and an
        // empty group gives 0. Trials counts every lead that ever had a trial date, whatever its
        // status now.
        static ConversionRow Row(string g, List<FitEnquiry> l) => new(g, l.Count,
            l.Count(e => e.Status == "Converted"), l.Count(e => e.Status == "Lost"),
            l.Count(e => e.IsOpen), l.Count(e => e.TrialDate is not null),
            l.Count == 0 ? 0 : Math.Round(100.0 * l.Count(e => e.Status == "Converted") / l.Count, 1));
        // Missing sources and assignees group under "(not set)", and lost leads without a reason
        // under "Other". overdue ignores the date range and counts open leads due today or
        // earlier.
        return new
        {
            total = Row("Total", all),
            bySource = all.GroupBy(e => e.SourceName ?? "(not set)").Select(g => Row(g.Key, g.ToList()))
                          .OrderByDescending(r => r.Enquiries).ToList(),
            byStaff = all.GroupBy(e => e.AssignedTo ?? "(not set)").Select(g => Row(g.Key, g.ToList()))
                         .OrderByDescending(r => r.Converted).ThenByDescending(r => r.Enquiries).ToList(),
            lostReasons = all.Where(e => e.Status == "Lost").GroupBy(e => e.LostReason ?? "Other")
                             .Select(g => new { reason = g.Key, count = g.Count() })
                             .OrderByDescending(x => x.count).ToList(),
            overdue = List().Count(e => e.IsOpen && e.NextFollowup is not null && string.CompareOrdinal(e.NextFollowup, D(Today)) <= 0),
        };
    }

    /// <summary>
    /// Blank gives null; otherwise the value must match yyyy-MM-dd, and the label names the field
    /// in the error.
    /// </summary>
    private static DateOnly? ParseDate(string? s, string label)
    {
        if (string.IsNullOrWhiteSpace(s)) return null;
        if (!DateOnly.TryParseExact(s.Trim(), "yyyy-MM-dd", out var d))
            throw new FitValidationException($"{label} must be a date (yyyy-mm-dd).");
        return d;
    }

    /// <summary>
    /// Collapses null, empty and whitespace-only values to null, and trims the rest.
    /// </summary>
    internal static string? TrimOrNull(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();

    /// <summary>
    /// Rate runs from 0 to 100, rounded to one decimal.
    /// </summary>
    public sealed record ConversionRow(string Group, int Enquiries, int Converted, int Lost,
        int Open, int Trials, double Rate);
}
