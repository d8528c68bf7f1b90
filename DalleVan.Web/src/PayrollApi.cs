/*
 * Maps the admin payroll HTTP API onto a route group: staff pay setup, salary revisions, settings,
 * salary heads, tax rules, TDS slabs, tax years, fund deposits, salary runs, advances, ledger and
 * payments. Each handler turns its request record into a data object, filling defaults for missing
 * optional fields, then hands it to the Payroll service or Repo and wraps the result in a 200
 * response. Bad input is reported by throwing ApiException with a status code: 400 for an
 * unparsable date and 404 for an unknown employee or salary run. The only endpoint with real logic
 * of its own is the advances list, which spreads each employee's recovered total over their
 * advances.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DalleVan.Data;
using DalleVan.Services;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using System.Globalization;
using Microsoft.AspNetCore.Routing;

namespace DalleVan.Web;

public static class PayrollApi
{
    /// <summary>
    /// Accepts only the exact yyyy-MM-dd pattern under the invariant culture, so results do not
    /// depend on server locale. On failure it throws a 400 whose message starts with the given
    /// field label. Some callers discard the parsed value and use this only as a check, storing the
    /// original string.
    /// </summary>
    static DateOnly D(string s, string what)
    {
        if (!DateOnly.TryParseExact(s, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d))
            throw new ApiException(what + " must be a date (yyyy-mm-dd).", 400);
        return d;
    }
    /// <summary>
    /// Blank or whitespace-only input becomes null, and anything else is trimmed, so "  A-12 " is
    /// stored as "A-12". Optional text fields and query filters go through this so blank values are
    /// not stored or used as filters.
    /// </summary>
    static string? Opt(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();

    /// <summary>
    /// The four premiums and OtherDeduction default to 0 when omitted. A missing FemaleRebate is
    /// stored as true by the PUT handler.
    /// </summary>
    public sealed record StaffBody(double BasicSalary, string? SalaryType, bool PayOffDays, double OtRate,
                                   bool DeductLate, bool TaxExempt, bool TdsApplicable, string? Marital,
                                   string? BankAccount, string? Remarks, List<HeadValue> Heads,
                                   double LifePremium = 0, double HealthPremium = 0, double BuildingPremium = 0,
                                   double OtherDeduction = 0, bool? FemaleRebate = null);
    /// <summary>
    /// Value stays nullable and is passed through to SaveStaff unchanged. A null value is not
    /// dropped here.
    /// </summary>
    public sealed record HeadValue(long HeadId, double? Value);
    public sealed record RevisionBody(string EffectiveFrom, string ChangeType, double Value,
                                      string? ApprovedBy, string? RecommendedBy, string? Reason);
    /// <summary>
    /// Kind, Mode and Frequency are nullable here and get their defaults in ToHead, not in the
    /// record.
    /// </summary>
    public sealed record HeadBody(string Name, string? Kind, string? Mode, double Value, bool AppliesAll, bool Active, string? Frequency = null, string? Scheme = null, double EmployerValue = 0);
    public sealed record TaxYearBody(string FromDate, string ToDate);
    public sealed record DepositBody(string? Ledger, string? Date, string? Mode, string? Reference, string? Remarks, List<DepositItem>? Items);
    public sealed record TaxBody(string Name, string? Base, double Pct, bool Active);
    /// <summary>
    /// A missing EffectiveFrom becomes "2000-01-01" in ToSlab. A null ToAmount is kept as null.
    /// </summary>
    public sealed record SlabBody(string? Marital, double FromAmount, double? ToAmount, double Pct, string? EffectiveFrom = null);
    public sealed record SlabCopyBody(string? Marital, string FromDate, string ToDate);
    public sealed record SettingsBody(double OtMultiplier, string? OtSource);
    /// <summary>
    /// From and To are checked with D before Generate runs. OtSource falls back to "Approved".
    /// </summary>
    public sealed record GenBody(string From, string To, string? OtSource, List<YearlyHeadPick>? Yearly = null);
    public sealed record LineBody(List<YearlyLineItem>? Yearly = null);
    public sealed record AdvanceBody(long EmployeeId, string Date, double Amount, double Installment, string? Remarks);
    public sealed record PaymentBody(long EmployeeId, string Date, double Amount, string? Mode, string? Remarks);

    /// <summary>
    /// Extension on the admin route group, so every path below is relative to that group's prefix
    /// and inherits its setup.
    /// </summary>
    public static void MapPayroll(this RouteGroupBuilder admin)
    {
        // ---- Staff pay ----
        admin.MapGet("/payroll/staff", () =>
        {
            // Keyed by employee id for per-employee lookup. ToDictionary throws if StaffPay
            // returns two rows for the same employee.
            var pay = Payroll.StaffPay().ToDictionary(p => p.EmployeeId);
            // Lists every employee that Repo.Employees() returns, including those without a pay
            // record, who get the default values below.
            return Results.Ok(Repo.Employees().Select(e =>
            {
                pay.TryGetValue(e.Id, out var p);
                // configured is true only when a pay record exists with BasicSalary above 0, so a
                // saved record with basic 0 still reports false. The femaleRebate default of true
                // matches the PUT handler.
                return new { e.Id, e.Name, e.Designation, e.DepartmentName, e.DevicePin,
                    configured = p is { BasicSalary: > 0 }, basicSalary = p?.BasicSalary ?? 0,
                    salaryType = p?.SalaryType ?? "Monthly",
                    payOffDays = p?.PayOffDays ?? true, otRate = p?.OtRate ?? 0,
                    deductLate = p?.DeductLate ?? false, taxExempt = p?.TaxExempt ?? false,
                    tdsApplicable = p?.TdsApplicable ?? false, marital = p?.Marital ?? "Single",
                    bankAccount = p?.BankAccount, remarks = p?.Remarks, gender = e.Gender,
                    lifePremium = p?.LifePremium ?? 0, healthPremium = p?.HealthPremium ?? 0,
                    buildingPremium = p?.BuildingPremium ?? 0, otherDeduction = p?.OtherDeduction ?? 0,
                    femaleRebate = p?.FemaleRebate ?? true };
            }));
        });
        admin.MapGet("/payroll/staff/{id:long}/heads", (long id) =>
            Results.Ok(Payroll.StaffHeads(id).Select(h => new { headId = h.Key, value = h.Value })));
        // The employee must exist before saving, otherwise 404.
        admin.MapPut("/payroll/staff/{id:long}", (long id, StaffBody b) =>
        {
            if (!Repo.Employees(false).Any(e => e.Id == id)) throw new ApiException("Staff not found.", 404);
            // A null Heads list becomes an empty dictionary. Duplicate HeadIds in the list make
            // ToDictionary throw before anything is saved.
            Payroll.SaveStaff(new PayStaff { EmployeeId = id, BasicSalary = b.BasicSalary,
                SalaryType = b.SalaryType ?? "Monthly",
                PayOffDays = b.PayOffDays, OtRate = b.OtRate, DeductLate = b.DeductLate,
                TaxExempt = b.TaxExempt, TdsApplicable = b.TdsApplicable,
                Marital = b.Marital ?? "Single", BankAccount = Opt(b.BankAccount),
                Remarks = Opt(b.Remarks),
                LifePremium = b.LifePremium, HealthPremium = b.HealthPremium,
                BuildingPremium = b.BuildingPremium, OtherDeduction = b.OtherDeduction,
                FemaleRebate = b.FemaleRebate ?? true },
                (b.Heads ?? new List<HeadValue>()).ToDictionary(h => h.HeadId, h => h.Value));
            return Results.Ok(new { ok = true });
        });

        // ---- Payroll access ----
        admin.MapGet("/payroll/access", () => Results.Ok(LiteLicense.PayrollAccess(false)));

        // ---- Salary-revision history (per employee) ----
        admin.MapGet("/payroll/staff/{id:long}/history", (long id) =>
        {
            // Unlike salary-view, this endpoint does not check that the employee exists. An
            // unknown id returns basic 0 and "Monthly" alongside whatever SalaryHistory gives.
            var s = Payroll.StaffPay().FirstOrDefault(p => p.EmployeeId == id);
            return Results.Ok(new { basic = s?.BasicSalary ?? 0, salaryType = s?.SalaryType ?? "Monthly",
                        revisions = Payroll.SalaryHistory(id) });
        });
        admin.MapGet("/payroll/staff/{id:long}/salary-view", (long id) =>
        {
            if (!Repo.Employees(false).Any(e => e.Id == id)) throw new ApiException("Staff not found.", 404);
            return Results.Ok(Payroll.SalaryView(id));
        });
        // Records the signed-in user's name with the revision. The name may be null if the
        // identity has none.
        admin.MapPost("/payroll/staff/{id:long}/history", (long id, RevisionBody b, HttpContext ctx) =>
        {
            if (!Repo.Employees(false).Any(e => e.Id == id)) throw new ApiException("Staff not found.", 404);
            return Results.Ok(Payroll.AddSalaryRevision(id, b.EffectiveFrom, b.ChangeType, b.Value,
                             b.ApprovedBy, b.RecommendedBy, b.Reason, ctx.User.Identity?.Name));
        });
        admin.MapDelete("/payroll/history/{id:long}", (long id) => { Payroll.DeleteSalaryRevision(id); return Results.Ok(new { ok = true }); });

        // ---- Settings ----
        admin.MapGet("/payroll/settings", () => Results.Ok(new
            { otMultiplier = Payroll.OtMultiplier(), otSource = Payroll.OtSourceDefault() }));
        // A missing OtSource is saved as "Approved", the same fallback that generate uses.
        admin.MapPut("/payroll/settings", (SettingsBody b) =>
        { Payroll.SaveSettings(b.OtMultiplier, b.OtSource ?? "Approved"); return Results.Ok(new { ok = true }); });

        // ---- Salary heads ----
        admin.MapGet("/payroll/heads", () => Results.Ok(Payroll.Heads()));
        // Id 0 is passed for a new head. The response is the same object that was handed to Save.
        admin.MapPost("/payroll/heads", (HeadBody b) => { var h = ToHead(0, b); Payroll.Save(h); return Results.Ok(h); });
        admin.MapPut("/payroll/heads/{id:long}", (long id, HeadBody b) => { var h = ToHead(id, b); Payroll.Save(h); return Results.Ok(h); });
        admin.MapDelete("/payroll/heads/{id:long}", (long id) => { Payroll.DeleteHead(id); return Results.Ok(new { ok = true }); });

        // ---- Global tax rules ----
        admin.MapGet("/payroll/tax", () => Results.Ok(Payroll.TaxRules()));
        admin.MapPost("/payroll/tax", (TaxBody b) => { var t = ToTax(0, b); Payroll.Save(t); return Results.Ok(t); });
        admin.MapPut("/payroll/tax/{id:long}", (long id, TaxBody b) => { var t = ToTax(id, b); Payroll.Save(t); return Results.Ok(t); });
        admin.MapDelete("/payroll/tax/{id:long}", (long id) => { Payroll.DeleteTaxRule(id); return Results.Ok(new { ok = true }); });

        // ---- TDS slabs ----
        admin.MapGet("/payroll/tds", () => Results.Ok(Payroll.TdsSlabs()));
        // Copies the slab set for one marital status between the two given dates. Matching and
        // overwrite rules live in Payroll.CopyTdsSet.
        admin.MapPost("/payroll/tds/copy", (SlabCopyBody b) => { Payroll.CopyTdsSet(b.Marital, b.FromDate, b.ToDate); return Results.Ok(new { ok = true }); });
        admin.MapPost("/payroll/tds", (SlabBody b) => { var t = ToSlab(0, b); Payroll.Save(t); return Results.Ok(t); });
        admin.MapPut("/payroll/tds/{id:long}", (long id, SlabBody b) => { var t = ToSlab(id, b); Payroll.Save(t); return Results.Ok(t); });
        admin.MapDelete("/payroll/tds/{id:long}", (long id) => { Payroll.DeleteSlab(id); return Results.Ok(new { ok = true }); });

        // ---- Tax-year management ----
        admin.MapGet("/payroll/tax-years", () => Results.Ok(Payroll.TaxYearList(DateOnly.FromDateTime(DateTime.Today))));
        admin.MapPost("/payroll/tax-years", (TaxYearBody b) => { Payroll.CopyTaxYear(b.FromDate, b.ToDate); return Results.Ok(new { ok = true }); });
        // The request body binds straight to the PayTaxLimits data type, with no separate request
        // record or defaults.
        admin.MapPut("/payroll/tax-limits", (PayTaxLimits b) => { Payroll.Save(b); return Results.Ok(new { ok = true }); });
        admin.MapPost("/payroll/nepal-defaults", () => Results.Ok(new { loaded = Payroll.LoadNepalDefaults() }));

        // ---- Fund Book (deposits) ----
        admin.MapGet("/payroll/funds", (string? ledger, long? employeeId, string? from, string? to) =>
            Results.Ok(Payroll.Funds(Opt(ledger), employeeId, Opt(from), Opt(to))));
        // A null item list becomes empty. An anonymous caller is recorded as an empty string
        // rather than null.
        admin.MapPost("/payroll/funds/deposits", (DepositBody b, HttpContext ctx) =>
            Results.Ok(new { deposits = Payroll.AddDeposits(b.Ledger, b.Date, b.Mode, b.Reference, b.Remarks,
                b.Items ?? new List<DepositItem>(),
                ctx.User.Identity?.Name ?? "") }));
        admin.MapDelete("/payroll/funds/deposits/{id:long}", (long id) => { Payroll.DeleteDeposit(id); return Results.Ok(new { ok = true }); });

        // ---- Salary runs ----
        admin.MapGet("/payroll/runs", () => Results.Ok(Payroll.Runs()));
        // The throw expression sits in the first member of the anonymous object. Because C#
        // evaluates left to right, Lines is never queried for a missing run, and the caller gets
        // 404.
        admin.MapGet("/payroll/runs/{id:long}", (long id) =>
            Results.Ok(new { run = Payroll.Run(id) ?? throw new ApiException("Salary run not found.", 404),
                             lines = Payroll.Lines(id) }));
        admin.MapPost("/payroll/generate", (GenBody b, HttpContext ctx) =>
            Results.Ok(Payroll.Generate(D(b.From, "From"), D(b.To, "To"), b.OtSource ?? "Approved",
                                        ctx.User.Identity?.Name ?? "", b.Yearly!)));
        // Recalculates one employee's line inside an existing run. The caller's name is passed as
        // "" when absent.
        admin.MapPut("/payroll/runs/{id:long}/lines/{employeeId:long}", (long id, long employeeId, LineBody b, HttpContext ctx) =>
            Results.Ok(Payroll.RecalculateLine(id, employeeId, b.Yearly!, ctx.User.Identity?.Name ?? "")));
        // Post and unpost reply with the resulting posted state so the client can update without
        // reloading.
        admin.MapPost("/payroll/runs/{id:long}/post", (long id) => { Payroll.Post(id); return Results.Ok(new { posted = true }); });
        admin.MapPost("/payroll/runs/{id:long}/unpost", (long id) => { Payroll.Unpost(id); return Results.Ok(new { posted = false }); });
        admin.MapDelete("/payroll/runs/{id:long}", (long id) => { Payroll.DeleteRun(id); return Results.Ok(new { ok = true }); });

        // ---- Advances ----
        admin.MapGet("/payroll/advances", () =>
        {
            // Lookup of names and designations. Advances whose employee is absent from this list
            // show "?" as the staff name.
            var staff = Repo.Employees(false).ToDictionary(e => e.Id);
            // Total recovered per employee id. Employees with no recoveries read as 0 through
            // GetValueOrDefault.
            var rec = Payroll.Recovered();
            // The date and id are kept beside each anonymous row so the final list can be sorted
            // by them.
            var rows = new List<(string D, long I, object R)>();
            // Recoveries are applied to each employee's advances in the order Payroll.Advances()
            // returns them.
            foreach (var g in Payroll.Advances().GroupBy(a => a.EmployeeId))
            {
                double leftover = rec.GetValueOrDefault(g.Key);
                foreach (var a in g) // earlier advances absorb recoveries first
                {
                    // Each advance takes as much of the remaining recovery as it can. Example:
                    // 15000 recovered against advances of 10000 then 8000 gives recovered 10000,
                    // balance 0, then recovered 5000, balance 3000. Any recovery beyond the total
                    // of all advances appears on no row.
                    var used = Math.Min(leftover, a.Amount);
                    leftover -= used;
                    staff.TryGetValue(a.EmployeeId, out var e);
                    rows.Add((a.Date, a.Id, new { a.Id, employeeId = a.EmployeeId,
                        staff = e?.Name ?? "?", designation = e?.Designation,
                        a.Date, a.Amount, a.Installment, a.Remarks, createdBy = a.CreatedBy,
                        recovered = used, balance = a.Amount - used }));
                }
            }
            // Newest date first, ties broken by higher id. Dates are compared as strings, which
            // matches date order for yyyy-MM-dd values.
            return Results.Ok(rows.OrderByDescending(r => r.D).ThenByDescending(r => r.I).Select(r => r.R));
        });
        admin.MapPost("/payroll/advances", (AdvanceBody b, HttpContext ctx) =>
        { var a = ToAdvance(0, b, ctx); Payroll.Save(a); return Results.Ok(a); });
        admin.MapPut("/payroll/advances/{id:long}", (long id, AdvanceBody b, HttpContext ctx) =>
        { var a = ToAdvance(id, b, ctx); Payroll.Save(a); return Results.Ok(a); });
        admin.MapDelete("/payroll/advances/{id:long}", (long id) => { Payroll.DeleteAdvance(id); return Results.Ok(new { ok = true }); });

        // ---- Ledger & payments ----
        admin.MapGet("/payroll/ledger/summary", (string? upto) =>
            Results.Ok(Payroll.LedgerSummary(Opt(upto))));
        admin.MapGet("/payroll/ledger/months", (long employeeId) =>
            Results.Ok(Payroll.MonthWise(employeeId)));
        admin.MapGet("/payroll/ledger/why", (long? employeeId, string? from, string? to) =>
            Results.Ok(Payroll.WhyNoSalary(employeeId, Opt(from), Opt(to))));
        admin.MapGet("/payroll/ledger", (long employeeId, string? from, string? to) =>
        {
            // start is the opening balance before the requested range and is returned beside the
            // rows.
            var rows = Payroll.Ledger(employeeId, Opt(from), Opt(to), out var start);
            return Results.Ok(new { opening = start, rows });
        });
        admin.MapPost("/payroll/payments", (PaymentBody b, HttpContext ctx) =>
        {
            // Validation only: a bad date gives 400, and the original string is what gets stored.
            D(b.Date, "Date");
            Payroll.Save(new PayPayment { EmployeeId = b.EmployeeId, Date = b.Date,
                Amount = b.Amount, Mode = Opt(b.Mode), Remarks = Opt(b.Remarks),
                CreatedBy = ctx.User.Identity?.Name });
            return Results.Ok(new { ok = true });
        });
        admin.MapDelete("/payroll/payments/{id:long}", (long id) => { Payroll.DeletePayment(id); return Results.Ok(new { ok = true }); });
    }

    /// <summary>
    /// Fills defaults for missing text fields: "Addition", "Fixed" and "Monthly". Scheme may stay
    /// null.
    /// </summary>
    static PayHead ToHead(long id, HeadBody b) => new()
    {
        Id = id, Name = b.Name, Kind = b.Kind ?? "Addition", Mode = b.Mode ?? "Fixed",
        Value = b.Value, AppliesAll = b.AppliesAll, Active = b.Active,
        Frequency = b.Frequency ?? "Monthly", Scheme = b.Scheme, EmployerValue = b.EmployerValue
    };
    /// <summary>
    /// A missing Base is stored as "Basic".
    /// </summary>
    static PayTaxRule ToTax(long id, TaxBody b) => new()
        { Id = id, Name = b.Name, Base = b.Base ?? "Basic", Pct = b.Pct, Active = b.Active };
    /// <summary>
    /// A missing marital status is stored as "Single" and a missing effective date as "2000-01-01".
    /// </summary>
    static PayTdsSlab ToSlab(long id, SlabBody b) => new()
        { Id = id, Marital = b.Marital ?? "Single", FromAmount = b.FromAmount,
          ToAmount = b.ToAmount, Pct = b.Pct, EffectiveFrom = b.EffectiveFrom ?? "2000-01-01" };
    /// <summary>
    /// The date is checked before the employee, so a bad date yields 400 even when the employee id
    /// is also unknown. Used for both create (id 0) and update.
    /// </summary>
    static PayAdvance ToAdvance(long id, AdvanceBody b, HttpContext ctx)
    {
        D(b.Date, "Date");
        if (!Repo.Employees(false).Any(e => e.Id == b.EmployeeId)) throw new ApiException("Staff not found.", 404);
        return new PayAdvance { Id = id, EmployeeId = b.EmployeeId, Date = b.Date, Amount = b.Amount,
            Installment = b.Installment, Remarks = Opt(b.Remarks), CreatedBy = ctx.User.Identity?.Name };
    }
}
