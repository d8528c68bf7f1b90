/*
 * Runs the fitness club services directly, as their handlers call them: locker rent, deposit and
 * refund, stock with weighted cost and supplier dues, equipment service expenses, loyalty points
 * and referrals, SMS, email and WhatsApp campaigns, surveys, and the member portal's PIN sign-in,
 * lockout and session revocation. Most tests begin with TestData.FreshDb. Shared helpers create
 * members and master rows, and Pay passes each payment to FitMarketing.OnPayment so that points
 * build up. Two tests start real hosts: one runs a local SMS gateway and an SMTP server for
 * campaigns, the other the app's full route setup.
 */
using System.Net;
using System.Reflection;
using System.Security.Claims;
using System.Text.Json;
using DalleVan.Data;
using DalleVan.Services;
using DalleVan.Web;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Xunit;
using netDumbster.smtp;

namespace DalleVan.Tests;

/// <summary>Fitness jobs 6-10 (lockers, shop, marketing, portal), behind the licence: through the services as the handlers call them.</summary>
public class FitnessClubTests
{
    static readonly string Today = DateTime.Today.ToString("yyyy-MM-dd");

    /// <summary>
    /// The returned Id is the member key that every other fitness service takes.
    /// </summary>
    static long Member(string name, string phone, long? referredBy = null, string? email = null)
    {
        var m = new FitMember { Name = name, Phone = phone, Email = email, JoinDate = Today, ReferredBy = referredBy };
        FitMembers.Save(m);
        return m.Id;
    }

    /// <summary>
    /// Saving with id 0 creates a master row of the given kind from the JSON and returns the new
    /// id.
    /// </summary>
    static long Master(string key, string json) => (long)FitMasters.Save(key, 0, JsonDocument.Parse(json).RootElement)["id"]!;

    static FitPayment Pay(long member, double amount)
    {
        // Receive records the payment first, then OnPayment awards points on it, so the points
        // test sees a balance after every Pay.
        var p = FitBilling.Receive(new FitPayRequest(member, amount, Today, "Cash", "", "", null, ""), "desk");
        FitMarketing.OnPayment(p);
        return p;
    }

    /// <summary>The campaign route's audience rows (FitnessApi.Targets).</summary>
    static List<MarketingTarget> Targets() =>
        (List<MarketingTarget>)typeof(FitnessApi).GetMethod("Targets", BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, null)!;

    [Fact]
    public void Locker_bill_carries_rent_and_deposit_and_the_returned_deposit_is_refunded()
    {
        TestData.FreshDb();
        // 500 and 1000 are the rent and the deposit that the bills below are built from.
        FitLockers.SaveSettings(new FitLockerSettings(500, 1000, 7));
        // Three lockers are created, and the first is numbered L01.
        Assert.Equal(3, FitLockers.AddRange(new FitLockerBulkBody("L", 1, 3, 2, null, null, null)));
        var (l1, l2) = (FitLockers.Lockers()[0], FitLockers.Lockers()[1]);
        Assert.Equal("L01", l1.Number);
        var m = Member("Ram", "9841000001");

        var r = FitLockers.Allocate(l1.Id, new FitAllocateBody(m, Today, 3, null, null, "K1", null), "desk", false);
        Assert.Equal(2500, r.Due);                        // 3 × 500 rent + 1000 deposit on one bill
        // l1 is already taken, so allocating it again throws; on the free l2, a call passing 400
        // after the month count and false as its last argument is refused with 403.
        Assert.Throws<FitValidationException>(() => FitLockers.Allocate(l1.Id, new FitAllocateBody(m, Today, 1, null, null, null, null), "desk", true));
        Assert.Equal(403, Assert.Throws<FitValidationException>(() => FitLockers.Allocate(l2.Id, new FitAllocateBody(m, Today, 1, 400, null, null, null), "desk", false)).Status);
        Pay(m, 2500);
        // Once the first bill is paid, extending by one month opens a new 500 due.
        r = FitLockers.Extend(r.Id, 1, "desk");
        Assert.Equal(500, r.Due);
        // Moving keeps the allocation and its open due but switches it to L02, which now shows as
        // Occupied.
        r = FitLockers.Move(r.Id, l2.Id, "desk");
        Assert.Equal("L02", r.LockerNumber);
        Assert.Equal("Occupied", FitLockers.Lockers().Single(x => x.Id == l2.Id).State);

        var (back, refund) = FitLockers.Release(r.Id, new FitReleaseBody(Today, "return", "Cash"), "desk", true);
        Assert.Equal("Returned", back.Status);
        Assert.Equal(0, back.Due);                        // the deposit first settles the open extension
        Assert.Equal(500, refund!.Amount);                // and the rest is paid back
        // The surplus is paid out rather than kept, so the member's credit stays 0.
        Assert.Equal(0, FitBilling.Account(m).Credit);
    }

    [Fact]
    public void Locker_cancel_cancels_open_bills_and_remind_queues_an_sms()
    {
        TestData.FreshDb();
        // With the DryRun provider, the reminder still appears in FitSms.List.
        FitSms.SaveConfig(new FitSmsConfig { Provider = "DryRun" });
        var locker = FitLockers.SaveLocker(0, new FitLockerBody("A1", null, "small", 300, false, null));
        var m = Member("Sita", "9841000002");
        var r = FitLockers.Allocate(locker.Id, new FitAllocateBody(m, Today, 2, null, 0, null, null), "desk", false);
        FitLockers.Remind(r.Id, "desk");
        Assert.Contains(FitSms.List(Today, Today), s => s.Kind == "Locker" && s.Text.Contains("A1"));
        // Cancelling clears the open due and frees the only locker.
        r = FitLockers.Cancel(r.Id, "left", "boss");
        Assert.Equal("Cancelled", r.Status);
        Assert.Equal(0, r.Due);
        Assert.Equal("Available", FitLockers.Lockers().Single().State);
    }

    [Fact]
    public void Stock_follows_purchases_sales_voids_and_counts_with_a_weighted_cost()
    {
        TestData.FreshDb();
        var p = Master("products", """{"name":"Whey","category":"Supplements","unit":"scoop","price":100,"trackStock":true,"active":true}""");
        var sup = Master("suppliers", """{"name":"Nutri Co","active":true}""");
        // Buying 10 at 50 and then 5 at 62 gives 15 in stock at a weighted cost of (500 + 310) /
        // 15 = 54; 200 was paid on B1, so the supplier is owed 810 - 200 = 610.
        var buy1 = FitInventory.Buy(new FitPurchaseBody(sup, Today, "B1", "", [new(p, 10, 50)], 200, "Cash", ""), "acc");
        FitInventory.Buy(new FitPurchaseBody(sup, Today, "B2", "", [new(p, 5, 62)], 0, "", ""), "acc");
        var prod = FitInventory.Products().Single();
        Assert.Equal((15, 54), (prod.Stock, prod.Cost));
        Assert.Equal(810 - 200, FitInventory.SupplierDues().Single().Due);

        // Selling 4 at the price of 100 gives 400 and leaves 11; a sale of 12 exceeds the stock
        // and throws.
        var sale = FitInventory.Sell(new FitSaleBody(null, "Walk-in", "Cash", "", 0, [new(p, 4)]), "desk", false);
        Assert.Equal(400, sale.Total);
        Assert.Equal(11, FitInventory.Products().Single().Stock);
        Assert.Throws<FitValidationException>(() => FitInventory.Sell(new FitSaleBody(null, "", "Cash", "", 0, [new(p, 12)]), "desk", false));
        Assert.Contains("Whey", FitPrint.Sale(FitInventory.Sale(sale.Id)));
        var rep = FitInventory.Report(Today, Today);
        // The report costs the sale at the weighted cost: 4 × 54 = 216, so the profit is 400 - 216
        // = 184.
        Assert.Equal((400, 216, 184), (rep.Revenue, rep.Cost, rep.Profit));
        FitInventory.VoidSale(sale.Id, "wrong item", "boss");
        // The void puts the 4 back to make 15, and a Count adjustment then sets the stock straight
        // to the counted 12.
        Assert.Equal(15, FitInventory.Products().Single().Stock);
        Assert.Equal(12, FitInventory.Adjust(p, new FitAdjustBody("Count", 12, "shelf count"), "boss").Stock);

        // A paid purchase must lose its payments (and their expenses) before it can be voided.
        Assert.Throws<FitValidationException>(() => FitInventory.VoidPurchase(buy1.Id, "dup", "boss"));
        // Paying 100 more on B1 adds a second SupplierPay expense beside the one for the 200 paid
        // at purchase.
        var pay = FitInventory.PaySupplier(buy1.Id, new FitSupplierPayBody(100, Today, "Cash", ""), "acc").Payments[^1];
        Assert.Equal(2, FitExpenses.List(Today, Today).Count(e => e.Source == "SupplierPay"));
        Assert.Equal(300, FitInventory.DeletePayment(pay.Id).Due);            // 500 less the 200 paid at purchase
        // Deleting the payment also removes its expense, leaving only the one from the purchase.
        Assert.Single(FitExpenses.List(Today, Today), e => e.Source == "SupplierPay");
    }

    [Fact]
    public void Paid_equipment_service_is_an_expense_and_restarts_the_service_clock()
    {
        TestData.FreshDb();
        // The treadmill was bought 85 days ago and is serviced every 90 days, so 5 days remain and
        // it reads Due Soon.
        var bought = DateTime.Today.AddDays(-85).ToString("yyyy-MM-dd");
        var eq = Master("equipment", $$"""{"name":"Treadmill","category":"Cardio","status":"Working","serviceEveryDays":90,"purchaseDate":"{{bought}}"}""");
        Assert.Equal("Due Soon", FitInventory.Equipment().Single().ServiceState);
        // A paid service of 1200 is recorded as a Service expense and restarts the clock, so the
        // state turns OK; deleting the service removes that expense again.
        var sv = FitInventory.LogService(eq, new FitServiceBody(Today, "service", 1200, "Cash", "Fixit", "belt", ""), "desk");
        Assert.Equal(("OK", 1200.0), (FitInventory.Equipment().Single().ServiceState, FitExpenses.List(Today, Today).Single(e => e.Source == "Service").Amount));
        FitInventory.DeleteService(sv.Id);
        Assert.Empty(FitExpenses.List(Today, Today));
    }

    [Fact]
    public void Points_are_earned_on_payment_given_for_referrals_redeemed_on_bills_and_reversed_on_void()
    {
        TestData.FreshDb();
        // 5 points per Rs. 100 paid, each point worth 0.5, with at least 10 points needed to
        // redeem.
        FitMarketing.SaveConfig(new FitMarketingConfig { PointsEnabled = true, PointsPer100 = 5, PointValue = 0.5, MinRedeem = 10, SmtpPort = 25 });
        var a = Member("Hari", "9841000003");
        var b = Member("Gita", "9841000004", referredBy: a);
        var p = Pay(a, 950);
        Assert.Equal(47, FitMarketing.Balance(a));                 // floor(950 / 100 × 5)
        Pay(b, 200);
        Pay(b, 200);
        Assert.Equal(547, FitMarketing.Balance(a));                // + 500 for bringing Gita, once
        // Gita holds 10 points for each Rs. 200 payment plus 100 more, and Hari's 500 for the
        // referral was not given again on her second payment.
        Assert.Equal(100 + 10 + 10, FitMarketing.Balance(b));
        Assert.Equal(500, FitMarketing.Referrals().Single().PointsGiven);

        var item = Master("products", """{"name":"Towel","category":"Accessories","unit":"pcs","price":1000,"trackStock":false,"active":true}""");
        FitInventory.Sell(new FitSaleBody(a, "", FitInventory.AccountMode, "", 0, [new(item, 1)]), "desk", false);
        Assert.Equal(50, FitBilling.Account(a).Due);            // the Rs. 950 advance went on the bill
        Assert.Throws<FitValidationException>(() => FitMarketing.Redeem(a, 101, "desk"));   // Rs. 50.50 > Rs. 50 due
        // 100 points at 0.5 each pay exactly the Rs. 50 due, leaving 547 - 100 = 447 points.
        FitMarketing.Redeem(a, 100, "desk");
        Assert.Equal((0.0, 447), (FitBilling.Account(a).Due, FitMarketing.Balance(a)));
        // A manual +10 returns the new balance.
        Assert.Equal(457, FitMarketing.Adjust(a, 10, "goodwill", "boss"));
        FitBilling.Void(p.Id, "typo", "boss");
        FitMarketing.OnVoid(p.Id);
        // Voiding the Rs. 950 payment takes back the 47 points it earned: 457 - 47 = 410.
        Assert.Equal(410, FitMarketing.Balance(a));
    }

    [Fact]
    public async Task Campaigns_go_out_by_sms_to_the_gateway_by_email_over_smtp_and_whatsapp_by_hand()
    {
        TestData.FreshDb();
        // Port 0 lets the system pick free ports, so the gateway's address is read from
        // gateway.Urls after it starts.
        await using var gateway = StandIns.Program.Create(["--port", "0", "--smtp-port", "0"]);
        await gateway.StartAsync();
        using var smtp = SimpleSmtpServer.Start();
        // The quiet window covers almost the whole day, so the queue below is processed with
        // ignoreHours.
        FitSms.SaveConfig(new FitSmsConfig { Provider = "Custom", CustomUrl = gateway.Urls.First() + "/sms?to={to}&text={text}", QuietFrom = "00:00", QuietTo = "23:59" });
        FitMarketing.SaveConfig(new FitMarketingConfig { SmtpHost = "127.0.0.1", SmtpPort = smtp.Configuration.Port, SmtpSsl = false, FromEmail = "gym@example.test" });
        var a = Member("Hari", "9841000003", email: "hari@example.test");
        // Gita's phone 123 and email bad cannot be used, so she is targeted but not reachable: 2
        // targeted, 1 reachable.
        Member("Gita", "123", email: "bad");
        var everyone = new FitAudience(null, null, null, null, false, null, null, null, null);
        var survey = FitMarketing.SaveSurvey(0, new FitSurveyBody("How are we?", "", [new("q1", "Rate us", "Rating", [], true)]), "boss");

        // With true as the last argument the call only previews counts and a sample with {name}
        // filled in for Hari; with false it creates the campaign and returns its id.
        var preview = JsonSerializer.SerializeToElement(FitMarketing.Campaign(new("", "SMS", null, "Hi {name}", everyone, null, null, true), Targets(), "http://gym", "boss"));
        Assert.Equal((2, 1, "Hi Hari"), (preview.GetProperty("targeted").GetInt32(), preview.GetProperty("reachable").GetInt32(), preview.GetProperty("sample").GetString()));
        var sms = JsonSerializer.SerializeToElement(FitMarketing.Campaign(new("Offer", "SMS", null, "Hi {name} {link}", everyone, null, survey.Id, false), Targets(), "http://gym", "boss"));
        await FitSms.ProcessQueueAsync(ignoreHours: true);
        var smsRow = FitMarketing.Recipients(sms.GetProperty("id").GetInt64()).Single();
        Assert.Equal("Sent", smsRow.Status);
        // {link} becomes Hari's survey link: base URL, /feedback/, the survey token, then ?m= with
        // the member id and a dash.
        Assert.Contains("http://gym/feedback/" + survey.Token + "?m=" + a + "-", smsRow.Text);

        FitMarketing.Campaign(new("News", "Email", "Hello", "Dear {name}", everyone, null, null, false), Targets(), "http://gym", "boss");
        // Only Hari has a usable address, so one email reaches the SMTP server with {name} filled
        // in.
        Assert.Equal((1, 0), await FitMarketing.ProcessEmailAsync());
        Assert.Equal("Dear Hari", smtp.ReceivedEmail.Single().MessageParts[0].BodyData.Trim());
        Assert.Equal("Sent", await FitMarketing.TestEmailAsync("boss@example.test"));

        var wa = JsonSerializer.SerializeToElement(FitMarketing.Campaign(new("Chat", "WhatsApp", null, "Yo", everyone, null, null, false), Targets(), "http://gym", "boss"));
        var waRow = FitMarketing.Recipients(wa.GetProperty("id").GetInt64()).Single();
        // WhatsApp rows are sent by hand, and only MarkDone with true counts the row as sent for
        // the campaign.
        FitMarketing.MarkDone(waRow.Id, true);
        Assert.Equal(1, FitMarketing.Campaigns().Single(k => k.Channel == "WhatsApp").Sent);
        await gateway.StopAsync();
    }

    [Fact]
    public void Survey_link_answers_once_per_member_and_results_tally_them()
    {
        TestData.FreshDb();
        var m = Member("Hari", "9841000003");
        var s = FitMarketing.SaveSurvey(0, new FitSurveyBody("Visit", "", [new("", "Rate us", "Rating", [], true), new("", "Recommend?", "NPS", [], false)]), "boss");
        // The text after ?m= is the member's code: the id, a dash and a suffix that Answer checks,
        // so the forged code below is refused.
        var code = FitMarketing.SurveyLink("http://gym", s, m).Split("?m=")[1];
        Assert.Equal("Hari", JsonSerializer.SerializeToElement(FitMarketing.PublicSurvey(s.Token, code)).GetProperty("member").GetString());
        Dictionary<string, JsonElement> A(string json) => JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(json)!;
        FitMarketing.Answer(s.Token, code, null, A("""{"q1":5,"q2":10}"""), "Link");
        Assert.Throws<FitValidationException>(() => FitMarketing.Answer(s.Token, code, null, A("""{"q1":4}"""), "Link"));           // once per member
        Assert.Throws<FitValidationException>(() => FitMarketing.Answer(s.Token, m + "-0000000000", null, A("""{"q1":4}"""), "Link")); // forged code
        // An answer without a code counts as anonymous, and its rating sent as the string "3" is
        // still tallied.
        FitMarketing.Answer(s.Token, null, null, A("""{"q1":"3","q2":2}"""), "Link");                                                   // anonymous
        var r = JsonSerializer.SerializeToElement(FitMarketing.Results(s.Id)).GetProperty("summary");
        // Rating average is (5 + 3) / 2 = 4.
        Assert.Equal(4, r[0].GetProperty("tally").GetProperty("average").GetDouble());
        Assert.Equal(0, r[1].GetProperty("tally").GetProperty("score").GetInt32());     // one promoter, one detractor
        // With answers stored, both deleting the survey and saving it again throw.
        Assert.Throws<FitValidationException>(() => FitMarketing.DeleteSurvey(s.Id));
        Assert.Throws<FitValidationException>(() => FitMarketing.SaveSurvey(s.Id, new FitSurveyBody("Visit", "", [new("q1", "Rate us", "Rating", [], true)]), "boss"));
    }

    [Fact]
    public async Task Public_survey_and_portal_routes_stay_closed_over_http_without_the_fitness_licence()
    {
        TestData.FreshDb();
        AppSettings.Current = AppSettings.Load();
        // The portal is switched on in its own settings, so the refusals below come from the
        // missing fitness licence.
        FitPortal.SaveSettings(new FitPortalSettings(true, true, null));
        var s = FitMarketing.SaveSurvey(0, new FitSurveyBody("Visit", "", [new("q1", "Rate us", "Rating", [], true)]), "boss");
        // The app's own AddServices, UseFront and MapRoutes are run on a free loopback port, so
        // the licence filter in front of the routes is applied.
        var b = WebApplication.CreateBuilder();
        Program.AddServices(b);
        b.WebHost.UseUrls("http://127.0.0.1:0");
        await using var app = b.Build();
        Program.UseFront(app);
        Program.MapRoutes(app);
        await app.StartAsync();
        using var c = new HttpClient { BaseAddress = new Uri(app.Urls.First()) };
        // Without the licence the public survey answers 404 and the portal info route answers 403.
        Assert.Equal(HttpStatusCode.NotFound, (await c.GetAsync("/api/public/survey/" + s.Token)).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await c.GetAsync("/api/portal/info")).StatusCode);
        await app.StopAsync();
    }

    [Fact]
    public async Task Portal_pin_signs_in_five_wrong_tries_lock_and_revoking_ends_the_session()
    {
        TestData.FreshDb();
        var m = Member("Hari", "9841000003");
        var no = FitMembers.Member(m)!.MemberNo;
        // Before the portal is switched on, sign-in is refused with 403.
        Assert.Equal(403, Assert.Throws<FitValidationException>(() => FitPortal.SignIn(no, "x")).Status);
        FitPortal.SaveSettings(new FitPortalSettings(true, true, "Hi"));
        // Issue returns a PIN, and signing in with it sets MustChange.
        var pin = FitPortal.Issue(m);
        var a = FitPortal.SignIn("9841000003", pin);                     // by mobile
        FitPortal.SaveSettings(new FitPortalSettings(true, false, null));
        Assert.Equal(403, Assert.Throws<FitValidationException>(() => FitPortal.Book(m, no, 1)).Status);  // self-booking off
        Assert.True(a.MustChange && FitPortal.Access(m).HasAccess);
        for (var i = 0; i < 5; i++) Assert.Equal(401, Assert.Throws<FitValidationException>(() => FitPortal.SignIn(no, "000000")).Status);
        Assert.Equal(429, Assert.Throws<FitValidationException>(() => FitPortal.SignIn(no, pin)).Status);   // locked even with the right PIN
        // The mobile number, plain or written as +977 with spaces, shares one count of wrong
        // tries.
        for (var i = 0; i < 5; i++) Assert.Equal(401, Assert.Throws<FitValidationException>(() => FitPortal.SignIn(i % 2 == 0 ? "9841000003" : "+977 98410 00003", "000000")).Status);
        Assert.Equal(429, Assert.Throws<FitValidationException>(() => FitPortal.SignIn("984-100-0003", pin)).Status);   // one lock however the mobile is written

        // ChangePassword returns a new stamp, and MustChange is cleared for sessions that carry
        // it.
        var stamp = FitPortal.ChangePassword(m, pin, "secret99");
        Assert.Null(FitPortal.Current(m, a.Stamp));                       // old sessions end
        Assert.False(FitPortal.Current(m, stamp)!.MustChange);
        // Serialising each portal view only checks that it builds without throwing for this
        // member.
        JsonSerializer.SerializeToElement(FitPortal.Home(m));
        JsonSerializer.SerializeToElement(FitPortal.Payments(m));
        JsonSerializer.SerializeToElement(FitPortal.Classes(m));
        JsonSerializer.SerializeToElement(FitPortal.Progress(m));

        // A bare service provider with the portal cookie scheme lets ValidatePrincipal run without
        // a host.
        var sp = new ServiceCollection().AddLogging().AddAuthentication().AddCookie(PortalApi.Scheme).Services.BuildServiceProvider();
        // Each context's ticket carries the member id and, in the ehl:mstamp claim, the stamp from
        // ChangePassword.
        CookieValidatePrincipalContext Ctx() => new(new DefaultHttpContext { RequestServices = sp },
            new AuthenticationScheme(PortalApi.Scheme, null, typeof(CookieAuthenticationHandler)), new CookieAuthenticationOptions(),
            new AuthenticationTicket(new ClaimsPrincipal(new ClaimsIdentity([new(ClaimTypes.NameIdentifier, m.ToString()), new("ehl:mstamp", stamp)], PortalApi.Scheme)), PortalApi.Scheme));
        var live = Ctx();
        await PortalApi.ValidatePrincipal(live);
        Assert.NotNull(live.Principal);
        // After Revoke the same claims fail validation and the principal is removed.
        FitPortal.Revoke(m);
        var ended = Ctx();
        await PortalApi.ValidatePrincipal(ended);
        Assert.Null(ended.Principal);
    }
}
