using Dapper;
using DalleVan.Core;
using DalleVan.Data;
using Microsoft.Data.Sqlite;

namespace DalleVan.Services;

/// <summary>
/// Life-cycle operations on a running package: change, freeze, transfer and cancel. Money is
/// pro-rated by days used: a membership covers whole days, and quotes state the split
/// ("paid for N days, M used"). Each action ends the old membership, opens the new one where
/// there is one (pointing back to the old one), and carries whatever a bill is still owed.
/// </summary>
public static class FitMembershipOps
{
    private static DateOnly Today => DateOnly.FromDateTime(DateTime.Today);

    /// <summary>
    /// This is the same yyyy-MM-dd text used in the date columns, so the SQL string comparisons on
    /// dates order correctly.
    /// </summary>
    private static string D(DateOnly d) => d.ToString("yyyy-MM-dd");

    /// <summary>Freeze spells on file for a package (or for every membership).</summary>
    public static List<FitFreeze> Freezes(long? membershipId = null)
    {
        using var conn = Db.Open();
        return conn.Query<FitFreeze>("SELECT * FROM fit_freezes" + (membershipId == null ? "" : " WHERE membership_id=@membershipId")
            + " ORDER BY from_date", new { membershipId }).ToList();
    }

    // ───────────────────────── point helpers ─────────────────────────

    private static FitMembership Load(System.Data.IDbConnection c, System.Data.IDbTransaction? tx, long id)
    {
        var m = c.QueryFirstOrDefault<FitMembership>("SELECT * FROM fit_memberships WHERE id=@id", new { id }, tx)
            ?? throw new FitValidationException("Package not found.", 404);
        // Every operation here refuses a cancelled package.
        if (m.Status == "Cancelled")
            throw new FitValidationException($"\"{m.PackageName}\" is cancelled.");
        return m;
    }

    private static DateOnly DateOr(string? s, string label, DateOnly fallback)
    {
        // A blank input takes the fallback, and anything other than an exact yyyy-MM-dd date is
        // rejected.
        if (string.IsNullOrWhiteSpace(s)) return fallback;
        if (!DateOnly.TryParseExact(s.Trim(), "yyyy-MM-dd", out var d))
            throw new FitValidationException($"{label} must be a date (yyyy-mm-dd).");
        return d;
    }

    /// <summary>How many days the inclusive ranges [a1, a2] and [b1, b2] share.</summary>
    private static int Overlap(DateOnly a1, DateOnly a2, DateOnly b1, DateOnly b2)
        => Math.Max(0, Math.Min(a2.DayNumber, b2.DayNumber) - Math.Max(a1.DayNumber, b1.DayNumber) + 1);

    /// <summary>The unused portion of a membership measured from <paramref name="from"/> (frozen days are left out).</summary>
    private static (int Unused, int Paid, double PaidAmount, double UnusedAmount) Unused(
        FitMembership m, List<FitFreeze> freezes, DateOnly from)
    {
        // Frozen days inside the package span do not count as paid time, because a freeze already
        // pushed End out by that many days. For example, 1 to 30 Jan with a 5-day freeze gives
        // paid = 30 - 5 = 25.
        var frozen = freezes.Sum(f => Overlap(f.From, f.To, m.Start, m.End));
        var paid = m.End.DayNumber - m.Start.DayNumber + 1 - frozen;              // days the member actually holds
        // A date before the start is treated as the start, so unused days never exceed paid days.
        var fromD = from < m.Start ? m.Start : from;
        var left = fromD > m.End
            ? 0
            : m.End.DayNumber - fromD.DayNumber + 1 - freezes.Sum(f => Overlap(f.From, f.To, fromD, m.End));

        // Only the package fee less its discount is pro-rated; the admission fee is never credited
        // back.
        var paidAmount = Math.Round(m.Fee - m.DiscountAmount, 2);                 // the package part of what was paid
        // Guards the division when every day in the span is frozen. For example, left 10 of paid
        // 25 gives a fraction of 0.4, so a fee of 2500 yields a credit of 1000.
        var fraction = paid <= 0 ? 0 : (double)left / paid;
        // a session package's value is also consumed per attendance
        if (m.Sessions is int s && s > 0) fraction = Math.Min(fraction, (double)(s - m.SessionsUsed) / s);
        // Both results are floored at 0, so a discount larger than the fee or overused sessions
        // never yields a negative credit.
        return (Math.Max(0, left), paid, paidAmount, Math.Max(0, Math.Round(paidAmount * fraction, 2)));
    }

    private static void NoFreezeFrom(List<FitFreeze> freezes, DateOnly date, string what)
    {
        if (freezes.Any(f => f.To >= date))
            throw new FitValidationException($"The package has a freeze on or after {Fmt.Date(date)} — end or remove it before {what}.");
    }

    /// Ends a membership effective <paramref name="date"/> — or removes one that never started.
    private static void EndOn(System.Data.IDbConnection c, System.Data.IDbTransaction tx, FitMembership m, DateOnly date, string reason)
    {
        // A package that never started is cancelled outright rather than given an end before its
        // start. Otherwise it ends the day before the date, so a follow-on package can start on
        // that date without overlapping it.
        if (date <= m.Start)
            c.Execute("UPDATE fit_memberships SET status='Cancelled', ended_reason=@reason WHERE id=@Id", new { reason, m.Id }, tx);
        else
            c.Execute("UPDATE fit_memberships SET end_date=@end, ended_reason=@reason WHERE id=@Id",
                new { end = D(date.AddDays(-1)), reason, m.Id }, tx);
    }

    private static long Insert(System.Data.IDbConnection c, System.Data.IDbTransaction tx, FitMembership n) =>
        c.ExecuteScalar<long>(
            """
            INSERT INTO fit_memberships(member_id,package_id,package_name,kind,start_date,end_date,sessions,sessions_used,trainer_id,batch_id,fee,admission_fee,
                            discount_id,discount_name,discount_amount,net_amount,notes,created_by,previous_id)
            VALUES (@MemberId,@PackageId,@PackageName,@Kind,@StartDate,@EndDate,@Sessions,@SessionsUsed,@TrainerId,@BatchId,@Fee,@AdmissionFee,
                    NULL,NULL,0,@NetAmount,@Notes,@CreatedBy,@PreviousId) RETURNING id
            """, n, tx);

    private static void NoOverlap(System.Data.IDbConnection c, System.Data.IDbTransaction tx, long memberId, long exceptId,
        DateOnly s, DateOnly e, string who)
    {
        var clash = c.Query<FitMembership>(
            "SELECT * FROM fit_memberships WHERE member_id=@memberId AND id<>@exceptId AND status<>'Cancelled'",
            new { memberId, exceptId }, tx)
            .FirstOrDefault(x => x.Start <= e && x.End >= s);
        if (clash != null)
            throw new FitValidationException($"{who} already has \"{clash.PackageName}\" from {Fmt.Date(clash.Start)} to {Fmt.Date(clash.End)}, which overlaps.");
    }

    // ───────────────────────── change package ─────────────────────────

    public static FitChangeQuote QuoteChange(long id, FitChangeRequest r)
    {
        using var conn = Db.Open();
        return QuoteChange(conn, null, id, r).Quote;
    }

    private static (FitChangeQuote Quote, FitMembership Old, FitPackageRow New, DateOnly Date, DateOnly NewEnd) QuoteChange(
        System.Data.IDbConnection c, System.Data.IDbTransaction? tx, long id, FitChangeRequest r)
    {
        var m = Load(c, tx, id);
        // The default date is today, or the start of a package that has not begun. An earlier date
        // is moved up to the start.
        var date = DateOr(r.Date, "Change date", m.Start > Today ? m.Start : Today);
        if (date < m.Start) date = m.Start;
        if (date > m.End)
            throw new FitValidationException($"\"{m.PackageName}\" ended on {Fmt.Date(m.End)} — assign a new package instead.");

        var np = c.QueryFirstOrDefault<FitPackageRow>("SELECT * FROM fit_packages WHERE id=@PackageId", r, tx)
            ?? throw new FitValidationException("Choose the new package.");
        if (!np.Active) throw new FitValidationException($"Package \"{np.Name}\" is inactive.");

        var freezes = c.Query<FitFreeze>("SELECT * FROM fit_freezes WHERE membership_id=@id", new { id }, tx).ToList();
        // Any freeze reaching the change date would fall outside the shortened package, so it must
        // be ended or removed first.
        NoFreezeFrom(freezes, date, "changing the package");
        var (unusedDays, paidDays, paidAmount, credit) = Unused(m, freezes, date);

        var newStart = date;
        var newEnd = FitMembers.EndDate(newStart, np.DurationValue, np.DurationUnit);
        var price = np.Price;
        // A zero or positive difference counts as an upgrade. For example, a price of 5000 less a
        // credit of 1000 gives 4000.
        var diff = Math.Round(price - credit, 2);

        var quote = new FitChangeQuote(m.PackageName, np.Name, D(newStart), D(newEnd),
            unusedDays, paidDays, paidAmount, credit, price, diff, diff >= 0 ? "Upgrade" : "Downgrade");
        return (quote, m, np, newStart, newEnd);
    }

    /// <summary>
    /// Changes the package from the chosen date: the old package is cut at the day before, the
    /// unused part of the old package is credited to its bill, and the new package starts on the
    /// chosen date — carrying the old package's trainer and batch unless the form names others.
    /// </summary>
    public static FitMembership Change(long id, FitChangeRequest r, string user)
    {
        using var conn = Db.Open();
        using var tx = conn.BeginTransaction();
        // The quote is recomputed inside the transaction, so the credit and the new dates match
        // the rows being written.
        var (q, m, np, newStart, newEnd) = QuoteChange(conn, tx, id, r);

        // The same package is allowed only from a different start date.
        if (np.Id == m.PackageId && newStart == m.Start)
            throw new FitValidationException("That's the same package.");

        // The old package is excluded because it is about to be cut at newStart.
        NoOverlap(conn, tx, m.MemberId, m.Id, newStart, newEnd, "The member");

        var batchId = r.BatchId ?? m.BatchId;
        if (batchId is long bid)
        {
            var batch = conn.QueryFirstOrDefault<FitBatchRow>("SELECT * FROM fit_batches WHERE id=@bid", new { bid }, tx);
            // An unknown batch id skips this check, and an "Any time" package fits a batch of any
            // timing.
            if (batch != null && np.Timing != "Any time" && batch.Timing != np.Timing)
                throw new FitValidationException(
                    $"\"{np.Name}\" is for {np.Timing} hours only, but batch \"{batch.Name}\" is {batch.Timing} — choose another batch.");
        }

        // end the old package on the change date, then bill what is owed: the new package in full,
        // less the credit for what was not used of the old one
        EndOn(conn, tx, m, newStart, $"Changed to {np.Name} on {Fmt.Date(newStart)}");
        if (q.Credit > 0)
            FitBilling.CreditMembershipBill(conn, tx, m.Id, q.Credit,
                $"Unused {q.UnusedDays} of {q.PaidDays} days of {m.PackageName} credited (changed to {np.Name})");

        // The new package has no discount, so its bill is the full price. The credit goes to the
        // old package's bill instead.
        var n = new FitMembership
        {
            MemberId = m.MemberId, PackageId = np.Id, PackageName = np.Name, Kind = q.Kind,
            StartDate = D(newStart), EndDate = D(newEnd),
            Sessions = np.Sessions, TrainerId = r.TrainerId ?? m.TrainerId, BatchId = batchId, Fee = np.Price, NetAmount = np.Price,
            Notes = string.IsNullOrWhiteSpace(r.Notes) ? $"{q.Kind} from {m.PackageName}" : r.Notes.Trim(),
            CreatedBy = user, PreviousId = m.Id,
        };
        n.Id = Insert(conn, tx, n);
        FitBilling.InvoiceForMembership(conn, tx, n, Today, user);

        tx.Commit();
        AppLog.Info($"Fitness package change for member {m.MemberId}: {m.PackageName} -> {np.Name} from {D(newStart)} (credit {q.Credit}) by {user}");
        return n;
    }

    // ───────────────────────── freeze ─────────────────────────

    /// <summary>
    /// Freezes a package for days: the freeze is recorded and the package's end moves out by the
    /// frozen days. The membership bill is untouched — payment is still in full.
    /// </summary>
    public static FitFreeze Freeze(long id, FitFreezeRequest r, string user)
    {
        var rules = FitOpsRules.Load();
        using var conn = Db.Open();
        using var tx = conn.BeginTransaction();
        var m = Load(conn, tx, id);

        var from = DateOr(r.FromDate, "Freeze from", Today);
        if (r.Days < 1) throw new FitValidationException("Freeze for at least 1 day.");
        if (from < m.Start || from > m.End)
            throw new FitValidationException($"The freeze must start between {Fmt.Date(m.Start)} and {Fmt.Date(m.End)}.");
        // Back-dating is limited to 7 days before today.
        if (from < Today.AddDays(-7))
            throw new FitValidationException("A freeze can be back-dated by at most 7 days.");

        var existing = conn.Query<FitFreeze>("SELECT * FROM fit_freezes WHERE membership_id=@id", new { id }, tx).ToList();
        // The cap covers the stored days of every spell on this package. Shortening a spell
        // through EndFreeze or Cancel frees those days again.
        var usedFreeze = existing.Sum(f => f.Days);
        if (usedFreeze + r.Days > rules.MaxFreezeDays)
            throw new FitValidationException(
                $"This package can be frozen for {rules.MaxFreezeDays} days in total — {Math.Max(0, rules.MaxFreezeDays - usedFreeze)} day(s) left.");

        // An inclusive range, so 3 days from 10 Mar ends on 12 Mar.
        var to = from.AddDays(r.Days - 1);
        if (existing.Any(f => f.From <= to && f.To >= from))
            throw new FitValidationException("It overlaps another freeze on this package.");

        // The end moves out by the full freeze length, even if the spell runs past the current
        // end.
        var newEnd = m.End.AddDays(r.Days);
        var clash = conn.Query<FitMembership>(
            "SELECT * FROM fit_memberships WHERE member_id=@MemberId AND id<>@Id AND status<>'Cancelled'", m, tx)
            .Where(x => x.Start > m.End && x.Start <= newEnd).OrderBy(x => x.Start).FirstOrDefault();
        if (clash != null)
            throw new FitValidationException(
                $"The new expiry {Fmt.Date(newEnd)} would run into the next package \"{clash.PackageName}\" starting {Fmt.Date(clash.Start)}.");

        var reason = string.IsNullOrWhiteSpace(r.Reason) ? null : r.Reason.Trim();
        var fid = conn.ExecuteScalar<long>(
            "INSERT INTO fit_freezes(membership_id, from_date, to_date, days, reason, created_by) VALUES (@id, @f, @t, @d, @reason, @user) RETURNING id",
            new { id, f = D(from), t = D(to), d = r.Days, reason, user }, tx);
        conn.Execute("UPDATE fit_memberships SET end_date=@e WHERE id=@id", new { e = D(newEnd), id }, tx);

        tx.Commit();
        AppLog.Info($"Fitness package {id} frozen {D(from)}..{D(to)} ({r.Days} days) by {user}");
        // This reads the row back on a fresh connection after commit.
        return Freezes(id).First(f => f.Id == fid);
    }

    /// <summary>Lifts a freeze from a date: the tail of the spell is given back and the package's end moves back by those days.</summary>
    public static void EndFreeze(long freezeId, string? backOn, string user)
    {
        using var conn = Db.Open();
        using var tx = conn.BeginTransaction();
        var f = conn.QueryFirstOrDefault<FitFreeze>("SELECT * FROM fit_freezes WHERE id=@freezeId", new { freezeId }, tx)
            ?? throw new FitValidationException("Freeze not found.", 404);
        var m = Load(conn, tx, f.MembershipId);

        var back = DateOr(backOn, "Back on", Today);
        if (back > f.To) throw new FitValidationException($"The freeze already ends on {Fmt.Date(f.To)}.");
        // Days from the spell's start up to the day before the return. For example, a freeze of 10
        // to 19 Mar (10 days) with a return on 14 Mar keeps 4 days, gives back 6, and moves the
        // package end 6 days earlier. A return on or before the start keeps 0 days and deletes the
        // spell.
        var frozenSoFar = Math.Max(0, back.DayNumber - f.From.DayNumber);
        var returned = f.Days - frozenSoFar;

        if (frozenSoFar == 0)
            conn.Execute("DELETE FROM fit_freezes WHERE id=@freezeId", new { freezeId }, tx);
        else
            conn.Execute("UPDATE fit_freezes SET to_date=@t, days=@keep WHERE id=@freezeId",
                new { t = D(back.AddDays(-1)), keep = frozenSoFar, freezeId }, tx);
        conn.Execute("UPDATE fit_memberships SET end_date=@e WHERE id=@Id",
            new { e = D(m.End.AddDays(-returned)), m.Id }, tx);

        tx.Commit();
        AppLog.Info($"Fitness freeze {freezeId} ended (back on {D(back)}, {returned} day(s) returned) by {user}");
    }

    // ───────────────────────── transfer ─────────────────────────

    /// <summary>
    /// Moves the unused balance of this member's package to another member: the old package is cut
    /// at the transfer date, the balance becomes a NEW package on the other member (the old
    /// package's bill is not rewound), and a fee is raised for the transfer.
    /// </summary>
    public static FitMembership Transfer(long id, FitTransferRequest r, string user)
    {
        var rules = FitOpsRules.Load();
        using var conn = Db.Open();
        using var tx = conn.BeginTransaction();
        var m = Load(conn, tx, id);

        var date = DateOr(r.Date, "Transfer date", m.Start > Today ? m.Start : Today);
        if (date < m.Start) date = m.Start;
        if (date > m.End)
            throw new FitValidationException($"\"{m.PackageName}\" ended on {Fmt.Date(m.End)} — nothing left to transfer.");
        if (r.ToMemberId == m.MemberId)
            throw new FitValidationException("Choose a different member to transfer to.");

        var to = conn.QueryFirstOrDefault<FitMember>("SELECT * FROM fit_members WHERE id=@ToMemberId", r, tx)
            ?? throw new FitValidationException("Member to transfer to not found.");
        if (!to.Active) throw new FitValidationException($"{to.Name} is inactive.");

        var freezes = conn.Query<FitFreeze>("SELECT * FROM fit_freezes WHERE membership_id=@id", new { id }, tx).ToList();
        NoFreezeFrom(freezes, date, "transferring");

        // Passing 0 as the excluded id means every live package of the recipient is checked from
        // the transfer date to the old end.
        NoOverlap(conn, tx, to.Id, 0, date, m.End, to.Name);

        var from = conn.QueryFirstOrDefault<FitMember>("SELECT * FROM fit_members WHERE id=@MemberId", m, tx);
        // A missing fee falls back to the configured transfer fee, and a negative fee becomes 0.
        var fee = Math.Round(Math.Max(0, r.Fee ?? rules.TransferFee), 2);

        EndOn(conn, tx, m, date, $"Transferred to {to.Name} ({to.MemberNo}) on {Fmt.Date(date)}");

        var n = new FitMembership
        {
            MemberId = to.Id, PackageId = m.PackageId, PackageName = m.PackageName, Kind = "Transfer",
            StartDate = D(date), EndDate = m.EndDate,
            Sessions = m.Sessions is int s ? s - m.SessionsUsed : null,     // unused sessions carry over
            TrainerId = m.TrainerId, BatchId = m.BatchId,
            Notes = string.IsNullOrWhiteSpace(r.Notes) ? $"Transferred from {from!.Name} ({from.MemberNo})" : r.Notes.Trim(),
            CreatedBy = user, PreviousId = m.Id,
        };
        n.Id = Insert(conn, tx, n);

        // The fee is billed to the recipient against the new package, and only when it is
        // positive.
        if (fee > 0)
            FitBilling.CreateInvoice(conn, tx, to.Id, n.Id, Today, Today,
                new[] { new FitInvoiceLine { Kind = "Fee", Description = $"Transfer fee — {m.PackageName} from {from!.Name} ({from.MemberNo})", Rate = fee, Amount = fee } },
                null, user);

        tx.Commit();
        AppLog.Info($"Fitness package {id} transferred from {from!.MemberNo} to {to.MemberNo} on {D(date)} by {user}");
        return n;
    }

    // ───────────────────────── cancel with refund ─────────────────────────

    public static FitCancelQuote QuoteCancel(long id, string? date)
    {
        using var conn = Db.Open();
        return QuoteCancel(conn, null, id, date).Quote;
    }

    private static (FitCancelQuote Quote, FitMembership M, DateOnly Date) QuoteCancel(
        System.Data.IDbConnection c, System.Data.IDbTransaction? tx, long id, string? dateText)
    {
        var rules = FitOpsRules.Load();
        var m = Load(c, tx, id);
        // Unlike change and transfer, a date after the end is accepted here. It then yields 0
        // unused days and no credit.
        var date = DateOr(dateText, "Cancel from", m.Start > Today ? m.Start : Today);
        if (date < m.Start) date = m.Start;

        var freezes = c.Query<FitFreeze>("SELECT * FROM fit_freezes WHERE membership_id=@id", new { id }, tx).ToList();
        var (unusedDays, paidDays, paidAmount, credit) = Unused(m, freezes, date);

        // Any other fee type charges nothing. For example, "Percent" at 10 on a credit of 1000 is
        // 100.
        var fee = rules.CancelFeeType switch
        {
            "Flat" => rules.CancelFeeAmount,
            "Percent" => Math.Round(credit * rules.CancelFeeAmount / 100, 2),
            _ => 0,
        };
        // The fee is capped at the credit. For example, a flat fee of 1500 on a credit of 1000
        // leaves 0 for the bill.
        var cash = Math.Min(fee, credit);
        var creditToBill = Math.Max(0, Math.Round(credit - cash, 2));

        // what the membership bill for this package still shows — so the screen can say
        // "of Rs. X you have paid Rs. Y; Rs. Z will be refunded / Rs. W more is due"
        var bill = c.QueryFirstOrDefault<FitInvoice>(
            @"SELECT i.*, COALESCE((SELECT SUM(a.amount) FROM fit_allocations a JOIN fit_payments p ON p.id = a.payment_id
                                     WHERE a.invoice_id = i.id AND p.status = 'Valid'), 0.0) AS paid
              FROM fit_invoices i WHERE i.membership_id=@id AND i.status='Open' LIMIT 1",
            new { id }, tx);

        var q = new FitCancelQuote(m.PackageName, D(date), unusedDays, paidDays, paidAmount,
            credit, cash, creditToBill,
            bill?.Paid ?? 0, bill == null ? 0 : Math.Max(0, Math.Round(bill.Total - creditToBill - (bill?.Paid ?? 0), 2)));
        return (q, m, date);
    }

    /// <summary>
    /// Cancels the package from the chosen date: end the membership then (removing it outright if
    /// it never ran), drop the freezes that fall after the cut-off, and credit the unused value
    /// to the package's bill.
    /// </summary>
    public static FitCancelQuote Cancel(long id, FitCancelRequest r, string user)
    {
        if (string.IsNullOrWhiteSpace(r.Reason))
            throw new FitValidationException("Give a reason for the cancellation.");

        using var conn = Db.Open();
        using var tx = conn.BeginTransaction();
        var (q, m, date) = QuoteCancel(conn, tx, id, r.Date);

        conn.Execute("DELETE FROM fit_freezes WHERE membership_id=@id AND from_date >= @d", new { id, d = D(date) }, tx);
        // The delete runs first, so this only clips spells that began before the cut-off. Their
        // day count is recomputed inclusively from the stored from_date.
        conn.Execute("UPDATE fit_freezes SET to_date=@e, days = julianday(@e) - julianday(from_date) + 1 WHERE membership_id=@id AND to_date >= @d",
            new { id, e = D(date.AddDays(-1)), d = D(date) }, tx);

        var reason = $"Cancelled from {Fmt.Date(date)}: {r.Reason.Trim()}";
        // When the cut-off is on or before the start, only the status changes and the dates stay
        // as they were.
        if (date > m.Start)
            conn.Execute("UPDATE fit_memberships SET status='Cancelled', end_date=@end, ended_reason=@reason WHERE id=@id",
                new { end = D(date.AddDays(-1)), reason, id }, tx);
        else
            conn.Execute("UPDATE fit_memberships SET status='Cancelled', ended_reason=@reason WHERE id=@id", new { reason, id }, tx);

        if (q.Credit > 0)
            FitBilling.CreditMembershipBill(conn, tx, id, q.Credit,
                $"Cancelled — unused {q.UnusedDays} of {q.PaidDays} days credited{(q.CancelFee > 0 ? " (less cancellation fee Rs. " + Fmt.Amount(q.CancelFee) + ")" : "")}");

        tx.Commit();
        AppLog.Info($"Fitness package {id} cancelled from {D(date)} by {user} (credit {q.Credit})");
        return q;
    }
}
