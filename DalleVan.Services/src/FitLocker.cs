/*
 * Plain data shapes for a locker module: a FitLocker carries its own optional Rental and a count
 * of Rentals, and each FitLockerRental carries its list of FitLockerBill entries, so one locker
 * object can hold a current rental and that rental's bills together. Dates are kept as strings,
 * and none of these classes computes anything except a bill's Balance.
 */
namespace DalleVan.Services;

public sealed class FitLockerRental
{
    public long Id { get; set; }
    public long LockerId { get; set; }
    public long MemberId { get; set; }
    public string LockerNumber { get; set; } = "";
    public string? MemberName { get; set; }
    public string? MemberNo { get; set; }
    public string? Phone { get; set; }
    public string StartDate { get; set; } = "";
    public string EndDate { get; set; } = "";
    public double Rate { get; set; }
    public double Deposit { get; set; }
    public string? KeyNo { get; set; }
    public string? ReturnedOn { get; set; }
    public string? DepositAction { get; set; }
    public string Status { get; set; } = "Active";
    public string? Notes { get; set; }
    public string? CreatedBy { get; set; }
    public string? CreatedAt { get; set; }
    public string State { get; set; } = "Active";
    public int DaysLeft { get; set; }
    public double Due { get; set; }
    /// <summary>
    /// Starts as an empty list rather than null, so callers can add to it or loop over it without a
    /// null check.
    /// </summary>
    public List<FitLockerBill> Bills { get; set; } = new();
}

public sealed class FitLockerBill
{
    public long RentalId { get; set; }
    public string Kind { get; set; } = "Rent";
    public string FromDate { get; set; } = "";
    public string ToDate { get; set; } = "";
    public double Total { get; set; }
    public string InvoiceNo { get; set; } = "";
    public long InvoiceId { get; set; }
    public double Paid { get; set; }
    /// <summary>
    /// A cancelled bill owes 0; otherwise the balance is Total minus Paid rounded to two places,
    /// e.g. Total 50 and Paid 20.004 give 30, and an overpaid bill gives a negative balance.
    /// </summary>
    public double Balance => Status == "Cancelled" ? 0 : Math.Round(Total - Paid, 2);
    public string Status { get; set; } = "Open";
}

public sealed class FitLocker
{
    public long Id { get; set; }
    public string Number { get; set; } = "";
    public string? Area { get; set; }
    public string? Size { get; set; }
    public double? Rate { get; set; }
    public bool OutOfOrder { get; set; }
    public string? Notes { get; set; }
    public double EffectiveRate { get; set; }
    public string State { get; set; } = "Available";
    public FitLockerRental? Rental { get; set; }
    public int Rentals { get; set; }
}
