using System.Text.Json;
using Dapper;
using DalleVan.Core;
using DalleVan.Data;

namespace DalleVan.Services;

public static partial class Payroll
{
    // ════════════════════════════════════════════════════════════════
    // Funds & taxes: the funds and insurances on the salary, with an account of each
    // ════════════════════════════════════════════════════════════════
    /// <summary>The schemes a head can be tied to, so its balance is followed in the book —
    /// the code, as payroll_heads.scheme stores it.</summary>
    public static readonly string[] Schemes = { "SSF", "EPF", "CIT", "Pension", "LifeInsurance", "HealthInsurance", "BuildingInsurance" };

    /// <summary>What an entry adds to the amount still to deposit — the staff share plus the office's,
    /// less what was deposited; nothing for an allowance.</summary>
    private static double Due(Entry e) => e.Kind == "Addition" ? 0 : e.StaffShare + e.EmployerShare - e.Deposited;

    /// <summary>A typed text, trimmed — or null when nothing was typed.</summary>
    internal static string? Blank(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();

    /// <summary>One salary's contribution to a ledger, or one deposit against it (DepositId set).</summary>
    private sealed record Entry(string Key, string Ledger, string Kind, long EmployeeId, string Staff,
        string Date, string Particulars, double StaffShare, double EmployerShare, double Deposited, long? DepositId);

    /// <summary>A posted salary line, as the funds book reads it.</summary>
    private sealed class PostedRow
    {
        public long EmployeeId { get; set; }
        public double Tax { get; set; }
        public string? Detail { get; set; }
        public string Name { get; set; } = "";
        public string ToDate { get; set; } = "";
        public string Label { get; set; } = "";
    }

    /// <summary>Every posted salary's contribution to every ledger — the list the books, the
    /// registers and the accounts work off.</summary>
    private static List<Entry> SalaryEntries()
    {
        // Any detail that can't be read stops the whole book, so fund balances never quietly leave
        // out a salary.
        var heads = Heads();
        var byId = heads.ToDictionary(h => h.Id);
        IEnumerable<PostedRow> rows;
        using (var db = Db.Open())
            rows = db.Query<PostedRow>(
                "SELECT l.employee_id AS EmployeeId, l.name AS Name, r.to_date AS ToDate, r.label AS Label, l.tax AS Tax, l.detail AS Detail\n                    FROM payroll_lines l JOIN payroll_runs r ON r.id=l.run_id WHERE r.status='Posted' ORDER BY r.to_date, l.id");

        var entries = new List<Entry>();
        foreach (var r in rows)
        {
            List<PayDetail> items;
            try { items = JsonSerializer.Deserialize<List<PayDetail>>(r.Detail ?? "[]", new JsonSerializerOptions(JsonSerializerDefaults.Web)) ?? new(); }
            catch (JsonException e) { throw new FitValidationException($"The salary of {r.Name} ({r.Label}) can't be read: {e.Message}"); }
            foreach (var d in items)
            {
                string key, ledger;
                // TDS details all go to one "tds" ledger. Any other tax detail is booked under the
                // text before its last " (": "Levy (1% of basic)" becomes the ledger "Levy".
                if (d.Kind == "Tax")
                    if (d.Name.StartsWith("TDS (", StringComparison.Ordinal))
                    { key = "tds"; ledger = "TDS (Income Tax)"; }
                    else
                    { int p = d.Name.LastIndexOf(" (", StringComparison.Ordinal); ledger = p > 0 ? d.Name[..p] : d.Name; key = "tax:" + ledger; }
                else
                {
                    // OT and advance entries are not deposited, so they have no ledger.
                    if (d.Kind != "Addition" && d.Kind != "Deduction") continue;
                    var hd = d.HeadId is long hid ? byId.GetValueOrDefault(hid)
                        : heads.FirstOrDefault(x => x.Kind == d.Kind && x.Name == d.Name);
                    // The late / early deduction is no head of its own, so it has no ledger. A head
                    // since deleted keeps its id (or its name) as its ledger.
                    if (hd is null && d.HeadId is null && d.Name.StartsWith("Late / early out", StringComparison.Ordinal)) continue;
                    ledger = hd?.Name ?? d.Name;
                    // A head that is found, or a detail that still carries an id, is keyed by id.
                    // Otherwise the detail is keyed by its name.
                    key = hd is not null ? $"head:{hd.Id}" : (d.HeadId is long hid2 ? $"head:{hid2}" : "name:" + d.Name);
                }
                entries.Add(new Entry(key, ledger, d.Kind, r.EmployeeId, r.Name, r.ToDate, "Salary " + r.Label,
                    d.Amount, d.Employer ?? 0, 0, null));
            }
        }
        return entries;
    }

    public static List<PayDeposit> Deposits()
    {
        using var db = Db.Open();
        return db.Query<PayDeposit>("SELECT * FROM payroll_deposits ORDER BY date, id").ToList();
    }

    /// <summary>One ledger filtered by staff and the period, plus every account on the books.</summary>
    public static FundBook Funds(string? ledger, long? employeeId, string? from, string? to)
    {
        var entries = SalaryEntries();

        // A fund or insurance head that no salary has touched yet still belongs on the book.
        var accounts = entries.Select(e => new FundLedger(e.Key, e.Ledger, e.Kind))
            .GroupBy(a => a.Key).Select(g => g.Last()).ToList();
        foreach (var h in Heads().Where(h => h.Active && h.Scheme is not null
                     && accounts.All(l => l.Key != $"head:{h.Id}")))
            accounts.Add(new FundLedger($"head:{h.Id}", h.Name, h.Kind));
        // The TDS account is always listed.
        if (accounts.All(l => l.Key != "tds")) accounts.Add(new FundLedger("tds", "TDS (Income Tax)", "Tax"));

        var people = Repo.Employees(false).ToDictionary(e => e.Id, e => e.Name);
        foreach (var d in Deposits())
        {
            var l = accounts.FirstOrDefault(x => x.Key == d.Ledger);
            // A deposit whose key matches no account gets one: its name is the text after the
            // colon for name: and tax: keys, otherwise "Deleted head".
            if (l is null)
                accounts.Add(l = new FundLedger(d.Ledger,
                    d.Ledger.StartsWith("name:", StringComparison.Ordinal) || d.Ledger.StartsWith("tax:", StringComparison.Ordinal)
                        ? d.Ledger[(d.Ledger.IndexOf(':') + 1)..] : "Deleted head",
                    "Deduction"));
            entries.Add(new Entry(d.Ledger, l.Name, l.Kind, d.EmployeeId, people.GetValueOrDefault(d.EmployeeId, "?"),
                d.Date, "Deposit" + (string.IsNullOrWhiteSpace(d.Mode) ? "" : " (" + d.Mode + ")")
                    + (string.IsNullOrWhiteSpace(d.Reference) ? "" : " · " + d.Reference)
                    + (string.IsNullOrWhiteSpace(d.Remarks) ? "" : " — " + d.Remarks), 0, 0, d.Amount, d.Id));
        }
        // Deductions and taxes come first, allowances last.
        accounts = accounts.OrderBy(l => l.Kind == "Addition").ThenBy(l => l.Name, StringComparer.OrdinalIgnoreCase).ToList();

        // ── One ledger in detail: everything going out, opening, the money in, and what remains ──
        bool one = !string.IsNullOrEmpty(ledger);
        // The to bound filters everything here. Entries before from stay in and form the opening.
        var sel = entries.Where(e => (!one || e.Key == ledger)
            && (employeeId is not long p || e.EmployeeId == p)
            && (to is null || string.CompareOrdinal(e.Date, to) <= 0)).ToList();

        // For one ledger the rows are grouped by staff member; otherwise they are grouped by
        // ledger.
        var summary = sel.GroupBy(e => one ? e.EmployeeId.ToString() : e.Key)
            .Select(g =>
            {
                var led = accounts.First(l => l.Key == g.First().Key);
                var included = g.Where(e => from is null || string.CompareOrdinal(e.Date, from) >= 0).ToList();
                // The opening is what was due before from. The balance is what is due over
                // everything up to to.
                double opening = R2(g.Where(e => from is not null && string.CompareOrdinal(e.Date, from) < 0).Sum(Due));
                double total = R2(included.Sum(e => e.StaffShare));
                double emp = R2(included.Sum(e => e.EmployerShare));
                return new FundSummary(led.Key, led.Name, led.Kind,
                    one ? g.First().EmployeeId : employeeId, one ? g.Last().Staff : null,
                    opening, total, emp, R2(total + emp), R2(included.Sum(e => e.Deposited)),
                    R2(g.Sum(Due)));
            })
            .Where(s => s.Opening != 0 || s.Total != 0 || s.Deposited != 0 || s.Balance != 0)
            .OrderBy(s => s.Staff ?? s.Ledger, StringComparer.OrdinalIgnoreCase).ToList();

        var rows = new List<FundRow>();
        double opening2 = 0;
        if (one)
        {
            double run = 0;
            // On the same date salary entries come before deposits. The running figure is the
            // amount still due.
            foreach (var e in sel.OrderBy(e => e.Date, StringComparer.Ordinal).ThenBy(e => e.DepositId is not null).ThenBy(e => e.Staff))
            {
                run += Due(e);
                if (from is not null && string.CompareOrdinal(e.Date, from) < 0) opening2 = R2(run);
                else rows.Add(new FundRow(e.Date, e.EmployeeId, e.Staff, e.Particulars, R2(e.StaffShare), R2(e.EmployerShare), R2(e.Deposited), R2(run), e.DepositId));
            }
        }
        return new FundBook(accounts, summary, rows, opening2);
    }

    /// <summary>Save the deposits made against a ledger in one cheque or transfer — a row per staff
    /// member. <paramref name="ledger"/> is a head (head:id), a tax (tds, tax:name) or a deleted
    /// head's name (name:...).</summary>
    public static int AddDeposits(string ledger, string date, string? mode, string? reference, string? remarks,
        IReadOnlyCollection<DepositItem> items, string by)
    {
        // The ledger must be one that Funds lists: one a salary reached, an active scheme head,
        // TDS, or one that earlier deposits created.
        var account = Funds(null, null, null, null).Ledgers.FirstOrDefault(x => x.Key == ledger)
            ?? throw new FitValidationException("Choose the ledger.");
        if (account.Kind == "Addition") throw new FitValidationException("An allowance is paid with the salary — there is nothing to deposit.");
        if (!DateOnly.TryParseExact(date, "yyyy-MM-dd", out _)) throw new FitValidationException("Choose the deposit date.");
        if (items.Count == 0) throw new FitValidationException("Tick at least one staff member.");
        if (items.Any(i => i.Amount <= 0)) throw new FitValidationException("Each deposit amount must be more than zero.");
        var known = Repo.Employees(false).Select(e => e.Id).ToHashSet();
        if (items.Any(i => !known.Contains(i.EmployeeId))) throw new FitValidationException("Staff not found.");
        using var db = Db.Open();
        using var tx = db.BeginTransaction();
        // All rows go in one transaction, so either every deposit is saved or none is.
        foreach (var i in items)
            db.Execute("INSERT INTO payroll_deposits(ledger,employee_id,date,amount,mode,reference,remarks,created_by) " +
                "VALUES (@Ledger,@EmployeeId,@Date,@Amount,@Mode,@Reference,@Remarks,@CreatedBy)",
                new PayDeposit { Ledger = ledger, EmployeeId = i.EmployeeId, Date = date, Amount = R2(i.Amount),
                    Mode = Blank(mode), Reference = Blank(reference), Remarks = Blank(remarks), CreatedBy = by }, tx);
        tx.Commit();
        AppLog.Info($"Payroll deposit {account.Name} {date} for {items.Count} staff by {by}");
        return items.Count;
    }

    public static void DeleteDeposit(long id)
    {
        using var db = Db.Open();
        db.Execute("DELETE FROM payroll_deposits WHERE id=@id", new { id });
    }
}
