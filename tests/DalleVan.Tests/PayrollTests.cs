using System.Net.Http.Json;
using System.Text.Json;
using DalleVan.Data;
using DalleVan.Services;
using Xunit;

namespace DalleVan.Tests;

public class PayrollTests
{
    static PayTdsSlab Slab(double from, double? to, double pct) => new() { FromAmount = from, ToAmount = to, Pct = pct };

    [Fact]
    public void TaxForYear_gives_the_comment_example_with_waiver_and_rebate()
    {
        // Taxable 1800000 over 1% to 10 L, 10% to 15 L, 20% above: 10000 + 50000 + 60000.
        var slabs = new[] { Slab(0, 1000000, 1), Slab(1000000, 1500000, 10), Slab(1500000, null, 20) };
        var b = new TaxBase(1800000, 0, 0, 0, 0);
        var lim = new PayTaxLimits { EffectiveFrom = "2026-07-17", WaiveFirstSlab = true, FemaleRebatePct = 10 };
        var p = new PayStaff();
        Assert.Equal(120000, Payroll.TaxForYear(b, p, false, false, lim, slabs).Tax);
        Assert.Equal(110000, Payroll.TaxForYear(b, p, false, true, lim, slabs).Tax);
        Assert.Equal(99000, Payroll.TaxForYear(b, p, true, true, lim, slabs).Tax);
    }

    [Fact]
    public void Fund_and_insurance_shares_are_capped_before_tax()
    {
        // A month of 50000 with SSF 5500 + 10000 employer, CIT 10000, life premium 5000 and a head with no scheme.
        var month = new TaxBase(0, 0, 0, 0, 0).With("SSF", 5500, 10000).With("CIT", 10000, 0)
            .With("LifeInsurance", 5000, 0).With(null, 999, 999);
        var year = (month with { Income = month.Income + 50000 }).Times(12);
        Assert.Equal(new TaxBase(720000, 306000, 60000, 0, 0), year);
        // Retirement min(306000, 500000, 720000/3) = 240000; life min(60000, 40000) → taxable 440000 at 1%.
        var lim = new PayTaxLimits { RetirementCap = 500000, LifeCap = 40000, HealthCap = 20000, BuildingCap = 10000 };
        var t = Payroll.TaxForYear(year, new PayStaff(), false, false, lim, [Slab(0, 1000000, 1), Slab(1000000, null, 10)]);
        Assert.Equal((280000.0, 440000.0, 4400.0), (t.TaxFree, t.Taxable, t.Tax));
    }

    // ── The jobs, through the PayrollApi routes on the test host without the licence gate ──

    sealed record RunView(PayRun Run, List<PayLine> Lines);

    /// <summary>The body of a call that must succeed.</summary>
    static async Task<T> Ok<T>(Task<HttpResponseMessage> call)
    {
        var r = await call;
        Assert.True(r.IsSuccessStatusCode, $"{(int)r.StatusCode} {await r.Content.ReadAsStringAsync()}");
        return (await r.Content.ReadFromJsonAsync<T>())!;
    }

    static Task<JsonElement> Ok(Task<HttpResponseMessage> call) => Ok<JsonElement>(call);

    /// <summary>The status and message of a call that must be refused.</summary>
    static async Task<(int, string?)> No(Task<HttpResponseMessage> call)
    {
        var r = await call;
        return ((int)r.StatusCode, (await r.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("error").GetString());
    }

    static async Task<long> Staff(HttpClient c, string name, int pin, string gender) =>
        (await Ok(c.PostAsJsonAsync("/api/employees", new { name, devicePin = pin, gender, joinDate = "2025-01-01" }))).GetProperty("id").GetInt64();

    static Task<List<PayHead>> Heads(HttpClient c) => Ok<List<PayHead>>(c.GetAsync("/api/payroll/heads"));

    static object Addition(string name, double value, bool appliesAll = false, string frequency = "Monthly") =>
        new { name, kind = "Addition", mode = "Fixed", value, appliesAll, active = true, frequency };

    [Fact]
    public async Task Access_overtime_settings_pay_heads_and_tax_rules_over_http()
    {
        await using var app = await TestData.UngatedHost();
        using var c = await TestData.SignedIn(app);
        var access = await Ok<LiteLicense.PayrollState>(c.GetAsync("/api/payroll/access"));
        Assert.Equal((LiteLicense.PayrollAccess(false), "Expired"), (access, access.Status));

        // A refused value answers FitValidationException's 400 with its message, not 500.
        Assert.Equal((400, "OT multiplier must be between 0 and 10."), await No(c.PutAsJsonAsync("/api/payroll/settings", new { otMultiplier = 11 })));
        await Ok(c.PutAsJsonAsync("/api/payroll/settings", new { otMultiplier = 1.75, otSource = "Anything" }));
        var s = await Ok(c.GetAsync("/api/payroll/settings"));
        Assert.Equal((1.75, "Approved"), (s.GetProperty("otMultiplier").GetDouble(), s.GetProperty("otSource").GetString()));

        Assert.Equal((400, "A fund or insurance head must be a Deduction."), await No(c.PostAsJsonAsync("/api/payroll/heads",
            new { name = "Bonus", kind = "Addition", value = 1, active = true, scheme = "SSF" })));
        // An employer share is kept only on a fund or insurance head.
        var h = await Ok<PayHead>(c.PostAsJsonAsync("/api/payroll/heads", new { name = " Bonus ", kind = "Addition", value = 100, active = true, employerValue = 50 }));
        await Ok(c.PutAsJsonAsync($"/api/payroll/heads/{h.Id}", Addition("Bonus", 200)));
        Assert.Equal(("Bonus", 200.0, 0.0), (await Heads(c)).Where(x => x.Id == h.Id).Select(x => (x.Name, x.Value, x.EmployerValue)).Single());
        await Ok(c.DeleteAsync($"/api/payroll/heads/{h.Id}"));
        Assert.DoesNotContain(await Heads(c), x => x.Id == h.Id);

        Assert.Equal(400, (await No(c.PostAsJsonAsync("/api/payroll/tax", new { name = "Levy", @base = "Net", pct = 1, active = true }))).Item1);
        var t = await Ok<PayTaxRule>(c.PostAsJsonAsync("/api/payroll/tax", new { name = "Levy", @base = "Gross", pct = 1, active = true }));
        await Ok(c.PutAsJsonAsync($"/api/payroll/tax/{t.Id}", new { name = "Levy", @base = "Gross", pct = 1.5, active = true }));
        Assert.Equal(1.5, (await Ok<List<PayTaxRule>>(c.GetAsync("/api/payroll/tax"))).Single().Pct);
        await Ok(c.DeleteAsync($"/api/payroll/tax/{t.Id}"));
        Assert.Empty(await Ok<List<PayTaxRule>>(c.GetAsync("/api/payroll/tax")));
    }

    [Fact]
    public async Task Slab_sets_tax_years_limits_and_the_Nepal_defaults_over_http()
    {
        await using var app = await TestData.UngatedHost();
        using var c = await TestData.SignedIn(app);
        // The seeded FY 2083/84 limits; a new tax year copies slabs and limits.
        await Ok(c.PostAsJsonAsync("/api/payroll/tax-years", new { fromDate = "2026-07-17", toDate = "2027-07-17" }));
        var y = await Ok<TaxYears>(c.GetAsync("/api/payroll/tax-years"));
        Assert.Contains(new TaxYearSet("2027-07-17", "FY 2084/85"), y.Sets);
        Assert.All(y.Limits, l => Assert.Equal((500000.0, 3.0, 40000.0, 10.0, true),
            (l.RetirementCap, l.RetirementDivisor, l.LifeCap, l.FemaleRebatePct, l.WaiveFirstSlab)));
        await Ok(c.PutAsJsonAsync("/api/payroll/tax-limits", new { effectiveFrom = "2027-07-17", retirementCap = 600000, retirementDivisor = 3 }));
        Assert.Equal(600000, Payroll.LimitsFor((await Ok<TaxYears>(c.GetAsync("/api/payroll/tax-years"))).Limits, "2027-08-01")!.RetirementCap);

        // A copied set of one status, a slab added to it, and the same copy refused.
        await Ok(c.PostAsJsonAsync("/api/payroll/tds/copy", new { marital = "Single", fromDate = "2026-07-17", toDate = "2028-01-01" }));
        var slab = await Ok<PayTdsSlab>(c.PostAsJsonAsync("/api/payroll/tds", new { marital = "Single", fromAmount = 9000000, pct = 40, effectiveFrom = "2028-01-01" }));
        await Ok(c.PutAsJsonAsync($"/api/payroll/tds/{slab.Id}", new { marital = "Single", fromAmount = 9000000, pct = 45, effectiveFrom = "2028-01-01" }));
        var set = (await Ok<List<PayTdsSlab>>(c.GetAsync("/api/payroll/tds"))).Where(x => x.EffectiveFrom == "2028-01-01").ToList();
        Assert.Equal((6, 45.0), (set.Count(x => x.Marital == "Single"), set.Single(x => x.Id == slab.Id).Pct));
        Assert.Equal((400, "Slabs already exist for that effective date."),
            await No(c.PostAsJsonAsync("/api/payroll/tds/copy", new { marital = "Single", fromDate = "2026-07-17", toDate = "2028-01-01" })));

        // With the FY 2083/84 slabs and the fund heads gone, the defaults put back 10 slabs and 5 heads, once.
        foreach (var x in (await Ok<List<PayTdsSlab>>(c.GetAsync("/api/payroll/tds"))).Where(x => x.EffectiveFrom == "2026-07-17"))
            await Ok(c.DeleteAsync($"/api/payroll/tds/{x.Id}"));
        foreach (var x in await Heads(c)) await Ok(c.DeleteAsync($"/api/payroll/heads/{x.Id}"));
        Assert.Equal(15, (await Ok(c.PostAsync("/api/payroll/nepal-defaults", null))).GetProperty("loaded").GetInt32());
        Assert.Equal(0, (await Ok(c.PostAsync("/api/payroll/nepal-defaults", null))).GetProperty("loaded").GetInt32());
    }

    [Fact]
    public async Task Staff_salary_setup_starts_the_history_and_a_revision_works_from_the_basic_in_force()
    {
        await using var app = await TestData.UngatedHost();
        using var c = await TestData.SignedIn(app);
        var hs = await Heads(c);
        long e = await Staff(c, "Bikash", 2, "Male"), ssf = hs.First(h => h.Scheme == "SSF").Id, epf = hs.First(h => h.Scheme == "EPF").Id;
        Assert.Equal((404, "Staff not found."), await No(c.PutAsJsonAsync("/api/payroll/staff/999", new { basicSalary = 1, heads = Array.Empty<object>() })));
        // A head passed with no value gets no row: that person stays on the routine value.
        await Ok(c.PutAsJsonAsync($"/api/payroll/staff/{e}", new { basicSalary = 20000, payOffDays = true,
            heads = new object[] { new { headId = ssf, value = 11 }, new { headId = epf, value = (double?)null } } }));
        Assert.Equal(ssf, (await Ok(c.GetAsync($"/api/payroll/staff/{e}/heads"))).EnumerateArray().Single().GetProperty("headId").GetInt64());
        var row = (await Ok(c.GetAsync("/api/payroll/staff"))).EnumerateArray().Single();
        Assert.Equal((true, 20000.0), (row.GetProperty("configured").GetBoolean(), row.GetProperty("basicSalary").GetDouble()));
        var first = (await Ok(c.GetAsync($"/api/payroll/staff/{e}/history"))).GetProperty("revisions").Deserialize<List<PaySalaryRev>>(JsonSerializerOptions.Web)!.Single();
        Assert.Equal(("Initial", Payroll.SalaryOrigin, 20000.0), (first.ChangeType, first.EffectiveFrom, first.NewBasic));

        // 10% from 2020 works on the 20000 then in force; the stored basic follows today's round.
        var rev = await Ok<PaySalaryRev>(c.PostAsJsonAsync($"/api/payroll/staff/{e}/history", new { effectiveFrom = "2020-01-01", changeType = "Percent", value = 10 }));
        var view = await Ok<Payroll.SalaryViewData>(c.GetAsync($"/api/payroll/staff/{e}/salary-view"));
        Assert.Equal((20000.0, 22000.0, 22000.0, 22000.0), (rev.OldBasic, rev.NewBasic, view.Current, view.Changes.Single(x => x.Current).Basic));
        await Ok(c.DeleteAsync($"/api/payroll/history/{rev.Id}"));
        Assert.Equal(20000, (await Ok(c.GetAsync($"/api/payroll/staff/{e}/history"))).GetProperty("basic").GetDouble());
        Assert.Equal((400, "The starting salary can't be deleted."), await No(c.DeleteAsync($"/api/payroll/history/{first.Id}")));
    }

    /// <summary>November 2026 for Asha (female, single, basic 150000, SSF 11% + 20%, Dearness 5000 to all,
    /// a 1% levy on basic, life premium 30000 a year, an advance of 10000 at 3000 a month): punched 10:00–17:00
    /// every working day, 30 min late on the 3rd, out at 19:00 on the 4th, worked Saturday the 14th 10:00–14:00,
    /// sick leave (paid) on the 9th and 10th, unpaid leave on the 11th. OT counted from attendance at ×2.</summary>
    static async Task<(long E, long Run)> November(HttpClient c)
    {
        long e = await Staff(c, "Asha", 1, "Female");
        for (var d = new DateOnly(2026, 11, 1); d.Month == 11; d = d.AddDays(1))
            if ((d.DayOfWeek != DayOfWeek.Saturday || d.Day == 14) && d.Day is not (9 or 10 or 11))
                await Ok(c.PostAsJsonAsync("/api/punches/manual", new { employeeId = e, date = $"{d:yyyy-MM-dd}", reason = "Test",
                    inTime = d.Day == 3 ? "10:35" : "10:00", outTime = d.Day == 4 ? "19:00" : d.Day == 14 ? "14:00" : "17:00" }));
        var types = (await Ok(c.GetAsync("/api/leave-types"))).EnumerateArray().ToDictionary(t => t.GetProperty("name").GetString()!, t => t.GetProperty("id").GetInt64());
        await Ok(c.PostAsJsonAsync("/api/leaves", new { employeeId = e, leaveTypeId = types["Sick Leave"], fromDate = "2026-11-09", toDate = "2026-11-10" }));
        await Ok(c.PostAsJsonAsync("/api/leaves", new { employeeId = e, leaveTypeId = types["Unpaid Leave"], fromDate = "2026-11-11", toDate = "2026-11-11" }));
        await Ok(c.PutAsJsonAsync("/api/payroll/settings", new { otMultiplier = 2, otSource = "All" }));
        await Ok(c.PostAsJsonAsync("/api/payroll/heads", Addition("Dearness", 5000, true)));
        await Ok(c.PostAsJsonAsync("/api/payroll/tax", new { name = "Levy", @base = "Basic", pct = 1, active = true }));
        await Ok(c.PutAsJsonAsync($"/api/payroll/staff/{e}", new { basicSalary = 150000, payOffDays = true, deductLate = true, tdsApplicable = true,
            lifePremium = 30000, heads = new[] { new { headId = (await Heads(c)).First(h => h.Scheme == "SSF").Id, value = 11 } } }));
        await Ok(c.PostAsJsonAsync("/api/payroll/advances", new { employeeId = e, date = "2026-10-20", amount = 10000, installment = 3000 }));
        return (e, (await Ok<PayGenResult>(c.PostAsJsonAsync("/api/payroll/generate", new { from = "2026-11-01", to = "2026-11-30", otSource = "All" }))).RunId);
    }

    [Fact]
    public async Task A_month_with_leave_overtime_late_heads_tax_and_an_advance_comes_out_as_worked_by_hand()
    {
        await using var app = await TestData.UngatedHost();
        using var c = await TestData.SignedIn(app);
        var (e, run) = await November(c);
        var l = (await Ok<RunView>(c.GetAsync($"/api/payroll/runs/{run}"))).Lines.Single();
        // 30 days less 1 unpaid = 29 paid: 150000 / 30 × 29 = 145000. Hourly 5000 / 7 h = 714.2857.
        // OT 120 + 240 min = 6 h × 714.2857 × 2 = 8571.43; late 30 min × 714.2857 / 60 = 357.14.
        // SSF 11% of 145000 = 15950 (employer 29000); gross 145000 + 8571.43 + 5000 = 158571.43; levy 1450.
        // TDS: (158571.43 + 29000) × 12 = 2250857.16 less retirement min(539400, 500000, ⅓) and life 30000
        // = 1720857.16; first slab waived (SSF), 10% of 5 L + 20% of 220857.16 = 94171.43, less 10% women's
        // rebate = 84754.29, a twelfth 7062.86. Advance 3000. Net 158571.43 − 15950 − 357.14 − 1450 − 7062.86 − 3000.
        Assert.Equal((29.0, 2, 1, 145000.0, 8571.43, 357.14), (l.PaidDays, l.LeavePaid, l.LeaveUnpaid, l.EarnedBasic, l.OtAmount, l.LateDeduct));
        Assert.Equal((158571.43, 16307.14, 1450.0, 7062.86, 3000.0, 130751.43), (l.Gross, l.Deductions, l.Tax, l.Tds, l.AdvanceDeduct, l.Net));

        // A yearly Dashain 20000 paid in this salary adds its own year's tax in full: 20% × 20000 less 10% = 3600.
        var dashain = await Ok<PayHead>(c.PostAsJsonAsync("/api/payroll/heads", Addition("Dashain", 20000, frequency: "Yearly")));
        var r = await Ok<PayLine>(c.PutAsJsonAsync($"/api/payroll/runs/{run}/lines/{e}", new { yearly = new[] { new { headId = dashain.Id } } }));
        Assert.Equal((178571.43, 10662.86, 147151.43), (r.Gross, r.Tds, r.Net));
    }

    [Fact]
    public async Task Posting_locks_a_run_and_only_the_latest_posted_run_can_be_unposted()
    {
        await using var app = await TestData.UngatedHost();
        using var c = await TestData.SignedIn(app);
        var (e, nov) = await November(c);
        await Ok(c.PostAsync($"/api/payroll/runs/{nov}/post", null));
        Assert.Equal((400, "This salary is posted — un-post it first."), await No(c.PutAsJsonAsync($"/api/payroll/runs/{nov}/lines/{e}", new { })));
        Assert.Equal((400, "A posted salary can't be deleted — un-post it first."), await No(c.DeleteAsync($"/api/payroll/runs/{nov}")));
        // Generating the same month again leaves the posted staff out.
        Assert.Equal((400, "Every staff member's salary for this period is already posted."),
            await No(c.PostAsJsonAsync("/api/payroll/generate", new { from = "2026-11-01", to = "2026-11-30" })));
        var dec = (await Ok<PayGenResult>(c.PostAsJsonAsync("/api/payroll/generate", new { from = "2026-12-01", to = "2026-12-10" }))).RunId;
        await Ok(c.PostAsync($"/api/payroll/runs/{dec}/post", null));
        Assert.Equal(400, (await No(c.PostAsync($"/api/payroll/runs/{nov}/unpost", null))).Item1);
        await Ok(c.PostAsync($"/api/payroll/runs/{dec}/unpost", null));
        await Ok(c.PostAsync($"/api/payroll/runs/{nov}/unpost", null));
        await Ok(c.DeleteAsync($"/api/payroll/runs/{dec}"));
        Assert.Equal((nov, "Draft"), (await Ok<List<PayRun>>(c.GetAsync("/api/payroll/runs"))).Select(x => (x.Id, x.Status)).Single());
    }

    [Fact]
    public async Task A_posted_salary_recovers_the_advance_fills_the_fund_book_and_the_staff_ledger()
    {
        await using var app = await TestData.UngatedHost();
        using var c = await TestData.SignedIn(app);
        var (e, run) = await November(c);
        await Ok(c.PostAsync($"/api/payroll/runs/{run}/post", null));
        var adv = (await Ok(c.GetAsync("/api/payroll/advances"))).EnumerateArray().Single();
        Assert.Equal((3000.0, 7000.0), (adv.GetProperty("recovered").GetDouble(), adv.GetProperty("balance").GetDouble()));
        Assert.Equal(400, (await No(c.DeleteAsync($"/api/payroll/advances/{adv.GetProperty("id").GetInt64()}"))).Item1);

        // SSF: 15950 staff + 29000 employer due; a deposit of 20000 leaves 24950, and 44950 once it is deleted.
        var hs = await Heads(c);
        string ssf = $"head:{hs.First(h => h.Scheme == "SSF").Id}", dearness = $"head:{hs.First(h => h.Name == "Dearness").Id}";
        await Ok(c.PostAsJsonAsync("/api/payroll/funds/deposits", new { ledger = ssf, date = "2026-12-05", mode = "Bank", items = new[] { new DepositItem(e, 20000) } }));
        var book = await Ok<FundBook>(c.GetAsync($"/api/payroll/funds?ledger={ssf}"));
        var s = book.Summary.Single();
        Assert.Equal((15950.0, 29000.0, 20000.0, 24950.0), (s.StaffShare, s.EmployerShare, s.Deposited, s.Balance));
        await Ok(c.DeleteAsync($"/api/payroll/funds/deposits/{book.Rows.Single(x => x.DepositId != null).DepositId}"));
        Assert.Equal(44950, (await Ok<FundBook>(c.GetAsync($"/api/payroll/funds?ledger={ssf}"))).Summary.Single().Balance);
        Assert.Equal(7062.86, (await Ok<FundBook>(c.GetAsync("/api/payroll/funds?ledger=tds"))).Summary.Single().Balance);
        Assert.Equal((400, "An allowance is paid with the salary — there is nothing to deposit."), await No(c.PostAsJsonAsync("/api/payroll/funds/deposits",
            new { ledger = dearness, date = "2026-12-05", items = new[] { new DepositItem(e, 1) } })));

        // Ledger from 15 Nov: the October advance is the opening −10000; the salary is credited before its
        // recovery (130751.43 + 3000), then a payment of 50000.
        await Ok(c.PostAsJsonAsync("/api/payroll/payments", new { employeeId = e, date = "2026-12-02", amount = 50000 }));
        var led = await Ok(c.GetAsync($"/api/payroll/ledger?employeeId={e}&from=2026-11-15"));
        var rows = led.GetProperty("rows").Deserialize<List<Payroll.LedgerRow>>(JsonSerializerOptions.Web)!;
        Assert.Equal((-10000.0, 133751.43, 73751.43), (led.GetProperty("opening").GetDouble(), rows[0].Credit, rows[^1].Balance));
        Assert.Empty((await Ok(c.GetAsync($"/api/payroll/ledger/why?employeeId={e}&from=2026-11-01&to=2026-11-30"))).EnumerateArray());
        Assert.Equal(run, (await Ok(c.GetAsync($"/api/payroll/ledger/months?employeeId={e}"))).EnumerateArray().Single().GetProperty("runId").GetInt64());
        // With the payment deleted the summary closes at 133751.43 earned less the 10000 advance.
        await Ok(c.DeleteAsync($"/api/payroll/payments/{rows[^1].RefId}"));
        var sum = (await Ok(c.GetAsync("/api/payroll/ledger/summary"))).EnumerateArray().Single();
        Assert.Equal((133751.43, 0.0, 123751.43), (sum.GetProperty("totalEarned").GetDouble(), sum.GetProperty("totalPaid").GetDouble(), sum.GetProperty("closing").GetDouble()));
    }
}
