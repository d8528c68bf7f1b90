using System.Globalization;
using Dapper;
using DalleVan.Core;
using DalleVan.Data;

namespace DalleVan.Services;

/// <summary>
/// Day-close, the month report, and closed days. An Admin or Manager can close a calendar day —
/// count the drawer, record the difference, and further writes dated that day stay blocked. Every
/// collection report is built from this one place, so numbers always agree.
/// </summary>
public static class FitCollections
{
    /// <summary>Denominations from 1000 down, in notes — for the day-end cash count.</summary>
    public static readonly int[] Notes = [1000, 500, 100, 50, 20, 10, 5, 2, 1];

    /// <summary>
    /// Closings are looked up by this exact text, so it must stay yyyy-MM-dd.
    /// </summary>
    private static string D(DateOnly d) => d.ToString("yyyy-MM-dd");
    private static DateOnly Today => DateOnly.FromDateTime(DateTime.Today);
    private static bool IsCash(string mode) => mode.Equals("Cash", StringComparison.OrdinalIgnoreCase);

    public static FitDayClosing? Closing(string date)
    {
        using var c = Db.Open();
        return c.QueryFirstOrDefault<FitDayClosing>(
            "SELECT * FROM fit_day_closings WHERE date=@date", new { date });
    }

    /// <summary>Throws, with a clear message, when the day is closed — every day-dated write calls
    /// it, so nothing can quietly change figures already closed against the drawer.</summary>
    public static void EnsureOpen(System.Data.IDbConnection c, System.Data.IDbTransaction tx,
        DateOnly date, string what)
    {
        // The check runs inside the caller's transaction, on the same connection as the write it
        // guards.
        var closed = c.ExecuteScalar<int>(
            "SELECT COUNT(*) FROM fit_day_closings WHERE date=@d", new { d = D(date) }, tx) > 0;
        if (closed)
            throw new FitValidationException(
                $"{Fmt.Date(date)} is closed (day-end cash closing) — {what} isn't allowed. " +
                "An Admin or Manager can reopen the day in Collections.", 400);
    }

    /// <summary>Close a day only when someone actually counted it. Either the notes are entered
    /// (counts per denomination, so the counted total is verified) or a straight counted amount is.</summary>
    public static FitDayClosing Close(FitCloseRequest r, string user)
    {
        if (!DateOnly.TryParseExact(r.Date, "yyyy-MM-dd", out var date))
            throw new FitValidationException("Date must be yyyy-mm-dd.", 400);
        // "Today" is the machine's local date.
        if (date > Today) throw new FitValidationException("A future day can't be closed.", 400);

        double counted;
        string? denomsJson = null;
        if (r.Denominations is { Count: > 0 } notes)
        {
            // Each key must parse to one of Notes and each count must be 0 or more, so the note
            // path can never give a negative total.
            if (notes.Any(kv => !int.TryParse(kv.Key, out var den) || !Notes.Contains(den) || kv.Value < 0))
                throw new FitValidationException("Note counts must be 0 or more for Rs. 1000 … 1 notes.", 400);
            // For example, 3 × 1000 + 2 × 500 + 4 × 20 gives a counted total of 4,080.
            counted = notes.Sum(kv => (double)int.Parse(kv.Key) * kv.Value);
            // Only notes actually present are kept in the stored JSON.
            denomsJson = System.Text.Json.JsonSerializer.Serialize(
                notes.Where(kv => kv.Value > 0).ToDictionary(kv => kv.Key, kv => kv.Value));
        }
        else if (r.CashCounted is { } typed)
        {
            // A typed amount is used only when no note counts are sent; notes win when both are
            // given.
            counted = typed;
        }
        else throw new FitValidationException("Enter the cash counted in the drawer.", 400);
        if (counted < 0) throw new FitValidationException("Cash counted can't be negative.", 400);

        var day = Day(D(date));
        using var c = Db.Open();
        var exists = c.ExecuteScalar<int>(
            "SELECT COUNT(*) FROM fit_day_closings WHERE date=@d", new { d = D(date) }) > 0;
        if (exists) throw new FitValidationException($"{Fmt.Date(date)} is already closed.", 400);

        // A positive difference is a surplus and a negative one a shortage. For example, 5,200
        // expected and 5,150 counted gives -50.
        var diff = Math.Round(counted - day.CashExpected, 2);
        c.Execute("""
            INSERT INTO fit_day_closings(date, cash_expected, cash_counted, difference, total_collected, denominations, note, closed_by)
            VALUES (@d, @exp, @counted, @diff, @total, @denoms, @note, @user)
            """, new
        {
            d = D(date), exp = day.CashExpected, counted = Math.Round(counted, 2), diff,
            total = day.Net, denoms = denomsJson, note = string.IsNullOrWhiteSpace(r.Note) ? null : r.Note.Trim(),
            user,
        });
        AppLog.Info($"Fitness day {D(date)} closed by {user}: cash expected {day.CashExpected}, counted {counted}, difference {diff}");
        // The row is read back so the result carries the columns the table fills in.
        return Closing(D(date))!;
    }

    /// <summary>Reopen a closed day (Admin/Manager only).</summary>
    public static void Reopen(string date, string user)
    {
        using var c = Db.Open();
        // The delete count tells whether the day was closed. The date text must match the stored
        // yyyy-MM-dd exactly.
        var n = c.Execute("DELETE FROM fit_day_closings WHERE date=@date", new { date });
        if (n == 0) throw new FitValidationException("That day isn't closed.", 400);
        AppLog.Info($"Fitness day {date} reopened by {user}");
    }

    // ===== Day =====

    /// <summary>
    /// The close-day numbers. Cash received minus cash refunded, less expenses paid in cash, plus
    /// counter sales in cash, gives the cash that should be in the drawer — the figure the counted
    /// cash is checked against.
    /// </summary>
    public sealed record DayReport(string Date, double Received, double Refunded, double Net, int Receipts, int Voided,
        double CashExpected, List<ModeTotal> ByMode, List<StaffTotal> ByStaff,
        List<FitPayment> ReceiptList, List<FitRefund> RefundList, FitDayClosing? Closing,
        double PaidOut, double CashPaidOut, List<FitExpense> Expenses,
        double Shop = 0, double CashShop = 0, Dictionary<string, double>? ShopByMode = null);

    public static DayReport Day(string date)
    {
        var payments = FitBilling.Payments(date, date);
        // Voided payments stay in ReceiptList and are counted as Voided, but they are left out of
        // every total.
        var receipts = payments.Where(p => p.Status == "Valid").ToList();
        var refunds = FitBilling.Refunds(date, date);
        // Refund-only modes still get a row. Cash comes first, then the rest alphabetically.
        // Matching ignores case, and the first spelling seen becomes the label.
        var byMode = receipts.Select(p => p.Mode).Concat(refunds.Select(r => r.Mode))
            .Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(m => IsCash(m) ? 0 : 1).ThenBy(m => m)
            .Select(m =>
            {
                var got = receipts.Where(x => x.Mode.Equals(m, StringComparison.OrdinalIgnoreCase)).ToList();
                var back = refunds.Where(x => x.Mode.Equals(m, StringComparison.OrdinalIgnoreCase)).ToList();
                return new ModeTotal(m, got.Count, got.Sum(x => x.Amount), back.Count, back.Sum(x => x.Amount),
                    Math.Round(got.Sum(x => x.Amount) - back.Sum(x => x.Amount), 2));
            }).ToList();
        // Entries with no name are grouped under "—". Staff who only paid refunds still appear.
        var byStaff = receipts.Select(p => p.ReceivedBy ?? "—").Concat(refunds.Select(r => r.PaidBy ?? "—"))
            .Distinct()
            .Select(s =>
            {
                var got = receipts.Where(x => (x.ReceivedBy ?? "—") == s).ToList();
                var back = refunds.Where(x => (x.PaidBy ?? "—") == s).Sum(x => x.Amount);
                return new StaffTotal(s, got.Count, got.Sum(x => x.Amount), back, Math.Round(got.Sum(x => x.Amount) - back, 2));
            })
            .OrderByDescending(s => s.Received).ToList();

        var received = receipts.Sum(p => p.Amount);
        var refunded = refunds.Sum(r => r.Amount);
        var closing = Closing(date);
        var expenses = FitExpenses.List(date, date).Where(e => e.Status == "Valid").ToList();
        var paidOut = expenses.Sum(e => e.Amount);
        var cashPaidOut = expenses.Where(e => IsCash(e.Mode)).Sum(e => e.Amount);
        var shopSales = FitInventory.CounterSales(date, date);
        var cashShop = shopSales.Where(s => IsCash(s.Mode)).Sum(s => s.Amount);
        // For example, cash receipts of 8,000, cash refunds of 500, cash expenses of 1,200 and
        // cash shop sales of 300 give 6,600 expected in the drawer. Only cash moves count, while
        // PaidOut and Shop cover all modes.
        var cashExpected = Math.Round(
            receipts.Where(p => IsCash(p.Mode)).Sum(p => p.Amount)
            - refunds.Where(r => IsCash(r.Mode)).Sum(r => r.Amount)
            - cashPaidOut
            + cashShop, 2);
        return new DayReport(date, received, refunded, Math.Round(received - refunded, 2),
            receipts.Count, payments.Count - receipts.Count, cashExpected,
            byMode, byStaff, payments, refunds, closing,
            Math.Round(paidOut, 2), Math.Round(cashPaidOut, 2), expenses,
            Math.Round(shopSales.Sum(s => s.Amount), 2), Math.Round(cashShop, 2),
            shopSales.GroupBy(s => s.Mode).ToDictionary(g => g.Key, g => Math.Round(g.Sum(s => s.Amount), 2)));
    }

    public static List<DayRow> Days(string from, string to)
    {
        var receipts = FitBilling.Payments(from, to).Where(p => p.Status == "Valid").ToList();
        var refunds = FitBilling.Refunds(from, to);
        List<FitDayClosing> closings;
        using (var c = Db.Open())
            closings = c.Query<FitDayClosing>("SELECT * FROM fit_day_closings WHERE date BETWEEN @from AND @to",
                new { from, to }).ToList();
        var spent = FitExpenses.List(from, to).Where(e => e.Status == "Valid").ToList();
        var shop = FitInventory.CounterSales(from, to);
        // A day is listed only if it has a receipt, refund, closing, expense or shop sale.
        // Ordering the yyyy-MM-dd text also orders the dates.
        return receipts.Select(p => p.Date)
            .Concat(refunds.Select(r => r.Date))
            .Concat(closings.Select(x => x.Date))
            .Concat(spent.Select(e => e.Date))
            .Concat(shop.Select(s => s.Date))
            .Distinct().OrderBy(x => x)
            .Select(d =>
            {
                var day = receipts.Where(x => x.Date == d).ToList();
                var refund = refunds.Where(x => x.Date == d).ToList();
                var closing = closings.FirstOrDefault(x => x.Date == d);
                // Grouping here is case-sensitive, unlike Day. A refund in a mode with no receipts
                // becomes a negative entry. For example, Cash 2,000 received and 300 refunded
                // gives Cash 1,700.
                var split = day.GroupBy(x => x.Mode).ToDictionary(g => g.Key, g => g.Sum(x => x.Amount));
                foreach (var g in refund.GroupBy(x => x.Mode))
                    split[g.Key] = split.GetValueOrDefault(g.Key) - g.Sum(x => x.Amount);
                var dayExpenses = spent.Where(x => x.Date == d).ToList();
                var dayShop = shop.Where(x => x.Date == d).ToList();
                // This uses the same formula as Day, so the list and the close screen agree. It is
                // rounded once, at the end.
                var cashExpected = day.Where(x => IsCash(x.Mode)).Sum(x => x.Amount)
                    - refund.Where(x => IsCash(x.Mode)).Sum(x => x.Amount)
                    - dayExpenses.Where(x => IsCash(x.Mode)).Sum(x => x.Amount)
                    + dayShop.Where(x => IsCash(x.Mode)).Sum(x => x.Amount);
                return new DayRow(d, day.Count, day.Sum(x => x.Amount), refund.Sum(x => x.Amount),
                    Math.Round(day.Sum(x => x.Amount) - refund.Sum(x => x.Amount), 2),
                    Math.Round(cashExpected, 2), split,
                    closing != null, closing?.Difference,
                    Math.Round(dayExpenses.Sum(x => x.Amount), 2), Math.Round(dayShop.Sum(x => x.Amount), 2));
            }).ToList();
    }

    // ===== Month report =====

    /// <summary>
    /// The month report — billings and cash received, by month, by package, by type, by kind,
    /// membership movement and the advance position, alongside each other so they agree.
    /// </summary>
    public sealed record MonthReport(string From, string To,
        double Billed, double Collected, double Refunded, double Net,
        double Advance, List<MonthRow> Months,
        List<GroupTotal> ByPackage, List<GroupTotal> ByType, List<GroupTotal> ByKind);

    /// <summary>The months that make up a calendar range (Nepali months when the range starts on
    /// the 1st of one and Nepali dates are shown) — the first and last month may be partial where
    /// the range starts or ends mid-month, and no month strays outside the range.
    /// Each carries its own totals, so the months sum to the range.</summary>
    public static List<(string Label, DateOnly From, DateOnly To)> Months(DateOnly from, DateOnly to)
    {
        var months = new List<(string, DateOnly, DateOnly)>();
        // Nepali months are used only when the range starts on the 1st of a Nepali month and
        // Nepali display is on.
        var nepali = NepaliDate.FromAd(from) is { Day: 1 } && Fmt.ShowBs;
        // The range is capped at 60 months.
        for (var d = from; d <= to && months.Count < 60;)
        {
            DateOnly end;
            string label;
            // A date whose Nepali year is unsupported falls back to the Gregorian month for that
            // stretch.
            if (nepali && NepaliDate.FromAd(d) is { } nd && NepaliDate.IsSupportedYear(nd.Year))
            {
                end = NepaliDate.MonthRange(nd.Year, nd.Month).To;
                label = $"{NepaliDate.MonthsEn[nd.Month - 1]} {nd.Year}";
            }
            else
            {
                end = new DateOnly(d.Year, d.Month, DateTime.DaysInMonth(d.Year, d.Month));
                label = d.ToString("MMM yyyy", CultureInfo.InvariantCulture);
            }
            if (end > to) end = to;
            months.Add((label, d, end));
            // Each month starts the day after the last one ends. For example, 2024-01-15 to
            // 2024-03-10 gives Jan 15–31, Feb 1–29 and Mar 1–10.
            d = end.AddDays(1);
        }
        return months;
    }

    public static MonthReport Month(string fromText, string toText)
    {
        // SQL filters use the text as given, while the month splits use the parsed dates, so both
        // must name the same days.
        var from = DateOnly.Parse(fromText);
        var to = DateOnly.Parse(toText);
        using var c = Db.Open();
        // Only invoices with status 'Open' count as billed.
        var bills = c.Query<(long Id, string Date, double Total, long? MembershipId, string? Package, string? Kind, long? PackageId)>("""
            SELECT i.id, i.date, i.total, i.membership_id, ms.package_name, ms.kind, ms.package_id
            FROM fit_invoices i LEFT JOIN fit_memberships ms ON ms.id = i.membership_id
            WHERE i.status = 'Open' AND i.date BETWEEN @from AND @to
            """, new { from = fromText, to = toText }).ToList();
        // Receipts are counted per allocation, so a payment split across charges lands on each.
        var applied = c.Query<(string Date, double Amount, long? MembershipId, string? Package, string? Kind, long? PackageId, long FeeIsZero)>("""
            SELECT p.date, a.amount, i.membership_id, ms.package_name, ms.kind, ms.package_id,
                   CASE WHEN i.membership_id IS NOT NULL AND ms.fee = 0 THEN 1 ELSE 0 END
            FROM fit_allocations a JOIN fit_payments p ON p.id = a.payment_id JOIN fit_invoices i ON i.id = a.invoice_id
            LEFT JOIN fit_memberships ms ON ms.id = i.membership_id
            WHERE p.status = 'Valid' AND p.date BETWEEN @from AND @to
            """, new { from = fromText, to = toText }).ToList();
        var pays = c.Query<(string Date, double Amount)>(
            "SELECT date, amount FROM fit_payments WHERE status='Valid' AND date BETWEEN @from AND @to",
            new { from = fromText, to = toText }).ToList();
        var outgo = c.Query<(string Date, double Amount)>(
            "SELECT date, amount FROM fit_refunds WHERE date BETWEEN @from AND @to",
            new { from = fromText, to = toText }).ToList();
        // New joinings are counted by start date, with cancelled memberships left out. Only "New"
        // and "Renewal" appear per month.
        var memberships = c.Query<(string StartDate, string? Kind)>("""
            SELECT start_date, kind FROM fit_memberships WHERE status <> 'Cancelled' AND start_date BETWEEN @from AND @to
            """, new { from = fromText, to = toText }).ToList();
        var typeLinks = c.Query<(long PackageId, string Name, string Color)>("""
            SELECT pt.package_id, t.name, t.color FROM fit_package_types pt JOIN fit_types t ON t.id = pt.type_id
            """).ToLookup(x => x.PackageId);

        // Per month inside the range — the first and last may be partial, and nothing strays
        // outside the range, so the months sum to it.
        var months = new List<MonthRow>();
        double? prev = null;
        foreach (var m in Months(from, to))
        {
            var label = m.Label; var f = m.From; var t = m.To;
            var billed = bills.Where(b => InRange(b.Date, f, t)).Sum(b => b.Total);
            var monthCollected = pays.Where(p => InRange(p.Date, f, t)).Sum(p => p.Amount);
            var monthRefunded = outgo.Where(r => InRange(r.Date, f, t)).Sum(r => r.Amount);
            var net = Math.Round(monthCollected - monthRefunded, 2);
            months.Add(new MonthRow(label, D(f), D(t), Math.Round(billed, 2), Math.Round(monthCollected, 2), Math.Round(monthRefunded, 2), net,
                memberships.Count(s => InRange(s.StartDate, f, t) && s.Kind == "New"),
                memberships.Count(s => InRange(s.StartDate, f, t) && s.Kind == "Renewal"),
                f <= Today && prev is { } pv && pv != 0 ? Math.Round((net - pv) / Math.Abs(pv) * 100, 1) : null));
            prev = net;
        }

        // By package/type: billings (what was owed, per invoice) and receipts (what came in, per
        // payment), side by side.
        var byPackage = bills.Select(b => Group(b.Package, b.MembershipId))
            .Concat(applied.Select(a => Group(a.Package, a.MembershipId)))
            .Distinct()
            .Select(n => new GroupTotal(n, null, bills.Count(b => Group(b.Package, b.MembershipId) == n),
                Math.Round(bills.Where(b => Group(b.Package, b.MembershipId) == n).Sum(b => b.Total), 2),
                Math.Round(applied.Where(a => Group(a.Package, a.MembershipId) == n).Sum(a => a.Amount), 2)))
            .OrderByDescending(g => g.Collected).ThenByDescending(g => g.Billed).ToList();
        // A charge split across types must not be credited twice.
        var typeTotals = new Dictionary<string, (string Color, double Billed, double Collected, int Count)>();
        void AddTo(long? packageId, double billed, double collected, int count)
        {
            // A package linked to several types splits its billed and collected amounts evenly,
            // but each type still gets the full count. For example, a 3,000 invoice on a package
            // with two types gives 1,500 to each type and a count of 1 to each. So the type counts
            // can add up to more than the number of invoices.
            var links = packageId is { } p ? typeLinks[p].ToList() : [];
            if (links.Count == 0)
                links = [(0, packageId is null ? "Add-ons / other" : "(no type)", "#94a3b8")];
            foreach (var l in links)
            {
                // Types are keyed by name, so two types sharing a name merge into one row, and the
                // latest non-null colour wins.
                var cur = typeTotals.TryGetValue(l.Name, out var x) ? x : (l.Color, 0, 0, 0);
                typeTotals[l.Name] = (l.Color ?? cur.Color, cur.Billed + billed / links.Count,
                    cur.Collected + collected / links.Count, cur.Count + count);
            }
        }
        // Invoices add a count of 1 and allocations add 0, so a type's count is its invoices. A
        // membership with no package id is passed as -1 so it stays apart from the add-on row.
        foreach (var b in bills) AddTo(b.MembershipId is null ? (long?)null : b.PackageId ?? -1, b.Total, 0, 1);
        foreach (var a in applied) AddTo(a.MembershipId is null ? (long?)null : a.PackageId ?? -1, 0, a.Amount, 0);
        var byType = typeTotals.Select(kv => new GroupTotal(kv.Key, kv.Value.Color, kv.Value.Count,
                Math.Round(kv.Value.Billed, 2), Math.Round(kv.Value.Collected, 2)))
            .OrderByDescending(g => g.Collected).ThenByDescending(g => g.Billed).ToList();
        // By kind — an add-on invoice is its own row: revenue, but no membership.
        var billKinds = bills.Select(b => (Kind(b.Kind, b.MembershipId, false), b.Total)).ToList();
        // Only receipts use the zero-fee flag. A zero-fee membership's receipts go to "Transfer
        // fee" while its invoice is grouped by its kind, so billed and collected for one charge
        // can sit on different rows.
        var appliedKinds = applied.Select(a => (Kind(a.Kind, a.MembershipId, a.FeeIsZero == 1), a.Amount)).ToList();
        var byKind = billKinds.Select(x => x.Item1).Concat(appliedKinds.Select(x => x.Item1)).Distinct()
            .Select(k => new GroupTotal(k, null, billKinds.Count(x => x.Item1 == k),
                Math.Round(billKinds.Where(x => x.Item1 == k).Sum(x => x.Item2), 2),
                Math.Round(appliedKinds.Where(x => x.Item1 == k).Sum(x => x.Item2), 2)))
            .OrderByDescending(g => g.Collected).ToList();

        // Collected includes installments, transfer fees and add-ons; Advance is what came in
        // during the range and isn't allocated to a charge.
        var collected = pays.Sum(p => p.Amount);
        var refunded = outgo.Sum(r => r.Amount);
        // Advance is the part of valid payments not allocated to any charge. For example, payments
        // of 10,000 with allocations of 8,500 give an advance of 1,500. Allocations are picked by
        // payment date, not invoice date.
        var advance = Math.Round(collected - applied.Sum(a => a.Amount), 2);
        return new MonthReport(fromText, toText, Math.Round(bills.Sum(b => b.Total), 2), Math.Round(collected, 2),
            Math.Round(refunded, 2), Math.Round(collected - refunded, 2), advance, months, byPackage, byType, byKind);
    }

    /// <summary>
    /// This is an ordinal text compare, inclusive at both ends. It matches date order only because
    /// stored dates are yyyy-MM-dd.
    /// </summary>
    private static bool InRange(string d, DateOnly f, DateOnly t) =>
        string.CompareOrdinal(d, f.ToString("yyyy-MM-dd")) >= 0 && string.CompareOrdinal(d, t.ToString("yyyy-MM-dd")) <= 0;

    /// <summary>A charge's group on the package axis: its package's name, else "Other charges (add-ons)".</summary>
    private static string Group(string? package, long? membershipId) =>
        membershipId is null ? "Other charges (add-ons)" : package ?? "(deleted package)";

    /// <summary>A charge's kind on the membership-movement axis.</summary>
    private static string Kind(string? kind, long? membershipId, bool zeroFee) => membershipId is null
        ? "Add-on charges"
        : zeroFee ? "Transfer fee"
        : kind switch { "New" => "New joining", "Renewal" => "Renewal", "Upgrade" => "Upgrade",
            "Downgrade" => "Downgrade", "Transfer" => "Transfer fee", var x => x ?? "Other" };
}
