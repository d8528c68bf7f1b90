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
}
