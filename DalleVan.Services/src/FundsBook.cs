/*
 * Plain data shapes for a fund book: per-ledger summaries and dated rows with staff and employer
 * shares, deposits and balances, plus a mutable deposit record and a compact deposit item.
 */
namespace DalleVan.Services;

public sealed record FundSummary(
    string Key,
    string Ledger,
    string Kind,
    long? EmployeeId,
    string Staff,
    double Opening, double StaffShare, double EmployerShare,
    double Total, double Deposited, double Balance);

public sealed record FundRow(
    string Date, long EmployeeId, string Staff, string Particulars,
    double StaffShare, double EmployerShare,
    double Deposited, double Balance, long? DepositId);

public sealed record FundBook(
    List<FundLedger> Ledgers, List<FundSummary> Summary,
    List<FundRow> Rows, double Opening);

/// <summary>
/// Unlike the records, this class has settable properties, and Ledger and Date start as empty
/// strings rather than null.
/// </summary>
public sealed class PayDeposit
{
    public long Id { get; set; }
    public long EmployeeId { get; set; }
    public double Amount { get; set; }
    public string Ledger { get; set; } = "";
    public string Date { get; set; } = "";
    public string? Mode { get; set; }
    public string? Reference { get; set; }
    public string? Remarks { get; set; }
    public string? CreatedBy { get; set; }
}

/// <summary>
/// Carries only an employee and an amount.
/// </summary>
public sealed record DepositItem(long EmployeeId, double Amount);
