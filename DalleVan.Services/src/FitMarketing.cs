/*
 * Runs a gym's loyalty points, referral rewards, anniversary wishes, bulk SMS/WhatsApp/email
 * campaigns, promo-code offers and member surveys, all backed by SQLite tables through Dapper.
 * Every public method reads the marketing settings fresh through Config(), which is stored as one
 * JSON setting, so saved changes apply on the next call. Points live in a signed ledger
 * (fit_points) whose running sum is the balance; payments add to it, voids and redemptions
 * subtract, and redemptions turn into credit memos on open invoices. Campaigns write one recipient
 * row per reachable member; SMS is also handed to the gateway queue, and email is drained in
 * batches by ProcessEmailAsync. Survey links carry a keyed member code, so an answer can be tied
 * to one member and accepted only once.
 */
using System.Net;
using System.Net.Http.Json;
using System.Net.Mail;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Dapper;
using DalleVan.Core;
using DalleVan.Data;
using Microsoft.Data.Sqlite;

namespace DalleVan.Services;

/// <summary>Marketing &amp; growth: loyalty points, anniversary wishes, bulk campaigns (SMS / WhatsApp / email), promo codes and member surveys.</summary>
public static class FitMarketing
{
    /// <summary>
    /// Lock object used only by Redeem, so that two redemptions in this process can't both pass the
    /// balance check before either writes its negative ledger line.
    /// </summary>
    private static readonly object Gate = new();

    /// <summary>
    /// Canonical spellings of the channels; Campaign matches the request case-insensitively and
    /// then stores this exact spelling, which Counts, MarkDone and ProcessEmailAsync compare
    /// against.
    /// </summary>
    public static readonly string[] Channels = { "SMS", "WhatsApp", "Email" };
    /// <summary>
    /// Canonical question types; SaveSurvey normalises the submitted type to one of these, and
    /// Answer and Results switch on the exact spelling.
    /// </summary>
    public static readonly string[] QuestionTypes = { "Rating", "NPS", "Choice", "Text" };

    /// <summary>
    /// Local calendar date, used for ledger dates and for checking whether an offer is usable.
    /// </summary>
    private static DateOnly Today => DateOnly.FromDateTime(DateTime.Today);
    /// <summary>
    /// Dates are stored as yyyy-MM-dd text, so plain ordinal string comparison (as in Ledger and
    /// Filter) sorts them chronologically.
    /// </summary>
    private static string D(DateOnly d) => d.ToString("yyyy-MM-dd");

    // ============================================================
    //  CONFIGURATION
    // ============================================================
    public static FitMarketingConfig Config()
    {
        // An empty default means an unset setting falls through to a default FitMarketingConfig.
        var raw = Repo.Setting("fit_marketing_config", "");
        // A blank setting, JSON that deserialises to null, or malformed JSON all give the
        // defaults, so a bad stored value can't stop the marketing screens from loading.
        try { return string.IsNullOrWhiteSpace(raw) ? new FitMarketingConfig() : JsonSerializer.Deserialize<FitMarketingConfig>(raw) ?? new(); }
        catch (JsonException) { return new FitMarketingConfig(); }
    }

    /// <summary>Everything the screen needs — minus the password, which never leaves the server (the screen only ever sees whether one is saved).</summary>
    public static object PublicConfig()
    {
        // Config() returns a freshly deserialised object, so blanking its password below doesn't
        // touch the stored setting.
        var c = Config();
        // Computed before the password is blanked; afterwards the screen can only learn whether
        // one exists.
        var hasPassword = !string.IsNullOrEmpty(c.SmtpPassword);
        c.SmtpPassword = null;
        // EmailReady reads a second fresh copy, although it only checks host and From address.
        return new { config = c, hasPassword, emailReady = EmailReady(Config()) };
    }

    /// <summary>The screen POSTs the whole config back. An empty password keeps the one already saved, so the user can change other settings without retyping it.</summary>
    public static object SaveConfig(FitMarketingConfig c)
    {
        // ---- 1. sanity, before anything is written ----
        if (c.PointsPer100 < 0 || c.PointsPer100 > 100) throw new FitValidationException("Points per Rs. 100 must be 0 – 100.", 400);
        // The value is strictly above 0, which keeps the divisions by PointValue in Redeem's error
        // message away from zero.
        if (c.PointValue <= 0 || c.PointValue > 100) throw new FitValidationException("A point must be worth more than Rs. 0 (at most Rs. 100).", 400);
        // MinRedeem of at least 1 means a redemption of 0 points is always rejected by Redeem.
        if (c.MinRedeem < 1 || c.ReferralPoints < 0 || c.ReferredPoints < 0) throw new FitValidationException("Point amounts can't be negative (minimum redeem at least 1).", 400);
        if (string.IsNullOrWhiteSpace(c.Anniversary)) throw new FitValidationException("The anniversary message can't be empty.", 400);
        // A port outside 1 – 65535 would fail when the SMTP client is built, so it is rejected
        // here instead.
        if (c.SmtpPort is < 1 or > 65535) throw new FitValidationException("SMTP port must be 1 – 65535.", 400);
        // The From address is optional, but when given it has to pass the same shape check used
        // for recipients.
        if (!string.IsNullOrWhiteSpace(c.FromEmail) && !IsEmail(c.FromEmail)) throw new FitValidationException("The From email doesn't look right.", 400);

        // ---- 2. keep the saved password unless a new one is typed ----
        var current = Config();
        // A blank incoming password is swapped for the stored one before the whole object is
        // written back, so saving other fields keeps it.
        if (string.IsNullOrWhiteSpace(c.SmtpPassword)) c.SmtpPassword = current.SmtpPassword;

        // The whole object replaces the stored JSON; fields the screen omits go back to their
        // defaults.
        Repo.SetSetting("fit_marketing_config", JsonSerializer.Serialize(c));
        AppLog.Info("Marketing settings saved");
        // Answers with the password-free view, the same shape the screen loaded.
        return PublicConfig();
    }

    /// <summary>
    /// Only host and From address are needed; credentials are optional because Smtp() sends without
    /// them when no user is set.
    /// </summary>
    private static bool EmailReady(FitMarketingConfig c) => !string.IsNullOrWhiteSpace(c.SmtpHost) && !string.IsNullOrWhiteSpace(c.FromEmail);
    private static bool IsEmail(string? s) => s is not null && Regex.IsMatch(s.Trim(), @"^[^@\s]+@[^@\s]+\.[^@\s]+$");

    // ============================================================
    //  POINTS
    //
    //  Earned by SPENDING, not by owing — otherwise a member earns points for the bill and
    //  then gets money taken off that same bill when they redeem (a straight discount).
    //  They're credited on the day the payment is recorded, and taken back if it's voided.
    // ============================================================
    public static int Balance(long memberId)
    {
        // The balance is the sum of every signed ledger line; a member with no lines gets 0
        // through COALESCE.
        using var c = Db.Open();
        return c.ExecuteScalar<int>("SELECT COALESCE(SUM(points), 0) FROM fit_points WHERE member_id=@memberId", new { memberId });
    }

    public static Dictionary<long, int> Balances()
    {
        using var c = Db.Open();
        // Members without ledger lines don't appear, so callers use GetValueOrDefault to read 0
        // for them.
        return c.Query<(long MemberId, long Points)>("SELECT member_id, SUM(points) FROM fit_points GROUP BY member_id").ToDictionary(x => x.MemberId, x => (int)x.Points);
    }

    /// <summary>
    /// Each filter is skipped when its argument is null; dates are compared as yyyy-MM-dd strings,
    /// and only the newest 2000 lines are returned.
    /// </summary>
    public static List<FitPointRow> Ledger(long? memberId, string? from = null, string? to = null)
    {
        using var c = Db.Open();
        return c.Query<FitPointRow>("""
            SELECT p.*, m.name AS member_name, m.member_no FROM fit_points p JOIN fit_members m ON m.id = p.member_id
            WHERE (@memberId IS NULL OR p.member_id=@memberId) AND (@from IS NULL OR p.date >= @from) AND (@to IS NULL OR p.date <= @to)
            ORDER BY p.id DESC LIMIT 2000
            """, new { memberId, from, to }).ToList();
    }

    /// <summary>The unique ref stops the same event crediting points twice (a retried request, or the bill being re-saved).</summary>
    private static bool Award(System.Data.IDbConnection c, long memberId, int points, string kind, string? reference, string note, string user, System.Data.IDbTransaction? tx = null)
    {
        // A zero award writes nothing and reports false, which is why OnPayment can call it
        // without first checking for a zero spend or a zero reward setting.
        if (points == 0) return false;
        // True only when a row was inserted; an ignored duplicate ref returns false. Adjust passes
        // a null ref, and SQLite never treats NULLs as equal in a unique index, so repeated
        // adjustments are each kept.
        return c.Execute("INSERT OR IGNORE INTO fit_points(member_id, date, points, kind, ref, note, by_user) VALUES (@memberId, @d, @points, @kind, @reference, @note, @user)",
            new { memberId, d = D(Today), points, kind, reference, note, user }, tx) > 0;
    }

    /// <summary>Called after a payment is recorded: earn points for the spend, and — once this member has paid — bring the referral reward in.</summary>
    public static void OnPayment(FitPayment p)
    {
        var cfg = Config();
        // Voided or otherwise non-valid payments, and a disabled points scheme, earn nothing.
        if (!cfg.PointsEnabled || p.Status != "Valid") return;
        using var c = Db.Open();

        // Fractions are dropped: Rs. 2,550 at 2 points per 100 gives 25.5 × 2 = 51 points, and Rs.
        // 199 at 1 point per 100 gives 1.99, so 1 point.
        var earned = (int)Math.Floor(p.Amount / 100 * cfg.PointsPer100);
        // The ref "pay:{id}" ties the points to this payment, so OnVoid can find and reverse them
        // and a second call for the same payment is ignored.
        Award(c, p.MemberId, earned, "Payment", $"pay:{p.Id}", $"Receipt {p.ReceiptNo} ({Fmt.Amount(p.Amount)})", "system");

        // Referral reward: the member who brought them, once (the ref guards it), when a valid payment goes through.
        if (c.ExecuteScalar<long?>("SELECT referred_by FROM fit_members WHERE id=@MemberId", p) is { } referrer &&
            c.ExecuteScalar<int>("SELECT COUNT(*) FROM fit_payments WHERE member_id=@MemberId AND status='Valid'", p) >= 1)
        {
            // Read only for the ledger note shown to the referrer.
            var name = c.ExecuteScalar<string>("SELECT name FROM fit_members WHERE id=@MemberId", p);
            // The refs are keyed by the referred member rather than the payment, so their later
            // payments add no further referral points for either side.
            Award(c, referrer, cfg.ReferralPoints, "Referral", $"referral:{p.MemberId}", "Brought " + name, "system");
            // A zero ReferredPoints setting makes this a no-op through Award's zero check.
            Award(c, p.MemberId, cfg.ReferredPoints, "Referred", $"referred:{p.MemberId}", "Welcome points (referred by a member)", "system");
        }
    }

    /// <summary>Taking a receipt out also takes its points back — the member didn't really spend that money.</summary>
    public static void OnVoid(long paymentId)
    {
        // Finds the credit by its "pay:{id}" ref; a payment that earned nothing has no row, so
        // there is nothing to reverse.
        using var c = Db.Open();
        // The reversal ref "payvoid:{id}" lets a repeated void be ignored instead of taking the
        // points back twice.
        var row = c.QueryFirstOrDefault<FitPointRow>("SELECT * FROM fit_points WHERE ref=@r", new { r = $"pay:{paymentId}" });
        if (row is not null)
            Award(c, row.MemberId, -row.Points, "Reversal", $"payvoid:{paymentId}", "Receipt voided — " + row.Note, "system");
    }

    /// <summary>Turn points into a discount on the member's unpaid invoices — oldest first. Writes a credit memo per bill (audit) and a negative ledger line.</summary>
    public static object Redeem(long memberId, int points, string user)
    {
        var cfg = Config();
        // Validation happens before the lock, so rejected requests don't queue behind a running
        // redemption.
        if (!cfg.PointsEnabled) throw new FitValidationException("Loyalty points are turned off (Marketing → Settings).", 400);
        if (points < cfg.MinRedeem) throw new FitValidationException($"Redeem at least {cfg.MinRedeem} points.", 400);

        lock (Gate)
        {
            // Balance opens its own connection; the lock, not a transaction, keeps this reading
            // valid until the negative line is written.
            var balance = Balance(memberId);
            if (points > balance) throw new FitValidationException($"The member has {balance} points.", 400);

            // Points become rupees at the configured rate: 500 points at 0.5 each is Rs. 250.
            var value = Math.Round(points * cfg.PointValue, 2);
            // Oldest due date first, ties broken by id; balances of half a paisa or less are
            // treated as paid.
            var open = FitBilling.Invoices(null, null, memberId).Where(i => i.Status == "Open" && i.Balance > 0.005).OrderBy(i => i.DueDate).ThenBy(i => i.Id).ToList();
            // Total still owed across all open bills, which caps the redemption value.
            var owed = open.Sum(i => i.Balance);
            // The 0.005 tolerances absorb floating-point residue from rupee amounts.
            if (owed < 0.005) throw new FitValidationException("The member has no unpaid bill to use points on.", 400);
            // With Rs. 300 owed at 0.5 per point, the message offers at most floor(300 / 0.5) =
            // 600 points.
            if (value > owed + 0.005) throw new FitValidationException($"Only Rs. {Fmt.Amount(owed)} is due — redeem at most {(int)Math.Floor(owed / cfg.PointValue)} points.", 400);

            using var c = Db.Open();
            using var tx = c.BeginTransaction();
            // The remaining value is spread across bills: Rs. 250 against balances of 200 and 100
            // credits 200 on the first and 50 on the second.
            var left = value;
            var used = new List<string>();
            foreach (var inv in open)
            {
                if (left <= 0.005) break;
                // Never more than the bill still owes, rounded to paisa so the credit memo and the
                // remainder stay exact.
                var apply = Math.Round(Math.Min(left, inv.Balance), 2);
                // Credit memos go through the same connection and transaction, so a failure on any
                // bill rolls back all of them along with the ledger line.
                used.Add(FitBilling.CreditInvoice(c, tx, inv.Id, apply, $"Loyalty points redeemed ({points} pts)"));
                left = Math.Round(left - apply, 2);
            }
            // The redemption line has no ref, so it is never deduplicated; its note lists the
            // credit memos for the audit trail.
            c.Execute("INSERT INTO fit_points(member_id, date, points, kind, note, by_user) VALUES (@memberId, @d, @neg, 'Redeem', @note, @user)",
                new { memberId, d = D(Today), neg = -points, note = "Rs. " + Fmt.Amount(value) + " off " + string.Join(", ", used), user }, tx);
            tx.Commit();
            AppLog.Info($"Member {memberId} redeemed {points} points (Rs. {value}) by {user}");
            // The returned balance comes from the balance read under the lock minus the points
            // spent, without a second query.
            return new { points, value, creditMemos = used, balance = balance - points };
        }
    }

    /// <summary>A manual correction — goodwill, an error, first-order bonus.</summary>
    public static int Adjust(long memberId, int points, string note, string user)
    {
        // Zero is rejected here because Award would silently skip it.
        if (points == 0) throw new FitValidationException("Enter the points to add (+) or remove (−).", 400);
        if (string.IsNullOrWhiteSpace(note)) throw new FitValidationException("Say why.", 400);
        using var c = Db.Open();
        // The existence check returns 404 rather than letting a ledger line be written for an
        // unknown member.
        if (c.ExecuteScalar<int>("SELECT COUNT(*) FROM fit_members WHERE id=@memberId", new { memberId }) == 0) throw new FitValidationException("Member not found.", 404);
        // Only removals are checked: a balance of 30 with -50 would leave -20 and is refused;
        // additions always pass.
        if (points < 0 && Balance(memberId) + points < 0) throw new FitValidationException("The balance can't go below 0.", 400);
        Award(c, memberId, points, "Adjust", null, note.Trim(), user);
        // Returns the balance after the adjustment, read again from the ledger.
        return Balance(memberId);
    }

    // ============================================================
    //  REFERRALS
    // ============================================================
    public sealed class Referral
    {
        /// <summary>
        /// One referred member and whoever referred them, as filled by the Referrals query; Paid is
        /// true once they have any valid payment.
        /// </summary>
        public long MemberId { get; set; }
        public string Name { get; set; } = "";
        public string MemberNo { get; set; } = "";
        public string JoinDate { get; set; } = "";
        public bool Paid { get; set; }
        public long ReferrerId { get; set; }
        public string Referrer { get; set; } = "";
        public string ReferrerNo { get; set; } = "";
        /// <summary>
        /// Points the referrer got for this member, or 0 when the reward hasn't been credited yet.
        /// </summary>
        public int PointsGiven { get; set; }
    }

    /// <summary>
    /// The inner join on referred_by limits the list to members who were referred; points_given is
    /// looked up through the "referral:{id}" ref written by OnPayment.
    /// </summary>
    public static List<Referral> Referrals()
    {
        using var c = Db.Open();
        // Newest joiners first, ties broken by the higher id.
        return c.Query<Referral>("""
            SELECT m.id AS member_id, m.name, m.member_no, m.join_date,
                   EXISTS (SELECT 1 FROM fit_payments p WHERE p.member_id = m.id AND p.status = 'Valid') AS paid,
                   r.id AS referrer_id, r.name AS referrer, r.member_no AS referrer_no,
                   COALESCE((SELECT points FROM fit_points pt WHERE pt.ref = 'referral:' || m.id), 0) AS points_given
            FROM fit_members m JOIN fit_members r ON r.id = m.referred_by ORDER BY m.join_date DESC, m.id DESC
            """).ToList();
    }

    // ============================================================
    //  AUTOMATED WISHES — called on a timer
    // ============================================================

    /// <summary>Once the member's joining anniversary falls today, queue one wish. The ref is "{id}:{year}" and the send layer's unique index is the guard, so the timer firing twice in the send window (or the app restarting) can't send it twice.</summary>
    public static int RunDaily(DateTime now)
    {
        // Needs both the marketing switch and a working SMS provider, and waits until the SMS send
        // hour, so earlier timer ticks do nothing.
        var cfg = Config();
        var sms = FitSms.Config();
        if (!cfg.AutoAnniversary || sms.Provider == "None" || now.Hour < sms.SendHour) return 0;
        using var c = Db.Open();
        var queued = 0;
        // Month-day of today, matched against characters 6 – 10 of the yyyy-MM-dd join date.
        var md = now.ToString("MM-dd");

        // A member who joined on 15 March 2021 matches on 15 March 2024 with years = 3; someone
        // joining today is left out by the earlier-year test, and a 29 February join date matches
        // only in leap years.
        foreach (var m in c.Query<FitMember>(
            "SELECT * FROM fit_members WHERE active=1 AND substr(join_date, 6, 5) = @md AND CAST(substr(join_date, 1, 4) AS INTEGER) < @y", new { md, y = now.Year }))
        {
            // The year is read with the invariant culture from the first four characters of the
            // join date.
            var years = now.Year - int.Parse(m.JoinDate[..4], System.Globalization.CultureInfo.InvariantCulture);
            // The template can use {name}, {memberno} and {years}.
            var text = FitSms.Fill(cfg.Anniversary,
                new Dictionary<string, string> { ["name"] = m.Name, ["memberno"] = m.MemberNo, ["years"] = years.ToString() });
            // Only counted when the queue accepted it, so a rerun later the same day reports 0 for
            // members already queued.
            if (FitSms.Queue(m.Id, m.Phone, text, "Anniversary", "anniv", $"{m.Id}:{now.Year}", "system"))
                queued++;
        }
        if (queued > 0) AppLog.Info($"Anniversary wishes queued: {queued}");
        return queued;
    }

    // ============================================================
    //  CAMPAIGNS
    // ============================================================

    /// <summary>Returns every member matching this filter.</summary>
    public static List<MarketingTarget> Filter(IEnumerable<MarketingTarget> all, FitAudience a, DateOnly today)
    {
        // A null audience becomes an empty one, and every criterion below is skipped when empty,
        // so all members pass.
        a ??= new FitAudience(null, null, null, null, false, null, null, null, null);
        // Criteria combine with AND; empty lists, blank strings and null numbers each mean "don't
        // filter on this".
        return all.Where(m =>
            (a.MemberIds is not { Count: > 0 } || a.MemberIds.Contains(m.Id)) &&
            (a.Statuses is not { Count: > 0 } || a.Statuses.Contains(m.Status)) &&
            (a.PackageIds is not { Count: > 0 } || (m.PackageId is { } p && a.PackageIds.Contains(p))) &&
            (string.IsNullOrWhiteSpace(a.Gender) || string.Equals(a.Gender, m.Gender, StringComparison.OrdinalIgnoreCase)) &&
            (a.NoVisitDays is not { } n || (m.LastVisit is null || string.CompareOrdinal(m.LastVisit, D(today.AddDays(-n))) < 0)) &&
            (!a.OnlyDue || m.Due > 0.005) &&
            (string.IsNullOrWhiteSpace(a.JoinedFrom) || string.CompareOrdinal(m.JoinDate, a.JoinedFrom) >= 0) &&
            (string.IsNullOrWhiteSpace(a.JoinedTo) || string.CompareOrdinal(m.JoinDate, a.JoinedTo) <= 0) &&
            (a.BirthdayMonth is not { } mo || (m.Dob is not null && int.TryParse(m.Dob.AsSpan(5, 2), out var bm) && bm == mo))
        ).ToList();
    }

    /// <summary>The tokenised link a member answers the survey from — "m" identifies them, so each person answers once.</summary>
    public static string SurveyLink(string baseUrl, FitSurvey s, long? memberId = null) => baseUrl.TrimEnd('/') + "/feedback/" + s.Token + (memberId is { } m ? "?m=" + MemberCode(s.Token, m) : "");

    /// <summary>
    /// Builds the "m" value "{memberId}-{10 hex chars}", where the hex is the start of an
    /// HMAC-SHA256 of "{token}:{memberId}" under a stored secret.
    /// </summary>
    private static string MemberCode(string token, long memberId)
    {
        var secret = Repo.Setting("fit_survey_secret", "");
        // The secret is created on first use (16 random bytes as hex) and saved, so every later
        // code is checked against the same key.
        if (string.IsNullOrEmpty(secret)) { secret = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)); Repo.SetSetting("fit_survey_secret", secret); }
        // The id by itself is one iPhone away from answering as somebody else; the suffix makes it the link this member was texted.
        var mac = HMACSHA256.HashData(Encoding.UTF8.GetBytes(secret), Encoding.UTF8.GetBytes($"{token}:{memberId}"));
        // Lowercase, so the comparison in MemberFromCode matches exactly what was sent.
        return $"{memberId}-{Convert.ToHexString(mac)[..10].ToLowerInvariant()}";
    }

    /// <summary>
    /// Turns an "m" value back into a member id, or null when there is none.
    /// </summary>
    private static long? MemberFromCode(string token, string? code)
    {
        // No code means an anonymous answer, which is allowed.
        if (string.IsNullOrWhiteSpace(code)) return null;
        var dash = code.IndexOf('-');
        // The code is rebuilt from the id and compared in full; a missing dash, a non-numeric id
        // or a wrong suffix is refused rather than treated as anonymous.
        if (dash < 1 || !long.TryParse(code[..dash], out var id) || MemberCode(token, id) != code)
            throw new FitValidationException("This link isn't valid.", 400);
        return id;
    }

    /// <summary>Create the campaign and queue (or preview) it.</summary>
    public static object Campaign(FitCampaignBody b, IEnumerable<MarketingTarget> members, string baseUrl, string user)
    {
        // A null or unknown channel fails the match and throws; a match yields the canonical
        // spelling.
        var channel = Channels.FirstOrDefault(x => x.Equals(b.Channel?.Trim(), StringComparison.OrdinalIgnoreCase))
            ?? throw new FitValidationException("Choose SMS, WhatsApp or Email.", 400);
        if (string.IsNullOrWhiteSpace(b.Message)) throw new FitValidationException("Write the message.", 400);
        if (channel == "Email" && string.IsNullOrWhiteSpace(b.Subject)) throw new FitValidationException("Give the email a subject.", 400);

        var cfg = Config();
        using var c = Db.Open();

        // Promo code filled into {code}; it stays null when no offer is chosen.
        string? code = null;
        if (b.DiscountId is { } did)
        {
            var d = c.QueryFirstOrDefault<FitDiscountRow>("SELECT * FROM fit_discounts WHERE id=@did", new { did })
                    ?? throw new FitValidationException("That offer no longer exists.", 400);
            // Offers without a code can't be sent, because there'd be nothing for members to
            // quote.
            code = d.Code ?? throw new FitValidationException($"\"{d.Name}\" has no promo code — give it one in Master Setup → Discounts.", 400);
            // A non-null result is a reason the offer can't be used today; reasons containing "new
            // joining" or "renewals" still let the campaign go ahead, and any other reason blocks
            // it.
            var why = d.Problem("New", Today);
            if (why is not null && !why.Contains("new joining") && !why.Contains("renewals")) throw new FitValidationException(why, 400);
        }
        FitSurvey? survey = null;
        if (b.SurveyId is { } sid)
        {
            survey = c.QueryFirstOrDefault<FitSurvey>("SELECT * FROM fit_surveys WHERE id=@sid", new { sid })
                     ?? throw new FitValidationException("That survey no longer exists.", 400);
            // Closed surveys can't be linked, because Answer would refuse every reply.
            if (!survey.Active) throw new FitValidationException("That survey is closed.", 400);
        }
        // These two checks make sure that a message using {code} or {link} always has a value for
        // it in Text() below.
        if (b.Message.Contains("{code}") && code is null) throw new FitValidationException("The message uses {code} — choose the offer.", 400);
        if (b.Message.Contains("{link}") && survey is null) throw new FitValidationException("The message uses {link} — choose the survey.", 400);

        // Balances are loaded once for the whole audience to fill {points}.
        var points = Balances();
        var all = Filter(members, b.Audience, Today);

        // An empty string marks a member who can't be reached on the chosen channel: an email that
        // fails IsEmail, or a phone that can't be normalised.
        string Addr(MarketingTarget m) => channel == "Email"
            ? (IsEmail(m.Email) ? m.Email!.Trim() : "")
            : (FitSms.NormalizePhone(m.Phone) is { } p ? p : "");

        // Per-member text; {link} carries that member's own signed survey code.
        string Text(MarketingTarget m) => FitSms.Fill(b.Message, new Dictionary<string, string>
        {
            ["name"] = m.Name,
            ["memberno"] = m.MemberNo,
            ["code"] = code!,
            ["points"] = points.GetValueOrDefault(m.Id).ToString(),
            ["link"] = survey is null ? null! : SurveyLink(baseUrl, survey, m.Id),
        });

        // Members are dropped here, not in Filter, so the preview can report how many were
        // targeted but can't be reached.
        var valid = all.Where(m => Addr(m) != "").ToList();

        // A preview validates the message and counts, but writes nothing and needs no campaign
        // name or gateway.
        if (b.Preview)
        {
            return new
            {
                targeted = all.Count,
                reachable = valid.Count,
                unreachable = all.Count - valid.Count,
                sample = valid.Count > 0 ? Text(valid[0]) : null,
                parts = channel == "SMS" ? valid.Sum(m => FitSms.Parts(Text(m))) : 0,
            };
        }

        var name = b.Name?.Trim();
        if (string.IsNullOrEmpty(name)) throw new FitValidationException("Give the campaign a name.", 400);
        // Names over 80 characters are cut to 80 rather than rejected.
        name = name.Length > 80 ? name[..80] : name;
        if (channel == "SMS" && FitSms.Config().Provider == "None") throw new FitValidationException("Set up the SMS gateway first (Messages → Gateway).", 400);
        if (channel == "Email" && !EmailReady(cfg)) throw new FitValidationException("Set up email (SMTP) first in Marketing → Settings.", 400);
        // A campaign with no reachable recipient is refused rather than saved empty.
        if (valid.Count == 0) throw new FitValidationException(channel == "Email" ? "None of these members has an email address." : "None of these members has a valid mobile number.", 400);

        // Texts are built before the transaction: the first survey link stores its secret on another connection.
        var texts = valid.ToDictionary(m => m.Id, Text);
        using var tx = c.BeginTransaction();
        // The audience is stored as JSON so the campaign records who it was aimed at.
        var id = c.ExecuteScalar<long>(
            """
            INSERT INTO fit_campaigns(name, channel, subject, message, audience, discount_id, survey_id, recipients, created_by)
            VALUES (@name, @channel, @subject, @message, @audience, @DiscountId, @SurveyId, @n, @user) RETURNING id
            """,
            new { name, channel, subject = b.Subject?.Trim(), message = b.Message.Trim(), audience = JsonSerializer.Serialize(b.Audience), b.DiscountId, b.SurveyId, n = valid.Count, user }, tx);

        // SMS and email start Queued; WhatsApp starts Pending, because those are sent by hand and
        // ticked off with MarkDone.
        var status = channel switch { "SMS" => "Queued", "Email" => "Queued", _ => "Pending" };
        foreach (var m in valid)
            c.Execute("INSERT INTO fit_campaign_recipients(campaign_id, member_id, name, address, text, status) VALUES (@id, @mid, @Name, @addr, @text, @status)",
                new { id, mid = m.Id, m.Name, addr = Addr(m), text = texts[m.Id], status }, tx);
        // Campaign and recipient rows commit together, so a failure leaves neither behind.
        tx.Commit();

        // SMS goes to the gateway queue as well, so the retry/dead-letter handling is the one that already works.
        if (channel == "SMS")
            foreach (var m in valid) FitSms.Queue(m.Id, m.Phone, Text(m), "Campaign", "camp", $"{id}:{m.Id}", user);

        AppLog.Info($"Campaign \"{name}\" ({channel}) to {valid.Count} member(s) by {user}");
        // Skipped counts the targeted members with no usable address.
        return new { id, queued = valid.Count, skipped = all.Count - valid.Count };
    }

    /// <summary>
    /// Newest first, with the offer code, how often it was used and the survey title joined in when
    /// present.
    /// </summary>
    public static List<FitCampaign> Campaigns()
    {
        using var c = Db.Open();
        var rows = c.Query<FitCampaign>("""
            SELECT k.*, d.code AS discount_code, COALESCE(d.used, 0) AS code_used, s.title AS survey_title
            FROM fit_campaigns k LEFT JOIN fit_discounts d ON d.id = k.discount_id LEFT JOIN fit_surveys s ON s.id = k.survey_id ORDER BY k.id DESC
            """).ToList();
        // Progress is filled in per campaign after the query, from whichever table holds the truth
        // for its channel.
        foreach (var k in rows)
        {
            var tally = Counts(c, k);
            k.Sent = tally.sent; k.Failed = tally.failed; k.Waiting = tally.waiting;
        }
        return rows;
    }

    /// <summary>
    /// Returns sent, failed and still waiting counts for one campaign.
    /// </summary>
    private static (int sent, int failed, int waiting) Counts(System.Data.IDbConnection c, FitCampaign k)
    {
        if (k.Channel == "SMS")
        {
            // The prefix match is anchored: campaign 5 matches "5:12" but not "15:12".
            var rows = c.Query<(string Status, long N)>("SELECT status, COUNT(*) FROM fit_sms WHERE ref_kind='camp' AND ref_id LIKE @p GROUP BY status", new { p = $"{k.Id}:%" }).ToList();
            int Is(params string[] s) => (int)rows.Where(r => s.Contains(r.Status)).Sum(r => r.N);
            // Test-mode DryRun counts as sent, and numbers the gateway rejected as Invalid count
            // as failed.
            return (Is("Sent", "DryRun"), Is("Failed", "Invalid"), Is("Queued"));
        }
        var rr = c.Query<(string Status, long N)>("SELECT status, COUNT(*) FROM fit_campaign_recipients WHERE campaign_id=@Id GROUP BY status", k).ToList();
        int I(params string[] s) => (int)rr.Where(r => s.Contains(r.Status)).Sum(r => r.N);   // WhatsApp recipients ticked off count as sent
        // Pending WhatsApp rows count as waiting together with queued email.
        return (I("Sent", "Done"), I("Failed"), I("Queued", "Pending"));
    }

    public static List<FitRecipient> Recipients(long campaignId)
    {
        using var c = Db.Open();
        // Sorted by name ignoring case.
        var list = c.Query<FitRecipient>("SELECT * FROM fit_campaign_recipients WHERE campaign_id=@campaignId ORDER BY name COLLATE NOCASE", new { campaignId }).ToList();
        // For SMS the truth is the gateway queue, not the recipients row that was never touched after it was created.
        if (c.ExecuteScalar<string>("SELECT channel FROM fit_campaigns WHERE id=@campaignId", new { campaignId }) == "SMS")
        {
            // Gateway rows are keyed by ref_id so each recipient can be matched by
            // "{campaignId}:{memberId}".
            var sms = c.Query<(string RefId, string Status, string? Response, string? SentAt)>(
                "SELECT ref_id, status, response, sent_at FROM fit_sms WHERE ref_kind='camp' AND ref_id LIKE @p", new { p = $"{campaignId}:%" })
                .ToDictionary(x => x.RefId);
            foreach (var r in list)
                if (sms.TryGetValue($"{campaignId}:{r.MemberId}", out var s))
                {
                    // DryRun is reported as Sent; other gateway statuses pass through unchanged.
                    r.Status = s.Status is "Sent" or "DryRun" ? "Sent" : s.Status;
                    r.Response = s.Response; r.SentAt = s.SentAt;
                }
        }
        return list;
    }

    /// <summary>A WhatsApp recipient done out of the PC, or put back.</summary>
    public static void MarkDone(long recipientId, bool done)
    {
        using var c = Db.Open();
        // The status filter only touches Pending or Done rows, which only WhatsApp campaigns
        // create; sent_at is stamped with local time when ticked and cleared when put back.
        var n = c.Execute("UPDATE fit_campaign_recipients SET status=@st, sent_at = CASE WHEN @done THEN datetime('now','localtime') ELSE NULL END WHERE id=@recipientId AND status IN ('Pending','Done')",
            new { recipientId, st = done ? "Done" : "Pending", done });
        // Zero rows means the id is missing or belongs to an SMS or email campaign.
        if (n == 0) throw new FitValidationException("Only WhatsApp recipients can be ticked off.", 400);
    }

    /// <summary>Put the failed ones back on the queue — after the gateway has been switched on, or a bad number fixed.</summary>
    public static int RetryFailed(long campaignId)
    {
        using var c = Db.Open();
        // Both tables are reset because email failures live on recipient rows and SMS failures in
        // the gateway queue; the return value is the total from both, with attempts set back to 0
        // so each retry gets a full three tries.
        return c.Execute("UPDATE fit_campaign_recipients SET status='Queued', attempts=0 WHERE campaign_id=@campaignId AND status='Failed'", new { campaignId })
             + c.Execute("UPDATE fit_sms SET status='Queued', attempts=0 WHERE ref_kind='camp' AND ref_id LIKE @p AND status='Failed'", new { p = $"{campaignId}:%" });
    }

    // ============================================================
    //  EMAIL
    // ============================================================
    private static SmtpClient Smtp(FitMarketingConfig cfg) => new(cfg.SmtpHost.Trim(), cfg.SmtpPort)
    {
        EnableSsl = cfg.SmtpSsl,
        DeliveryMethod = SmtpDeliveryMethod.Network,
        Timeout = 20000,   // a hung server must not wedge the marketing screen
        Credentials = string.IsNullOrWhiteSpace(cfg.SmtpUser) ? null : new NetworkCredential(cfg.SmtpUser.Trim(), cfg.SmtpPassword ?? ""),
    };

    /// <summary>
    /// The sender's display name falls back to the company name; the body is plain text in UTF-8,
    /// and an invalid To address throws when the message is built.
    /// </summary>
    private static MailMessage Mail(FitMarketingConfig cfg, string to, string subject, string body) => new(
        new MailAddress(cfg.FromEmail.Trim(), string.IsNullOrWhiteSpace(cfg.FromName) ? AppSettings.Current.CompanyName : cfg.FromName.Trim()),
        new MailAddress(to))
    {
        Subject = subject,
        Body = body,
        IsBodyHtml = false,
        BodyEncoding = Encoding.UTF8,
        SubjectEncoding = Encoding.UTF8,
    };

    /// <summary>Called by the settings screen, with the saved settings — so the SMTP server can be checked before campaigns go out.</summary>
    public static async Task<string> TestEmailAsync(string to)
    {
        // Uses the saved settings, not what is on screen, hence the "save first" message.
        var cfg = Config();
        if (!EmailReady(cfg)) throw new FitValidationException("Fill in the SMTP server and From email, and save first.", 400);
        if (!IsEmail(to)) throw new FitValidationException("Enter a valid email address.", 400);
        // Any send failure, from DNS to authentication, is turned into a 400 carrying the SMTP
        // error text for the screen.
        try
        {
            using var smtp = Smtp(cfg);
            using var m = Mail(cfg, to.Trim(), "Test email from " + AppSettings.Current.CompanyName,
                "This is a test email from dalleVan — Fitness Management. Email is set up correctly.");
            await smtp.SendMailAsync(m);
            return "Sent";
        }
        catch (Exception e) { throw new FitValidationException("Couldn't send: " + e.Message, 400); }
    }

    /// <summary>Send up to 100 queued emails. One pass is one SMTP connection, three tries per email, then it stays Failed for "Try again".</summary>
    public static async Task<(int sent, int failed)> ProcessEmailAsync()
    {
        var cfg = Config();
        if (!EmailReady(cfg)) return (0, 0);
        List<(long Id, string Address, string Text, string? Subject)> batch;
        // The connection is closed before sending starts, so the database isn't held open during
        // slow SMTP calls.
        using (var c = Db.Open())
        {
            // Only queued rows of email campaigns, oldest id first, 100 at most per pass.
            batch = c.Query<(long, string, string, string?)>(
                """
                SELECT r.id, r.address, r.text, k.subject FROM fit_campaign_recipients r JOIN fit_campaigns k ON k.id = r.campaign_id
                WHERE k.channel='Email' AND r.status='Queued' ORDER BY r.id LIMIT 100
                """).ToList();
        }
        if (batch.Count == 0) return (0, 0);

        var sent = 0; var failed = 0;
        // One client is reused for the whole batch.
        using var smtp = Smtp(cfg);
        foreach (var (id, address, text, subject) in batch)
        {
            string? error = null;
            try
            {
                using var m = Mail(cfg, address, subject ?? AppSettings.Current.CompanyName, text);
                await smtp.SendMailAsync(m);
            }
            catch (Exception e) { error = e.Message.Length > 300 ? e.Message[..300] : e.Message; }

            // Each result is written straight away on its own connection, so a crash mid-batch
            // keeps the outcomes already recorded.
            using var c = Db.Open();
            if (error is null)
            {
                c.Execute("UPDATE fit_campaign_recipients SET status='Sent', attempts=attempts+1, response='OK', sent_at=datetime('now','localtime') WHERE id=@Id", new { Id = id });
                sent++;
            }
            else
            {
                // SQLite evaluates the CASE with the old attempts value: a row at 2 attempts that
                // fails becomes 3 and turns Failed, otherwise it stays Queued for the next pass.
                c.Execute("UPDATE fit_campaign_recipients SET attempts=attempts+1, response=@error, status=CASE WHEN attempts+1 >= 3 THEN 'Failed' ELSE 'Queued' END WHERE id=@Id", new { Id = id, error });
                failed++;
            }
        }
        AppLog.Info($"Campaign email: {sent} sent, {failed} failed");
        return (sent, failed);
    }

    // ============================================================
    //  SURVEYS
    // ============================================================
    public static List<FitSurvey> Surveys()
    {
        using var c = Db.Open();
        // Active surveys come first, then newest; each row carries its response count.
        return c.Query<FitSurvey>("SELECT s.*, (SELECT COUNT(*) FROM fit_survey_responses r WHERE r.survey_id = s.id) AS responses FROM fit_surveys s ORDER BY s.active DESC, s.id DESC").ToList();
    }

    /// <summary>
    /// Loads the full list and picks one, so the result includes the response count.
    /// </summary>
    public static FitSurvey Survey(long id) => Surveys().FirstOrDefault(s => s.Id == id) ?? throw new FitValidationException("Survey not found.", 404);

    public static FitSurvey SaveSurvey(long id, FitSurveyBody b, string user)
    {
        // Titles over 120 characters are cut, not rejected.
        if (string.IsNullOrWhiteSpace(b.Title)) throw new FitValidationException("Give the survey a title.", 400);
        var title = b.Title.Trim(); title = title.Length > 120 ? title[..120] : title;
        // Blank questions are dropped first, so "Question n" and the default id count only the
        // questions that remain.
        var qs = (b.Questions ?? new()).Where(q => !string.IsNullOrWhiteSpace(q.Text)).Select((q, i) =>
        {
            var type = QuestionTypes.FirstOrDefault(x => x.Equals(q.Type, StringComparison.OrdinalIgnoreCase)) ?? throw new FitValidationException($"Question {i + 1}: unknown type.", 400);
            // Choice options are trimmed, blanks removed and exact duplicates dropped: ["Yes",
            // "Yes ", ""] leaves just "Yes" and fails the two-choice rule.
            var opts = type == "Choice" ? (q.Options ?? new()).Select(o => o.Trim()).Where(o => o.Length > 0).Distinct().ToList() : null;
            if (type == "Choice" && opts!.Count < 2) throw new FitValidationException($"Question {i + 1}: give at least two choices.", 400);
            // Questions without an id get "q{n}"; given ids are trimmed and kept, which is what
            // lets answers survive a rewording.
            return new FitQuestion(string.IsNullOrWhiteSpace(q.Id) ? $"q{i + 1}" : q.Id.Trim(), q.Text.Trim(), type, opts, q.Required);
        }).ToList();
        if (qs.Count == 0) throw new FitValidationException("Add at least one question.", 400);
        // Ids must be unique because answers are stored by question id.
        if (qs.Select(q => q.Id).Distinct().Count() != qs.Count) throw new FitValidationException("Question ids must be different.", 400);
        // The same serializer options are used when reading questions back, so the stored shape
        // round-trips.
        var json = JsonSerializer.Serialize(qs, FitSurvey.Json);

        using var c = Db.Open();
        // An id of 0 creates a new survey; only a null or true Active saves it active.
        if (id == 0)
            id = c.ExecuteScalar<long>(
                "INSERT INTO fit_surveys(title, intro, token, questions, active, created_by) VALUES (@title, @intro, @token, @json, @active, @user) RETURNING id",
                new { title, intro = b.Intro?.Trim(), token = Convert.ToHexString(RandomNumberGenerator.GetBytes(6)).ToLowerInvariant(), json, active = b.Active == false ? 0 : 1, user });
        else
        {
            // The wording can change once people have answered; what's KEPT has to stay put — a score query picks a question by id, so renaming one would silently empty that chart.
            if (c.ExecuteScalar<int>("SELECT COUNT(*) FROM fit_survey_responses WHERE survey_id=@id", new { id }) > 0)
            {
                var existing = c.ExecuteScalar<string>("SELECT questions FROM fit_surveys WHERE id=@id", new { id });
                // Every old question must still exist with the same id and type: renaming "q2" to
                // "q9", or turning a Rating into Text, is refused once answers exist.
                if (existing is not null && JsonSerializer.Deserialize<List<FitQuestion>>(existing, FitSurvey.Json)!.Any(o => !qs.Any(n => n.Id == o.Id && n.Type == o.Type)))
                    throw new FitValidationException("This survey has answers — you can add questions or reword them, but not remove them or change their type.", 400);
            }
            // No updated row means the id doesn't exist.
            if (c.Execute("UPDATE fit_surveys SET title=@title, intro=@intro, questions=@json, active=@active WHERE id=@id", new { id, title, intro = b.Intro?.Trim(), json, active = b.Active == false ? 0 : 1 }) == 0)
                throw new FitValidationException("Survey not found.", 404);
        }
        // Re-read so the caller gets the stored values and the response count.
        return Survey(id);
    }

    public static void DeleteSurvey(long id)
    {
        using var c = Db.Open();
        // Surveys with answers can't be deleted, so responses are never orphaned.
        if (c.ExecuteScalar<int>("SELECT COUNT(*) FROM fit_survey_responses WHERE survey_id=@id", new { id }) > 0)
            throw new FitValidationException("This survey has answers — close it instead.", 400);
        c.Execute("DELETE FROM fit_surveys WHERE id=@id", new { id });
    }

    /// <summary>The page a member sees at /feedback/{token}?m=… — the open survey, and their name if the code checks out.</summary>
    public static object? PublicSurvey(string token, string? code)
    {
        using var c = Db.Open();
        // Unknown and closed surveys both return null, so the caller can't tell them apart.
        var s = c.QueryFirstOrDefault<FitSurvey>("SELECT * FROM fit_surveys WHERE token=@token AND active=1", new { token });
        if (s is null) return null;
        // A tampered code throws here, before anything is shown.
        var memberId = MemberFromCode(token, code);
        var member = memberId is { } m ? c.ExecuteScalar<string>("SELECT name FROM fit_members WHERE id=@m", new { m }) : null;
        // A link that's already answered says so on the way in — nobody fills in three paragraphs only to be turned away at Send.
        var answered = memberId is { } mem && c.ExecuteScalar<int>("SELECT COUNT(*) FROM fit_survey_responses WHERE survey_id=@Id AND member_id=@m2", new { s.Id, m2 = mem }) > 0;
        // The member name is null for anonymous links.
        return new { title = s.Title, intro = s.Intro, questions = s.QuestionList, gym = AppSettings.Current.CompanyName, member, answered };
    }

    public static long Answer(string token, string? code, long? deskMemberId, Dictionary<string, JsonElement>? answers, string source, string? user = null)
    {
        using var c = Db.Open();
        // Looked up without the active filter, so a closed survey gets a "closed" message instead
        // of "not found".
        var s = c.QueryFirstOrDefault<FitSurvey>("SELECT * FROM fit_surveys WHERE token=@token", new { token }) ?? throw new FitValidationException("Survey not found.", 404);
        if (!s.Active) throw new FitValidationException("This survey is closed.", 400);

        // Desk entries take the member id chosen by staff; web answers must prove identity with
        // the signed code.
        var member = source == "Desk" ? deskMemberId : MemberFromCode(token, code);
        // The one-answer rule applies only to identified members; anonymous answers are never
        // checked for repeats.
        if (member is { } m && c.ExecuteScalar<int>("SELECT COUNT(*) FROM fit_survey_responses WHERE survey_id=@Id AND member_id=@mid", new { s.Id, mid = m }) > 0)
            throw new FitValidationException("This member has already answered — thank you!", 400);

        var clean = new Dictionary<string, object?>();
        foreach (var q in s.QuestionList)
        {
            // A missing key, a JSON null or a blank string all count as unanswered; only required
            // questions turn that into an error.
            if (answers is null || !answers.TryGetValue(q.Id, out var v) || v.ValueKind is JsonValueKind.Null or JsonValueKind.Undefined || (v.ValueKind == JsonValueKind.String && string.IsNullOrWhiteSpace(v.GetString())))
            {
                if (q.Required) throw new FitValidationException("Please answer: " + q.Text, 400);
                continue;
            }
            // Ratings must be 1 – 5, NPS 0 – 10, a choice must equal one of the options exactly,
            // and text is trimmed and cut to 1000 characters.
            clean[q.Id] = q.Type switch
            {
                "Rating" => Num(v) is { } r && r is >= 1 and <= 5 ? r : throw new FitValidationException(q.Text + ": choose 1 – 5 stars.", 400),
                "NPS" => Num(v) is { } n && n is >= 0 and <= 10 ? n : throw new FitValidationException(q.Text + ": choose 0 – 10.", 400),
                "Choice" => v.ValueKind == JsonValueKind.String && q.Options.Contains(v.GetString()!) ? v.GetString()! : throw new FitValidationException(q.Text + ": choose one of the options.", 400),
                _ => v.ToString().Trim() is { Length: > 1000 } t ? t[..1000] : v.ToString().Trim(),
            };
        }
        // Refuses a response where every optional question was left blank.
        if (clean.Count == 0) throw new FitValidationException("Answer at least one question.", 400);

        // member_id is null for anonymous web answers; the cleaned answers are stored as JSON
        // keyed by question id.
        return c.ExecuteScalar<long>(
            "INSERT INTO fit_survey_responses(survey_id, member_id, answers, source, by_user) VALUES (@Id, @memberId, @json, @source, @user) RETURNING id",
            new { s.Id, memberId = member, json = JsonSerializer.Serialize(clean), source, user });
    }

    /// <summary>
    /// Accepts a JSON integer or a numeric string; 4.5 or "four" gives null, which Answer reports
    /// as out of range.
    /// </summary>
    private static int? Num(JsonElement v)
    {
        if (v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var n)) return n;
        if (v.ValueKind == JsonValueKind.String && int.TryParse(v.GetString(), out n)) return n;
        return null;
    }

    /// <summary>Questions with light tally + everyone's comments where one exists.</summary>
    public static object Results(long surveyId)
    {
        // Survey() throws 404 for an unknown id before any responses are read.
        var s = Survey(surveyId);
        using var c = Db.Open();
        // The left join keeps anonymous responses, with null name and member number.
        var rows = c.Query<(long Id, long? MemberId, string? Name, string? No, string Source, string At, string Json)>(
            "SELECT r.id, r.member_id, m.name, m.member_no, r.source, r.created_at, r.answers FROM fit_survey_responses r LEFT JOIN fit_members m ON m.id = r.member_id " +
            "WHERE r.survey_id=@surveyId ORDER BY r.id DESC", new { surveyId })
            .Select(r => new ResponseRow(r.Id, r.MemberId, r.Name, r.No, r.Source, r.At,
                JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(r.Json) ?? new())).ToList();

        var summary = s.QuestionList.Select(q =>
        {
            // Responses that skipped the question are left out of its tally and its answered
            // count.
            var vals = rows.Where(r => r.Answers.ContainsKey(q.Id)).Select(r => r.Answers[q.Id]).ToList();
            object tally = q.Type switch
            {
                "Rating" or "NPS" => NumSummary(q.Type, vals.Select(v => v.ValueKind == JsonValueKind.Number ? v.GetInt32() : int.Parse(v.ToString())).ToList()),
                "Choice" => q.Options.Select(o => new { option = o, count = vals.Count(v => v.ToString() == o) }).ToList(),
                _ => rows.Where(r => r.Answers.ContainsKey(q.Id)).Select(r => new { text = r.Answers[q.Id].ToString(), r.MemberName, r.CreatedAt }).ToList(),
            };
            return new { q.Id, q.Text, q.Type, answered = vals.Count, tally };
        }).ToList();

        return new { survey = s, responses = rows.Count, summary, rows };
    }

    private static object NumSummary(string type, List<int> v)
    {
        if (type == "Rating")
            return new { average = v.Count == 0 ? (double?)null : Math.Round(v.Average(), 2), stars = Enumerable.Range(1, 5).Select(i => v.Count(x => x == i)).ToList() };
        // 9 – 10 are promoters and 0 – 6 detractors: 5 promoters and 2 detractors in 10 answers
        // give (5 − 2) × 100 / 10 = 30, with 3 passives.
        var promoters = v.Count(x => x >= 9); var detractors = v.Count(x => x <= 6);
        return new { score = v.Count == 0 ? (int?)null : (int)Math.Round((promoters - detractors) * 100.0 / v.Count), promoters, passives = v.Count - promoters - detractors, detractors, spread = Enumerable.Range(0, 11).Select(i => v.Count(x => x == i)).ToList() };
    }

    /// <summary>
    /// One stored response, with the member's name and number when known, and its answers parsed
    /// back from JSON.
    /// </summary>
    public sealed record ResponseRow(long Id, long? MemberId, string? MemberName, string? MemberNo, string Source, string CreatedAt, Dictionary<string, JsonElement> Answers);
}
