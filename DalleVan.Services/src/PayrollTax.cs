namespace DalleVan.Services;

/// <summary>One fiscal year's tax allowances and the female rebate, as payroll_tax_limits holds them.
/// Settable so Dapper and the JSON body can fill it.</summary>
public sealed class PayTaxLimits
{
    public string EffectiveFrom { get; set; } = "";
    public double RetirementCap { get; set; }
    /// <summary>Retirement relief is at most income / this (3 = a third).</summary>
    public double RetirementDivisor { get; set; } = 3;
    public double LifeCap { get; set; }
    public double HealthCap { get; set; }
    public double BuildingCap { get; set; }
    public double FemaleRebatePct { get; set; }
    /// <summary>SSF / pension contributors pay nothing on the first slab.</summary>
    public bool WaiveFirstSlab { get; set; }
}

/// <summary>The income a tax is worked on, with the fund and insurance sums that come off it.</summary>
public sealed record TaxBase(double Income, double Retirement, double Life, double Health, double Building)
{
    /// <summary>Adds one head's shares: the employer share is income of the staff member, and staff plus
    /// employer shares go to the scheme's bucket (SSF/EPF/CIT/Pension → Retirement, insurances → their own).
    /// A head with no scheme changes nothing.</summary>
    public TaxBase With(string? scheme, double staff, double employer) => scheme switch
    {
        "SSF" or "EPF" or "CIT" or "Pension" => this with { Income = Income + employer, Retirement = Retirement + staff + employer },
        "LifeInsurance" => this with { Income = Income + employer, Life = Life + staff + employer },
        "HealthInsurance" => this with { Income = Income + employer, Health = Health + staff + employer },
        "BuildingInsurance" => this with { Income = Income + employer, Building = Building + staff + employer },
        _ => this
    };

    /// <summary>Every figure times <paramref name="n"/> (a month to a year).</summary>
    public TaxBase Times(double n) => new(Income * n, Retirement * n, Life * n, Health * n, Building * n);

    /// <summary>Field-by-field sum.</summary>
    public TaxBase Plus(TaxBase o) => new(Income + o.Income, Retirement + o.Retirement, Life + o.Life, Health + o.Health, Building + o.Building);
}

/// <summary>A year's tax: income, the tax-free deductions, the taxable rest and the tax on it.</summary>
public sealed record YearTax(double Income, double TaxFree, double Taxable, double Tax, bool FirstSlabWaived, double RebatePct);

/// <summary>The current and next fiscal years (with whether the current one has its own slabs), every
/// dated slab set and the tax limits.</summary>
public sealed record TaxYears(string CurrentFrom, string CurrentName, bool CurrentHasSet, string NextFrom, string NextName,
    List<TaxYearSet> Sets, List<PayTaxLimits> Limits);

/// <summary>A dated set of slabs and its fiscal-year label.</summary>
public sealed record TaxYearSet(string EffectiveFrom, string Label);

/// <summary>One account in the fund book: its key (head:id, tds, tax:name, name:name), name and kind.</summary>
public sealed record FundLedger(string Key, string Name, string Kind);
