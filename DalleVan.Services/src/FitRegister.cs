using System.Collections.Generic;

namespace DalleVan.Services;

/// <summary>A saved end-of-day till closing (one per date).</summary>
public sealed class FitDayClosing
{
    public long Id { get; set; }
    public string Date { get; set; } = "";
    /// <summary>
    /// Example: expected 500 and counted 480 give a Difference of -20, a shortfall of 20.
    /// </summary>
    public double CashExpected { get; set; }
    /// <summary>
    /// Difference is a stored value rather than a computed one, so changing this or CashExpected
    /// leaves it unchanged until it is set again.
    /// </summary>
    public double CashCounted { get; set; }
    /// <summary>CashCounted - CashExpected (negative = short).</summary>
    public double Difference { get; set; }
    public double TotalCollected { get; set; }
    /// <summary>JSON map of denomination label => count, exactly as entered.</summary>
    public string? Denominations { get; set; }
    public string? Note { get; set; }
    public string? ClosedBy { get; set; }
    public string? ClosedAt { get; set; }
}

/// <summary>Close-the-till request.</summary>
public sealed record FitCloseRequest(
    string? Date,
    double? CashCounted,
    Dictionary<string, int>? Denominations,
    string? Note);

/// <summary>One payment-mode row in a till period.</summary>
public sealed record ModeTotal(
    string Mode,
    int Receipts,
    double Received,
    int Refunds,
    double Refunded,
    double Net);

/// <summary>One staff row in a till period.</summary>
public sealed record StaffTotal(
    string Staff,
    int Receipts,
    double Received,
    double Refunded,
    double Net);

/// <summary>Per-day till rollup for the day-by-day table.</summary>
public sealed record DayRow(
    string Date,
    int Receipts,
    double Received,
    double Refunded,
    double Net,
    double Cash,
    Dictionary<string, double> ByMode,
    bool Closed,
    double? Difference,
    double PaidOut = 0d,
    double Shop = 0d);
