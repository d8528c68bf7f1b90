using Dapper;
using Microsoft.Data.Sqlite;
using DalleVan.Core;
using DalleVan.Data;

namespace DalleVan.Services;

/// <summary>
/// The gym's spending ledger and its profit view.
///
/// Only Valid expenses count in totals. To reverse one, the owner voids it,
/// which keeps the record but stops it counting. Cash expenses are subject to
/// the cash-book day locking, so an entry can't be added, changed or voided on
/// a closed day. Expenses that come from trainer commission payouts are booked
/// automatically and can only be changed through the payout.
///
/// On the profit side the ledger is read together with the collections' month
/// report and the front-desk counter sales.
/// </summary>
public static class FitExpenses
{
    /// <summary>
    /// LEFT JOIN so an expense whose category row is gone still lists, with a null category name
    /// and group.
    /// </summary>
    const string Select = "SELECT e.*, c.name AS category_name, c.grp AS category_group FROM fit_expenses e LEFT JOIN fit_expense_categories c ON c.id = e.category_id";

    /// <summary>The server's notion of today — an expense can't be dated after it.</summary>
    static DateOnly Today => DateOnly.FromDateTime(DateTime.Today);

    /// <summary>
    /// Dates are stored as zero-padded yyyy-MM-dd text, so BETWEEN and ordinal comparisons order
    /// them correctly.
    /// </summary>
    static string D(DateOnly d) => d.ToString("yyyy-MM-dd");
    static bool IsCash(string mode) => mode.Equals("Cash", StringComparison.OrdinalIgnoreCase);

    public static List<FitExpense> List(string from, string to)
    {
        using var c = Db.Open();
        // Both ends are inclusive. Same-day entries come newest first by id.
        var rows = c.Query<FitExpense>(Select + " WHERE e.date BETWEEN @from AND @to ORDER BY e.date DESC, e.id DESC", new { from, to }).ToList();
        // This checks the disk for every row, so it costs one or two file probes per expense.
        foreach (var r in rows) r.HasDoc = DocFile(r.Id) != null;
        return rows;
    }

    public static FitExpense Get(long id)
    {
        using var c = Db.Open();
        var r = c.QueryFirstOrDefault<FitExpense>(Select + " WHERE e.id=@id", new { id })
                ?? throw new FitValidationException("Expense not found.", 404);
        r.HasDoc = DocFile(id) != null;
        return r;
    }

    /// <summary>
    /// The next voucher number — sequenced per financial year, not per day or
    /// per category, so it reads like a real ledger.
    /// </summary>
    static (string Key, int Seq, string No) NextNo(System.Data.IDbConnection c, System.Data.IDbTransaction? tx, DateOnly date)
    {
        var key = FitBilling.FyKey(date);
        // The sequence starts at 1 for a year with no rows. Voided rows keep their seq, so their
        // numbers stay taken. For example, if seqs 1 to 7 exist, the next is 8, formatted 0008.
        var seq = c.ExecuteScalar<int>("SELECT COALESCE(MAX(seq), 0) + 1 FROM fit_expenses WHERE fy_key=@key", new { key }, tx);
        return (key, seq, $"{Repo.Setting("fit_prefix_expense", "EXP")}-{key}-{seq:0000}");
    }

    /// <summary>Create (id 0) or change a manual expense. Editing keeps its voucher number even if the date moves under a new financial year.</summary>
    public static FitExpense Save(long id, FitExpenseBody b, string user)
    {
        // A blank date means today. Only exact yyyy-MM-dd is accepted.
        var date = string.IsNullOrWhiteSpace(b.Date)
            ? Today
            : DateOnly.TryParseExact(b.Date.Trim(), "yyyy-MM-dd", out var p)
                ? p
                : throw new FitValidationException("Date must be yyyy-mm-dd.");
        if (date > Today) throw new FitValidationException("An expense can't be dated in the future.");
        // Rounding comes before the zero check, so 0.004 rounds to 0.00 and is rejected.
        var amount = Math.Round(b.Amount, 2);
        if (amount <= 0) throw new FitValidationException("Amount must be more than 0.");
        if (b.CategoryId == null) throw new FitValidationException("Choose the expense category.");

        using var c = Db.Open();
        if (c.ExecuteScalar<int>("SELECT COUNT(*) FROM fit_expense_categories WHERE id=@CategoryId", b) == 0)
            throw new FitValidationException("That category no longer exists.");
        // A missing mode defaults to Cash. The configured spelling is what gets stored, so IsCash
        // and reports see one string per mode.
        var mode = c.ExecuteScalar<string>("SELECT name FROM fit_payment_modes WHERE name = @m COLLATE NOCASE", new { m = (b.Mode ?? "Cash").Trim() })
                   ?? throw new FitValidationException($"\"{b.Mode}\" isn't a payment mode (Master Setup → Payment Modes).");

        using var tx = c.BeginTransaction();
        if (IsCash(mode)) FitCollections.EnsureOpen(c, tx, date, "paying a cash expense on that day");
        if (id == 0)
        {
            // Numbering happens inside the transaction, so the MAX read and the insert are
            // committed together.
            var (key, seq, no) = NextNo(c, tx, date);
            id = c.ExecuteScalar<long>("INSERT INTO fit_expenses(voucher_no, fy_key, seq, date, category_id, amount, mode, paid_to, reference, description, created_by)\n" +
                "VALUES (@no, @key, @seq, @d, @CategoryId, @amount, @mode, @paidTo, @ref, @desc, @user) RETURNING id",
                new { no, key, seq, d = D(date), b.CategoryId, amount, mode, paidTo = TrimOrNull(b.PaidTo), @ref = TrimOrNull(b.Reference), desc = TrimOrNull(b.Description), user }, tx);
        }
        else
        {
            // This is re-read under the transaction so the status and source checks see the row as
            // it is now.
            var prev = c.QueryFirstOrDefault<FitExpense>("SELECT * FROM fit_expenses WHERE id=@id", new { id }, tx) ?? throw new FitValidationException("Expense not found.", 404);
            if (prev.Status == "Void") throw new FitValidationException($"{prev.VoucherNo} is void.");
            if (prev.Source != "Manual") throw new FitValidationException("This expense comes from a trainer payout — change the payout instead.");
            if (IsCash(prev.Mode)) FitCollections.EnsureOpen(c, tx, DateOnly.Parse(prev.Date), "changing " + prev.VoucherNo);
            // voucher_no, fy_key and seq are left untouched, so the number survives a date change.
            c.Execute("UPDATE fit_expenses SET date=@d, category_id=@CategoryId, amount=@amount, mode=@mode, " +
                      "paid_to=@paidTo, reference=@ref, description=@desc WHERE id=@id",
                new { id, d = D(date), b.CategoryId, amount, mode, paidTo = TrimOrNull(b.PaidTo), @ref = TrimOrNull(b.Reference), desc = TrimOrNull(b.Description) }, tx);
        }
        // This commits before Get, because Get opens its own connection and would not see
        // uncommitted changes.
        tx.Commit();
        var saved = Get(id);
        AppLog.Info($"Expense {saved.VoucherNo} Rs. {saved.Amount} ({saved.CategoryName}) saved by {user}");
        return saved;
    }

    /// <summary>Void an expense — kept on record, stops counting.</summary>
    public static FitExpense Void(long id, string reason, string user)
    {
        if (string.IsNullOrWhiteSpace(reason)) throw new FitValidationException("Give a reason for voiding the expense.");
        using var c = Db.Open();
        using var tx = c.BeginTransaction();
        var prev = c.QueryFirstOrDefault<FitExpense>("SELECT * FROM fit_expenses WHERE id=@id", new { id }, tx) ?? throw new FitValidationException("Expense not found.", 404);
        if (prev.Status == "Void") throw new FitValidationException($"{prev.VoucherNo} is already void.");
        if (prev.Source != "Manual") throw new FitValidationException("This expense comes from a trainer payout — delete the payout instead.");
        if (IsCash(prev.Mode)) FitCollections.EnsureOpen(c, tx, DateOnly.Parse(prev.Date), "voiding " + prev.VoucherNo);
        // The row is kept. Totals skip it because the P&L only takes Valid rows.
        c.Execute("UPDATE fit_expenses SET status='Void', void_reason=@reason, void_by=@user WHERE id=@id", new { id, reason = reason.Trim(), user }, tx);
        tx.Commit();
        AppLog.Info($"Expense {prev.VoucherNo} voided by {user}: {reason}");
        return Get(id);
    }

    // ---------------- bill scan ----------------

    static string Dir => Path.Combine(AppPaths.DataDir, "fitness", "expenses");

    /// <summary>The scanned bill for one expense, if any — PDF or picture.</summary>
    public static string? DocFile(long id) =>
        new[] { "pdf", "png" }.Select(x => Path.Combine(Dir, $"exp-{id}.{x}")).FirstOrDefault(File.Exists);

    public static void SetDoc(long id, Stream s)
    {
        // This throws 404 for an unknown id before anything is written to disk.
        Get(id);
        // The upload is buffered so its header can be sniffed and then read again as an image.
        using var ms = new MemoryStream();
        s.CopyTo(ms);
        var b = ms.ToArray();
        Directory.CreateDirectory(Dir);
        // The existing scan is removed before the new one is written, so a PDF replacing a PNG (or
        // the reverse) leaves one file. DocFile would otherwise prefer the PDF.
        var old = DocFile(id);
        // A leading "%PDF" is kept as-is. Anything else must decode as an image and is re-encoded
        // as PNG.
        if (b.Length > 4 && b[0] == '%' && b[1] == 'P' && b[2] == 'D' && b[3] == 'F')
        {
            if (old != null) File.Delete(old);
            File.WriteAllBytes(Path.Combine(Dir, $"exp-{id}.pdf"), b);
        }
        else
        {
            // CopyTo left the position at the end.
            ms.Position = 0;
            using var img = System.Drawing.Image.FromStream(ms);
            if (old != null) File.Delete(old);
            img.Save(Path.Combine(Dir, $"exp-{id}.png"), System.Drawing.Imaging.ImageFormat.Png);
        }
    }

    // ---------------- the commission link ----------------

    /// <summary>Putting a trainer's commission payout on the books as an expense.</summary>
    public static void RecordCommission(System.Data.IDbConnection c, System.Data.IDbTransaction? tx,
        long payoutId, string trainerName, double amount, DateOnly paidOn, string mode, string user)
        => RecordAuto(c, tx, "Commission", payoutId, "Trainer Commission", "People", trainerName,
            "Trainer commission payout", amount, paidOn, mode, user);

    /// <summary>
    /// This deletes rather than voids, so the payout's expense leaves no record behind.
    /// </summary>
    public static void DeleteCommission(System.Data.IDbConnection c, System.Data.IDbTransaction? tx, long payoutId)
        => DeleteAuto(c, tx, "Commission", payoutId);

    /// <summary>
    /// Putting a payment made somewhere else on the books as an expense. It is
    /// inserted `OR IGNORE`, and the voucher number comes from the expense's own
    /// date rather than today's. `c` and `tx` ride on the caller's own connection
    /// and transaction, so the expense and the payment land or fall together.
    /// </summary>
    public static void RecordAuto(System.Data.IDbConnection c, System.Data.IDbTransaction? tx,
        string source, long sourceId, string category, string group,
        string paidTo, string description, double amount, DateOnly date, string mode, string user)
    {
        // The category, found by name and created if this is the first of its kind.
        var catId = c.ExecuteScalar<long?>("SELECT id FROM fit_expense_categories WHERE name=@category", new { category }, tx)
                    ?? c.ExecuteScalar<long>("INSERT INTO fit_expense_categories(name, grp) VALUES (@category, @group) RETURNING id", new { category, group }, tx);
        // Store the configured mode name, so it's the same string an owner-entered
        // row would carry. Free text only when no such mode is configured.
        var resolvedMode = c.ExecuteScalar<string?>("SELECT name FROM fit_payment_modes WHERE name = @mode COLLATE NOCASE", new { mode }, tx) ?? mode;
        // The voucher is numbered in the financial year of the payment date, even during a later
        // backfill.
        var (key, seq, no) = NextNo(c, tx, date);
        // A row that hits a uniqueness constraint is skipped silently and the existing row stays
        // as it is.
        c.Execute("INSERT OR IGNORE INTO fit_expenses(voucher_no, fy_key, seq, date, category_id, amount, mode, paid_to, description, source, source_id, created_by)\n" +
                  "VALUES (@no, @key, @seq, @d, @cat, @amount, @payMode, @paidTo, @description, @source, @sourceId, @user)",
            new { no, key, seq, d = date.ToString("yyyy-MM-dd"), cat = catId, amount, payMode = resolvedMode, paidTo, description, source, sourceId, user }, tx);
    }

    /// <summary>
    /// This removes every expense for the source id, whatever its status.
    /// </summary>
    public static void DeleteAuto(System.Data.IDbConnection c, System.Data.IDbTransaction? tx, string source, long sourceId)
        => c.Execute("DELETE FROM fit_expenses WHERE source=@source AND source_id=@sourceId", new { source, sourceId }, tx);

    /// <summary>Backfill expenses for any commission payout that predates this link.</summary>
    public static void EnsureCommissionExpenses()
    {
        using var c = Db.Open();
        // NOT EXISTS limits this to payouts with no expense row, so running it again only fills
        // gaps.
        var missing = c.Query<(long Id, string Name, double Amount, string PaidOn, string Mode, string? PaidBy)>(
            "SELECT p.id, t.name, p.amount, p.paid_on, p.mode, p.paid_by FROM fit_commission_payouts p JOIN fit_trainers t ON t.id = p.trainer_id\n" +
            "WHERE NOT EXISTS (SELECT 1 FROM fit_expenses e WHERE e.source='Commission' AND e.source_id = p.id)").ToList();
        if (missing.Count == 0) return;
        // One transaction for the whole backfill, so a failure on any payout books none of them.
        using var tx = c.BeginTransaction();
        foreach (var m in missing)
            RecordCommission(c, tx, m.Id, m.Name, m.Amount, DateOnly.Parse(m.PaidOn), m.Mode, m.PaidBy!);
        tx.Commit();
        AppLog.Info($"Created expenses for {missing.Count} earlier commission payout(s)");
    }

    // ---------------- the P&L ----------------

    /// <summary>
    /// The profit-and-loss statement for a date range: money collected (the
    /// collections' month report plus front-desk counter sales), Valid expenses
    /// and net — overall and by month — with the expenses broken down by
    /// category and by group, and the money-in lines listed on their own.
    /// </summary>
    public static object Pnl(string from, string to)
    {
        // The statement's months come from the collections report, not from the expense dates.
        var report = FitCollections.Month(from, to);
        // Void expenses are dropped here, so every total below counts Valid ones only.
        var ledger = List(from, to).Where(e => e.Status == "Valid").ToList();
        var shopSales = FitInventory.CounterSales(from, to);

        // One statement row per month of the collections report.
        var months = report.Months.Select(m =>
        {
            var expenses = Math.Round(ledger.Where(e => InRange(e.Date, m.From, m.To)).Sum(e => e.Amount), 2);
            // Money in for a month is the collections net plus counter sales dated in that month.
            var collected = Math.Round(m.Net
                + shopSales.Where(s => InRange(s.Date, m.From, m.To)).Sum(s => s.Amount), 2);
            var monthNet = Math.Round(collected - expenses, 2);
            // Margin is null when nothing was collected, which avoids dividing by zero. For
            // example, 50000 collected against 35000 spent gives a net of 15000 and a margin of
            // 30.0.
            return new PnlMonth(m.Label, m.From, m.To, collected, expenses, monthNet,
                collected > 0 ? Math.Round(monthNet / collected * 100, 1) : null);
        }).ToList();

        var totalExp = Math.Round(ledger.Sum(e => e.Amount), 2);

        // Breakdown by category and by group (grp). They're independent slices of the
        // same money, so each one adds up to the total on its own.
        var byCategory = ledger
            .GroupBy(e => (Name: e.CategoryName ?? "(no category)", e.CategoryGroup))
            .Select(g => new PnlGroup(g.Key.Name, g.Key.CategoryGroup, Math.Round(g.Sum(e => e.Amount), 2),
                totalExp > 0 ? Math.Round(g.Sum(e => e.Amount) / totalExp * 100, 1) : 0))
            .OrderByDescending(g => g.Amount).ToList();

        // A null group falls under "Other". Percentages are rounded each, so they may not sum to
        // exactly 100.
        var byGroup = ledger.GroupBy(e => e.CategoryGroup ?? "Other")
            .Select(g => new PnlGroup(g.Key, null, Math.Round(g.Sum(e => e.Amount), 2),
                totalExp > 0 ? Math.Round(g.Sum(e => e.Amount) / totalExp * 100, 1) : 0))
            .OrderByDescending(g => g.Amount).ToList();

        // Kinds with nothing collected are left out. The percent slot is unused for money-in
        // lines.
        var inflows = report.ByKind.Where(k => k.Collected != 0)
            .Select(k => new PnlGroup(k.Name, null, k.Collected, 0)).ToList();
        // The 0.005 threshold hides amounts that would show as 0.00.
        if (report.Advance > 0.005) inflows.Add(new PnlGroup("Advance received (not yet billed)", null, report.Advance, 0));
        var shopTotal = Math.Round(shopSales.Sum(s => s.Amount), 2);
        if (shopTotal > 0.005) inflows.Add(new PnlGroup("Shop sales (counter)", null, shopTotal, 0));
        // Refunds are listed as a negative line.
        if (report.Refunded > 0.005) inflows.Add(new PnlGroup("Less: refunds", null, -report.Refunded, 0));
        var net = Math.Round(report.Net + shopTotal, 2);

        return new
        {
            from,
            to,
            collected = net,
            billed = report.Billed,
            expenses = totalExp,
            net = Math.Round(net - totalExp, 2),
            marginPct = net > 0 ? Math.Round((net - totalExp) / net * 100, 1) : (double?)null,
            months,
            inflows,
            byCategory,
            byGroup
        };
    }

    /// <summary>Trimmed text, or null when blank.</summary>
    internal static string? TrimOrNull(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();

    /// <summary>Whether a yyyy-MM-dd date falls within from..to, both ends included.</summary>
    internal static bool InRange(string d, string from, string to) =>
        string.CompareOrdinal(d, from) >= 0 && string.CompareOrdinal(d, to) <= 0;
}
