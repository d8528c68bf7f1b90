using System.Globalization;
using System.Text.RegularExpressions;
using Dapper;
using DalleVan.Core;
using DalleVan.Data;

namespace DalleVan.Services;

/// <summary>
/// Fit Lite's locker rooms: rent a locker to a member, the key deposit, billing the rent, and the
/// deposit refund when the key comes back. A locker belongs to at most one renter at a time.
/// </summary>
public static class FitLockers
{
    /// <summary>
    /// This lock only covers callers in this one process. Allocate, Extend, Move and the status
    /// change in Release take it, so a check that a locker is free and the write that uses it can't
    /// interleave with another.
    /// </summary>
    private static readonly object Gate = new();

    /// <summary>Sizes in the order the UI lists them. Optional everywhere — a room that doesn't size its lockers just leaves it blank.</summary>
    public static readonly string[] Sizes = ["Small", "Medium", "Large"];

    /// <summary>
    /// Dates are stored as yyyy-MM-dd text in invariant culture, so they sort as strings and P can
    /// read them back.
    /// </summary>
    private static DateOnly Today => DateOnly.FromDateTime(DateTime.Today);
    private static string D(DateOnly d) => d.ToString("yyyy-MM-dd");
    private static DateOnly P(string s) => DateOnly.ParseExact(s, "yyyy-MM-dd", CultureInfo.InvariantCulture);

    /// <summary>Validate and write the locker defaults.</summary>
    public static FitLockerSettings SaveSettings(FitLockerSettings s)
    {
        if (s.DefaultRate < 0 || s.Deposit < 0) throw new FitValidationException("Amounts can't be negative.");
        if (s.WarnDays is < 0 or > 60) throw new FitValidationException("Warn days must be 0 – 60.");
        Repo.SetSetting("fit_locker_rate", s.DefaultRate.ToString(CultureInfo.InvariantCulture));
        Repo.SetSetting("fit_locker_deposit", s.Deposit.ToString(CultureInfo.InvariantCulture));
        Repo.SetSetting("fit_locker_warn_days", s.WarnDays.ToString());
        return FitLockerSettings.Load();
    }

    /// <summary>Every locker in the room in number order (areas first), the current occupant hanging off each.</summary>
    public static List<FitLocker> Lockers()
    {
        var cfg = FitLockerSettings.Load();
        using var c = Db.Open();
        var lockers = c.Query<FitLocker>("SELECT l.*, (SELECT COUNT(*) FROM fit_locker_rentals r WHERE r.locker_id = l.id) AS rentals FROM fit_lockers l").ToList();
        // ToDictionary throws on a repeated locker id, so this relies on a locker never having
        // more than one Active rental, which Allocate and Move check under Gate.
        var active = Rentals(c, "r.status = 'Active'", new { }, cfg).ToDictionary(r => r.LockerId);
        foreach (var l in lockers)
        {
            l.EffectiveRate = l.Rate ?? cfg.DefaultRate;
            l.Rental = active.GetValueOrDefault(l.Id);
            // A rental's state outranks Out of Order, and Active is shown as Occupied. Expiring
            // and Overdue pass through as they are.
            l.State = l.Rental != null ? l.Rental.State == "Active" ? "Occupied" : l.Rental.State : l.OutOfOrder ? "Out of Order" : "Available";
        }
        // number order, numbers as numbers: 2, 10, A2, C, otherwise "10" would sort before "2".
        return lockers.OrderBy(l => l.Area ?? "").ThenBy(l => NaturalKey(l.Number)).ToList();
    }

    /// <summary>
    /// Locker rentals, active ones first, then by end date, with each one's bills and balance. For a member, or for a locker.
    /// </summary>
    public static List<FitLockerRental> RentalsOf(long? memberId = null, long? lockerId = null)
    {
        using var c = Db.Open();
        // A null filter matches every row, so calling this with no arguments lists all rentals.
        return Rentals(c, "(@memberId IS NULL OR r.member_id=@memberId) AND (@lockerId IS NULL OR r.locker_id=@lockerId)",
            new { memberId, lockerId }, FitLockerSettings.Load());
    }

    public static FitLockerRental Rental(long id)
    {
        using var c = Db.Open();
        return Rentals(c, "r.id=@id", new { id }, FitLockerSettings.Load()).FirstOrDefault()
               ?? throw new FitValidationException("Locker rental not found.", 404);
    }

    /// <summary>The rentals matching <paramref name="where"/> (over fit_locker_rentals r / fit_lockers l / fit_members m), with each bill and its balance.</summary>
    private static List<FitLockerRental> Rentals(System.Data.IDbConnection c, string where, object p, FitLockerSettings set, System.Data.IDbTransaction? tx = null)
    {
        // The where text is pasted into the SQL as it stands, so callers put values in p as
        // parameters, never into the text.
        var list = c.Query<FitLockerRental>(
            "SELECT r.*, l.number AS locker_number, m.name AS member_name, m.member_no, m.phone\n" +
            "FROM fit_locker_rentals r JOIN fit_lockers l ON l.id = r.locker_id JOIN fit_members m ON m.id = r.member_id\n" +
            $"WHERE {where} ORDER BY r.status = 'Active' DESC, r.end_date DESC, r.id DESC", p, tx).ToList();
        // Nothing matched, so the bill query is skipped.
        if (list.Count is 0) return list;

        // every bill, with what's been paid against it, in one go.
        var bills = c.Query<FitLockerBill>(
            "SELECT b.rental_id, b.invoice_id, b.kind, b.from_date, b.to_date, i.invoice_no, i.total, i.status,\n" +
            "       COALESCE((SELECT SUM(a.amount) FROM fit_allocations a JOIN fit_payments pa ON pa.id = a.payment_id WHERE a.invoice_id = i.id AND pa.status = 'Valid'), 0.0) AS paid\n" +
            "FROM fit_locker_bills b JOIN fit_invoices i ON i.id = b.invoice_id WHERE b.rental_id IN @ids ORDER BY b.from_date",
            new { ids = list.Select(r => r.Id).ToList() }, tx).ToLookup(b => b.RentalId);
        var t = Today;
        foreach (var r in list)
        {
            // A rental with no bills gets an empty list from the lookup.
            r.Bills = bills[r.Id].ToList();
            r.Due = Math.Round(r.Bills.Sum(b => b.Balance), 2);
            // A rental ending today has DaysLeft 0; one that ended yesterday has -1.
            r.DaysLeft = P(r.EndDate).DayNumber - t.DayNumber;
            // Example with WarnDays 7: DaysLeft 8 is Active, 7 down to 0 is Expiring, and -1 is
            // Overdue. Ended rentals keep their stored status.
            r.State = r.Status != "Active" ? r.Status
                      : r.DaysLeft < 0 ? "Overdue"
                      : r.DaysLeft <= set.WarnDays ? "Expiring" : "Active";
        }
        return list;
    }

    /// <summary>Add a locker (<paramref name="id"/> = 0) or edit one. The occupant's own rental has its own rate, so moving this is safe.</summary>
    public static FitLocker SaveLocker(long id, FitLockerBody b)
    {
        var number = b.Number?.Trim();
        if (string.IsNullOrEmpty(number)) throw new FitValidationException("Locker number is required.");
        // The number is trimmed, then cut to 20 characters. The duplicate check below uses the cut
        // value.
        number = number.Length > 20 ? number[..20] : number;
        if (b.Rate is < 0) throw new FitValidationException("Rent can't be negative.");
        var size = Size(b.Size);

        using var c = Db.Open();
        // id<>@id leaves out the locker being edited; with id 0 it checks every locker.
        if (c.ExecuteScalar<int>("SELECT COUNT(*) FROM fit_lockers WHERE number=@number AND id<>@id", new { number, id }) > 0)
            throw new FitValidationException($"Locker {number} already exists.");
        // Only an existing locker can have an active rental, so a new one skips this check.
        if (b.OutOfOrder && id != 0 && c.ExecuteScalar<int>("SELECT COUNT(*) FROM fit_locker_rentals WHERE locker_id=@id AND status='Active'", new { id }) > 0)
            throw new FitValidationException("This locker is rented — return the key (or move the member) first.");

        // A null rate is stored as null, so the locker follows the default rate (see Lockers).
        var p = new { id, number, area = Opt(b.Area, 30), size, rate = b.Rate is { } r ? Math.Round(r, 2) : (double?)null, ooo = b.OutOfOrder ? 1 : 0, notes = Opt(b.Notes, 200) };
        if (id == 0)
            id = c.ExecuteScalar<long>("INSERT INTO fit_lockers(number, area, size, rate, out_of_order, notes) VALUES (@number, @area, @size, @rate, @ooo, @notes) RETURNING id", p);
        else if (c.Execute("UPDATE fit_lockers SET number=@number, area=@area, size=@size, rate=@rate, out_of_order=@ooo, notes=@notes WHERE id=@id", p) == 0)
            throw new FitValidationException("Locker not found.", 404);
        // Reloading through Lockers fills in State, EffectiveRate and the current rental.
        return Lockers().First(l => l.Id == id);
    }

    /// <summary>"Add 100 lockers from 01–100", optionally with an area and an "A-" style prefix. Existing numbers are skipped, not failed.</summary>
    public static int AddRange(FitLockerBulkBody b)
    {
        if (b.From < 0 || b.To < b.From) throw new FitValidationException("The range must go from a lower to a higher number.");
        // The range is inclusive, so 1 to 500 adds 500 lockers and 1 to 501 is rejected.
        if (b.To - b.From >= 500) throw new FitValidationException("Add at most 500 lockers at a time.");
        if (b.Digits is < 0 or > 6) throw new FitValidationException("Digits must be 0 – 6.");
        if (b.Rate is < 0) throw new FitValidationException("Rent can't be negative.");
        var size = Size(b.Size);
        var prefix = b.Prefix?.Trim() ?? "";
        using var c = Db.Open();
        using var tx = c.BeginTransaction();
        var n = 0;
        // Execute returns 0 for an ignored insert, so n counts only the lockers actually added.
        for (var i = b.From; i <= b.To; i++)
            n += c.Execute("INSERT OR IGNORE INTO fit_lockers(number, area, size, rate) VALUES (@n, @area, @size, @rate)",
                new { n = prefix + i.ToString(new string('0', Math.Max(1, b.Digits))), area = Opt(b.Area, 30), size, rate = b.Rate }, tx);
        tx.Commit();
        return n;
    }

    public static void DeleteLocker(long id)
    {
        using var c = Db.Open();
        // Any rental, including ended or cancelled ones, blocks deletion.
        if (c.ExecuteScalar<int>("SELECT COUNT(*) FROM fit_locker_rentals WHERE locker_id=@id", new { id }) > 0)
            throw new FitValidationException("This locker has rental history — mark it Out of Order instead.");
        c.Execute("DELETE FROM fit_lockers WHERE id=@id", new { id });
    }

    /// <summary>
    /// Give a locker to a member for a number of months, and bill the rent for the whole period together with the key deposit.
    /// </summary>
    public static FitLockerRental Allocate(long lockerId, FitAllocateBody b, string user, bool mayChangeRate)
    {
        var set = FitLockerSettings.Load();
        if (b.Months is < 1 or > 24) throw new FitValidationException("Rent for 1 – 24 months at a time.");
        var start = string.IsNullOrWhiteSpace(b.StartDate) ? Today : Date(b.StartDate!, "Start date");
        // The start may be up to 31 days before or after today.
        if (Math.Abs(start.DayNumber - Today.DayNumber) > 31) throw new FitValidationException("The start date must be within a month of today.");

        lock (Gate)                                             // two staff can't hand out the same key at once
        {
            using var c = Db.Open();
            // Lockers supplies the effective rate and the current Active rental used for the
            // checks below.
            var locker = Lockers().FirstOrDefault(x => x.Id == lockerId) ?? throw new FitValidationException("Locker not found.", 404);
            if (locker.OutOfOrder) throw new FitValidationException("Locker " + locker.Number + " is out of order.");
            if (locker.Rental != null) throw new FitValidationException($"Locker {locker.Number} is already given to {locker.Rental.MemberName}.");

            // b is the parameter object, and its MemberId property binds @MemberId.
            var m = c.QueryFirstOrDefault<FitMember>("SELECT * FROM fit_members WHERE id=@MemberId", b)
                    ?? throw new FitValidationException("Member not found.", 404);
            if (!m.Active) throw new FitValidationException(m.Name + " is marked inactive.");

            var rate = Math.Round(b.Rate ?? locker.EffectiveRate, 2);
            var deposit = Math.Round(b.Deposit ?? set.Deposit, 2);
            if (rate < 0 || deposit < 0) throw new FitValidationException("Amounts can't be negative.");
            // The 0.005 tolerance lets a caller that sends back the rounded default rate or
            // deposit pass without the change right.
            if (!mayChangeRate
                && (Math.Abs(rate - locker.EffectiveRate) > 0.005 || Math.Abs(deposit - set.Deposit) > 0.005))
                throw new FitValidationException("Only an Admin or Manager can change the locker rent or deposit.", 403);

            var end = FitMembers.EndDate(start, b.Months, "Month");
            using var tx = c.BeginTransaction();
            var id = c.ExecuteScalar<long>(
                "INSERT INTO fit_locker_rentals(locker_id, member_id, start_date, end_date, rate, deposit, key_no, notes, created_by)\n" +
                "VALUES (@lockerId, @MemberId, @s, @e, @rate, @deposit, @key, @notes, @user) RETURNING id",
                new { lockerId, b.MemberId, s = D(start), e = D(end), rate, deposit, key = Opt(b.KeyNo, 20), notes = Opt(b.Notes, 200), user }, tx);

            // The rent for every month and the deposit go on one bill, raised when the key is handed over.
            var lines = new List<FitInvoiceLine>();
            if (rate > 0) lines.Add(RentLine(locker.Number, start, end, b.Months, rate));
            if (deposit > 0) lines.Add(new FitInvoiceLine
                { Kind = "Deposit", Description = $"Locker {locker.Number} key deposit (refundable)", Qty = 1, Rate = deposit, Amount = deposit });
            // The first bill has kind "Rent", which is what Release looks for when crediting the
            // deposit. With zero rent and zero deposit, the rental has no bill at all.
            if (lines.Count > 0) Bill(c, tx, id, m.Id, start, end, "Rent", lines, user);

            tx.Commit();
            AppLog.Info($"Locker {locker.Number} given to {m.Name} ({D(start)} – {D(end)}) by {user}");
            // This runs after Commit because Rental reads on its own connection.
            return Rental(id);
        }
    }

    /// <summary>Rent a locker for another <paramref name="months"/> from its current end date.</summary>
    public static FitLockerRental Extend(long rentalId, int months, string user)
    {
        if (months is < 1 or > 24) throw new FitValidationException("Extend by 1 – 24 months.");
        lock (Gate)
        {
            // This reads before opening a connection. Holding Gate keeps the end date from
            // changing between this read and the update.
            var r = Rental(rentalId);
            if (r.Status != "Active") throw new FitValidationException("This locker rental has ended.");
            // The extension starts the day after the current end, so billed periods run on with no
            // gap and no overlap.
            var from = P(r.EndDate).AddDays(1);
            var to = FitMembers.EndDate(from, months, "Month");
            using var c = Db.Open();
            using var tx = c.BeginTransaction();
            c.Execute("UPDATE fit_locker_rentals SET end_date=@to WHERE id=@rentalId", new { rentalId, to = D(to) }, tx);
            // This uses the rate stored on the rental, not the locker's current rate. A zero-rate
            // rental is extended with no bill.
            if (r.Rate > 0) Bill(c, tx, rentalId, r.MemberId, from, to, "Extension", [RentLine(r.LockerNumber, from, to, months, r.Rate)], user);
            tx.Commit();
            AppLog.Info($"Locker {r.LockerNumber} rental extended to {D(to)} by {user}");
            return Rental(rentalId);
        }
    }

    /// <summary>
    /// Example: 3 months at 499.99 gives Amount 1499.97.
    /// </summary>
    private static FitInvoiceLine RentLine(string number, DateOnly from, DateOnly to, int months, double rate) => new()
    { Kind = "Locker", Description = $"Locker {number} rent — {Fmt.Date(from)} to {Fmt.Date(to)}", Qty = months, Rate = rate, Amount = Math.Round(months * rate, 2) };

    private static void Bill(System.Data.IDbConnection c, System.Data.IDbTransaction tx, long rentalId, long memberId, DateOnly from, DateOnly to, string kind,
        List<FitInvoiceLine> lines, string user)
    {
        // Issued today; due on the period's first day, never in the past.
        var issued = Today;
        // The due date is the period's first day when that is in the future; otherwise it is
        // today.
        var invoice = FitBilling.CreateInvoice(c, tx, memberId, null, issued, from > issued ? from : issued, lines, null, user);
        c.Execute("INSERT INTO fit_locker_bills(rental_id, invoice_id, kind, from_date, to_date) VALUES (@rentalId, @inv, @kind, @f, @t)",
            new { rentalId, inv = invoice, kind, f = D(from), t = D(to) }, tx);
    }

    /// <summary>
    /// Take the key back. The deposit is <c>Returned</c> or <c>Kept</c>; <see langword="null"/> where there
    /// was no deposit. When returned, the rental's open bill is credited with it, and with a refund mode the cash is paid back.
    /// </summary>
    public static (FitLockerRental Rental, FitRefund? Refund) Release(long rentalId, FitReleaseBody b, string user, bool mayRefund)
    {
        var r = Rental(rentalId);
        if (r.Status != "Active") throw new FitValidationException("This locker is already returned.");
        // The return date must fall between the rental's start and today, inclusive.
        var returnedOn = string.IsNullOrWhiteSpace(b.Date) ? Today : Date(b.Date!, "Return date");
        if (returnedOn > Today) throw new FitValidationException("The return date can't be in the future.");
        if (returnedOn < P(r.StartDate)) throw new FitValidationException("The return date can't be before the rental started.");

        string? action = null;
        if (r.Deposit > 0)
        {
            // A missing or unrecognised answer throws. It is only asked when there is a deposit;
            // otherwise action stays null and b.Deposit is ignored.
            action = b.Deposit?.Trim().ToLowerInvariant() switch
            {
                "return" or "returned" => "Returned",
                "keep" or "kept" => "Kept",
                _ => throw new FitValidationException("Say whether the Rs. " + Fmt.Amount(r.Deposit, false) + " deposit is returned or kept.")
            };
            // Keeping it needs no money movement, so only handing it back is restricted.
            if (action == "Returned" && !string.IsNullOrWhiteSpace(b.RefundMode) && !mayRefund)
                throw new FitValidationException("Only an Admin, Manager or Accountant can pay money back.", 403);
        }

        lock (Gate)
        {
            using var c = Db.Open();
            using var tx = c.BeginTransaction();
            // deposit_action is stored as null when the rental had no deposit.
            if (c.Execute("UPDATE fit_locker_rentals SET status='Returned', returned_on=@d, deposit_action=@action WHERE id=@rentalId AND status='Active'",
                new { rentalId, d = D(returnedOn), action }, tx) == 0)
                throw new FitValidationException("This locker is already returned.");
            if (action == "Returned")
            {
                // The deposit comes off the oldest open rental bill, so a multi-month rental keeps the deposit with its first bill.
                var bill = r.Bills.FirstOrDefault(x => x.Kind == "Rent" && x.Status == "Open");
                if (bill != null)
                    FitBilling.CreditInvoice(c, tx, bill.InvoiceId, r.Deposit, $"Locker {r.LockerNumber} key deposit returned");
            }
            tx.Commit();
        }
        AppLog.Info($"Locker {r.LockerNumber} returned by {r.MemberName} on {D(returnedOn)} (deposit {action ?? "none"}) — {user}");

        // Handing the cash back is its own step after the key is back and the credit stands.
        FitRefund? refund = null;
        if (action == "Returned" && !string.IsNullOrWhiteSpace(b.RefundMode))
        {
            // This reads the member's credit after the commit, so it already includes the deposit
            // credit written above.
            var credit = FitBilling.Account(r.MemberId).Credit;
            // Cap at what's owed back — never hand over someone else's money (covered deposit, or an old credit).
            var amount = Math.Round(Math.Min(r.Deposit, credit), 2);
            // Amounts under half a cent, including a zero credit, make no refund.
            if (amount > 0.005)
                refund = FitBilling.Refund(new FitRefundRequest(r.MemberId, amount, D(Today), b.RefundMode!, null,
                    $"Locker {r.LockerNumber} key deposit returned"), user);
        }
        return (Rental(rentalId), refund);
    }

    /// <summary>
    /// Move a renter to another locker. Their current bill carries over untouched — the rent is per month, not per locker —
    /// and the rental keeps its own rate.
    /// </summary>
    public static FitLockerRental Move(long rentalId, long lockerId, string user)
    {
        lock (Gate)
        {
            var r = Rental(rentalId);
            if (r.Status != "Active") throw new FitValidationException("This locker rental has ended.");
            var target = Lockers().FirstOrDefault(l => l.Id == lockerId) ?? throw new FitValidationException("Locker not found.", 404);
            if (target.Id == r.LockerId) throw new FitValidationException("That is the same locker.");
            if (target.OutOfOrder) throw new FitValidationException("Locker " + target.Number + " is out of order.");
            if (target.Rental != null) throw new FitValidationException("Locker " + target.Number + " is taken.");
            using var c = Db.Open();
            // A null note is replaced by the new note alone, since null || ' · ' is null.
            // Otherwise the new note is appended after " · ". The rental's rate and bills are not
            // changed.
            c.Execute("UPDATE fit_locker_rentals SET locker_id=@lockerId, notes = TRIM(COALESCE(notes || ' · ', '') || @note) WHERE id=@rentalId",
                new { rentalId, lockerId, note = $"moved from {r.LockerNumber} on {Fmt.Date(Today)} by {user}" });
            return Rental(rentalId);
        }
    }

    /// <summary>End a rental by hand (the member is banned, or chose to leave).</summary>
    public static FitLockerRental Cancel(long rentalId, string reason, string user)
    {
        if (string.IsNullOrWhiteSpace(reason)) throw new FitValidationException("Give a reason.");
        var r = Rental(rentalId);
        if (r.Status != "Active") throw new FitValidationException("Only an active rental can be cancelled.");
        using var c = Db.Open();
        // The stored note keeps the trimmed reason after "cancelled: ".
        c.Execute("UPDATE fit_locker_rentals SET status='Cancelled', notes = TRIM(COALESCE(notes || ' · ', '') || @note) WHERE id=@rentalId",
            new { rentalId, note = "cancelled: " + reason.Trim() });
        // Every bill still open is cancelled.
        foreach (var b in r.Bills.Where(x => x.Status == "Open")) FitBilling.CancelInvoice(b.InvoiceId, $"Locker rental cancelled: {reason.Trim()}", user);
        return Rental(rentalId);
    }

    /// <summary>Queue a "your locker rent" SMS for one rental.</summary>
    public static void Remind(long rentalId, string user)
    {
        var r = Rental(rentalId);
        if (r.Status != "Active") throw new FitValidationException("This locker rental has ended.");
        if (FitSms.Config().Provider == "None") throw new FitValidationException("Set up the SMS gateway first (Messages → Gateway).");
        // DaysLeft 0 still counts as upcoming and gets the "ends on" text.
        var body = FitSms.Fill(r.DaysLeft < 0
            ? "Dear {name}, your locker {locker} rent ended on {date}. Please renew it or return the key at the front desk. {phone}"
            : "Dear {name}, your locker {locker} rent ends on {date}. Renew at the front desk to keep it. - {company}",
            new() { ["name"] = r.MemberName, ["memberno"] = r.MemberNo, ["locker"] = r.LockerNumber, ["date"] = Fmt.Date(P(r.EndDate)) });
        FitSms.Queue(r.MemberId, r.Phone, body, "Locker", null, null, user);
    }

    // ── small helpers ────────────────────────────────────
    private static string? Size(string? s) => string.IsNullOrWhiteSpace(s) ? null
        : Sizes.FirstOrDefault(x => x.Equals(s.Trim(), StringComparison.OrdinalIgnoreCase))
          ?? throw new FitValidationException("Size must be Small, Medium or Large.");

    /// <summary>
    /// The value is trimmed first, then cut to max. Blank or whitespace-only input becomes null.
    /// </summary>
    private static string? Opt(string? s, int max) => string.IsNullOrWhiteSpace(s) ? null : s.Trim()[..Math.Min(max, s.Trim().Length)];

    private static DateOnly Date(string s, string label)
    {
        // The format is exact, so a month or day without its leading zero is rejected.
        if (!DateOnly.TryParseExact(s.Trim(), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d))
            throw new FitValidationException(label + " must be a date (yyyy-mm-dd).");
        return d;
    }

    /// <summary>"10" and "2" → "2" and "10"; non-numbers keep plain order. Sort key only.</summary>
    private static string NaturalKey(string s) =>
        Regex.Replace(s.ToUpperInvariant(), @"\d+", m => m.Value.PadLeft(8, '0'));
}
