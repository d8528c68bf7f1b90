/*
 * Computes personal-training commission, records PT sessions and trainer assignments, and builds a
 * trainer performance table and a trainer's own member list. Default commission rates are read
 * from settings by Rules, and per-trainer columns in fit_trainers override them when they are not
 * null. Commission joins valid payment allocations to memberships that have a trainer, adds Done
 * PT sessions at a flat rate, and subtracts payouts whose period falls inside the queried range.
 * Pay calls Commission to cap the amount, then writes the payout and its expense line in one
 * transaction; DeletePayout removes both the same way. Performance reuses Commission for its
 * revenue and commission figures.
 */
using System.Globalization;
using Dapper;
using DalleVan.Core;
using DalleVan.Data;

namespace DalleVan.Services;

/// <summary>
/// Personal training: session logging per member, and trainer commission (% of receipts) —
/// from package sales + PT-package sales on the package's share of the bill after discount,
/// from PT sessions flat per session — less recorded payouts.
/// </summary>
public static class FitTrainers
{
    /// <summary>
    /// Accepted session statuses. Log matches input case-insensitively and stores this spelling,
    /// and only "Done" sessions count toward commission and performance.
    /// </summary>
    public static readonly string[] PtStatuses = { "Done", "No-show", "Cancelled" };
    /// <summary>
    /// Uses the local machine clock, so the default session date, the future-date check and the
    /// "today" membership windows all follow it.
    /// </summary>
    private static DateOnly Today => DateOnly.FromDateTime(DateTime.Today);
    /// <summary>
    /// Dates are stored and compared in SQL as text in this form, and its string order matches date
    /// order, so BETWEEN and &gt;= comparisons work.
    /// </summary>
    private static string D(DateOnly d) => d.ToString("yyyy-MM-dd");
    /// <summary>
    /// A missing setting defaults to "0", and any value that fails invariant-culture parsing also
    /// yields 0, so a bad setting means a zero rate rather than an error.
    /// </summary>
    private static double Num(string key) =>
        double.TryParse(Repo.Setting(key, "0"), NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : 0;

    /// <summary>
    /// Returns the first and last day of the current month. In BS display mode it uses the Nepali
    /// month when the conversion succeeds, and otherwise falls back to the Gregorian month.
    /// </summary>
    public static (DateOnly, DateOnly) CurrentMonth()
    {
        var d = Today;
        if (Fmt.Display == DateDisplay.BS)
        {
            // Nepali-calendar month.
            if (NepaliDate.FromAd(d) is { } n)
                return NepaliDate.MonthRange(n.Year, n.Month);
        }
        // DaysInMonth gives the true last day, so February ends on the 28th or 29th depending on
        // the year.
        return (new DateOnly(d.Year, d.Month, 1), new DateOnly(d.Year, d.Month, DateTime.DaysInMonth(d.Year, d.Month)));
    }

    /// <summary>
    /// These are the global defaults. Commission replaces each field with the trainer's own column
    /// whenever that column is not null.
    /// </summary>
    public static FitCommissionRules Rules() => new(
        Num("fit_comm_new_pct"), Num("fit_comm_renewal_pct"), Num("fit_comm_pt_pct"), Num("fit_pt_session_rate"));

    public static FitCommissionRules SaveRules(FitCommissionRules r)
    {
        // The bounds are inclusive, so 0 and 100 are both accepted.
        if (new[] { r.NewPct, r.RenewalPct, r.PtPct }.Any(p => p is < 0 or > 100))
            throw new FitValidationException("Commission percentages must be between 0 and 100.", 400);
        if (r.SessionRate < 0) throw new FitValidationException("The PT session rate can't be negative.", 400);
        // The values are written in invariant culture so that Num parses them back the same way
        // whatever the server locale.
        Repo.SetSetting("fit_comm_new_pct", r.NewPct.ToString(CultureInfo.InvariantCulture));
        Repo.SetSetting("fit_comm_renewal_pct", r.RenewalPct.ToString(CultureInfo.InvariantCulture));
        Repo.SetSetting("fit_comm_pt_pct", r.PtPct.ToString(CultureInfo.InvariantCulture));
        Repo.SetSetting("fit_pt_session_rate", r.SessionRate.ToString(CultureInfo.InvariantCulture));
        // Re-reads the settings, so the caller gets the values exactly as Num will parse them
        // later.
        return Rules();
    }

    /// <summary>
    /// The four nullable rate fields mean "use the global rule" when null.
    /// </summary>
    private sealed class TrainerRow
    {
        public long Id { get; set; }
        public string Name { get; set; } = "";
        public bool Active { get; set; }
        public string? Username { get; set; }
        public double? CommissionNewPct { get; set; }
        public double? CommissionRenewalPct { get; set; }
        public double? CommissionPtPct { get; set; }
        public double? PtSessionRate { get; set; }
    }

    /// <summary>
    /// Returns inactive trainers as well, sorted case-insensitively by name. Commission and
    /// Performance decide which of them to show.
    /// </summary>
    private static List<TrainerRow> Trainers()
    {
        using var conn = Db.Open();
        return conn.Query<TrainerRow>(
            "SELECT id, name, active, username, commission_new_pct, commission_renewal_pct, commission_pt_pct, pt_session_rate FROM fit_trainers ORDER BY name COLLATE NOCASE").ToList();
    }

    // ---- Per-trainer login ----------------------------------------------------

    /// <summary>The fit_trainers row linked to an account's username, or null.</summary>
    public static (long Id, string Name)? TrainerOf(string username)
    {
        using var conn = Db.Open();
        var rows = conn.Query<(long Id, string Name)>(
            "SELECT id, name FROM fit_trainers WHERE username = @username COLLATE NOCASE", new { username }).ToList();
        // The username match is case-insensitive. If several trainers share a username, the first
        // row the query returns is used.
        return rows.Count > 0 ? rows[0] : null;
    }

    /// <summary>Assign a member's open package to a trainer (null clears).</summary>
    public static void SetTrainer(long membershipId, long? trainerId)
    {
        using var conn = Db.Open();
        // The active check runs only when a trainer is given. Passing null clears the assignment
        // without any check.
        if (trainerId is { } t && conn.ExecuteScalar<int>("SELECT COUNT(*) FROM fit_trainers WHERE id=@t AND active=1", new { t }) == 0)
            throw new FitValidationException("That trainer is inactive or no longer exists.", 400);
        // Zero affected rows covers both a missing id and a cancelled package, so both report 404.
        if (conn.Execute("UPDATE fit_memberships SET trainer_id=@trainerId WHERE id=@membershipId AND status <> 'Cancelled'",
                new { trainerId, membershipId }) == 0)
            throw new FitValidationException("Package not found (or cancelled).", 404);
    }

    // ---- PT sessions ----------------------------------------------------------

    /// <summary>PT sessions in a range (newest first), optionally narrowed to a trainer and/or member.</summary>
    public static List<FitPtSession> Sessions(string from, string to, long? trainerId = null, long? memberId = null)
    {
        using var conn = Db.Open();
        // Both date bounds are inclusive. A null trainer or member filter disables that condition
        // through the IS NULL OR test. The inner joins drop any session whose member or trainer
        // row no longer exists.
        return conn.Query<FitPtSession>(@"SELECT s.*, m.name AS member_name, m.member_no, t.name AS trainer_name
FROM fit_pt_sessions s JOIN fit_members m ON m.id = s.member_id JOIN fit_trainers t ON t.id = s.trainer_id
WHERE s.date BETWEEN @from AND @to AND (@trainerId IS NULL OR s.trainer_id=@trainerId) AND (@memberId IS NULL OR s.member_id=@memberId)
ORDER BY s.date DESC, s.start_time DESC, s.id DESC", new { from, to, trainerId, memberId }).ToList();
    }

    /// <summary>
    /// Log a session, or (id != 0) update one. <paramref name="onlyTrainerId"/> set → trainer
    /// logging their own PT work: the session must be with a member assigned to them.
    /// </summary>
    public static FitPtSession Log(long id, FitPtBody b, string user, long? onlyTrainerId)
    {
        // A blank date means today. Anything else must be exactly yyyy-MM-dd, or the call throws.
        var date = string.IsNullOrWhiteSpace(b.Date)
            ? Today : DateOnly.TryParseExact(b.Date, "yyyy-MM-dd", out var d) ? d : throw new FitValidationException("Date must be yyyy-mm-dd.", 400);
        // Today is allowed; only later dates are rejected.
        if (date > Today) throw new FitValidationException("A session can't be logged in the future.", 400);
        // Both limits are inclusive, so 10 and 300 minutes pass.
        if (b.Minutes is < 10 or > 300) throw new FitValidationException("Duration must be 10 – 300 minutes.", 400);
        // A missing status defaults to "Done", so a session counts toward commission unless it is
        // marked otherwise.
        string status = PtStatuses.FirstOrDefault(s => s.Equals(b.Status ?? "Done", StringComparison.OrdinalIgnoreCase))
                        ?? throw new FitValidationException("Status must be Done, No-show or Cancelled.", 400);
        // The time is checked against HH:mm, but the original string is stored, so "7:05" fails
        // while "07:05" is kept exactly as given.
        string? start = string.IsNullOrWhiteSpace(b.StartTime) ? null
            : TimeOnly.TryParseExact(b.StartTime, "HH:mm", out _) ? b.StartTime : throw new FitValidationException("Start time must be HH:mm.", 400);

        using var conn = Db.Open();
        // Passes the body itself as the parameter object, so @MemberId binds to its MemberId
        // property.
        if (conn.ExecuteScalar<int>("SELECT COUNT(*) FROM fit_members WHERE id=@MemberId", b) == 0)
            throw new FitValidationException("Member not found.", 404);
        // Applies to updates too, so an edit that keeps a since-deactivated trainer is rejected
        // until the trainer is changed.
        if (conn.ExecuteScalar<int>("SELECT COUNT(*) FROM fit_trainers WHERE id=@TrainerId AND active=1", b) == 0)
            throw new FitValidationException("Choose an active trainer.", 400);
        // A trainer login must pass three extra checks. The session must be theirs, the member
        // must have a non-cancelled package assigned to them (at any date), and on edit the stored
        // session must already be theirs. A missing session id reads as null, which is not equal
        // to own, so it gives 403 rather than 404.
        if (onlyTrainerId is { } own)
        {
            if (b.TrainerId != own) throw new FitValidationException("You can only log your own sessions.", 403);
            if (conn.ExecuteScalar<int>("SELECT COUNT(*) FROM fit_memberships WHERE member_id=@MemberId AND trainer_id=@own AND status<>'Cancelled'",
                    new { b.MemberId, own }) == 0)
                throw new FitValidationException("That member isn't assigned to you.", 403);
            if (id != 0 && conn.ExecuteScalar<long?>("SELECT trainer_id FROM fit_pt_sessions WHERE id=@id", new { id }) != own)
                throw new FitValidationException("That isn't your session.", 403);
        }
        // One parameter set serves both the insert and the update. Focus and notes are trimmed and
        // nulls stay null. The user value is used only by the insert, so by_user keeps the
        // original logger after an edit.
        var p = new { id, b.MemberId, b.TrainerId, d = D(date), start, b.Minutes, focus = b.Focus?.Trim(), notes = b.Notes?.Trim(), status, user };
        if (id == 0)
        {
            // RETURNING id gives the new row's id, which the final lookup below needs.
            id = conn.ExecuteScalar<long>(@"INSERT INTO fit_pt_sessions(member_id, trainer_id, date, start_time, minutes, focus, notes, status, by_user)
VALUES (@MemberId, @TrainerId, @d, @start, @Minutes, @focus, @notes, @status, @user) RETURNING id", p);
        }
        else if (conn.Execute(@"UPDATE fit_pt_sessions SET member_id=@MemberId, trainer_id=@TrainerId, date=@d, start_time=@start,
minutes=@Minutes, focus=@focus, notes=@notes, status=@status WHERE id=@id", p) == 0)
            throw new FitValidationException("Session not found.", 404);
        // Re-reads through Sessions to return the joined member and trainer names. The range
        // covers every session, and First throws if the row cannot be found.
        return Sessions("0000-01-01", "9999-12-31").First(s => s.Id == id);
    }

    /// <summary>Delete a session — trainer: own sessions only; manager: any.</summary>
    public static void DeleteSession(long id, long? onlyTrainerId)
    {
        using var conn = Db.Open();
        // Null means no session row matched the id.
        long? trainer = conn.ExecuteScalar<long?>("SELECT trainer_id FROM fit_pt_sessions WHERE id=@id", new { id });
        if (trainer is null) throw new FitValidationException("Session not found.", 404);
        // A manager passes null and may delete any session.
        if (onlyTrainerId is { } own && trainer != own) throw new FitValidationException("That isn't your session.", 403);
        conn.Execute("DELETE FROM fit_pt_sessions WHERE id=@id", new { id });
    }

    // ---- Commission -----------------------------------------------------------

    /// <summary>
    /// Per-trainer commission for a period: qualifying package receipts (Renewal → Renewal %;
    /// each New joining with a trainer → New %; PT package → PT %)
    /// and Done PT sessions — less recorded payouts that fit in the period.
    /// </summary>
    /// <param name="onlyTrainerId">Trainer logging in — lists only their own ledger.</param>
    public static List<TrainerCommission> Commission(string from, string to, long? onlyTrainerId = null)
    {
        var rules = Rules();
        using var conn = Db.Open();
        // Returns one row per allocation of a Valid payment dated in the period, restricted to
        // memberships that have a trainer and excluding Transfer kinds. Amount is the allocated
        // part of the receipt. is_pt is 1 when any type linked to the package has a name
        // containing "personal train" or the short name PT.
        var sales = conn.Query<SaleRow>(@"SELECT p.date, a.amount, p.receipt_no, ms.trainer_id, ms.kind, ms.package_name, ms.fee, ms.discount_amount, i.total AS bill_total,
       m.name AS member_name, m.member_no,
       CASE WHEN EXISTS (SELECT 1 FROM fit_package_types pt JOIN fit_types t ON t.id = pt.type_id
                         WHERE pt.package_id = ms.package_id AND (t.name LIKE '%personal train%' OR t.short_name = 'PT')) THEN 1 ELSE 0 END AS is_pt
FROM fit_allocations a JOIN fit_payments p ON p.id = a.payment_id JOIN fit_invoices i ON i.id = a.invoice_id
JOIN fit_memberships ms ON ms.id = i.membership_id JOIN fit_members m ON m.id = ms.member_id
WHERE p.status = 'Valid' AND p.date BETWEEN @from AND @to AND ms.trainer_id IS NOT NULL AND ms.kind <> 'Transfer'",
            new { from, to }).ToList();
        // Loads Done sessions for every trainer in the period. Each trainer's sessions are picked
        // out inside the loop.
        var sessions = conn.Query<FitPtSession>(@"SELECT s.*, m.name AS member_name, m.member_no FROM fit_pt_sessions s JOIN fit_members m ON m.id = s.member_id
WHERE s.status='Done' AND s.date BETWEEN @from AND @to", new { from, to }).ToList();
        // A payout is subtracted only when both its from and to dates lie inside the queried
        // range. For example, a payout for a whole month is not subtracted when only half of that
        // month is queried.
        var paid = conn.Query<(long trainerId, double amount)>(
            "SELECT trainer_id, SUM(amount) FROM fit_commission_payouts WHERE from_date >= @from AND to_date <= @to GROUP BY trainer_id",
            new { from, to }).ToDictionary(x => x.trainerId, x => x.amount);

        var rows = new List<TrainerCommission>();
        // When onlyTrainerId is null, every trainer is processed; otherwise only that trainer is.
        foreach (var t in Trainers().Where(t => onlyTrainerId is not { } own || t.Id == own))
        {
            double newPct = t.CommissionNewPct ?? rules.NewPct, renewPct = t.CommissionRenewalPct ?? rules.RenewalPct,
                   ptPct = t.CommissionPtPct ?? rules.PtPct, rate = t.PtSessionRate ?? rules.SessionRate;
            var items = new List<CommissionItem>();
            foreach (var s in sales.Where(s => s.TrainerId == t.Id))
            {
                // Share is the package's part of the bill after discount, clamped to 0–1. For
                // example, fee 10000, discount 1000 and bill total 10800 give a share of
                // 9000/10800 ≈ 0.8333. A 5400 allocation then has a base of 4500.00, which earns
                // 450.00 at 10%.
                double share = s.BillTotal > 0 ? Math.Clamp((s.Fee - s.DiscountAmount) / s.BillTotal, 0, 1) : 0;  // on the fee AFTER the discount
                double baseAmt = Math.Round(s.Amount * share, 2);
                (string cat, double pct) = s.IsPt == 1 ? ("PT sale", ptPct) : s.Kind == "New" ? ("New joining", newPct) : ("Renewal", renewPct);
                // The category is chosen in order: a PT package wins first, then kind "New", and
                // every other kind counts as Renewal. Commission is rounded per item, so the total
                // is a sum of rounded amounts.
                items.Add(new CommissionItem(s.Date, cat, s.MemberName, s.MemberNo, s.ReceiptNo, s.PackageName, baseAmt, pct, true, Math.Round(baseAmt * pct / 100, 2)));
            }
            // Each Done session earns the flat rate regardless of its minutes. Its base is 0, and
            // the receipt column carries the "minutes · focus" text instead.
            foreach (var s in sessions.Where(s => s.TrainerId == t.Id))
                items.Add(new CommissionItem(s.Date, "PT session", s.MemberName ?? "", s.MemberNo ?? "",
                    $"{s.Minutes} min" + (s.Focus != null ? " · " + s.Focus : ""), "", 0, rate, false, rate));

            double total = Math.Round(items.Sum(i => i.Commission), 2);
            // A trainer with no payout row gets 0.
            double paidAmt = Math.Round(paid.GetValueOrDefault(t.Id, 0), 2);
            // Trainers with no activity and no payout are skipped unless they're active.
            if (items.Count == 0 && paidAmt == 0 && !t.Active) continue;
            // The session slot holds a count rather than a base, because session items have a base
            // of 0.
            rows.Add(new TrainerCommission(t.Id, t.Name,
                Cat(items, "New joining", false), Cat(items, "New joining", true),
                Cat(items, "Renewal", false), Cat(items, "Renewal", true),
                Cat(items, "PT sale", false), Cat(items, "PT sale", true),
                items.Count(i => i.Category == "PT session"), Cat(items, "PT session", true),
                total, paidAmt, Math.Round(total - paidAmt, 2),
                items.OrderBy(i => i.Date).ToList()));
        }
        // Trainers are sorted by total earned, highest first.
        return rows.OrderByDescending(r => r.Total).ToList();
    }

    /// <summary>
    /// When comm is true it sums the commission of one category; otherwise it sums the base. The
    /// result is rounded to 2 places.
    /// </summary>
    private static double Cat(List<CommissionItem> items, string cat, bool comm)
        => Math.Round(items.Where(i => i.Category == cat).Sum(i => comm ? i.Commission : i.Base), 2);

    public static object Payouts(long? trainerId = null)
    {
        using var conn = Db.Open();
        // Returns untyped rows with camelCase aliases, newest payment date first. A null trainerId
        // lists every trainer.
        return conn.Query(@"SELECT p.id, p.trainer_id AS trainerId, t.name AS trainer, p.from_date AS fromDate, p.to_date AS toDate, p.amount, p.paid_on AS paidOn, p.mode, p.note, p.paid_by AS paidBy
FROM fit_commission_payouts p JOIN fit_trainers t ON t.id = p.trainer_id WHERE (@trainerId IS NULL OR p.trainer_id=@trainerId) ORDER BY p.paid_on DESC, p.id DESC", new { trainerId }).ToList();
    }

    /// <summary>
    /// Record a commission payout — capped at what's unpaid for the trainer+period, amount &gt; 0.
    /// Mode Cash → the till must be open that day (same transaction);
    /// Bank/other → no till check.
    /// </summary>
    public static void Pay(FitPayoutBody b, string user)
    {
        if (b.Amount <= 0) throw new FitValidationException("Amount must be more than 0.", 400);
        // Both period dates must parse, but their order is not checked.
        if (!DateOnly.TryParseExact(b.From, "yyyy-MM-dd", out _) || !DateOnly.TryParseExact(b.To, "yyyy-MM-dd", out _))
            throw new FitValidationException("Period dates must be yyyy-mm-dd.", 400);
        var date = string.IsNullOrWhiteSpace(b.PaidOn)
            ? Today : DateOnly.TryParseExact(b.PaidOn, "yyyy-MM-dd", out var pd) ? pd : throw new FitValidationException("Paid on must be a date.", 400);
        // The balance comes from Commission for this trainer alone. If the trainer is not in its
        // output, unpaid is 0 and any positive amount is rejected. This read happens on a separate
        // connection, before the transaction opens.
        double unpaid = Commission(b.From, b.To, b.TrainerId).FirstOrDefault()?.Balance ?? 0;
        // The 0.005 allowance absorbs rounding. With 450.00 unpaid, 450.004 passes but 450.01 is
        // refused.
        if (b.Amount > unpaid + 0.005) throw new FitValidationException($"Only Rs. {Fmt.Amount(unpaid, false)} is unpaid for this trainer and period.", 400);
        // A blank mode means Cash, which then requires the till check.
        string mode = string.IsNullOrWhiteSpace(b.Mode) ? "Cash" : b.Mode.Trim();
        using var conn = Db.Open();
        using var tx = conn.BeginTransaction();
        // The till check runs inside the same transaction as the inserts, so a closed till aborts
        // the whole payout.
        if (mode.Equals("Cash", StringComparison.OrdinalIgnoreCase))
            FitCollections.EnsureOpen(conn, tx, date, "paying commission in cash on that day");
        // Amounts are stored rounded to 2 places. The same rounded value goes to the expense line
        // below.
        long payoutId = conn.ExecuteScalar<long>(@"INSERT INTO fit_commission_payouts(trainer_id, from_date, to_date, amount, paid_on, mode, note, paid_by)
VALUES (@TrainerId, @From, @To, @amt, @p, @mode, @note, @user) RETURNING id",
            new { b.TrainerId, b.From, b.To, amt = Math.Round(b.Amount, 2), p = D(date), mode, note = b.Note?.Trim(), user }, tx);
        // Matching expense line.
        string tname = conn.ExecuteScalar<string>("SELECT name FROM fit_trainers WHERE id=@TrainerId", b, tx) ?? $"Trainer #{b.TrainerId}";
        // The expense is linked by payoutId, which lets DeletePayout remove it together with the
        // payout.
        FitExpenses.RecordCommission(conn, tx, payoutId, tname, Math.Round(b.Amount, 2), date, mode, user);
        // If any earlier step throws, the transaction is disposed without this commit, so neither
        // the payout nor the expense is kept.
        tx.Commit();
        AppLog.Info($"Commission payout Rs. {b.Amount} to trainer {b.TrainerId} for {b.From}..{b.To} by {user}");
    }

    public static void DeletePayout(long id)
    {
        using var conn = Db.Open();
        using var tx = conn.BeginTransaction();
        // Reads inside the transaction, so the checks and both deletes see the same state.
        var row = conn.Query<(string PaidOn, string Mode)>("SELECT paid_on, mode FROM fit_commission_payouts WHERE id=@id", new { id }, tx).ToList();
        if (row.Count == 0) throw new FitValidationException("Payout not found.", 404);
        var (paidOn, mode) = row[0];
        // A cash payout can only be deleted while the till for its paid_on day is open.
        if (mode.Equals("Cash", StringComparison.OrdinalIgnoreCase))
            FitCollections.EnsureOpen(conn, tx, DateOnly.Parse(paidOn), "deleting a cash payout of that day");
        // The expense line and the payout row are removed together; a failure in either rolls back
        // both.
        FitExpenses.DeleteCommission(conn, tx, id);
        conn.Execute("DELETE FROM fit_commission_payouts WHERE id=@id", new { id }, tx);
        tx.Commit();
    }

    // ---- Performance dashboard ------------------------------------------------

    /// <summary>
    /// Trainer performance for a period: roster size (active members assigned — assignment
    /// stays with inactive trainers too), new joinings, renewals, renewal-window lapses
    /// (end date in the period not left ended-early; reactivation inside the 30-day
    /// grace = saved), PT sessions done, member visits in the period, and commission earned.
    /// </summary>
    public static List<TrainerPerformance> Performance(string from, string to)
    {
        using var conn = Db.Open();
        // Loads every non-cancelled membership once. It serves both the per-trainer rosters and
        // the renewal lookups, which span all members.
        var ms = conn.Query<FitMembership>("SELECT * FROM fit_memberships WHERE status <> 'Cancelled'").ToList();
        var pt = conn.Query<(long Id, long N)>("SELECT trainer_id, COUNT(*) FROM fit_pt_sessions WHERE status='Done' AND date BETWEEN @from AND @to GROUP BY trainer_id",
            new { from, to }).ToDictionary(x => x.Id, x => (int)x.N);
        // Attended visits per member in the period (Allowed entries — what the facility was used for).
        var visits = conn.Query<(long Id, long N)>("SELECT member_id, COUNT(*) FROM fit_checkins WHERE result='Allowed' AND date BETWEEN @from AND @to GROUP BY member_id",
            new { from, to }).ToDictionary(x => x.Id, x => (int)x.N);
        // Covers all trainers. One missing from the result gets null here and shows zero revenue
        // and commission.
        var commission = Commission(from, to).ToDictionary(c => c.TrainerId);
        var today = Today;
        var f = DateOnly.Parse(from);
        var t2 = DateOnly.Parse(to);
        return Trainers().Select(t =>
        {
            var own = ms.Where(m => m.TrainerId == t.Id).ToList();
            // Active members are those whose package covers today, not the requested period. Each
            // member is counted once even with several packages.
            var activeMemberIds = own.Where(m => m.Start <= today && m.End >= today).Select(m => m.MemberId).Distinct().ToList();
            // A lapse window is a package that ended inside the period with no EndedReason
            // recorded.
            var lapseWin = own.Where(m => m.End >= f && m.End <= t2 && m.EndedReason == null).ToList();
            // A lapse is saved when any non-cancelled package of the same member starts after the
            // end date and within 30 days. For example, a package ending on day 10 is saved by a
            // start between day 11 and day 40, but not by one starting on day 10 itself.
            int lapsesSaved = lapseWin.Count(e => ms.Any(n => n.MemberId == e.MemberId && n.Start > e.End && n.Start <= e.End.AddDays(30)));
            var com = commission.GetValueOrDefault(t.Id);
            // The saved rate is a percentage with one decimal, and null when there were no lapses.
            // Visits are summed only over currently active members. Revenue is the sum of the
            // three sale bases, and commission is the full total including sessions.
            return new TrainerPerformance(t.Id, t.Name, t.Active, activeMemberIds.Count,
                own.Count(m => m.Kind == "New" && m.Start >= f && m.Start <= t2),
                own.Count(m => m.Kind == "Renewal" && m.Start >= f && m.Start <= t2),
                lapseWin.Count, lapsesSaved,
                lapseWin.Count > 0 ? Math.Round(100.0 * lapsesSaved / lapseWin.Count, 1) : null,
                pt.GetValueOrDefault(t.Id),
                activeMemberIds.Sum(id => visits.GetValueOrDefault(id)),
                com is null ? 0 : Math.Round(com.NewBase + com.RenewalBase + com.PtSaleBase, 2), com?.Total ?? 0);
        }).Where(p => p.Active || p.ActiveMembers > 0 || p.Commission > 0).OrderByDescending(p => p.Revenue).ToList();
    }

    // ---- Trainer's own view ---------------------------------------------------

    /// <summary>
    /// "My members" for a trainer-linked login: members on a current package assigned to this
    /// trainer — membership, health notes, today's visit status, last visit, sessions left.
    /// </summary>
    public static List<MyMember> MyMembers(long trainerId)
    {
        var today = Today;
        // The month start follows CurrentMonth, so it is Nepali-calendar aware in BS mode.
        var monthStart = CurrentMonth().Item1;
        using var conn = Db.Open();
        // Returns one row per non-cancelled package covering today for an active member assigned
        // to this trainer. A member with two such packages appears twice.
        return conn.Query<MyRow>(@"SELECT m.id AS member_id, m.member_no, m.name, m.phone, m.gender, m.medical_conditions AS conditions, m.health_notes, m.goals,
       ms.package_name, ms.end_date, ms.sessions, ms.sessions_used, ms.id AS membership_id
FROM fit_memberships ms JOIN fit_members m ON m.id = ms.member_id
WHERE ms.trainer_id=@trainerId AND ms.status <> 'Cancelled' AND ms.start_date <= @d AND ms.end_date >= @d AND m.active = 1
ORDER BY m.name COLLATE NOCASE", new { trainerId, d = D(today) })
            .Select(x =>
            {
                // Gives the latest allowed check-in of any date, or null if the member has never
                // checked in. This runs as one query per member on the open connection.
                string? last = conn.ExecuteScalar<string?>("SELECT MAX(time) FROM fit_checkins WHERE member_id=@MemberId AND result='Allowed'", new { x.MemberId });
                // Counts Done sessions with this trainer from the month start onward, with no
                // upper date bound.
                int ptMonth = conn.ExecuteScalar<int>("SELECT COUNT(*) FROM fit_pt_sessions WHERE member_id=@MemberId AND trainer_id=@trainerId AND status='Done' AND date >= @ms",
                    new { x.MemberId, trainerId, ms = D(monthStart) });
                // Joins the non-blank medical conditions and health notes. An empty result becomes
                // null below.
                string? health = string.Join(" · ", new[] { x.Conditions, x.HealthNotes }.Where(s => !string.IsNullOrWhiteSpace(s)));
                // Sessions left is Sessions minus SessionsUsed, and null when the package is
                // unlimited. InToday is true only when the latest visit's time text begins with
                // today's date string.
                return new MyMember(x.MemberId, x.MemberNo, x.Name, x.Phone, x.Gender,
                    health.Length > 0 ? health : null, x.Goals, x.PackageName, x.EndDate,
                    x.Sessions is { } n ? (int?)(n - x.SessionsUsed) : null, last,
                    last?.StartsWith(D(today)) ?? false, ptMonth, x.MembershipId);
            }).ToList();
    }

    /// <summary>
    /// IsPt is a long because the SQL CASE returns an integer 0 or 1.
    /// </summary>
    private sealed class SaleRow
    {
        public double Amount { get; set; }
        public string Date { get; set; } = "";
        public string ReceiptNo { get; set; } = "";
        public string Kind { get; set; } = "";
        public long TrainerId { get; set; }
        public string PackageName { get; set; } = "";
        public string MemberName { get; set; } = "";
        public string MemberNo { get; set; } = "";
        public double Fee { get; set; }
        public double DiscountAmount { get; set; }
        public double BillTotal { get; set; }
        public long IsPt { get; set; }
    }

    /// <summary>
    /// Holds one query row for MyMembers, before the health text, visit and session counts are
    /// derived.
    /// </summary>
    private sealed class MyRow
    {
        public long MemberId { get; set; }
        public string MemberNo { get; set; } = "";
        public string Name { get; set; } = "";
        public string? Phone { get; set; }
        public string? Gender { get; set; }
        public string? Conditions { get; set; }
        public string? HealthNotes { get; set; }
        public string? Goals { get; set; }
        public string PackageName { get; set; } = "";
        public string EndDate { get; set; } = "";
        public long? Sessions { get; set; }   // null = unlimited
        public long SessionsUsed { get; set; }
        public long MembershipId { get; set; }
    }

    /// <summary>One member on a trainer's own roster — <see cref="SessionsLeft"/> null = unlimited package.</summary>
    public sealed record MyMember(long MemberId, string MemberNo, string Name, string? Phone, string? Gender,
        string? Health, string? Goals, string PackageName, string EndDate, int? SessionsLeft, string? LastVisit,
        bool InToday, int PtThisMonth, long MembershipId);
}
