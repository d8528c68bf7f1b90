/*
 * Exposes a fitness club's billing, enquiry (lead) and membership-operation endpoints as
 * minimal-API routes on route groups handed in by the caller. Each handler is thin: it passes
 * route, query or body values to FitBilling, FitEnquiries, FitMembershipOps or FitMembers and
 * wraps the result in Results.Ok or an HTML page from FitPrint. Lookups that find nothing throw
 * FitValidationException carrying a 404 status, and bad conversion input carries 400. Recorded
 * payments and voids also notify FitSms and FitMarketing. Membership changes hand the affected
 * member ids to Devices or FitDeviceQueue, with MemberOfMembership resolving a membership to its
 * owner through a Dapper query.
 */
namespace DalleVan.Web;

using DalleVan.Data;
using DalleVan.Services;
using Dapper;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using static DalleVan.Web.ApiJson;

public static partial class FitnessApi {
    /// <summary>
    /// Endpoints are spread over four groups: read serves listings and printouts, cash serves
    /// bills, receipts and fines, refund serves refunds, and setup serves invoice cancellation and
    /// receipt voiding.
    /// </summary>
    static void MapBilling(RouteGroupBuilder read, RouteGroupBuilder cash, RouteGroupBuilder refund, RouteGroupBuilder setup) {
        read.MapGet("/billing/invoices", (string? from, string? to, long? memberId) =>
            Results.Ok(FitBilling.Invoices(from, to, memberId).Select(InvoiceView)));
        read.MapGet("/billing/invoices/{id:long}", (long id) => {
            var invoice = FitBilling.Invoice(id) ?? throw new FitValidationException("Bill not found.", 404);
            // Receipts for a bill are found by scanning the member's payments for AppliedTo text
            // containing the invoice number plus a colon. The colon keeps "INV-1" from matching an
            // allocation to "INV-12". Payments with a null AppliedTo are skipped.
            var receipts = FitBilling.Payments(memberId: invoice.MemberId)
                .Where(p => p.AppliedTo?.Contains(invoice.InvoiceNo + ":") == true);
            return Results.Ok(new { invoice = InvoiceView(invoice), lines = FitBilling.Lines(id), receipts });
        });
        read.MapGet("/billing/receipts", (string? from, string? to, long? memberId) => Results.Ok(FitBilling.Payments(from, to, memberId)));
        read.MapGet("/billing/refunds", (string? from, string? to, long? memberId) => Results.Ok(FitBilling.Refunds(from, to, memberId)));
        read.MapGet("/members/{id:long}/account", (long id) => {
            // The member is checked first so an unknown id returns 404 instead of an empty
            // account.
            if (FitMembers.Member(id) is null) throw new FitValidationException("Member not found.", 404);
            return Results.Ok(new { account = FitBilling.Account(id), bills = FitBilling.Invoices(memberId: id).Select(InvoiceView), payments = FitBilling.Payments(memberId: id), refunds = FitBilling.Refunds(memberId: id) });
        });
        read.MapGet("/billing/dues", () => {
            var rules = FitBilling.FeeRules.Load();
            // Today is read once, so every row's Overdue and fineDue use the same date.
            var today = Today;
            // Only Unpaid and Partial bills count as dues, so bills in any other state are left
            // out.
            var unpaid = FitBilling.Invoices().Where(i => i.State is "Unpaid" or "Partial").ToList();
            // Maps each unpaid bill id to the total of its Fine lines. For example, Fine lines of
            // 50 and 25 give 75, and a bill with no Fine lines gives 0. This makes one Lines query
            // per unpaid bill.
            var fineLines = unpaid.ToDictionary(i => i.Id, i => FitBilling.Lines(i.Id).Where(l => l.Kind == "Fine").Sum(l => l.Amount));
            // Overdue is today's day number minus the due date's, clamped at zero. A bill due 10
            // days ago shows 10, and one due in the future shows 0. FineDue is given the fines
            // already applied so it can work out what is still owed.
            return Results.Ok(new {
                feeRules = rules,
                invoices = unpaid.OrderBy(i => i.DueDate).Select(i => new {
                    i.Id, i.InvoiceNo, i.MemberId, i.MemberName, i.MemberNo, i.MemberPhone, i.Date, i.DueDate,
                    i.Total, i.Paid, i.Balance, i.State,
                    Overdue = Math.Max(0, today.DayNumber - DateOnly.Parse(i.DueDate).DayNumber),
                    appliedFine = fineLines[i.Id],
                    fineDue = FitBilling.FineDue(i, fineLines[i.Id], rules, today),
                }),
            });
        });

        cash.MapPost("/billing/bills", (FitBillRequest r, HttpContext ctx) => Results.Ok(InvoiceView(FitBilling.CreateBill(r, User(ctx)))));
        cash.MapPost("/billing/receipts", (FitPayRequest r, HttpContext ctx) => {
            // The payment is recorded first, and only then are the SMS (using the member's phone,
            // or null if no member is found) and the marketing hook called with it.
            var payment = FitBilling.Receive(r, User(ctx));
            FitSms.OnPayment(payment, FitMembers.Member(payment.MemberId)?.Phone);
            FitMarketing.OnPayment(payment);
            return Results.Ok(payment);
        });
        // The response is the bill after the fine is applied, in the same InvoiceView shape as the
        // listings.
        cash.MapPost("/billing/invoices/{id:long}/fine", (long id, HttpContext ctx) => Results.Ok(InvoiceView(FitBilling.ApplyFine(id, User(ctx)))));
        refund.MapPost("/billing/refunds", (FitRefundRequest r, HttpContext ctx) => Results.Ok(FitBilling.Refund(r, User(ctx))));
        setup.MapPost("/billing/invoices/{id:long}/cancel", (long id, ReasonBody b, HttpContext ctx) => Results.Ok(InvoiceView(FitBilling.CancelInvoice(id, b.Reason, User(ctx)))));
        setup.MapPost("/billing/receipts/{id:long}/void", (long id, ReasonBody b, HttpContext ctx) => {
            // The void runs before FitMarketing.OnVoid, which receives only the receipt id.
            var voided = FitBilling.Void(id, b.Reason, User(ctx));
            FitMarketing.OnVoid(id);
            return Results.Ok(voided);
        });

        read.MapGet("/billing/receipts/{id:long}/print", (long id) => {
            // The receipt printout also shows the payment's allocations and the member's current
            // account.
            var payment = FitBilling.Payment(id) ?? throw new FitValidationException("Receipt not found.", 404);
            return Html(FitPrint.Receipt(
                payment, FitMembers.Member(payment.MemberId)?.Phone,
                FitBilling.PaymentAllocations(id), FitBilling.Account(payment.MemberId)));
        });
        read.MapGet("/billing/invoices/{id:long}/print", (long id) => {
            var invoice = FitBilling.Invoice(id) ?? throw new FitValidationException("Bill not found.", 404);
            // Uses the same invoice-number-and-colon match as the bill detail endpoint, collected
            // into a list for the printout.
            var receipts = FitBilling.Payments(memberId: invoice.MemberId)
                .Where(p => p.AppliedTo?.Contains(invoice.InvoiceNo + ":") == true).ToList();
            return Html(FitPrint.Bill(invoice, FitBilling.Lines(id), receipts));
        });
        read.MapGet("/billing/refunds/{id:long}/print", (long id) => {
            // The refund is found by loading every refund and filtering by id in memory.
            var refundRecord = FitBilling.Refunds().FirstOrDefault(x => x.Id == id)
                ?? throw new FitValidationException("Refund not found.", 404);
            return Html(FitPrint.RefundVoucher(refundRecord, FitMembers.Member(refundRecord.MemberId)?.Phone));
        });
    }

    // /api/fit/enquiries — pre-member sales intake.
    static void MapEnquiries(RouteGroupBuilder read, RouteGroupBuilder desk, RouteGroupBuilder setup) {
        read.MapGet("/enquiries", () => Results.Ok(FitEnquiries.List()));
        read.MapGet("/enquiries/{id:long}", (long id) => Results.Ok(new { enquiry = FitEnquiries.Get(id), followups = FitEnquiries.Followups(id) }));
        read.MapGet("/enquiries/report", (string? from, string? to) => Results.Ok(FitEnquiries.Report(from, to)));
        // Looks up enquiries with the given phone, leaving out excludeId so an enquiry being
        // edited does not match itself.
        read.MapGet("/enquiries/duplicates", (string? phone, long? excludeId) => Results.Ok(FitEnquiries.Duplicates(phone, excludeId)));
        read.MapGet("/enquiry-options", () => Results.Ok(new { statuses = FitEnquiries.Statuses, contactKinds = FitEnquiries.ContactKinds, outcomes = FitEnquiries.Outcomes,
            times = FitEnquiries.Times, lostReasons = FitEnquiries.LostReasons,
            // staff who can be named as the assignee (anyone holding the Fitness role)
            staff = Repo.Users().Where(x => x.Active && Roles.Fitness.Contains(x.Role)).Select(x => new { username = x.Username, name = x.FullName ?? x.Username }) }));
        // Id 0 makes Save create a new enquiry, while the PUT below passes the route id to update
        // one.
        desk.MapPost("/enquiries", (FitEnquiryBody r, HttpContext ctx) => Results.Ok(FitEnquiries.Save(0, r, User(ctx))));
        desk.MapPut("/enquiries/{id:long}", (long id, FitEnquiryBody r, HttpContext ctx) => Results.Ok(FitEnquiries.Save(id, r, User(ctx))));
        desk.MapPost("/enquiries/{id:long}/followups", (long id, FitFollowupBody r, HttpContext ctx) => Results.Ok(FitEnquiries.LogFollowup(id, r, User(ctx))));
        desk.MapPost("/enquiries/{id:long}/trial", (long id, FitTrialBody r, HttpContext ctx) => Results.Ok(FitEnquiries.BookTrial(id, r, User(ctx))));
        // A missing result is sent as an empty string.
        desk.MapPost("/enquiries/{id:long}/trial-result", (long id, ResultBody b, HttpContext ctx) => Results.Ok(FitEnquiries.TrialResult(id, b.Result ?? "", User(ctx))));
        desk.MapPost("/enquiries/{id:long}/lost", (long id, ReasonBody b, HttpContext ctx) => Results.Ok(FitEnquiries.MarkLost(id, b.Reason, User(ctx))));
        desk.MapPost("/enquiries/{id:long}/reopen", (long id, HttpContext ctx) => Results.Ok(FitEnquiries.Reopen(id, User(ctx))));
        desk.MapPost("/enquiries/{id:long}/convert", (long id, ConvertBody b, HttpContext ctx) => {
            var en = FitEnquiries.Get(id);
            // A second conversion is refused, naming the member the lead already belongs to.
            if (en.Status == "Converted") throw new FitValidationException("Already converted (member " + en.MemberNo + ").", 400);
            // An explicit MemberId wins; otherwise the member is created first (source defaults to the lead's), then the lead is closed onto it.
            long memberId = b.MemberId
                ?? SaveMember(0, (b.Member ?? throw new FitValidationException("Member details are missing.", 400)) with { LeadSourceId = b.Member.LeadSourceId ?? en.SourceId }).Id;
            // The member is re-read after conversion, so the response holds both the closed
            // enquiry and the member it now points to.
            return Results.Ok(new { enquiry = FitEnquiries.MarkConverted(id, memberId, User(ctx)), member = FitMembers.Member(memberId) });
        });
        setup.MapDelete("/enquiries/{id:long}", (long id) => { FitEnquiries.Delete(id); return Results.Ok(); });
    }

    // /api/fit/memberships — plan change, freeze, transfer and cancel; each mutator queues a device sync.
    static void MapOperations(RouteGroupBuilder desk, RouteGroupBuilder setup) {
        // A change quote builds a request with only the package and date, leaving the other three
        // fields null, and nothing is saved.
        desk.MapGet("/memberships/{id:long}/change-quote", (long id, long packageId, string date) => Results.Ok(FitMembershipOps.QuoteChange(id, new FitChangeRequest(packageId, date, null, null, null))));
        // Arguments run left to right, so Change completes before MemberOfMembership looks up the
        // owner for the device sync.
        desk.MapPost("/memberships/{id:long}/change", (long id, FitChangeRequest r, HttpContext ctx) => Results.Ok(Devices(FitMembershipOps.Change(id, r, User(ctx)), MemberOfMembership(id))));
        desk.MapPost("/memberships/{id:long}/freeze", (long id, FitFreezeRequest r, HttpContext ctx) => Results.Ok(Devices(FitMembershipOps.Freeze(id, r, User(ctx)), MemberOfMembership(id))));
        desk.MapPost("/freezes/{id:long}/end", (long id, EndFreezeBody b, HttpContext ctx) => {
            long memberId;
            // Resolves the member through the freeze's membership before the freeze is ended. It
            // yields 0 if either row is missing.
            using (var db = Db.Open()) memberId = db.ExecuteScalar<long?>(
                "SELECT ms.member_id FROM fit_freezes f JOIN fit_memberships ms ON ms.id = f.membership_id WHERE f.id=@id", new { id }) ?? 0;
            FitMembershipOps.EndFreeze(id, b.BackOn, User(ctx));
            // Ending a freeze early — queue a device sync push for the member.
            FitDeviceQueue.Request([memberId]);
            return Results.Ok();
        });
        desk.MapPost("/memberships/{id:long}/transfer", (long id, FitTransferRequest r, HttpContext ctx) => {
            // The owner is read before Transfer runs, so the original member is kept even if the
            // transfer reassigns the membership. Both the old member and ToMemberId are passed for
            // syncing.
            var fromMember = MemberOfMembership(id);
            return Results.Ok(Devices(FitMembershipOps.Transfer(id, r, User(ctx)), fromMember, r.ToMemberId));
        });

        desk.MapGet("/ops-rules", () => Results.Ok(FitOpsRules.Load()));
        setup.MapGet("/memberships/{id:long}/cancel-quote", (long id, string? date) => Results.Ok(FitMembershipOps.QuoteCancel(id, date)));
        // Cancellation uses the same pattern as change and freeze: the cancel result is paired
        // with the membership's owner for a device sync.
        setup.MapPost("/memberships/{id:long}/cancel", (long id, FitCancelRequest r, HttpContext ctx) => Results.Ok(Devices(FitMembershipOps.Cancel(id, r, User(ctx)), MemberOfMembership(id))));
    }

    /// <summary>
    /// Returns the member owning a membership, or 0 when no membership row exists, because the
    /// nullable scalar comes back null.
    /// </summary>
    static long MemberOfMembership(long membershipId) {
        using var db = Db.Open();
        return db.ExecuteScalar<long?>("SELECT member_id FROM fit_memberships WHERE id=@membershipId", new { membershipId }) ?? 0;
    }
}
