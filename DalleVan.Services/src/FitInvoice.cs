/*
 * Holds an invoice together with its member's name, number and phone and the amount paid, plus a
 * type for its line items. Balance and State are worked out from Status, Total and Paid rather
 * than stored.
 */
namespace DalleVan.Services;

/// <summary>An invoice with its member details and paid amount.</summary>
public sealed class FitInvoice
{
    public long Id { get; set; }
    public long MemberId { get; set; }
    public long? MembershipId { get; set; }
    public string InvoiceNo { get; set; } = "";
    public string Date { get; set; } = "";
    public string DueDate { get; set; } = "";
    /// <summary>The bill's own status. Payment state lives in <see cref="State"/>.</summary>
    public string Status { get; set; } = "Open";
    public double Total { get; set; }
    public string? Notes { get; set; }
    public string? CreatedBy { get; set; }
    public string? CreatedAt { get; set; }
    public string? CreditNoteNo { get; set; }
    public string? CancelledAt { get; set; }
    public string? CancelledBy { get; set; }
    public string? CancelReason { get; set; }
    public double Paid { get; set; }

    public string? MemberName { get; set; }
    public string? MemberNo { get; set; }
    public string? MemberPhone { get; set; }

    /// <summary>
    /// A cancelled invoice owes nothing. Otherwise the balance is rounded to cents, so Total 100
    /// and Paid 99.996 gives 0.
    /// </summary>
    public double Balance => Status == "Cancelled" ? 0 : Math.Round(Total - Paid, 2);
    /// <summary>
    /// A balance at or below 0.005 counts as Paid, including overpayment. A remaining balance with
    /// some payment is Partial, so Total 100 and Paid 40 gives Balance 60 and Partial.
    /// </summary>
    public string State => Status == "Cancelled" ? "Cancelled" :
                           Balance <= 0.005 ? "Paid" : Paid > 0.005 ? "Partial" : "Unpaid";
}

public sealed class FitInvoiceLine
{
    public long Id { get; set; }
    public long InvoiceId { get; set; }
    public string Kind { get; set; } = "Fee";
    public string Description { get; set; } = "";
    public double Qty { get; set; } = 1;
    public double Rate { get; set; }
    public double Amount { get; set; }
}
