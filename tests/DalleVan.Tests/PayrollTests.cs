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

    [Fact]
    public void Seeded_FY2083_limits_read_back_and_waive_the_first_slab_for_SSF()
    {
        TestData.FreshDb();
        var lim = Payroll.LimitsFor(Payroll.TaxLimits(), "2026-08-01");
        Assert.NotNull(lim);
        Assert.Equal((500000.0, 3.0, 40000.0, 10.0, true), (lim.RetirementCap, lim.RetirementDivisor, lim.LifeCap, lim.FemaleRebatePct, lim.WaiveFirstSlab));
        // Basic 50000 with SSF 11% + 20%: 720000 a year, 186000 retirement, taxable 534000 — all in the waived 1% slab.
        var year = new TaxBase(0, 0, 0, 0, 0).With("SSF", 5500, 10000);
        var t = Payroll.TaxForYear((year with { Income = year.Income + 50000 }).Times(12), new PayStaff(), false, true, lim,
            Payroll.SlabsFor(Payroll.TdsSlabs(), "Single", "2026-08-01"));
        Assert.Equal((534000.0, 0.0), (t.Taxable, t.Tax));
    }

    // ── The jobs, through the services as PayrollApi calls them ──

    static Employee Staff(string name, long pin, string gender)
    {
        var e = new Employee { Name = name, DevicePin = pin, Gender = gender, JoinDate = "2025-01-01" };
        Repo.Save(e);
        return e;
    }

    static long HeadId(string scheme) => Payroll.Heads().First(h => h.Scheme == scheme).Id;

    /// <summary>November 2026 for Asha (female, single, basic 150000, SSF 11% + 20%, Dearness 5000 to all,
    /// a 1% levy on basic, life premium 30000 a year, an advance of 10000 at 3000 a month): punched 10:00–17:00
    /// every working day, 30 min late on the 3rd, out at 19:00 on the 4th, worked Saturday the 14th 10:00–14:00,
    /// sick leave (paid) on the 9th and 10th, unpaid leave on the 11th. OT counted from attendance at ×2.</summary>
    static (Employee E, PayGenResult Run) November()
    {
        TestData.FreshDb();
        AppSettings.Current = AppSettings.Load();
        var e = Staff("Asha", 1, "Female");
        var punches = new List<Punch>();
        for (var d = new DateOnly(2026, 11, 1); d.Month == 11; d = d.AddDays(1))
        {
            string day = $"{d:yyyy-MM-dd} ";
            if ((d.DayOfWeek == DayOfWeek.Saturday && d.Day != 14) || d.Day is 9 or 10 or 11) continue;
            punches.Add(new Punch { DevicePin = 1, PunchTime = day + (d.Day == 3 ? "10:35:00" : "10:00:00") });
            punches.Add(new Punch { DevicePin = 1, PunchTime = day + (d.Day == 4 ? "19:00:00" : d.Day == 14 ? "14:00:00" : "17:00:00") });
        }
        Repo.InsertPunches(punches);
        var types = Repo.LeaveTypes();
        Repo.Save(new Leave { EmployeeId = e.Id, LeaveTypeId = types.First(t => t.Name == "Sick Leave").Id, FromDate = "2026-11-09", ToDate = "2026-11-10" });
        Repo.Save(new Leave { EmployeeId = e.Id, LeaveTypeId = types.First(t => t.Name == "Unpaid Leave").Id, FromDate = "2026-11-11", ToDate = "2026-11-11" });
        Payroll.SaveSettings(2, "All");
        Payroll.Save(new PayHead { Name = "Dearness", Kind = "Addition", Mode = "Fixed", Value = 5000, AppliesAll = true });
        Payroll.Save(new PayTaxRule { Name = "Levy", Base = "Basic", Pct = 1 });
        Payroll.SaveStaff(new PayStaff { EmployeeId = e.Id, BasicSalary = 150000, DeductLate = true, TdsApplicable = true, LifePremium = 30000 },
            new() { [HeadId("SSF")] = 11 });
        Payroll.Save(new PayAdvance { EmployeeId = e.Id, Date = "2026-10-20", Amount = 10000, Installment = 3000 });
        return (e, Payroll.Generate(new DateOnly(2026, 11, 1), new DateOnly(2026, 11, 30), "All", "admin"));
    }

    [Fact]
    public void A_month_with_leave_overtime_late_heads_tax_and_an_advance_comes_out_as_worked_by_hand()
    {
        var (e, g) = November();
        var l = Payroll.Lines(g.RunId).Single();
        // 30 days less 1 unpaid = 29 paid: 150000 / 30 × 29 = 145000. Hourly 5000 / 7 h = 714.2857.
        // OT 120 + 240 min = 6 h × 714.2857 × 2 = 8571.43; late 30 min × 714.2857 / 60 = 357.14.
        // SSF 11% of 145000 = 15950 (employer 29000); gross 145000 + 8571.43 + 5000 = 158571.43; levy 1450.
        // TDS: (158571.43 + 29000) × 12 = 2250857.16 less retirement min(539400, 500000, ⅓) and life 30000
        // = 1720857.16; first slab waived (SSF), 10% of 5 L + 20% of 220857.16 = 94171.43, less 10% women's
        // rebate = 84754.29, a twelfth 7062.86. Advance 3000. Net 158571.43 − 15950 − 357.14 − 1450 − 7062.86 − 3000.
        Assert.Equal((29.0, 2, 1, 145000.0, 8571.43, 357.14), (l.PaidDays, l.LeavePaid, l.LeaveUnpaid, l.EarnedBasic, l.OtAmount, l.LateDeduct));
        Assert.Equal((158571.43, 16307.14, 1450.0, 7062.86, 3000.0, 130751.43), (l.Gross, l.Deductions, l.Tax, l.Tds, l.AdvanceDeduct, l.Net));

        // A yearly Dashain 20000 paid in this salary adds its own year's tax in full: 20% × 20000 less 10% = 3600.
        var dashain = new PayHead { Name = "Dashain", Kind = "Addition", Mode = "Fixed", Value = 20000, Frequency = "Yearly" };
        Payroll.Save(dashain);
        var r = Payroll.RecalculateLine(g.RunId, e.Id, [new YearlyLineItem(dashain.Id, null)], "admin");
        Assert.Equal((178571.43, 10662.86, 147151.43), (r.Gross, r.Tds, r.Net));
    }

    [Fact]
    public void Posting_locks_a_run_and_only_the_latest_posted_run_can_be_unposted()
    {
        var (e, g) = November();
        Payroll.Post(g.RunId);
        Assert.Equal("This salary is posted — un-post it first.",
            Assert.Throws<FitValidationException>(() => Payroll.RecalculateLine(g.RunId, e.Id, null, "admin")).Message);
        Assert.Throws<FitValidationException>(() => Payroll.DeleteRun(g.RunId));
        // Generating the same month again leaves the posted staff out.
        Assert.Equal("Every staff member's salary for this period is already posted.", Assert.Throws<FitValidationException>(
            () => Payroll.Generate(new DateOnly(2026, 11, 1), new DateOnly(2026, 11, 30), "All", "admin")).Message);
        var dec = Payroll.Generate(new DateOnly(2026, 12, 1), new DateOnly(2026, 12, 10), "All", "admin");
        Payroll.Post(dec.RunId);
        Assert.Throws<FitValidationException>(() => Payroll.Unpost(g.RunId));
        Payroll.Unpost(dec.RunId);
        Payroll.Unpost(g.RunId);
        Assert.Equal("Draft", Payroll.Run(g.RunId)!.Status);
    }

    [Fact]
    public void A_posted_salary_recovers_the_advance_fills_the_fund_book_and_the_staff_ledger()
    {
        var (e, g) = November();
        Payroll.Post(g.RunId);
        Assert.Equal(3000, Payroll.Recovered()[e.Id]);
        Assert.Throws<FitValidationException>(() => Payroll.DeleteAdvance(Payroll.Advances(e.Id)[0].Id));

        // SSF: 15950 staff + 29000 employer due; a deposit of 20000 leaves 24950.
        string ssf = $"head:{HeadId("SSF")}";
        Payroll.AddDeposits(ssf, "2026-12-05", "Bank", null, null, [new DepositItem(e.Id, 20000)], "admin");
        var s = Payroll.Funds(ssf, null, null, null).Summary.Single();
        Assert.Equal((15950.0, 29000.0, 20000.0, 24950.0), (s.StaffShare, s.EmployerShare, s.Deposited, s.Balance));
        Assert.Equal(7062.86, Payroll.Funds("tds", null, null, null).Summary.Single().Balance);
        string dearness = $"head:{Payroll.Heads().First(h => h.Name == "Dearness").Id}";
        Assert.Equal("An allowance is paid with the salary — there is nothing to deposit.", Assert.Throws<FitValidationException>(
            () => Payroll.AddDeposits(dearness, "2026-12-05", null, null, null, [new DepositItem(e.Id, 1)], "admin")).Message);

        // Ledger from 15 Nov: the October advance is the opening −10000; the salary is credited before its
        // recovery (130751.43 + 3000), then a payment of 50000.
        Payroll.Save(new PayPayment { EmployeeId = e.Id, Date = "2026-12-02", Amount = 50000 });
        var rows = Payroll.Ledger(e.Id, "2026-11-15", null, out var opening);
        Assert.Equal((-10000.0, 133751.43, 73751.43), (opening, rows[0].Credit, rows[^1].Balance));
        Assert.Empty(Payroll.WhyNoSalary(e.Id, "2026-11-01", "2026-11-30"));
        Assert.Single(Payroll.MonthWise(e.Id));
    }

    [Fact]
    public void Staff_save_starts_the_salary_history_and_a_revision_works_from_the_basic_in_force()
    {
        TestData.FreshDb();
        var e = Staff("Bikash", 2, "Male");
        long ssf = HeadId("SSF"), epf = HeadId("EPF");
        // A head passed with no value gets no row: that person stays on the routine value.
        Payroll.SaveStaff(new PayStaff { EmployeeId = e.Id, BasicSalary = 20000 }, new() { [ssf] = 11, [epf] = null });
        Assert.Equal([ssf], Payroll.StaffHeads(e.Id).Keys);
        var first = Payroll.SalaryHistory(e.Id).Single();
        Assert.Equal(("Initial", Payroll.SalaryOrigin, 20000.0), (first.ChangeType, first.EffectiveFrom, first.NewBasic));

        // 10% from 2020 works on the 20000 then in force; the stored basic follows today's round.
        var rev = Payroll.AddSalaryRevision(e.Id, "2020-01-01", "Percent", 10, null, null, null, "admin");
        Assert.Equal((20000.0, 22000.0, 22000.0), (rev.OldBasic, rev.NewBasic, Payroll.StaffPay().Single().BasicSalary));
        Assert.Equal(22000, Payroll.SalaryView(e.Id).Changes.Single(c => c.Current).Basic);
        Payroll.DeleteSalaryRevision(rev.Id);
        Assert.Equal(20000, Payroll.StaffPay().Single().BasicSalary);
        var no = Assert.Throws<FitValidationException>(() => Payroll.DeleteSalaryRevision(first.Id));
        Assert.Equal(("The starting salary can't be deleted.", 400), (no.Message, no.Status));
    }

    [Fact]
    public void Settings_heads_rules_and_slab_sets_keep_their_rules()
    {
        TestData.FreshDb();
        Assert.Equal("Expired", LiteLicense.PayrollAccess(false).Status);
        Assert.Throws<FitValidationException>(() => Payroll.SaveSettings(11, "All"));
        Payroll.SaveSettings(1.75, "Anything");
        Assert.Equal((1.75, "Approved"), (Payroll.OtMultiplier(), Payroll.OtSourceDefault()));

        Assert.Equal("A fund or insurance head must be a Deduction.", Assert.Throws<FitValidationException>(() =>
            Payroll.Save(new PayHead { Name = "Bonus", Kind = "Addition", Scheme = "SSF" })).Message);
        var h = new PayHead { Name = " Bonus ", Kind = "Addition", Value = 100, EmployerValue = 50 };
        Payroll.Save(h);
        Assert.Equal(("Bonus", 0.0), (Payroll.Heads().Single(x => x.Id == h.Id).Name, Payroll.Heads().Single(x => x.Id == h.Id).EmployerValue));
        Assert.Throws<FitValidationException>(() => Payroll.Save(new PayTaxRule { Name = "Levy", Base = "Net", Pct = 1 }));

        // A copied set is the one in force from its date.
        Payroll.CopyTdsSet("Single", "2026-07-17", "2027-07-17");
        Assert.All(Payroll.SlabsFor(Payroll.TdsSlabs(), "Single", "2027-08-01"), s => Assert.Equal("2027-07-17", s.EffectiveFrom));
        Assert.Equal(5, Payroll.SlabsFor(Payroll.TdsSlabs(), "Single", "2027-08-01").Count);
        Assert.Throws<FitValidationException>(() => Payroll.CopyTdsSet("Single", "2026-07-17", "2027-07-17"));
    }

    [Fact]
    public void A_tax_year_copies_slabs_and_limits_and_the_Nepal_defaults_refill_what_is_missing()
    {
        TestData.FreshDb();
        Payroll.CopyTaxYear("2026-07-17", "2027-07-17");
        var y = Payroll.TaxYearList(new DateOnly(2026, 12, 14));
        Assert.Equal(("FY 2083/84", "2026-07-17", "FY 2084/85"), (y.CurrentName, y.CurrentFrom, y.NextName));
        Assert.Contains(y.Sets, s => s.EffectiveFrom == "2027-07-17" && s.Label == "FY 2084/85");
        Assert.Equal(500000, Payroll.LimitsFor(y.Limits, "2027-08-01")!.RetirementCap);

        // Removing the FY 2083/84 slabs and the fund heads: the defaults put back 10 slabs and 5 heads, once.
        foreach (var s in Payroll.TdsSlabs().Where(s => s.EffectiveFrom == "2026-07-17")) Payroll.DeleteSlab(s.Id);
        foreach (var h in Payroll.Heads()) Payroll.DeleteHead(h.Id);
        Assert.Equal(15, Payroll.LoadNepalDefaults());
        Assert.Equal(0, Payroll.LoadNepalDefaults());
    }
}
