/*
 * Drives the coaching side of the fitness desk through its service classes: trainer commission and
 * payouts, the SMS queue, expenses with the P&L, workout plans and progress, and class booking.
 * Each test starts from a fresh database and builds its data with the small helpers at the top:
 * masters saved from JSON, members, one-month packages, joins and cash receipts. Later steps in a
 * test rely on the state that earlier steps left behind, so the order of calls inside each test
 * matters. The SMS steps send to an HTTP endpoint served by the class fixture. A throwaway gateway
 * URL pointing elsewhere makes those sends fail.
 */
using System.Text.Json;
using Dapper;
using DalleVan.Data;
using DalleVan.Services;
using Xunit;

namespace DalleVan.Tests;

/// <summary>Trainers and PT, SMS, expenses and P&amp;L, plans and progress, classes — through the services as the /api/fit handlers call them.</summary>
public class FitnessCoachTests(StandInCloud standIn) : IClassFixture<StandInCloud>
{
    /// <summary>
    /// ISO date for today, used both as a join date and as the one-day range for reports, so every
    /// report in a test covers exactly the day the data was written.
    /// </summary>
    static readonly string Today = DateTime.Today.ToString("yyyy-MM-dd");
    /// <summary>
    /// Saves a new master record (id 0) of the given kind from raw JSON and reads the new id back
    /// out of the returned row.
    /// </summary>
    static long Master(string key, string json) => (long)FitMasters.Save(key, 0, JsonDocument.Parse(json).RootElement)["id"]!;
    /// <summary>
    /// Members share a default phone, so a test that needs a second member passes its own number.
    /// </summary>
    static long Member(string name, string phone = "9841000001")
    {
        var m = new FitMember { Name = name, Phone = phone, JoinDate = Today };
        FitMembers.Save(m);
        return m.Id;
    }
    /// <summary>A 1-month package of the given types, price 5000 with 1000 admission.</summary>
    static long Package(string name, params long[] types) => Master("packages",
        $$"""{"name":"{{name}}","durationValue":1,"durationUnit":"Month","category":"Individual","members":1,"timing":"Any time","price":5000,"admissionFee":1000,"typeIds":[{{string.Join(",", types)}}],"active":true}""");
    /// <summary>
    /// Assigns with no explicit start date, so the membership begins today. It is recorded by the
    /// user "desk", which is the name the payment and class steps also use.
    /// </summary>
    static FitMembership Join(long member, long package, long? trainer = null, double extra = 0) =>
        FitMembers.Assign(new FitAssignRequest(member, package, "", trainer, null, null, "", extra, ""), true, DateOnly.FromDateTime(DateTime.Today), "desk");
    /// <summary>
    /// Records a receipt dated by the service itself, since the date field is left empty.
    /// </summary>
    static FitPayment Receive(long member, double amount, string mode = "Cash") =>
        FitBilling.Receive(new FitPayRequest(member, amount, "", mode, "", "", null, ""), "desk");

    [Fact]
    public void Commission_follows_the_rules_and_a_payout_is_booked_as_an_expense()
    {
        // Wipes and reseeds the database so counts such as Single() below see only this test's
        // rows.
        TestData.FreshDb();
        // Sets the commission rules. The new-member rate of 10 %, the PT-sale rate of 20 % and the
        // 300 per session are the ones the assertions below check.
        FitTrainers.SaveRules(new FitCommissionRules(10, 5, 20, 300));
        var t = Master("trainers", """{"name":"Ram","active":true}""");
        var gym = Package("Gym monthly", 1);
        var a = Member("Sita");
        Join(a, gym, t, extra: 1000);                       // bill 5000 - 1000 + 1000 admission = 5000; package share (4000/5000)
        Receive(a, 5000);
        // A PT package of type 11 with no admission fee, so its whole 2000 price is the PT sale
        // base.
        var pt = Master("packages", """{"name":"PT","durationValue":1,"durationUnit":"Month","category":"Individual","members":1,"timing":"Any time","price":2000,"typeIds":[11],"active":true}""");
        var b = Member("Gita", "9841000002");
        var msB = Join(b, pt, t);
        Receive(b, 2000);
        // Logs one 60-minute PT session for the second member with this trainer, which gives the
        // single session paid at 300.
        FitTrainers.Log(0, new FitPtBody(b, t, "", "07:00", 60, "Legs", "", null!), "ram", t);

        var c = FitTrainers.Commission(Today, Today).Single();
        Assert.Equal((4000, 400.0), (c.NewBase, c.NewCommission));   // 10 % of the package share after discount
        Assert.Equal((2000, 400.0), (c.PtSaleBase, c.PtSaleCommission)); // PT package at 20 %
        Assert.Equal((1, 300.0), (c.Sessions, c.SessionCommission));
        // 400 new-member commission + 400 PT-sale commission + 300 for the session = 1100 still
        // owed.
        Assert.Equal(1100, c.Balance);

        // A payout even a paisa above the 1100 balance is refused.
        Assert.Throws<FitValidationException>(() => FitTrainers.Pay(new FitPayoutBody(t, Today, Today, 1100.01, "", "Cash", ""), "boss"));
        FitTrainers.Pay(new FitPayoutBody(t, Today, Today, 600, "", "Cash", ""), "boss");
        Assert.Equal(500, FitTrainers.Commission(Today, Today).Single().Balance);
        var e = FitExpenses.List(Today, Today).Single();
        Assert.Equal(("Commission", "Trainer Commission", 600.0), (e.Source, e.CategoryName, e.Amount));

        // Closes the day with 6400 cash counted: 5000 + 2000 received less the 600 cash payout.
        FitCollections.Close(new FitCloseRequest(Today, 5000 + 2000 - 600, null, null), "boss");
        // A cash payout on the closed day is refused.
        Assert.Throws<FitValidationException>(() => FitTrainers.Pay(new FitPayoutBody(t, Today, Today, 100, "", "Cash", ""), "boss"));
        Assert.Single(FitExpenses.List(Today, Today));      // nothing half-written on a closed day
        // A bank-transfer payout is still accepted on the closed day, so the close only blocks
        // cash movements here.
        FitTrainers.Pay(new FitPayoutBody(t, Today, Today, 100, "", "Bank Transfer", ""), "boss");
        FitCollections.Reopen(Today, "boss");
        // The first payout row returned is the 100 bank transfer. Deleting it restores one expense
        // and the 500 balance, which shows its expense row is removed along with it.
        var bank = ((IEnumerable<dynamic>)FitTrainers.Payouts(t)).First();
        FitTrainers.DeletePayout((long)bank.id);
        Assert.Single(FitExpenses.List(Today, Today));
        Assert.Equal(500, FitTrainers.Commission(Today, Today).Single().Balance);

        // Both members joined today with this trainer, so both count as active and new. The
        // commission total is the 1100 earned, not the balance left after payouts.
        var perf = FitTrainers.Performance(Today, Today).Single();
        Assert.Equal((2, 2, 1, 1100.0), (perf.ActiveMembers, perf.NewMembers, perf.PtSessions, perf.Commission));
        // Clearing the trainer on the second membership leaves only the first member in the
        // trainer's list.
        FitTrainers.SetTrainer(msB.Id, null);
        Assert.Equal("Sita", FitTrainers.MyMembers(t).Single().Name);
    }

    /// <summary>
    /// Builds a custom-gateway config whose URL carries {to}, {from}, {token} and {text}
    /// placeholders. The from/to window defaults to the whole day so sends are never held back, and
    /// SendHour 0 with AutoBirthday lets the daily run queue birthday messages at any hour.
    /// </summary>
    static FitSmsConfig Gateway(string url, string from = "00:00", string to = "23:59") =>
        new() { Provider = "Custom", CustomUrl = url + "?to={to}&from={from}&token={token}&text={text}", QuietFrom = from, QuietTo = to, SendHour = 0, AutoBirthday = true };

    [Fact]
    public async Task Sms_queue_goes_through_the_custom_gateway_with_retries_and_sending_hours()
    {
        TestData.FreshDb();
        // Console output is captured because the sent message and its normalised number are
        // checked in the log text.
        var (was, log) = (Console.Out, new StringWriter());
        Console.SetOut(log);
        FitSms.SaveConfig(Gateway(standIn.Url + "/sms"));
        // A date of birth exactly 30 years ago makes today the birthday. The phone is stored with
        // country code, spaces and a dash.
        var m = new FitMember { Name = "Hari", Phone = "+977 984-1000009", Dob = DateTime.Today.AddYears(-30).ToString("yyyy-MM-dd"), JoinDate = Today };
        FitMembers.Save(m);
        // The daily run queues the birthday greeting on the first call, and a second call the same
        // day adds nothing.
        Assert.Equal(1, FitSms.RunDaily(DateTime.Now));           // birthday, once a day
        Assert.Equal(0, FitSms.RunDaily(DateTime.Now));
        Assert.False(FitSms.Queue(m.Id, "12345", "hi", "Manual"));  // stored Invalid, never sent
        // The result is (sent, failed). The birthday message goes out, and the invalid number is
        // not attempted.
        Assert.Equal((1, 0), await FitSms.ProcessQueueAsync());
        // The log shows the number reduced to its ten local digits.
        Assert.Contains("to 9841000009: Happy Birthday Hari!", log.ToString());
        Assert.StartsWith("HTTP 200", FitSms.List(null, null, "Sent").Single().Response);

        var now = DateTime.Now;
        // A window that opens two hours from now and closes three hours from now excludes the
        // current time.
        FitSms.SaveConfig(Gateway(standIn.Url + "/sms", now.AddHours(2).ToString("HH:mm"), now.AddHours(3).ToString("HH:mm")));
        FitSms.Queue(m.Id, m.Phone, "Quiet", "Manual");
        Assert.Equal((0, 0), await FitSms.ProcessQueueAsync());     // outside the sending hours
        FitSms.SaveConfig(Gateway(standIn.Url + "/nowhere"));        // the gateway answers 404
        // Every pass through the 404 gateway counts the same message as one more failure.
        for (var i = 0; i < 3; i++) Assert.Equal((0, 1), await FitSms.ProcessQueueAsync());
        var failed = FitSms.List(null, null, "Failed").Single();
        Assert.Equal(3, failed.Attempts);
        // After three attempts the failed message is no longer picked up by the queue.
        Assert.Equal((0, 0), await FitSms.ProcessQueueAsync());
        // Retry puts the failed message back in the queue. It then goes out once the good gateway
        // is restored, with the hours check bypassed.
        Assert.Equal(1, FitSms.Retry([failed.Id]));
        FitSms.SaveConfig(Gateway(standIn.Url + "/sms"));
        Assert.Equal((1, 0), await FitSms.ProcessQueueAsync(ignoreHours: true));
        FitSms.Queue(m.Id, m.Phone, "Never mind", "Manual");
        // Cancel returns how many queued messages it withdrew, here the single one just added.
        Assert.Equal(1, FitSms.Cancel(FitSms.List(null, null, "Queued").Select(r => r.Id).ToList()));
        Console.SetOut(was);
    }

    /// <summary>
    /// Produces a blank bitmap of the given size encoded as JPEG, for upload tests that need a real
    /// image.
    /// </summary>
    static byte[] Jpeg(int w, int h)
    {
        using var bmp = new System.Drawing.Bitmap(w, h);
        var ms = new MemoryStream();
        bmp.Save(ms, System.Drawing.Imaging.ImageFormat.Jpeg);
        return ms.ToArray();
    }

    [Fact]
    public void Expenses_are_numbered_voided_and_summed_by_month_and_group_in_the_pnl()
    {
        TestData.FreshDb();
        // Forty days back always crosses at least one month boundary, because no month is longer
        // than 31 days.
        var first = DateTime.Today.AddDays(-40).ToString("yyyy-MM-dd");   // always another month, whichever calendar
        var power = FitExpenses.Save(0, new FitExpenseBody("", 2, 4000, "Bank Transfer", "NEA", "", ""), "acc");
        var sms = FitExpenses.Save(0, new FitExpenseBody("", 12, 999, "Cash", "", "", ""), "acc");
        var rent = FitExpenses.Save(0, new FitExpenseBody(first, 1, 30000, "cash", "Landlord", "", ""), "acc");
        // Vouchers are numbered in save order, so the second saved ends in -0002.
        Assert.EndsWith("-0002", sms.VoucherNo);
        // The lower-case mode is normalised to "Cash", and editing an expense keeps its voucher
        // number.
        Assert.Equal(("Cash", rent.VoucherNo), (rent.Mode, FitExpenses.Save(rent.Id, new FitExpenseBody(first, 1, 25000, "Cash", "", "", ""), "acc").VoucherNo));
        // A blank (whitespace) void reason is refused.
        Assert.Throws<FitValidationException>(() => FitExpenses.Void(sms.Id, " ", "boss"));
        Assert.Equal("Void", FitExpenses.Void(sms.Id, "typo", "boss").Status);

        var m = Member("Sita");
        Join(m, Package("Gym", 1));
        Receive(m, 6000);
        // The P&L result is serialised so its fields can be read by their JSON names.
        var pnl = JsonSerializer.SerializeToElement(FitExpenses.Pnl(first, Today));
        // Collected 6000 is the 5000 package plus the 1000 admission. The voided 999 is left out
        // and the rent counts at its edited 25000, so expenses = 25000 + 4000 = 29000 and net =
        // 6000 − 29000 = −23000.
        Assert.Equal((6000.0, 29000.0, -23000.0), (pnl.GetProperty("collected").GetDouble(), pnl.GetProperty("expenses").GetDouble(), pnl.GetProperty("net").GetDouble()));
        var months = pnl.GetProperty("months").EnumerateArray().Select(x => (x.GetProperty("Income").GetDouble(), x.GetProperty("Expenses").GetDouble())).ToList();
        // The oldest month holds only the rent. The current month holds the receipt and the 4000
        // bill.
        Assert.Equal([(0.0, 25000.0), (6000.0, 4000.0)], [months[0], months[^1]]);
        // Both the rent and the 4000 bill land in the "Premises" group, giving 25000 + 4000 =
        // 29000.
        Assert.Equal(29000, pnl.GetProperty("byGroup").EnumerateArray().Single(g => g.GetProperty("Name").GetString() == "Premises").GetProperty("Amount").GetDouble());

        // Content starting with a PDF header is stored as a .pdf document.
        FitExpenses.SetDoc(power.Id, new MemoryStream("%PDF-1.4 bill"u8.ToArray()));
        Assert.EndsWith(".pdf", FitExpenses.DocFile(power.Id));
        // A JPEG upload is stored under a .png name, so images are converted rather than kept as
        // sent.
        FitExpenses.SetDoc(power.Id, new MemoryStream(Jpeg(40, 30)));
        Assert.EndsWith(".png", FitExpenses.DocFile(power.Id));
        Assert.ThrowsAny<ArgumentException>(() => FitExpenses.SetDoc(power.Id, new MemoryStream("not a bill"u8.ToArray())));
        Assert.EndsWith(".png", FitExpenses.DocFile(power.Id));         // a refused upload keeps the stored scan
    }

    /// <summary>A JPEG of w×h carrying EXIF orientation 6 (shot rotated 90° clockwise).</summary>
    static byte[] RotatedJpeg(int w, int h)
    {
        // The metadata segment is built as raw bytes and then inserted right after the JPEG's
        // first two bytes.
        byte[] exif = [0xFF, 0xE1, 0, 34, .. "Exif\0\0"u8, .. "MM\0*\0\0\0\x08"u8, 0, 1, 0x01, 0x12, 0, 3, 0, 0, 0, 1, 0, 6, 0, 0, 0, 0, 0, 0];
        var j = Jpeg(w, h);
        return [.. j[..2], .. exif, .. j[2..]];
    }

    [Fact]
    public void Plans_measurements_goals_and_photos()
    {
        TestData.FreshDb();
        var t = Master("trainers", """{"name":"Ram","active":true}""");
        var m = Member("Sita");
        Join(m, Package("Gym", 1), t);
        var other = Member("Gita", "9841000002");
        // One plan line for exercise id on the given day: 3 sets of "10" with 60 s rest,
        // everything else left empty.
        FitPlanItemBody Ex(long id, int day) => new(day, id, 3, "10", null, 60, null, null, null, null, null, null);
        // Lower-case kind and level come back capitalised, and the two lines give an item count of
        // 2.
        var tpl = FitPlans.SaveTemplate(0, new("workout", "Starter", null, "beginner", ["Push", "Pull"], null, null, null, null, null, null, null, null, null, null, [Ex(1, 1), Ex(7, 2)]), "ram");
        Assert.Equal(("Workout", "Beginner", 2), (tpl.Kind, tpl.Level, tpl.ItemCount));
        var body = new FitPlanBody("Workout", "Starter", null, null, ["Push", "Pull"], null, null, null, null, null, null, t, null, null, tpl.Id, [Ex(1, 1), Ex(7, 2)]);
        // The second member has no membership with this trainer, so the trainer may not assign
        // them a plan and gets a 403.
        Assert.Equal(403, Assert.Throws<FitValidationException>(() => FitPlans.Assign(other, body, "ram", t)).Status);
        var p1 = FitPlans.Assign(m, body, "ram", t);
        // A copy of the same plan body with only the name changed.
        var p2 = FitPlans.Assign(m, body with { Name = "Next" }, "ram", t);
        // After two assignments, one plan is Active and one Ended, in the order ForMember lists
        // them.
        Assert.Equal(["Active", "Ended"], FitPlans.ForMember(m).Select(p => p.Status));
        Assert.Equal("Ended", FitPlans.End(p2.Id, t).Status);
        // The printed plan shows the exercise name looked up from id 1.
        Assert.Contains("Barbell Bench Press", FitPrint.Plan(FitPlans.Get(p1.Id), "9841000001"));

        // A goal on measure 1 going from 80 down to 75.
        var goal = FitProgress.SaveGoal(m, 0, new FitGoalBody(1, 80, 75, "", "", ""), "ram", t);
        // BMI is computed from weight 80 and height 180 cm: 80 / 1.8² = 24.69, which rounds to
        // 24.7.
        var first = FitProgress.SaveMeasurement(m, 0, new FitMeasurementBody("", new() { ["1"] = 80, ["2"] = 180, ["3"] = 99 }, null), "ram", t);
        Assert.Equal(24.7, first.Values[3]);                       // BMI worked out, the one sent ignored
        Assert.Equal("Active", FitProgress.Goals(m).Single().Status);
        FitProgress.SaveMeasurement(m, 0, new FitMeasurementBody("", new() { ["1"] = 74.5 }, null), "ram", t);   // same day: merged
        // The merged weight of 74.5 is at or below the 75 target, so the goal reads Achieved at
        // 100 %.
        var g = FitProgress.Goals(m).Single(x => x.Id == goal.Id);
        Assert.Equal(("Achieved", 100), (g.Status, g.Progress));
        // Still a single measurement after the merge. With the stored height, 74.5 / 3.24 = 22.99
        // rounds to 23.0.
        Assert.Equal(23.0, FitProgress.Measurements(m).Single().Values[3]);

        // The 2400×1600 image turned upright becomes 1600×2400. Scaled so its long side is 1200,
        // it ends up 800×1200.
        var photo = FitProgress.AddPhoto(m, "", "side", null, new MemoryStream(RotatedJpeg(2400, 1600)), "ram", t);
        using (var img = System.Drawing.Image.FromStream(File.OpenRead(FitProgress.PhotoFile(photo.Id))))
            Assert.Equal((800, 1200), (img.Width, img.Height));          // turned upright, then shrunk to 1200 px
        // Three bytes that are no image are refused, and the photo count stays at one.
        Assert.Throws<FitValidationException>(() => FitProgress.AddPhoto(m, "", "Front", null, new MemoryStream([1, 2, 3]), "ram", t));
        Assert.Single(FitProgress.Photos(m));
    }

    [Fact]
    public async Task Class_booking_rules_waitlist_promotion_attendance_and_report()
    {
        TestData.FreshDb();
        FitSms.SaveConfig(Gateway(standIn.Url + "/sms"));
        var t = Master("trainers", """{"name":"Ram","active":true}""");
        var yoga = Package("Yoga", 4);
        var (a, b, c) = (Member("Asha", "9841000001"), Member("Bina", "9841000002"), Member("Chet", "9841000003"));
        // Each member pays 6000, the 5000 price plus 1000 admission, so no balance blocks booking.
        foreach (var x in new[] { a, b, c }) { Join(x, yoga); Receive(x, 6000); }
        var gymOnly = Member("Dil", "9841000004");
        Join(gymOnly, Package("Gym", 1));
        var nobody = Member("Eka", "9841000005");
        // A class of type 4 run by this trainer on every weekday (0–6) from 06:00 to 07:00. The
        // two 1s allow one booking and one waitlist place, as the bookings below show.
        var k = FitClasses.SaveClass(0, new FitClassBody("Morning Yoga", 4, t, null, [0, 1, 2, 3, 4, 5, 6], "06:00", "07:00", 1, 1, "", null, null));
        var tomorrow = DateTime.Today.AddDays(1).ToString("yyyy-MM-dd");
        // Today through ten days ahead is 11 days, one session each.
        var days = FitClasses.Sessions(Today, DateTime.Today.AddDays(10).ToString("yyyy-MM-dd"));
        Assert.Equal(11, days.Count);
        var s = days.Single(x => x.Date == tomorrow).Id;

        // The last session is ten days out, past the seven-day booking horizon.
        Assert.Contains("Bookings open 7", Assert.Throws<FitValidationException>(() => FitClasses.Book(days[^1].Id, a, "desk")).Message);
        Assert.Contains("No package", Assert.Throws<FitValidationException>(() => FitClasses.Book(s, nobody, "desk")).Message);
        Assert.Contains("doesn't include Yoga", Assert.Throws<FitValidationException>(() => FitClasses.Book(s, gymOnly, "desk")).Message);
        var first = FitClasses.Book(s, a, "desk");
        Assert.Equal("Booked", first.Status);
        // The second member goes to waitlist position 1.
        Assert.Equal(("Waitlist", 1), (FitClasses.Book(s, b, "desk").Status, FitClasses.Roster(s).Single(x => x.MemberId == b).Position));
        Assert.Contains("waitlist are full", Assert.Throws<FitValidationException>(() => FitClasses.Book(s, c, "desk")).Message);
        // Under the default rules, cancelling tomorrow's booking is not late. It moves the
        // waitlisted member up and queues a promotion SMS.
        Assert.False(FitClasses.Cancel(first.Id, "desk").LateCancel);
        Assert.Equal("Booked", FitClasses.Roster(s).Single(x => x.MemberId == b).Status);   // moved up
        await FitSms.ProcessQueueAsync();
        Assert.StartsWith("Good news Bina!", FitSms.List(null, null, "Sent").Single(x => x.RefKind == "class-promo").Text);

        // today's class, changed to run all day so it can be marked now
        var today = FitClasses.UpdateSession(days[0].Id, new FitSessionBody(t, 5, null, "00:00", "23:59", null));
        foreach (var x in new[] { a, b, c }) FitClasses.Book(today.Id, x, "desk");
        // A trainer id other than the class's own is refused with 403 when marking attendance.
        Assert.Equal(403, Assert.Throws<FitValidationException>(() => FitClasses.MarkAll(today.Id, "Attended", false, "x", t + 1)).Status);
        Assert.Equal("No-show", FitClasses.Mark(FitClasses.Roster(today.Id).Single(x => x.MemberId == c).Id, "no-show", "ram", t).Status);
        // MarkAll marks only the two still unmarked, so the earlier No-show stays.
        Assert.Equal(2, FitClasses.MarkAll(today.Id, "Attended", false, "ram", t));
        // After these rules, the third member's single no-show pauses their booking, and
        // cancelling tomorrow's booking becomes a late cancel.
        FitClasses.SaveRules(new FitClassRules(7, 72, 1, true, true));
        Assert.Contains("paused", Assert.Throws<FitValidationException>(() => FitClasses.Book(s, c, "desk")).Message);
        Assert.Equal("Waitlist", FitClasses.Book(s, c, "desk", force: true).Status);   // a manager passes the rules, not the capacity
        // The late cancel frees the place, so the waitlisted third member moves up to Booked.
        Assert.True(FitClasses.Cancel(FitClasses.Roster(s).Single(x => x.MemberId == b).Id, "desk").LateCancel);
        Assert.Equal("Booked", FitClasses.Roster(s).Single(x => x.MemberId == c).Status);

        // Only today's session is counted: 5 places, 3 booked, 2 attended and 1 no-show, so 2 / 3
        // = 66.7 %.
        var r = FitClasses.Report(Today, tomorrow).Single();
        Assert.Equal((1, 5, 3, 2, 1, 66.7), (r.Sessions, r.Places, r.Booked, r.Attended, r.NoShow, r.AttendancePct));
    }
}
