/*
 * Drives the front-desk jobs of the fitness module through the services: masters and settings,
 * member numbering and uploads, quotes and bills, receipts, fines, day close, enquiries,
 * membership changes, expiry reminders and check-ins. Each test begins with a fresh database.
 * Dates are worked relative to today through T and the two D helpers, so expected dates such as
 * D(29) follow from day counts rather than fixed calendar values. The helpers create day-based
 * packages of type 1, members with generated phones, assignments, cash receipts and single-line
 * bills. Each test reuses the objects its earlier steps returned.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.Text.Json;
using Dapper;
using DalleVan.Core;
using DalleVan.Data;
using DalleVan.Services;
using Xunit;

namespace DalleVan.Tests;

/// <summary>The fitness desk's jobs, through the services the /api/fit handlers call (the Fitness licence filter stays in front of the routes).</summary>
public class FitnessDeskTests
{
    /// <summary>
    /// Today as a DateOnly; every date in this file is an offset from it.
    /// </summary>
    static readonly DateOnly T = DateOnly.FromDateTime(DateTime.Today);
    static string D(DateOnly d) => d.ToString("yyyy-MM-dd");
    /// <summary>
    /// D(n) is the ISO date n days from today, and may be negative.
    /// </summary>
    static string D(int days) => D(T.AddDays(days));

    static long Master(string key, string json) => (long)FitMasters.Save(key, 0, JsonDocument.Parse(json).RootElement)["id"]!;
    /// <summary>
    /// A package lasting the given number of days of type 1. An optional renewal price and session
    /// cap let tests check renewals and session counting.
    /// </summary>
    static long Package(int days, double price, double admission = 0, double? renewal = null, int? sessions = null) => Master("packages",
        JsonSerializer.Serialize(new { name = $"P{price}", durationValue = days, durationUnit = "Day", sessions, category = "Individual", members = 1,
            timing = "Any time", price, renewalPrice = renewal, admissionFee = admission, typeIds = new[] { 1 } }));
    /// <summary>
    /// The phone is "98" plus the last eight characters of the name's hash formatted to at least
    /// eight digits. A negative hash's minus sign is dropped by taking only the last eight.
    /// </summary>
    static FitMember Member(string name) { var m = new FitMember { Name = name, Phone = "98" + name.GetHashCode().ToString("D8")[^8..], JoinDate = D(T) }; FitMembers.Save(m); return m; }
    /// <summary>
    /// Assigns with a start date 'startIn' days from today; a negative value starts the membership
    /// in the past.
    /// </summary>
    static FitMembership Assign(long member, long package, int startIn = 0, string? promo = null, double extra = 0) =>
        FitMembers.Assign(new FitAssignRequest(member, package, D(startIn), null, null, null, promo!, extra, null!), true, T, "desk");
    static FitPayment Pay(long member, double amount, string mode = "Cash") =>
        FitBilling.Receive(new FitPayRequest(member, amount, D(T), mode, null!, null!, null, null!), "desk");
    /// <summary>
    /// The bill is dated the earlier of today and its due date. For dueIn −7 it is both issued and
    /// due seven days ago, and for dueIn 10 it is issued today and due in ten.
    /// </summary>
    static FitInvoice Bill(long member, int dueIn, double amount) =>
        FitBilling.CreateBill(new FitBillRequest(member, D(Math.Min(dueIn, 0)), D(dueIn), [new FitBillLine("Locker", 1, amount)], null!), "desk");

    [Fact]
    public void Masters_save_edit_and_delete_and_fee_settings_are_read_back_under_their_keys()
    {
        TestData.FreshDb();
        var id = Package(30, 3000);
        // Saving with an existing id edits in place, and "month" is stored as "Month".
        FitMasters.Save("packages", id, JsonDocument.Parse("""{"name":"Gold","durationValue":1,"durationUnit":"month","category":"Individual","members":1,"timing":"Any time","price":3500,"typeIds":[1,2]}""").RootElement);
        var p = FitMasters.List("packages").Single();
        Assert.Equal(("Gold", "Month", 3500.0), ((string)p["name"]!, (string)p["durationUnit"]!, (double)p["price"]!));
        Assert.Equal([1L, 2L], (List<long>)p["typeIds"]!);
        FitMasters.Delete("packages", id);
        Assert.Equal(0, FitMasters.Count("packages"));

        // Writes raw settings strings that the typed loaders below must parse.
        foreach (var (k, v) in new[] { ("fit_fine_type", "Per day"), ("fit_fine_amount", "2.5"), ("fit_fine_after_days", "3"), ("fit_installments", "1"),
                     ("fit_expiry_grace_days", "4"), ("fit_reminder_days", "7,3,0"), ("fit_max_freeze_days", "20"), ("fit_cancel_fee_type", "Percent"), ("fit_transfer_fee", "150") })
            Repo.SetSetting(k, v);
        Assert.Equal(new FitBilling.FeeRules(true, 2, "Per day", 2.5, 3), FitBilling.FeeRules.Load());
        // The cancel-fee amount is not set, so it loads as 0.
        Assert.Equal(new FitOpsRules(20, "Percent", 0, 150), FitOpsRules.Load());
        Assert.Equal(4, FitExpiry.GraceDays());
        // "7,3,0" loads as [3, 7]: the 0 is left out and the rest sorted ascending.
        Assert.Equal([3, 7], FitExpiry.ReminderDays());
    }

    [Fact]
    public void Members_are_numbered_keep_a_square_photo_and_an_id_document_and_staff_pins_are_refused()
    {
        TestData.FreshDb();
        var a = Member("Asha");
        // The first member is M-1, and the next number offered is M-2.
        Assert.Equal(("M-1", "M-2"), (a.MemberNo, FitMembers.NextMemberNo()));
        // A 64×32 PNG is used as the source photo.
        using (var src = new Bitmap(64, 32)) { var ms = new MemoryStream(); src.Save(ms, ImageFormat.Png); ms.Position = 0; FitMembers.SetPhoto(a.Id, ms); }
        // The stored photo is cropped and scaled to a 320×320 square.
        using (var img = Image.FromStream(File.OpenRead(FitMembers.PhotoFile(a.Id)))) Assert.Equal((320, 320), (img.Width, img.Height));
        FitMembers.SetIdDoc(a.Id, new MemoryStream("%PDF-1.4 scan"u8.ToArray()));
        Assert.EndsWith(".pdf", FitMembers.IdDocFile(a.Id));
        Assert.Throws<ArgumentException>(() => FitMembers.SetIdDoc(a.Id, new MemoryStream("not an image"u8.ToArray())));
        Assert.EndsWith(".pdf", FitMembers.IdDocFile(a.Id));            // a refused upload keeps the stored scan
        // An employee already holds device PIN 10001.
        using (var db = Db.Open()) db.Execute("INSERT INTO employees(name, device_pin) VALUES ('Staff', 10001)");
        // A member may not take a PIN an employee holds.
        Assert.Throws<FitValidationException>(() => FitCheckins.SetPin(a.Id, 10001));
        Assert.Equal(10002, FitCheckins.AssignPin(a.Id));   // the first free PIN above the staff one
    }

    [Fact]
    public void Quote_charges_fee_less_discounts_plus_admission_and_a_renewal_its_own_price_and_deleting_cancels_the_bill()
    {
        TestData.FreshDb();
        var pkg = Package(30, 3000, admission: 1000, renewal: 2500);
        Master("discounts", """{"name":"Ten","code":"TEN","kind":"Percent","value":10,"appliesTo":"All"}""");
        var m = Member("Bina");
        // With the "ten" code, the discount is 10 % of 3000 = 300 plus the extra 100, so 400. The
        // net is 3000 + 1000 admission − 400 = 3600, and 30 days from today ends on D(29).
        var q = FitMembers.Quote(new FitAssignRequest(m.Id, pkg, D(T), null, null, null, "ten", 100, null!), true, T);
        Assert.Equal(("New", 3000.0, 1000.0, 400.0, 3600.0, D(29)), (q.Kind, q.Fee, q.AdmissionFee, q.DiscountAmount, q.NetAmount, q.EndDate));
        // The same request is refused when the boolean flag is false.
        Assert.Throws<FitValidationException>(() => FitMembers.Quote(new FitAssignRequest(m.Id, pkg, D(T), null, null, null, null!, 100, null!), false, T));
        var first = Assign(m.Id, pkg, promo: "TEN", extra: 100);
        Assert.Equal(3600, FitBilling.Invoices(memberId: m.Id).Single().Total);
        // A second assignment starting after the first is a renewal: it is charged the 2500
        // renewal price with no admission.
        var renewal = Assign(m.Id, pkg, startIn: 30);
        Assert.Equal(("Renewal", 2500.0), (renewal.Kind, renewal.NetAmount));
        // Deleting the renewal cancels its bill, while the first bill stays open.
        FitMembers.DeleteMembership(renewal.Id, "boss");
        Assert.Equal(["Open", "Cancelled"], FitBilling.Invoices(memberId: m.Id).OrderBy(i => i.Id).Select(i => i.Status));
    }

    [Fact]
    public void Receipt_settles_bills_oldest_due_first_and_the_rest_is_advance_for_refund_void_and_cancel()
    {
        TestData.FreshDb();
        var m = Member("Chet");
        var late = Bill(m.Id, 10, 500);
        var early = Bill(m.Id, 2, 1000);
        // The 1800 settles the bill due sooner (the -0002 one, 1000) first, then the 500 bill,
        // leaving 300 as advance. The mode "cash" is normalised.
        var pay = Pay(m.Id, 1800, "cash");
        Assert.Equal(("Cash", "INV-" + FitBilling.FyKey(T) + "-0002: 1000.00, INV-" + FitBilling.FyKey(T) + "-0001: 500.00", 300.0), (pay.Mode, pay.AppliedTo, pay.Advance));
        // A refund of 301 exceeds the 300 advance.
        Assert.Throws<FitValidationException>(() => FitBilling.Refund(new FitRefundRequest(m.Id, 301, D(T), "Cash", null!, "back"), "boss"));
        var refund = FitBilling.Refund(new FitRefundRequest(m.Id, 100, D(T), "Cash", null!, "back"), "boss");
        FitBilling.CancelInvoice(late.Id, "mistake", "boss");              // its 500 comes back as advance
        // Credit is 300 − 100 refunded + 500 released by the cancel = 700, with nothing due.
        Assert.Equal(new FitAccount(0, 700, 0, 0), FitBilling.Account(m.Id));
        // A receipt a refund has drawn on cannot be voided.
        Assert.Throws<FitValidationException>(() => FitBilling.Void(pay.Id, "refunded in part", "boss"));
        // Voiding an unrelated 1000 receipt leaves the credit at 700 and the earlier bill Paid.
        FitBilling.Void(Pay(m.Id, 1000).Id, "wrong member", "boss");
        Assert.Equal((700.0, "Paid"), (FitBilling.Account(m.Id).Credit, FitBilling.Invoice(early.Id)!.State));
        // The receipt prints its 1800 amount in words.
        Assert.Contains("Rupees One Thousand Eight Hundred Only", FitPrint.Receipt(FitBilling.Payment(pay.Id)!, m.Phone, FitBilling.PaymentAllocations(pay.Id), FitBilling.Account(m.Id)));
        Assert.Contains("CANCELLED", FitPrint.Bill(FitBilling.Invoice(late.Id)!, FitBilling.Lines(late.Id), []));
        Assert.Contains(refund.RefundNo, FitPrint.RefundVoucher(refund, m.Phone));
    }

    [Fact]
    public void Late_fine_counts_days_past_due_after_the_grace_and_is_charged_once()
    {
        TestData.FreshDb();
        // Fine settings: 10 per day, starting after 2 days past due.
        Repo.SetSetting("fit_fine_type", "Per day"); Repo.SetSetting("fit_fine_amount", "10"); Repo.SetSetting("fit_fine_after_days", "2");
        var m = Member("Dev");
        var bill = Bill(m.Id, -7, 1000);
        Assert.Equal(50, FitBilling.Account(m.Id).FineDue);               // (7 − 2) days × 10
        // Applying the fine adds the 50 to the bill total. Applying it a second time is refused.
        Assert.Equal(1050, FitBilling.ApplyFine(bill.Id, "desk").Total);
        Assert.Throws<FitValidationException>(() => FitBilling.ApplyFine(bill.Id, "desk"));
    }

    [Fact]
    public void Closed_day_refuses_receipts_until_it_is_reopened()
    {
        TestData.FreshDb();
        var m = Member("Eve");
        // Receives 800 cash and 500 by card.
        Pay(m.Id, 800); Pay(m.Id, 500, "Card");
        FitBilling.Refund(new FitRefundRequest(m.Id, 100, D(T), "Cash", null!, "back"), "boss");
        // Cash counted from denominations: one 500 and two 100s = 700.
        var close = FitCollections.Close(new FitCloseRequest(D(T), null, new() { ["500"] = 1, ["100"] = 2 }, null), "boss");
        // Expected cash is 800 − 100 refunded = 700, so the difference is 0. Total collected is
        // 800 + 500 − 100 = 1200.
        Assert.Equal((700.0, 700.0, 0.0, 1200.0), (close.CashExpected, close.CashCounted, close.Difference, close.TotalCollected));
        Assert.Throws<FitValidationException>(() => Pay(m.Id, 10));
        // Of the last six days, only today is closed.
        Assert.Single(FitCollections.Days(D(-5), D(T)), d => d.Closed);
        FitCollections.Reopen(D(T), "boss");
        Pay(m.Id, 10);
        // Received 1310 = 800 + 500 + 10; the refund is not deducted from this figure.
        Assert.Equal(1310, FitCollections.Day(D(T)).Received);
        Assert.Equal(1310, FitCollections.Month(D(-40), D(T)).Collected);
    }

    [Fact]
    public void Enquiry_goes_through_follow_up_trial_lost_and_reopen_to_a_converted_member()
    {
        TestData.FreshDb();
        // A new enquiry with interest in Yoga and lead source 1.
        var e = FitEnquiries.Save(0, new FitEnquiryBody(null!, "Gita", "+977 9811111111", null, "female", 24, ["Yoga"], null, 1, null, null, null), "desk");
        e = FitEnquiries.LogFollowup(e.Id, new FitFollowupBody("call", "Interested", null, D(2)), "desk");
        Assert.Equal(("Follow-up", D(2)), (e.Status, e.NextFollowup));
        e = FitEnquiries.BookTrial(e.Id, new FitTrialBody(D(1), null, null), "desk");
        e = FitEnquiries.TrialResult(e.Id, "Attended", "desk");
        Assert.Equal(("Trial", "Attended"), (e.Status, e.TrialStatus));
        FitEnquiries.MarkLost(e.Id, "Price too high", "desk");
        // Reopening a lost enquiry puts it back at Follow-up.
        Assert.Equal("Follow-up", FitEnquiries.Reopen(e.Id, "desk").Status);
        var m = new FitMember { Name = "Gita", Phone = "9811111111", JoinDate = D(T) };
        FitMembers.Save(m);
        // The dashed number matches both the member's plain number and the enquiry's number with
        // country code, so matching compares digits.
        var dup = JsonSerializer.SerializeToElement(FitEnquiries.Duplicates("981-1111111", null));
        Assert.Equal((1, 1), (dup.GetProperty("members").GetArrayLength(), dup.GetProperty("enquiries").GetArrayLength()));
        e = FitEnquiries.MarkConverted(e.Id, m.Id, "desk");
        // Converting copies the enquiry's lead source onto the member and links the member number.
        Assert.Equal(("Converted", m.MemberNo, 1L), (e.Status, e.MemberNo, FitMembers.Member(m.Id)!.LeadSourceId));
        // One enquiry and one conversion in the range give a 100 % rate.
        Assert.Equal(100, JsonSerializer.SerializeToElement(FitEnquiries.Report(D(T), D(T))).GetProperty("total").GetProperty("Rate").GetDouble());
    }

    [Fact]
    public void Freeze_extends_the_end_and_change_transfer_and_cancel_credit_the_unused_days()
    {
        TestData.FreshDb();
        var pkg = Package(30, 3000, admission: 500);
        var big = Package(60, 6000);
        var m = Member("Isha"); var to = Member("Jay");
        // Started ten days ago for 30 days, so it ends on D(19).
        var ms = Assign(m.Id, pkg, startIn: -10);                          // 10 days used of 30
        Pay(m.Id, 3500);
        // A 5-day freeze from today runs to D(4) and pushes the end from D(19) to D(24).
        var f = FitMembershipOps.Freeze(ms.Id, new FitFreezeRequest(D(T), 5, "trip"), "desk");
        Assert.Equal((D(4), D(24)), (f.ToDate, FitMembers.MembershipById(ms.Id)!.EndDate));
        FitMembershipOps.EndFreeze(f.Id, D(2), "desk");                   // 2 days kept, 3 given back
        // Three freeze days are handed back, so the end moves from D(24) to D(21).
        Assert.Equal(D(21), FitMembers.MembershipById(ms.Id)!.EndDate);
        var cq = FitMembershipOps.QuoteCancel(ms.Id, D(2));
        // From D(2) to D(21) is 20 unused days of 30 paid. The credit is 3000 × 20 / 30 = 2000,
        // with the admission excluded.
        Assert.Equal((20, 30, 2000.0), (cq.UnusedDays, cq.PaidDays, cq.Credit));
        // Changing from D(3) ends the old membership on D(2). The 60-day package from D(3) ends on
        // D(62).
        var n = FitMembershipOps.Change(ms.Id, new FitChangeRequest(big, D(3), null, null, null), "desk");
        Assert.Equal(("Upgrade", D(62), D(2)), (n.Kind, n.EndDate, FitMembers.MembershipById(ms.Id)!.EndDate));
        Assert.Equal(new FitAccount(4100, 0, 0, 0), FitBilling.Account(m.Id));   // 6000 less the 1900 credit for 19 unused days
        // The transfer moves the membership to the other member from D(5) and keeps its end date,
        // with a transfer fee of 200.
        var t = FitMembershipOps.Transfer(n.Id, new FitTransferRequest(to.Id, D(5), 200, null), "desk");
        Assert.Equal((to.Id, D(5), D(62)), (t.MemberId, t.StartDate, t.EndDate));
        Repo.SetSetting("fit_cancel_fee_type", "Flat"); Repo.SetSetting("fit_cancel_fee_amount", "100");
        // Started five days ago, so it ends on D(24).
        var c = Assign(Member("Kiran").Id, pkg, startIn: -5);
        FitMembershipOps.Freeze(c.Id, new FitFreezeRequest(D(-2), 6, "ill"), "desk");
        var q = FitMembershipOps.Cancel(c.Id, new FitCancelRequest(D(T), "moving"), "boss");
        // The freeze is cut back to two days, which moves the end to D(26). From today that is 27
        // unused days: 3000 × 27 / 30 = 2700, less the 100 flat fee = 2600.
        Assert.Equal((27, 100.0, 2600.0), (q.UnusedDays, q.CancelFee, q.Credit));
        Assert.Equal((D(-2), D(-1), 2), FitMembershipOps.Freezes(c.Id).Select(x => (x.FromDate, x.ToDate, x.Days)).Single());
    }

    [Fact]
    public void Expiry_pass_queues_the_stage_each_membership_is_in_and_runs_with_punches_and_access()
    {
        TestData.FreshDb();
        Repo.SetSetting("fit_expiry_grace_days", "3");
        var pkg = Package(30, 1000);
        // Each membership ends on the offset given, since it starts 29 days before it.
        foreach (var (name, endIn) in new[] { ("Ends7", 7), ("Today", 0), ("Grace", -2), ("Lapsed", -35), ("Gap", -10), ("Far", 20) })
            Assign(Member(name).Id, pkg, startIn: endIn - 29);
        // Four memberships are in a reminder stage. The one ten days past its end and the one
        // ending in twenty days get none.
        Assert.Equal(4, FitExpiry.Run(T));
        Assert.Equal(0, FitExpiry.Run(T));                                 // idempotent
        var r = FitExpiry.Reminders("Pending").ToDictionary(x => x.MemberName!, x => x.Kind);
        Assert.Equal(new Dictionary<string, string> { ["Ends7"] = "Before 7d", ["Today"] = "Expiry day", ["Grace"] = "Grace", ["Lapsed"] = "Lapsed" }, r);
        // Closing one pending reminder returns the count closed.
        Assert.Equal(1, FitExpiry.Close(new FitReminderAction([FitExpiry.Reminders("Pending")[0].Id], "Call", null!), "Done", "desk"));
        // No punches are stored yet, so none are processed.
        Assert.Equal(0, FitCheckins.ProcessPunches());
        Assert.Empty(FitCheckins.SyncAccessAsync().Result);               // no active device, nothing contacted
    }

    [Fact]
    public void Check_in_gate_refuses_expired_and_frozen_members_and_folds_scans_inside_the_visit_gap()
    {
        TestData.FreshDb();
        Repo.SetSetting("fit_expiry_grace_days", "1");
        // A package allowing two sessions in total.
        var pkg = Package(30, 1000, sessions: 2);
        var (ok, old, frozen) = (Member("Ok"), Member("Old"), Member("Frozen"));
        // The old membership ended on D(-11), well past the one-day grace.
        Assign(ok.Id, pkg); Assign(old.Id, pkg, startIn: -40);
        FitMembershipOps.Freeze(Assign(frozen.Id, pkg).Id, new FitFreezeRequest(D(T), 3, "x"), "desk");
        var at = DateTime.Today.AddHours(7);
        Assert.Equal(("Denied", "Expired"), (FitCheckins.Record(old.Id, at, "Desk", "desk").checkin.Result, FitCheckins.Evaluate(old.Id, T).Status));
        Assert.Equal("Denied", FitCheckins.Record(frozen.Id, at, "Desk", "desk").checkin.Result);
        // Passing an overriding user lets the frozen member in.
        Assert.Equal("Allowed", FitCheckins.Record(frozen.Id, at.AddMinutes(1), "Desk", "desk", null, null, "boss").checkin.Result);
        // The first allowed scan of the day counts a session.
        Assert.True(FitCheckins.Record(ok.Id, at, "Desk", "desk") is { repeat: false, checkin.SessionCounted: true });
        Assert.True(FitCheckins.Record(ok.Id, at.AddMinutes(30), "Desk", "desk").repeat);             // inside the 180-minute gap
        Assert.False(FitCheckins.Record(ok.Id, at.AddHours(4), "Desk", "desk").checkin.SessionCounted); // same day, no second session
        var pin = FitCheckins.AssignPin(ok.Id);
        // A device punch tomorrow at 08:00 under the member's new PIN.
        using (var db = Db.Open()) db.Execute("INSERT INTO punches(device_pin, punch_time) VALUES (@pin, @t)", new { pin, t = Fmt.ToDb(T.AddDays(1).ToDateTime(new TimeOnly(8, 0))) });
        Assert.Equal(1, FitCheckins.ProcessPunches());
        // The punch used the second and last session, so the member is refused from then on.
        Assert.Equal(0, FitCheckins.Evaluate(ok.Id, T.AddDays(2)).SessionsLeft);
        Assert.False(FitCheckins.Evaluate(ok.Id, T.AddDays(2)).Allowed);
        // Four allowed entries: the overridden frozen member, the 07:00 and 11:00 visits, and
        // tomorrow's punch. The 07:30 scan is folded into the earlier visit.
        Assert.Equal(4, FitCheckins.List(D(T), D(1)).Count(k => k.Result == "Allowed"));
    }
}
