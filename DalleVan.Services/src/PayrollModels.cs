using System.Collections.Generic;

namespace DalleVan.Services;

/// <summary>One staff member taking part in a run: salary type, OT rate and tax flags.</summary>
public sealed class PayStaff
{
    /// <summary>
    /// SalaryType and Marital are plain strings, so nothing in this type limits them to the listed
    /// values.
    /// </summary>
    public long EmployeeId { get; set; }
    /// <summary>Monthly or Daily.</summary>
    public string SalaryType { get; set; } = "Monthly";
    public double BasicSalary { get; set; }
    public double OtRate { get; set; }
    /// <summary>Deduct the late-counter charges.</summary>
    public bool DeductLate { get; set; }
    /// <summary>
    /// Defaults to true, so staff are paid for off days unless this is cleared.
    /// </summary>
    public bool PayOffDays { get; set; } = true;
    public bool TaxExempt { get; set; }
    public bool TdsApplicable { get; set; }
    public string? BankAccount { get; set; }
    public string? Remarks { get; set; }
    /// <summary>Single/Married — picks the TDS slab table.</summary>
    public string Marital { get; set; } = "Single";
    /// <summary>Apply the female rebate.</summary>
    public bool FemaleRebate { get; set; } = true;
    public double LifePremium { get; set; }
    public double HealthPremium { get; set; }
    public double BuildingPremium { get; set; }
    public double OtherDeduction { get; set; }
}

/// <summary>Pay head catalog. Additions (earnings) / Deductions.</summary>
public sealed class PayHead
{
    public long Id { get; set; }
    public string Name { get; set; } = "";
    /// <summary>Addition or Deduction.</summary>
    public string Kind { get; set; } = "Addition";
    /// <summary>Calculation mode, e.g. Fixed.</summary>
    public string Mode { get; set; } = "Fixed";
    /// <summary>Amount or percentage per the mode.</summary>
    public double Value { get; set; }
    /// <summary>
    /// Kind, Mode and Frequency are free text, so the listed values are a convention that these
    /// types do not enforce.
    /// </summary>
    public bool AppliesAll { get; set; }
    public bool Active { get; set; } = true;
    /// <summary>Monthly or Annually.</summary>
    public string Frequency { get; set; } = "Monthly";
    public string? Scheme { get; set; }
    /// <summary>Employer share.</summary>
    public double EmployerValue { get; set; }
}

/// <summary>Per-staff salary revision.</summary>
public sealed class PaySalaryRev
{
    public long Id { get; set; }
    public long EmployeeId { get; set; }
    public double OldBasic { get; set; }
    public double NewBasic { get; set; }
    public string? ApprovedBy { get; set; }
    public string? RecommendedBy { get; set; }
    public string? Reason { get; set; }
    public string? CreatedBy { get; set; }
    public string? CreatedAt { get; set; }
    public string EffectiveFrom { get; set; } = "";
    /// <summary>Amount or Percentage.</summary>
    public string ChangeType { get; set; } = "Amount";
    /// <summary>Signed change applied over the base.</summary>
    public double ChangeValue { get; set; }
}

/// <summary>
/// Amount is nullable, so a pick can name a staff member without giving a figure.
/// </summary>
public sealed record YearlyStaffPick(long EmployeeId, double? Amount);
/// <summary>
/// Groups the staff picked for one pay head.
/// </summary>
public sealed record YearlyHeadPick(long HeadId, List<YearlyStaffPick> Staff);

/// <summary>Income tax rule.</summary>
public sealed class PayTaxRule
{
    public long Id { get; set; }
    public string Name { get; set; } = "";
    public double Pct { get; set; }
    /// <summary>Basic or Gross.</summary>
    public string Base { get; set; } = "Basic";
    public bool Active { get; set; } = true;
}

/// <summary>One TDS slab range; pct is the rate applied to an amount within the range.</summary>
public sealed class PayTdsSlab
{
    public long Id { get; set; }
    public string Marital { get; set; } = "Single";
    public double FromAmount { get; set; }
    public double? ToAmount { get; set; }   // null = no upper limit
    public double Pct { get; set; }
    /// <summary>
    /// Kept as text like the other dates in these shapes, and a slab saved without one keeps the
    /// default shown.
    /// </summary>
    public string EffectiveFrom { get; set; } = "2000-01-01";
}

/// <summary>A payroll run (pay-list) and its lines.</summary>
public sealed class PayRun
{
    public long Id { get; set; }
    public string? Label { get; set; }
    public string FromDate { get; set; } = "";
    public string ToDate { get; set; } = "";
    /// <summary>Draft or Posted.</summary>
    public string Status { get; set; } = "Draft";
    /// <summary>Source of the overtime figures, e.g. Approved.</summary>
    public string OtSource { get; set; } = "Approved";
    public string? CreatedBy { get; set; }
    public string? CreatedAt { get; set; }
    public string? PostedAt { get; set; }
}

/// <summary>
/// A cash advance to an employee, repaid by an installment per pay period.
/// </summary>
public sealed class PayAdvance
{
    public long Id { get; set; }
    public long EmployeeId { get; set; }
    public string Date { get; set; } = "";
    public double Amount { get; set; }
    /// <summary>Deduction per pay period.</summary>
    public double Installment { get; set; }
    public string? Remarks { get; set; }
    public string? CreatedBy { get; set; }
}

/// <summary>
/// A cash payment received back from an employee.
/// </summary>
public sealed class PayPayment
{
    public long Id { get; set; }
    public long EmployeeId { get; set; }
    public string Date { get; set; } = "";
    public double Amount { get; set; }
    public string? Mode { get; set; }
    public string? Remarks { get; set; }
    public string? CreatedBy { get; set; }
}

/// <summary>
/// One employee's attendance counts and pay figures within a single run.
/// </summary>
public sealed class PayLine
{
    public long Id { get; set; }
    /// <summary>
    /// Links the line to its PayRun by that run's Id.
    /// </summary>
    public long RunId { get; set; }
    public long EmployeeId { get; set; }
    public string Name { get; set; } = "";
    public int Days { get; set; }
    /// <summary>
    /// PaidDays is a double while Days and the attendance counts are whole numbers, so paid days
    /// can include part of a day.
    /// </summary>
    public double PaidDays { get; set; }
    public int Present { get; set; }
    public int Absent { get; set; }
    public int LeavePaid { get; set; }
    public int LeaveUnpaid { get; set; }
    public int Weekend { get; set; }
    public int Holiday { get; set; }
    public int OtMinutes { get; set; }
    public int LateMinutes { get; set; }
    public double Basic { get; set; }
    public double EarnedBasic { get; set; }
    public double OtAmount { get; set; }
    public double LateDeduct { get; set; }
    public double Additions { get; set; }
    public double Deductions { get; set; }
    public double Tax { get; set; }
    public double Tds { get; set; }
    public double Gross { get; set; }
    public double AdvanceDeduct { get; set; }
    public double Net { get; set; }
    public string? Detail { get; set; }
}

/// <summary>
/// Per-head breakdown (addition/deduction lines with amounts) for payslip display.
/// </summary>
public sealed record PayDetail(string Kind, string Name, double Amount,
    long? HeadId = null, double? Value = null, double? Employer = null);

/// <summary>
/// Same head-and-amount shape as a pick, minus the employee, with Amount optional in the same way.
/// </summary>
public sealed record YearlyLineItem(long HeadId, double? Amount);

/// <summary>
/// Generation result: run id, staff counts and skipped entries.
/// </summary>
public sealed record PayGenResult(
    long RunId,
    int Staff,
    int NoSalary,
    List<string> Skipped);
