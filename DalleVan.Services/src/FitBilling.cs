using System.Data;
using System.Globalization;
using Dapper;
using DalleVan.Core;
using DalleVan.Data;
using Microsoft.Data.Sqlite;

namespace DalleVan.Services;

/// <summary>
/// Bills and receipts of the fitness centre. A bill (fit_invoices)
/// is raised for new packages, renewals, rejoin fees and late fines. Money is received on a receipt
/// (fit_payments); payments settle bills oldest-due-first (fit_allocations), taking any bill's balance in
/// instalments when the Fee Structure allows them — the last instalment must clear what's left of a
/// bill partly covered by earlier ones. Excess money is the member's advance, spent on their next bills. Bills
/// can be cancelled with a credit note (mistaken entries) but not edited.
/// </summary>
public static class FitBilling
{
    // ---------------- fee structure (shared by billing and collections) ----------------

    /// <param name="FineType">None / Flat / Per day.</param>
    /// <param name="FineAfterDays">Grace days after the due date before any fine starts.</param>
    public sealed record FeeRules(bool Installments, int MaxInstallments, string FineType, double FineAmount, int FineAfterDays)
    {
        /// <summary><c>fit_installments</c> / <c>fit_max_installments</c> / <c>fit_fine_type</c> / <c>fit_fine_amount</c> / <c>fit_fine_after_days</c>.</summary>
        public static FeeRules Load() => new(
            Data.Repo.Setting("fit_installments", "0") == "1",
            int.TryParse(Data.Repo.Setting("fit_max_installments", "2"), out var max) ? max : 2,
            Data.Repo.Setting("fit_fine_type", "None"),
            double.TryParse(Data.Repo.Setting("fit_fine_amount", "0"), NumberStyles.Float, CultureInfo.InvariantCulture, out var fa) ? fa : 0,
            int.TryParse(Data.Repo.Setting("fit_fine_after_days", "0"), out var fd) ? fd : 0);
    }

    // ---------------- queries ----------------

    private const string InvoiceSelect = @"SELECT i.*, COALESCE((SELECT SUM(a.amount) FROM fit_allocations a JOIN fit_payments p ON p.id = a.payment_id
                      WHERE a.invoice_id = i.id AND p.status = 'Valid'), 0.0) AS paid,
       m.name AS member_name, m.member_no, m.phone AS member_phone
FROM fit_invoices i JOIN fit_members m ON m.id = i.member_id";

    /// <summary>
    /// A void receipt has its allocations deleted, so it shows 0 allocated and a null applied_to.
    /// Otherwise applied_to reads like "INV-2026-27-0004: 1500.00, …".
    /// </summary>
    private const string PaymentSelect = @"SELECT p.*, COALESCE((SELECT SUM(a.amount) FROM fit_allocations a WHERE a.payment_id = p.id), 0.0) AS allocated,
       (SELECT GROUP_CONCAT(i.invoice_no || ': ' || printf('%.2f', a.amount), ', ') FROM fit_allocations a JOIN fit_invoices i ON i.id = a.invoice_id WHERE a.payment_id = p.id) AS applied_to,
       m.name AS member_name, m.member_no
FROM fit_payments p JOIN fit_members m ON m.id = p.member_id";

    private static DateOnly Today => DateOnly.FromDateTime(System.DateTime.Today);
    /// <summary>
    /// Dates are stored as yyyy-MM-dd text, so SQL string comparisons and ORDER BY due_date sort by
    /// date.
    /// </summary>
    private static string D(DateOnly d) => d.ToString("yyyy-MM-dd");

    /// <summary>
    /// The fiscal year a bill, receipt or refund is filed under (<c>fit_fy</c>, shown as "FY"). Taken from the
    /// fiscal year the date falls in (Master Setup → Fiscal Years); without one it's the plain calendar year, so
    /// billing still works on a fresh install.
    /// </summary>
    /// <remarks>
    /// A named year of "FY 2026-27" yields the key "2026-27"; one named just "2026" yields "2026".
    /// <para>The "FY" prefix is stripped and only letters, digits, '-' and '/' are kept, since the key is baked
    /// into the bill, receipt and refund numbers.</para>
    /// </remarks>
    public static string FyKey(DateOnly date)
    {
        var fy = FiscalYears.Containing(date);
        if (fy is null) return date.Year.ToString();
        var name = fy.Name.Trim();
        if (name.StartsWith("FY", StringComparison.OrdinalIgnoreCase)) name = name[2..].Trim();
        // Spaces and other punctuation are dropped, so "FY 2026 - 27" becomes "2026-27".
        name = new string(name.Where(ch => char.IsLetterOrDigit(ch) || ch == '-' || ch == '/').ToArray());
        // A name that loses every character falls back to the calendar year.
        return name.Length > 0 ? name : date.Year.ToString();
    }

    /// <summary>The next number — and the sequence behind it — for a bill, receipt or refund in the fiscal
    /// year the date falls in.</summary>
    private static (string FyKey, int Seq, string No) NextNo(IDbConnection c, IDbTransaction? tx, string table, string prefixKey, string defPrefix, DateOnly date)
    {
        var key = FyKey(date);
        // Each table's sequence is per fy_key, so numbering restarts at 0001 in each fiscal year.
        // The table name is interpolated, so it is only ever passed as a constant.
        var seq = c.ExecuteScalar<int>($"SELECT COALESCE(MAX(seq), 0) + 1 FROM {table} WHERE fy_key=@key", new { key }, tx);
        var prefix = Data.Repo.Setting(prefixKey, defPrefix);
        // Example: "RCT-2026-27-0007". seq is stored on its own, so changing the prefix setting
        // doesn't affect the next sequence.
        return (key, seq, $"{prefix}-{key}-{seq:0000}");
    }

    private static string NextCreditNoteNo(IDbConnection c, IDbTransaction? tx, DateOnly date)
    {
        var key = FyKey(date);
        var prefix = Data.Repo.Setting("fit_prefix_credit_note", "CN") + "-" + key + "-";
        // Only numbers under today's prefix and key count. A suffix that isn't an integer counts
        // as 0, so CN-2026-27-0003 makes the next one 0004.
        var latest = c.Query<string>("SELECT credit_note_no FROM fit_invoices WHERE credit_note_no LIKE @p", new { p = prefix + "%" }, tx)
            .Select(n => int.TryParse(n[prefix.Length..], out var v) ? v : 0).DefaultIfEmpty(0).Max();
        return $"{prefix}{latest + 1:0000}";
    }

    /// <summary>
    /// Bills, newest first. <paramref name="memberId"/> narrows them to one member — bills are raised per member
    /// (<see cref="CreateBill"/>), so filing by member and filtering the bill register are the same list.
    /// </summary>
    public static List<FitInvoice> Invoices(string? from = null, string? to = null, long? memberId = null)
    {
        using var c = Db.Open();
        // from and to are compared as text, so they must be yyyy-MM-dd. A null bound leaves that
        // end open.
        return c.Query<FitInvoice>(InvoiceSelect + @" WHERE (@from IS NULL OR i.date >= @from) AND (@to IS NULL OR i.date <= @to) AND (@memberId IS NULL OR i.member_id = @memberId)
 ORDER BY i.date DESC, i.id DESC", new { from, to, memberId }).ToList();
    }

    public static FitInvoice? Invoice(long id)
    {
        using var c = Db.Open();
        return c.QueryFirstOrDefault<FitInvoice>(InvoiceSelect + " WHERE i.id = @id", new { id });
    }

    public static List<FitInvoiceLine> Lines(long invoiceId)
    {
        using var c = Db.Open();
        return c.Query<FitInvoiceLine>("SELECT * FROM fit_invoice_lines WHERE invoice_id=@invoiceId ORDER BY id", new { invoiceId }).ToList();
    }

    /// <summary>
    /// Receipts, newest first. <paramref name="memberId"/> narrows them to one member — a payment is taken per
    /// member (<see cref="Receive"/>), so filing by member and filtering the receipt register are the same list.
    /// </summary>
    public static List<FitPayment> Payments(string? from = null, string? to = null, long? memberId = null)
    {
        using var c = Db.Open();
        return c.Query<FitPayment>(PaymentSelect + @" WHERE (@from IS NULL OR p.date >= @from) AND (@to IS NULL OR p.date <= @to) AND (@memberId IS NULL OR p.member_id = @memberId)
 ORDER BY p.date DESC, p.id DESC", new { from, to, memberId }).ToList();
    }

    public static FitPayment? Payment(long id)
    {
        using var c = Db.Open();
        return c.QueryFirstOrDefault<FitPayment>(PaymentSelect + " WHERE p.id = @id", new { id });
    }

    /// <summary>Which bills one receipt settled, and each bill's balance after that — in the order they were applied.</summary>
    public static List<(string Invoice, double Amount, double BalanceAfter)> PaymentAllocations(long paymentId)
    {
        // BalanceAfter uses the bill's present total and counts valid allocations up to this one
        // by id. Example: total 3000 settled by 1000 and then 2000 gives 2000, then 0. A fine or
        // credit added later shifts every row.
        const string q = @"SELECT i.invoice_no, a.amount,
       i.total - COALESCE((SELECT SUM(a2.amount) FROM fit_allocations a2 JOIN fit_payments p2 ON p2.id = a2.payment_id
                           WHERE a2.invoice_id = i.id AND p2.status = 'Valid' AND a2.id <= a.id), 0.0)
FROM fit_allocations a JOIN fit_invoices i ON i.id = a.invoice_id WHERE a.payment_id = @paymentId ORDER BY a.id";
        using var c = Db.Open();
        return c.Query<(string Invoice, double Amount, double BalanceAfter)>(q, new { paymentId }).ToList();
    }

    public static List<FitRefund> Refunds(string? from = null, string? to = null, long? memberId = null)
    {
        const string q = @"SELECT r.*, m.name AS member_name, m.member_no FROM fit_refunds r JOIN fit_members m ON m.id = r.member_id
WHERE (@from IS NULL OR r.date >= @from) AND (@to IS NULL OR r.date <= @to) AND (@memberId IS NULL OR r.member_id = @memberId)
ORDER BY r.date DESC, r.id DESC";
        using var c = Db.Open();
        return c.Query<FitRefund>(q, new { from, to, memberId }).ToList();
    }

    // ---------------- accounts ----------------

    /// <summary>
    /// A member's advance: what their valid receipts came to, less what those receipts settled and what was
    /// refunded to them.
    /// </summary>
    private static double CreditOf(IDbConnection c, IDbTransaction? tx, long memberId) => Math.Round(c.ExecuteScalar<double>(@"SELECT COALESCE((SELECT SUM(amount) FROM fit_payments WHERE member_id=@memberId AND status='Valid'), 0.0)
     - COALESCE((SELECT SUM(a.amount) FROM fit_allocations a JOIN fit_payments p ON p.id = a.payment_id WHERE p.member_id=@memberId AND p.status='Valid'), 0.0)
     - COALESCE((SELECT SUM(amount) FROM fit_refunds WHERE member_id=@memberId), 0.0)", new { memberId }, tx), 2);

    /// <summary>Every member's account in one pass — what the charges list shows beside each name.</summary>
    public static Dictionary<long, FitAccount> Accounts()
    {
        var r = FeeRules.Load();
        var today = Today;
        var open = Invoices().Where(i => i.Status == "Open" && i.Balance > 0.005).ToLookup(i => i.MemberId);
        using var c = Db.Open();
        // This is the same formula as CreditOf, done for all members at once. Keys come from
        // fit_members, so members with no bills still get an entry.
        var credit = c.Query<(long Member, double Credit)>(@"SELECT m.id,
       COALESCE((SELECT SUM(amount) FROM fit_payments WHERE member_id=m.id AND status='Valid'), 0.0)
     - COALESCE((SELECT SUM(a.amount) FROM fit_allocations a JOIN fit_payments p ON p.id = a.payment_id WHERE p.member_id=m.id AND p.status='Valid'), 0.0)
     - COALESCE((SELECT SUM(amount) FROM fit_refunds WHERE member_id=m.id), 0.0)
FROM fit_members m").ToDictionary(x => x.Member, x => Math.Round(x.Credit, 2));
        // Fines already charged, per bill, so FineDue only reports what's newly due.
        var fines = c.Query<(long Invoice, double Amount)>("SELECT invoice_id, SUM(amount) FROM fit_invoice_lines WHERE kind='Fine' GROUP BY invoice_id").ToDictionary(x => x.Invoice, x => x.Amount);
        var result = new Dictionary<long, FitAccount>();
        foreach (var member in credit.Keys)
        {
            var bills = open[member].ToList();
            result[member] = new FitAccount(
                Math.Round(bills.Sum(i => i.Balance), 2),
                credit[member],
                Math.Round(bills.Where(i => DateOnly.Parse(i.DueDate) < today).Sum(i => i.Balance), 2),
                Math.Round(bills.Sum(i => FineDue(i, fines.GetValueOrDefault(i.Id), r, today)), 2));
        }
        return result;
    }

    /// <summary>
    /// An unknown member gets an all-zero account rather than null.
    /// </summary>
    public static FitAccount Account(long memberId) => Accounts().GetValueOrDefault(memberId) ?? new FitAccount(0, 0, 0, 0);

    /// <summary>The fine that would be added to a bill right now — 0 where the rules charge nothing, or it's already charged in full.</summary>
    public static double FineDue(FitInvoice i, double alreadyCharged, FeeRules r, DateOnly today)
    {
        // Bills that are cancelled or have no balance left never accrue a fine.
        if (r.FineType == "None" || r.FineAmount <= 0 || i.Status != "Open" || i.Balance <= 0.005) return 0;
        // The DayNumber difference counts whole days across month and year ends. Grace days are
        // taken off before anything is charged.
        var daysLate = today.DayNumber - DateOnly.Parse(i.DueDate).DayNumber - r.FineAfterDays;
        if (daysLate <= 0) return 0;
        // Example: Daily 10 with 3 grace days, paid nothing for 9 days past due, gives (9 − 3) ×
        // 10 = 60. With 20 already charged, 40 is due. A Flat fine gives its amount once.
        var fine = r.FineType == "Flat" ? r.FineAmount : r.FineAmount * daysLate;
        // Clipped at 0 for the case where more has been charged than the current rules would give,
        // such as after lowering the fine.
        return Math.Max(0, Math.Round(fine - alreadyCharged, 2));
    }

    /// <summary>
    /// Adds the fine that has built up since it was last applied to one bill as a 'Fine' line. Daily fines
    /// accrue with the days late (<see cref="FineDue"/> works off <b>days late</b> past the grace period) while flat
    /// fines are never charged twice; clearing a bill's full balance stops further fines.
    /// </summary>
    /// <exception cref="FitValidationException">404 for an unknown bill, 400 when no fine is due.</exception>
    public static FitInvoice ApplyFine(long invoiceId, string user)
    {
        var inv = Invoice(invoiceId) ?? throw new FitValidationException("Bill not found.", 404);
        using var c = Db.Open();
        var charged = c.ExecuteScalar<double>("SELECT COALESCE(SUM(amount), 0.0) FROM fit_invoice_lines WHERE invoice_id=@invoiceId AND kind='Fine'", new { invoiceId });
        var r = FeeRules.Load();
        var fine = FineDue(inv, charged, r, Today);
        if (fine <= 0) throw new FitValidationException("No fine is due on this bill.", 400);
        // The description counts days past the due date with the grace days included, unlike
        // FineDue.
        var daysLate = Today.DayNumber - DateOnly.Parse(inv.DueDate).DayNumber;
        // The line and the total change together or not at all.
        using var tx = c.BeginTransaction();
        c.Execute("INSERT INTO fit_invoice_lines(invoice_id, kind, description, qty, rate, amount) VALUES (@invoiceId, 'Fine', @d, 1, @fine, @fine)",
            new { invoiceId, d = $"Late payment fine ({daysLate} days late, added {Fmt.Date(Today)} by {user})", fine }, tx);
        c.Execute("UPDATE fit_invoices SET total = total + @fine WHERE id=@invoiceId", new { invoiceId, fine }, tx);
        tx.Commit();
        AppLog.Info($"Fine Rs. {fine} added to {inv.InvoiceNo} by {user}");
        return Invoice(invoiceId)!;
    }

    // ---------------- creating bills ----------------

    /// <summary>
    /// Raises a bill, numbering it in the current fiscal year.
    /// <para>
    /// The bill carries the member and an optional package reference — a plain bill (<paramref name="membershipId"/>
    /// null) has no package behind it.
    /// </para>
    /// </summary>
    public static long CreateInvoice(IDbConnection c, IDbTransaction? tx, long memberId, long? membershipId, DateOnly date, DateOnly due, IReadOnlyList<FitInvoiceLine> lines, string? notes, string user)
    {
        var (fyKey, seq, no) = NextNo(c, tx, "fit_invoices", "fit_prefix_invoice", "INV", date);
        // Discount lines are negative, so the total is fee plus admission less discount.
        var total = Math.Round(lines.Sum(l => l.Amount), 2);
        var id = c.ExecuteScalar<long>(@"INSERT INTO fit_invoices(invoice_no, fy_key, seq, member_id, membership_id, date, due_date, total, notes, created_by)
VALUES (@no, @key, @seq, @memberId, @membershipId, @date, @due, @total, @notes, @user) RETURNING id",
            new { no, key = fyKey, seq, memberId, membershipId, date = D(date), due = D(due), total, notes, user }, tx);
        foreach (var l in lines)
            c.Execute(@"INSERT INTO fit_invoice_lines(invoice_id, kind, description, qty, rate, amount) VALUES (@id, @Kind, @Description, @Qty, @Rate, @Amount)", new { id, l.Kind, l.Description, l.Qty, l.Rate, l.Amount }, tx);
        // The new bill may be settled by money the member was already owed (an advance, or a package bill that was
        // cancelled) — nothing else re-allocates existing receipts, so do it here.
        ApplyCredit(c, tx, memberId);
        return id;
    }

    /// <summary>Bills a fitness package: the fee plus the admission fee, less any discount. Returns the new bill id.</summary>
    public static long InvoiceForMembership(IDbConnection c, IDbTransaction? tx, FitMembership m, DateOnly billDate, string user)
    {
        var lines = new List<FitInvoiceLine>
        {
            new() { Kind = "Package", Description = $"{m.PackageName} ({(m.Kind == "Renewal" ? "renewal" : "new")}) — {Fmt.Date(m.Start)} to {Fmt.Date(m.End)}", Rate = m.Fee, Amount = m.Fee },
        };
        if (m.AdmissionFee > 0)
            lines.Add(new FitInvoiceLine { Kind = "Admission", Description = "Admission / registration fee", Rate = m.AdmissionFee, Amount = m.AdmissionFee });
        if (m.DiscountAmount > 0)
            lines.Add(new FitInvoiceLine { Kind = "Discount", Description = "Discount — " + m.DiscountName, Rate = -m.DiscountAmount, Amount = -m.DiscountAmount });
        // A package starting later than the bill date is due on its start day. Example: billed on
        // the 5th for a package starting on the 12th, it's due on the 12th.
        var due = m.Start > billDate ? m.Start : billDate;
        return CreateInvoice(c, tx, m.MemberId, m.Id, billDate, due, lines, null, user);
    }

    /// <summary>A plain bill raised from the screen (request validated by the service layer).</summary>
    public static FitInvoice CreateBill(FitBillRequest r, string user)
    {
        using var c = Db.Open();
        if (c.ExecuteScalar<int>("SELECT COUNT(*) FROM fit_members WHERE id=@MemberId", r) == 0) throw new FitValidationException("Member not found.", 404);
        var date = ParseDate(r.Date, "Bill date") ?? Today;
        if (date > Today) throw new FitValidationException("Bill date can't be in the future.", 400);
        var due = ParseDate(r.DueDate, "Due date") ?? date;
        if (due < date) throw new FitValidationException("Due date can't be before the bill date.", 400);
        // Rows with no description and a zero rate are dropped silently. Rows with either filled
        // in are checked.
        var lines = (r.Lines ?? [])
            .Where(l => !string.IsNullOrWhiteSpace(l.Description) || l.Rate != 0)
            .Select(l =>
            {
                if (string.IsNullOrWhiteSpace(l.Description)) throw new FitValidationException("Every line needs a description.", 400);
                if (l.Qty <= 0 || l.Rate <= 0) throw new FitValidationException($"\"{l.Description.Trim()}\": quantity and rate must be more than 0.", 400);
                // Amount uses the unrounded rate. Example: qty 3 at 33.333 stores rate 33.33 and
                // amount 100.00.
                return new FitInvoiceLine { Kind = "Fee", Description = l.Description.Trim(), Qty = l.Qty, Rate = Math.Round(l.Rate, 2), Amount = Math.Round(l.Qty * l.Rate, 2) };
            })
            .ToList();
        if (lines.Count == 0) throw new FitValidationException("Add at least one line to the bill.", 400);
        using var tx = c.BeginTransaction();
        var id = CreateInvoice(c, tx, r.MemberId, null, date, due, lines, string.IsNullOrWhiteSpace(r.Notes) ? null : r.Notes.Trim(), user);
        tx.Commit();
        var inv = Invoice(id)!;
        AppLog.Info($"Bill {inv.InvoiceNo} Rs. {inv.Total} created by {user}");
        return inv;
    }

    // ---------------- receiving money ----------------

    /// <summary>
    /// Records the money received against a member's account: numbers the receipt, settles the member's open bills
    /// oldest-due-first (taking each one's balance in instalments where <c>fit_installments</c> is on — <c>fit_max_installments</c>
    /// payments at most, the last one clearing what's left), and makes whatever's left the member's advance.
    /// </summary>
    /// <exception cref="FitValidationException">400 for a bad request, 404 for an unknown member.</exception>
    public static FitPayment Receive(FitPayRequest r, string user)
    {
        // Rounding comes before the check, so 0.004 is rejected as 0.
        var amount = Math.Round(r.Amount, 2);
        if (amount <= 0) throw new FitValidationException("Amount must be more than 0.", 400);
        var date = ParseDate(r.Date, "Payment date") ?? Today;
        if (date > Today) throw new FitValidationException("Payment date can't be in the future.", 400);
        if (string.IsNullOrWhiteSpace(r.Mode)) throw new FitValidationException("Choose the payment mode.", 400);
        var nextDue = ParseDate(r.NextDueDate, "Next due date");
        var rules = FeeRules.Load();
        using var c = Db.Open();
        if (c.ExecuteScalar<int>("SELECT COUNT(*) FROM fit_members WHERE id=@MemberId", r) == 0) throw new FitValidationException("Member not found.", 404);
        // The mode is saved as the table spells it, not as typed.
        var mode = c.ExecuteScalar<string>("SELECT name FROM fit_payment_modes WHERE name = @m COLLATE NOCASE AND active = 1", new { m = r.Mode.Trim() })
                   ?? throw new FitValidationException($"\"{r.Mode}\" isn't an active payment mode.", 400);
        using var tx = c.BeginTransaction();
        FitCollections.EnsureOpen(c, tx, date, "receiving money on that day");
        var bills = OpenBills(c, tx, r.MemberId);
        // The chosen bill goes first, and the rest keep their oldest-due-first order.
        if (r.InvoiceId is { } target)
        {
            // A bill that isn't open with a balance can't be targeted.
            var chosen = bills.FirstOrDefault(b => b.Id == target) ?? throw new FitValidationException("That bill is already paid or cancelled.", 400);
            bills.Remove(chosen);
            bills.Insert(0, chosen);
        }
        var (fyKey, seq, no) = NextNo(c, tx, "fit_payments", "fit_prefix_receipt", "RCT", date);
        var pid = c.ExecuteScalar<long>(@"INSERT INTO fit_payments(receipt_no, fy_key, seq, member_id, date, amount, mode, reference, notes, received_by)
VALUES (@no, @key, @seq, @MemberId, @date, @amount, @mode, @ref, @notes, @user) RETURNING id",
            new { no, key = fyKey, seq, r.MemberId, date = D(date), amount, mode, @ref = Opt(r.Reference), notes = Opt(r.Notes), user }, tx);
        var left = amount;
        foreach (var b in bills)
        {
            // Whatever isn't allocated stays on the receipt, and that leftover is the member's
            // advance.
            if (left <= 0.005) break;
            var take = Math.Round(Math.Min(left, b.Balance), 2);
            c.Execute("INSERT INTO fit_allocations(payment_id, invoice_id, amount) VALUES (@pid, @bid, @take)", new { pid, bid = b.Id, take }, tx);
            left = Math.Round(left - take, 2);
            // Only the last bill this receipt reaches can be part-paid, because earlier bills are
            // taken in full while money lasts. Any exception below rolls back the receipt and its
            // allocations, since the transaction is disposed without a commit.
            if (take < b.Balance - 0.005)
            {
                // Taking only part — an instalment, open to the rules.
                if (!rules.Installments) throw new FitValidationException($"{b.InvoiceNo} needs Rs. {Fmt.Amount(b.Balance)} in full — instalments are switched off (Master Setup → Fee Structure).", 400);
                // The count includes the receipt just inserted and any receipt whose advance
                // ApplyCredit spent here. With MaxInstallments 2, the first part payment sees 1
                // and passes. A second part payment sees 2 and is refused, so that payment must
                // clear the bill.
                var made = c.ExecuteScalar<int>(@"SELECT COUNT(DISTINCT a.payment_id) FROM fit_allocations a JOIN fit_payments p ON p.id = a.payment_id
WHERE a.invoice_id=@bid AND p.status='Valid'", new { bid = b.Id }, tx);
                if (made >= rules.MaxInstallments) throw new FitValidationException($"{b.InvoiceNo} allows {rules.MaxInstallments} instalments — this one must clear the Rs. {Fmt.Amount(b.Balance)} balance.", 400);
                // A next due date is only demanded when a bill is part-paid.
                if (nextDue is not { } d) throw new FitValidationException($"Give the next due date for the remaining Rs. {Fmt.Amount(b.Balance - take)} on {b.InvoiceNo}.", 400);
                if (d <= date) throw new FitValidationException("The next due date must be after the payment date.", 400);
                // A new instalment marks the bill current again, so any fine already charged on it stops — the
                // next one accrues (or not) from this date.
                c.Execute("UPDATE fit_invoices SET due_date=@d WHERE id=@bid", new { d = D(d), bid = b.Id }, tx);
            }
        }
        tx.Commit();
        AppLog.Info($"Receipt {no} Rs. {amount} ({mode}) for member {r.MemberId} by {user}{(left > 0.005 ? $", advance Rs. {left}" : "")}");
        return Payment(pid)!;
    }

    // ---------------- cancelling ----------------

    /// <summary>
    /// Voids a receipt: it's removed from what its bills settled (a bill may fall back to being open
    /// again, its next due date standing as is) and the member's account rebalanced.
    /// </summary>
    /// <exception cref="FitValidationException">400 when there's no reason, it's already void, or part of it has been refunded.</exception>
    public static FitPayment Void(long id, string reason, string user)
    {
        if (string.IsNullOrWhiteSpace(reason)) throw new FitValidationException("Give a reason for voiding the receipt.", 400);
        using var c = Db.Open();
        using var tx = c.BeginTransaction();
        var p = c.QueryFirstOrDefault<FitPayment>("SELECT * FROM fit_payments WHERE id=@id", new { id }, tx)
                ?? throw new FitValidationException("Receipt not found.", 404);
        if (p.Status == "Void") throw new FitValidationException($"{p.ReceiptNo} is already void.", 400);
        FitCollections.EnsureOpen(c, tx, DateOnly.Parse(p.Date), $"voiding {p.ReceiptNo}");
        c.Execute("DELETE FROM fit_allocations WHERE payment_id=@id", new { id }, tx);
        c.Execute("UPDATE fit_payments SET status='Void', void_reason=@reason, void_by=@user, void_at=datetime('now','localtime') WHERE id=@id",
            new { id, reason = reason.Trim(), user }, tx);
        // The allocations are removed first, so the advance here excludes this receipt. Example: a
        // 500 receipt with 200 unallocated and 200 refunded gives -200, so the void is refused and
        // rolled back.
        if (CreditOf(c, tx, p.MemberId) < -0.005)
            throw new FitValidationException($"Part of {p.ReceiptNo} was already refunded to the member — it can't be voided.", 400);
        // Other receipts' leftovers are re-spent on the bills this receipt had covered.
        ApplyCredit(c, tx, p.MemberId);
        tx.Commit();
        AppLog.Info($"Receipt {p.ReceiptNo} voided by {user}: {reason}");
        return Payment(id)!;
    }

    /// <summary>Pays some or all of a member's advance back to them.</summary>
    /// <exception cref="FitValidationException">400 for a bad amount or mode, or more than the advance.</exception>
    public static FitRefund Refund(FitRefundRequest r, string user)
    {
        var amount = Math.Round(r.Amount, 2);
        if (amount <= 0) throw new FitValidationException("Refund amount must be more than 0.", 400);
        if (string.IsNullOrWhiteSpace(r.Reason)) throw new FitValidationException("Give a reason for the refund.", 400);
        var date = ParseDate(r.Date, "Refund date") ?? Today;
        if (date > Today) throw new FitValidationException("Refund date can't be in the future.", 400);
        using var c = Db.Open();
        // Unlike receiving money, a refund mode doesn't have to be active.
        var mode = c.ExecuteScalar<string>("SELECT name FROM fit_payment_modes WHERE name = @m COLLATE NOCASE", new { m = (r.Mode ?? "").Trim() })
                   ?? throw new FitValidationException("Choose how the refund is paid.", 400);
        using var tx = c.BeginTransaction();
        FitCollections.EnsureOpen(c, tx, date, "paying a refund on that day");
        // The advance is read in the same transaction that records the refund.
        var credit = CreditOf(c, tx, r.MemberId);
        // Half a paisa of tolerance absorbs rounding in the stored sums.
        if (amount > credit + 0.005) throw new FitValidationException($"The member's advance is Rs. {Fmt.Amount(credit)} — you can refund at most that.", 400);
        var (fyKey, seq, no) = NextNo(c, tx, "fit_refunds", "fit_prefix_refund", "RF", date);
        var id = c.ExecuteScalar<long>(@"INSERT INTO fit_refunds(refund_no, fy_key, seq, member_id, date, amount, mode, reference, reason, paid_by)
VALUES (@no, @key, @seq, @MemberId, @date, @amount, @mode, @ref, @reason, @user) RETURNING id",
            new { no, key = fyKey, seq, r.MemberId, date = D(date), amount, mode, @ref = Opt(r.Reference), reason = r.Reason.Trim(), user }, tx);
        tx.Commit();
        AppLog.Info($"Refund {no} Rs. {amount} to member {r.MemberId} by {user}");
        return Refunds(null, null, r.MemberId).First(x => x.Id == id);
    }

    private static string? Opt(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();

    private static DateOnly? ParseDate(string? s, string label)
    {
        if (string.IsNullOrWhiteSpace(s)) return null;
        if (!DateOnly.TryParseExact(s.Trim(), "yyyy-MM-dd", out var d))
            throw new FitValidationException($"{label} must be a date (yyyy-mm-dd).", 400);
        return d;
    }

    // ---------------- memberships and bills ----------------

    /// <summary>Whether a valid payment has been received against this membership's bills.</summary>
    public static bool MembershipHasPayments(IDbConnection c, IDbTransaction? tx, long membershipId) =>
        c.ExecuteScalar<int>(@"SELECT COUNT(*) FROM fit_allocations a JOIN fit_invoices i ON i.id = a.invoice_id JOIN fit_payments p ON p.id = a.payment_id
WHERE i.membership_id=@membershipId AND p.status='Valid'", new { membershipId }, tx) > 0;

    /// <summary>Cancels the open bills of a membership that was removed — a package added by mistake.</summary>
    public static void CancelMembershipBills(IDbConnection c, IDbTransaction? tx, long membershipId, string user)
    {
        foreach (var b in c.Query<FitInvoice>("SELECT * FROM fit_invoices WHERE membership_id=@membershipId AND status='Open'", new { membershipId }, tx))
            CancelInTx(c, tx, b, "Package deleted (added by mistake)", user);
    }

    /// <summary>
    /// Raises a bill for every membership that doesn't have one yet — for packages added before billing existed,
    /// and any whose bill was deleted rather than cancelled.
    /// </summary>
    public static int EnsureMembershipInvoices()
    {
        using var c = Db.Open();
        // A membership with any bill, even a cancelled one, is skipped.
        var members = c.Query<FitMembership>(@"SELECT * FROM fit_memberships ms WHERE ms.status <> 'Cancelled'
  AND NOT EXISTS (SELECT 1 FROM fit_invoices i WHERE i.membership_id = ms.id) ORDER BY ms.id").ToList();
        if (members.Count == 0) return 0;
        // A single transaction covers every membership, so one failure bills none of them.
        using var tx = c.BeginTransaction();
        foreach (var m in members)
        {
            // Bill it on the day the membership was added, falling back to its start date when that isn't known.
            var added = DateOnly.TryParse(m.CreatedAt?.Split(' ')[0], out var createdDay) ? createdDay : m.Start;
            InvoiceForMembership(c, tx, m, added, m.CreatedBy ?? "system");
        }
        tx.Commit();
        AppLog.Info($"Created bills for {members.Count} existing fitness package(s)");
        return members.Count;
    }

    /// <summary>
    /// Cancels a bill by crediting it out. The amounts already paid against it are freed — what was paid stays paid — so the
    /// member ends up with that money as advance, spent on a later bill.
    /// </summary>
    /// <exception cref="FitValidationException">400 when there's no reason or the bill is already cancelled, 404 for an unknown bill.</exception>
    public static FitInvoice CancelInvoice(long id, string reason, string user)
    {
        if (string.IsNullOrWhiteSpace(reason)) throw new FitValidationException("Give a reason for cancelling the bill.", 400);
        using var c = Db.Open();
        using var tx = c.BeginTransaction();
        var inv = c.QueryFirstOrDefault<FitInvoice>("SELECT * FROM fit_invoices WHERE id=@id", new { id }, tx) ?? throw new FitValidationException("Bill not found.", 404);
        if (inv.Status == "Cancelled") throw new FitValidationException($"{inv.InvoiceNo} is already cancelled.", 400);
        CancelInTx(c, tx, inv, reason.Trim(), user);
        // A bill tied to a package is the membership's bill too — cancel the membership with it (giving back its
        // discount use) rather than leaving a package that exists unbilled.
        if (inv.MembershipId is { } mid)
        {
            // The discount is only read while the membership is still live, so its use is given
            // back once.
            var discountId = c.ExecuteScalar<long?>("SELECT discount_id FROM fit_memberships WHERE id=@mid AND status <> 'Cancelled'", new { mid }, tx);
            c.Execute("UPDATE fit_memberships SET status='Cancelled' WHERE id=@mid", new { mid }, tx);
            // MAX keeps the use count from going below 0.
            if (discountId is { } did) c.Execute("UPDATE fit_discounts SET used = MAX(used - 1, 0) WHERE id=@d", new { d = did }, tx);
        }
        // OpenBills only returns bills still 'Open', so the money freed from the cancelled bill
        // goes to the member's other bills.
        ApplyCredit(c, tx, inv.MemberId);
        tx.Commit();
        AppLog.Info($"Bill {inv.InvoiceNo} cancelled by {user}: {reason}");
        return Invoice(id)!;
    }

    /// <summary>
    /// Marks a bill cancelled under a credit-note number and backs the payments out of it. The bill's lines stay.
    /// The credit-note number is assigned in the same transaction as the update, so two cancellations can't be
    /// handed the same number.
    /// </summary>
    internal static void CancelInTx(IDbConnection c, IDbTransaction? tx, FitInvoice inv, string reason, string user)
    {
        // The number comes from today's fiscal year, not the bill's date.
        var creditNoteNo = NextCreditNoteNo(c, tx, Today);
        // With its allocations gone, the money paid on this bill counts as advance again. The
        // bill's lines and total are kept.
        c.Execute("DELETE FROM fit_allocations WHERE invoice_id=@Id", inv, tx);
        c.Execute(@"UPDATE fit_invoices SET status='Cancelled', credit_note_no=@cn, cancelled_at=datetime('now','localtime'), cancelled_by=@user, cancel_reason=@reason
WHERE id=@id", new { cn = creditNoteNo, user, reason, id = inv.Id }, tx);
    }

    /// <summary>
    /// Writes a credit note against a membership's open bill — a negative 'Credit' line cutting what's owed on it,
    /// with the bill's total updated to match. Returns the bill's number so the caller can say where the credit
    /// went. Null when the membership has no open bill, in which case the caller decides what it's for.
    /// </summary>
    public static string? CreditMembershipBill(IDbConnection c, IDbTransaction? tx, long membershipId, double amount, string description)
    {
        // When a membership has more than one open bill, the earliest-raised one is credited.
        var bill = c.ExecuteScalar<long?>(@"SELECT id FROM fit_invoices WHERE membership_id=@membershipId AND status='Open' ORDER BY id LIMIT 1", new { membershipId }, tx);
        if (bill is not { } billId) return null;
        return CreditInvoice(c, tx, billId, amount, description);
    }

    /// <summary>
    /// Writes a credit note against any open bill — a negative 'Credit' line cutting what's owed on it, with the
    /// bill's total updated to match. What's already been paid stays paid; what's left owed no longer includes the
    /// credited amount, so it comes back as a balance or an advance on the member's account. Returns the bill's
    /// number so the caller can say where the credit went.
    /// </summary>
    public static string CreditInvoice(IDbConnection c, IDbTransaction? tx, long invoiceId, double amount, string description)
    {
        var inv = c.QueryFirstOrDefault<FitInvoice>(InvoiceSelect + " WHERE i.id=@invoiceId", new { invoiceId }, tx)
                  ?? throw new FitValidationException("Bill not found.", 404);
        if (inv.Status != "Open") throw new FitValidationException($"{inv.InvoiceNo} is cancelled.", 400);
        // The credit is capped at the bill's total, so the total can't go below 0.
        amount = Math.Round(Math.Min(amount, inv.Total), 2);
        // A credit that rounds to nothing writes no line but still returns the bill number.
        if (amount <= 0.005) return inv.InvoiceNo;
        c.Execute(@"INSERT INTO fit_invoice_lines(invoice_id, kind, description, qty, rate, amount) VALUES (@Id, 'Credit', @description, 1, @neg, @neg)",
            new { inv.Id, description, neg = -amount }, tx);
        var newTotal = Math.Round(inv.Total - amount, 2);
        c.Execute("UPDATE fit_invoices SET total=@total WHERE id=@Id", new { total = newTotal, inv.Id }, tx);
        // What's been paid no longer fits the bill, so what's paid over the new total becomes the member's
        // advance — off the latest allocation first, which keeps the earlier instalments intact.
        var over = Math.Round(inv.Paid - newTotal, 2);
        foreach (var (allocId, allocAmount) in c.Query<(long Id, double Amount)>(
            @"SELECT a.id, a.amount FROM fit_allocations a JOIN fit_payments p ON p.id = a.payment_id
WHERE a.invoice_id=@Id AND p.status='Valid' ORDER BY a.id DESC", new { inv.Id }, tx))
        {
            if (over <= 0.005) break;
            // An allocation within half a paisa of what's over is removed outright rather than
            // left as a near-zero row.
            if (allocAmount <= over + 0.005)
            {
                c.Execute("DELETE FROM fit_allocations WHERE id=@id", new { id = allocId }, tx);
                over = Math.Round(over - allocAmount, 2);
            }
            else
            {
                c.Execute("UPDATE fit_allocations SET amount = amount - @over WHERE id=@id", new { over, id = allocId }, tx);
                over = 0;
            }
        }
        // The amount freed here becomes advance and is spent at once on the member's other open
        // bills, oldest due first.
        ApplyCredit(c, tx, inv.MemberId);
        return inv.InvoiceNo;
    }

    /// <summary>Re-allocates a member's advance against their open bills, oldest-due-first.</summary>
    private static void ApplyCredit(IDbConnection c, IDbTransaction? tx, long memberId)
    {
        // What each of the member's receipts still has left to spend, and what they've refunded back to them.
        var credit = c.Query<(long Id, double Left)>(@"SELECT p.id, p.amount - COALESCE((SELECT SUM(amount) FROM fit_allocations WHERE payment_id = p.id), 0.0)
FROM fit_payments p WHERE p.member_id=@memberId AND p.status='Valid' ORDER BY p.date, p.id", new { memberId }, tx)
            .Where(p => p.Left > 0.005).ToList();
        // Refunds aren't tied to a receipt, so they are charged against the oldest leftover
        // receipts first. Example: leftovers of 300 (older) and 500 with 400 refunded leave 0 and
        // 400, so only 400 is spent on bills.
        var refunded = c.ExecuteScalar<double>("SELECT COALESCE(SUM(amount), 0.0) FROM fit_refunds WHERE member_id=@memberId", new { memberId }, tx);
        var left = new List<(long Payment, double Amount)>();
        foreach (var p in credit)
        {
            var back = Math.Min(p.Left, refunded);
            refunded -= back;
            if (p.Left - back > 0.005) left.Add((p.Id, p.Left - back));
        }
        if (left.Count == 0) return;
        // Bills come oldest due first, and the earliest receipts are spent first.
        var bills = OpenBills(c, tx, memberId);
        int ci = 0;
        foreach (var b in bills)
        {
            var need = b.Balance;
            while (need > 0.005 && ci < left.Count)
            {
                var take = Math.Round(Math.Min(need, left[ci].Amount), 2);
                c.Execute("INSERT INTO fit_allocations(payment_id, invoice_id, amount) VALUES (@p, @b, @take)", new { p = left[ci].Payment, b = b.Id, take }, tx);
                need -= take;
                left[ci] = (left[ci].Payment, left[ci].Amount - take);
                // The loop moves to the next receipt only once this one is spent.
                if (left[ci].Amount <= 0.005) ci++;
            }
        }
    }

    /// <summary>The member's open bills, oldest due first (ties broken by bill id).</summary>
    private static List<FitInvoice> OpenBills(IDbConnection c, IDbTransaction? tx, long memberId) =>
        c.Query<FitInvoice>(InvoiceSelect + @" WHERE i.member_id=@memberId AND i.status='Open' ORDER BY i.due_date, i.id", new { memberId }, tx)
         .Where(i => i.Balance > 0.005).ToList();

    // ---------------- amount in words ----------------

    /// <summary>The amount spelled out for the receipt — rupees and paisa, the way the receipt shows it.</summary>
    public static string InWords(double amount)
    {
        // Example: 1234.5 gives "Rupees One Thousand Two Hundred Thirty Four and Fifty Paisa
        // Only".
        var rupees = (long)Math.Floor(Math.Round(amount, 2));
        // Rounding before Floor keeps 0.999 as one rupee and no paisa, not 99 paisa.
        var paisa = (int)Math.Round((Math.Round(amount, 2) - rupees) * 100);
        var words = "Rupees " + (rupees == 0 ? "Zero" : Words(rupees));
        if (paisa > 0) words += " and " + Words(paisa) + " Paisa";
        return words + " Only";
    }

    private static readonly string[] Ones = ["", "One", "Two", "Three", "Four", "Five", "Six", "Seven", "Eight", "Nine", "Ten",
        "Eleven", "Twelve", "Thirteen", "Fourteen", "Fifteen", "Sixteen", "Seventeen", "Eighteen", "Nineteen"];
    private static readonly string[] Tens = ["", "", "Twenty", "Thirty", "Forty", "Fifty", "Sixty", "Seventy", "Eighty", "Ninety"];

    private static string Words(long n)
    {
        // Words(0) is empty, which is why InWords writes "Zero" itself.
        if (n < 20) return Ones[n];
        if (n < 100) return Tens[n / 10] + (n % 10 > 0 ? " " + Ones[n % 10] : "");
        if (n < 1000) return Ones[n / 100] + " Hundred" + (n % 100 > 0 ? " " + Words(n % 100) : "");
        // Indian grouping: thousands run up to 99,999, lakhs start at 100,000 and crores at
        // 10,000,000. Example: 2,500,000 gives "Twenty Five Lakh".
        if (n < 100_000) return Words(n / 1000) + " Thousand" + (n % 1000 > 0 ? " " + Words(n % 1000) : "");
        if (n < 10_000_000) return Words(n / 100_000) + " Lakh" + (n % 100_000 > 0 ? " " + Words(n % 100_000) : "");
        // Crores beyond 99 recurse, so 1,000,000,000 gives "One Hundred Crore".
        return Words(n / 10_000_000) + " Crore" + (n % 10_000_000 > 0 ? " " + Words(n % 10_000_000) : "");
    }
}
