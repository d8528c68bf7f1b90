/*
 * Models member money flows in both directions: a payment carries a void trail and an allocated
 * total, from which its unspent advance is derived, and a refund records outgoing cash with its
 * mode, reason and payer.
 */
using Dapper;
using System;

namespace DalleVan.Services;

public sealed class FitPayment
{
    public long Id { get; set; }
    public string ReceiptNo { get; set; } = "";
    public string Date { get; set; } = "";
    public long MemberId { get; set; }
    public double Amount { get; set; }
    public string Mode { get; set; } = "";
    public string Reference { get; set; }
    public string Notes { get; set; }
    public string ReceivedBy { get; set; }
    public string CreatedAt { get; set; }
    public string VoidReason { get; set; }
    public string VoidBy { get; set; }
    public string VoidAt { get; set; }
    /// <summary>
    /// Advance compares this exactly with "Valid", so any other status, including a different
    /// casing, gives an advance of zero.
    /// </summary>
    public string Status { get; set; } = "Valid";
    /// <summary>
    /// For example, Amount 500 with Allocated 320.004 gives 179.996 before rounding, so Advance
    /// reports 180.
    /// </summary>
    public double Allocated { get; set; }
    public string MemberName { get; set; }
    public string MemberNo { get; set; }
    public string AppliedTo { get; set; }

    /// <summary>Unallocated part of a valid payment.</summary>
    public double Advance => Status == "Valid" ? Math.Round(Amount - Allocated, 2) : 0;
}

/// <summary>A cash out-flow to a member.</summary>
public sealed class FitRefund
{
    public long Id { get; set; }
    public string RefundNo { get; set; } = "";
    public string Date { get; set; } = "";
    public long MemberId { get; set; }
    public double Amount { get; set; }
    public string Mode { get; set; } = "";
    public string Reference { get; set; }
    public string Reason { get; set; }
    public string PaidBy { get; set; }
    public string CreatedAt { get; set; }
    public string MemberName { get; set; }
    public string MemberNo { get; set; }
}
