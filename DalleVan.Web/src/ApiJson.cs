using DalleVan.Services;

namespace DalleVan.Web;

/// <summary>JSON shapes shared by the Fitness routes.</summary>
public static class ApiJson
{
    /// <summary>An invoice as the screens show it, with whether it is overdue.</summary>
    public static object InvoiceView(FitInvoice i) => new
    {
        i.Id,
        invoiceNo = i.InvoiceNo,
        memberId = i.MemberId,
        memberName = i.MemberName,
        memberNo = i.MemberNo,
        membershipId = i.MembershipId,
        date = i.Date,
        dueDate = i.DueDate,
        total = i.Total,
        paid = i.Paid,
        balance = i.Balance,
        state = i.State,
        notes = i.Notes,
        createdBy = i.CreatedBy,
        creditNoteNo = i.CreditNoteNo,
        cancelledAt = i.CancelledAt,
        cancelledBy = i.CancelledBy,
        cancelReason = i.CancelReason,
        overdue = i.State is "Unpaid" or "Partial" && DateOnly.Parse(i.DueDate) < DateOnly.FromDateTime(DateTime.Today),
    };
}
