using DalleVan.Core;
using DalleVan.Data;
using DalleVan.Services;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace DalleVan.Web;

/// <summary>
/// Fitness & gym management. When it is switched off, the public routes 404
/// (see the filter on the public group).
/// </summary>
public static partial class FitnessApi
{
    static readonly string[] FineTypes = { "None", "Flat", "Per day" };
    static readonly Regex EmailRx = new Regex(@"^[^@\s]+@[^@\s]+\.[^@\s]+$");
    /// <summary>
    /// This allows 6 to 20 characters made of digits, +, -, spaces and brackets. "+44 (20) 1234"
    /// passes and "12345" fails.
    /// </summary>
    static readonly Regex PhoneRx = new Regex(@"^[0-9+\-\s()]{6,20}$");

    public sealed partial record ActivateBody(string Key);

    // ---- Surveys: ask, collect, see the answers ---------------------------

    static void MapMarketing(WebApplication app, RouteGroupBuilder read, RouteGroupBuilder desk,
                              RouteGroupBuilder cash, RouteGroupBuilder setup)
    {
        // Their points: what they have, what counts, the last moves.
        read.MapGet("/members/{id:long}/points", (long id) =>
        {
            var cfg = FitMarketing.Config();
            return Results.Ok(new
            {
                balance = FitMarketing.Balance(id),
                ledger = FitMarketing.Ledger(memberId: id),
                enabled = cfg.PointsEnabled,
                pointValue = cfg.PointValue,
                minRedeem = cfg.MinRedeem,
            });
        });
        read.MapGet("/points", (string? from, string? to) =>
            Results.Ok(FitMarketing.Ledger(null, from, to)));
        read.MapGet("/points/balances", () =>
        {
            var bal = FitMarketing.Balances();
            // GetValueOrDefault turns a missing balance into 0, so members without a ledger entry
            // are dropped here and bal[m.Id] below is only reached for keys that exist. Zero
            // balances are left out and the biggest balances come first.
            return Results.Ok(MemberRows()
                .Where(m => bal.GetValueOrDefault(m.Id) != 0)
                .Select(m => new { m.Id, m.MemberNo, m.Name, m.Phone, m.Status, Points = bal[m.Id], m.Due })
                .OrderByDescending(x => x.Points));
        });
        cash.MapPost("/members/{id:long}/points/redeem", (long id, PointsBody b, HttpContext ctx)
            => Results.Ok(FitMarketing.Redeem(id, b.Points, User(ctx))));
        setup.MapPost("/members/{id:long}/points/adjust", (long id, PointsBody b, HttpContext ctx)
            => Results.Ok(new { balance = FitMarketing.Adjust(id, b.Points, b.Note, User(ctx)) }));

        desk.MapGet("/referrals", () => Results.Ok(FitMarketing.Referrals()));

        setup.MapGet("/marketing/config", () => Results.Ok(FitMarketing.PublicConfig()));
        setup.MapPut("/marketing/config", (FitMarketingConfig c)
            => Results.Ok(FitMarketing.SaveConfig(c)));
        // A missing address is sent on as "".
        setup.MapPost("/marketing/test-email", async (EmailBody b)
            => Results.Ok(new { to = await FitMarketing.TestEmailAsync(b.To ?? "") }));

        // Campaigns: write one, target it, retry what didn't land.
        setup.MapGet("/campaigns", () => Results.Ok(FitMarketing.Campaigns()));
        setup.MapPost("/campaigns", (FitCampaignBody b, HttpContext ctx)
            => Results.Ok(FitMarketing.Campaign(b, Targets(), BaseUrl(ctx), User(ctx))));
        setup.MapPost("/campaigns/{id:long}/retry", (long id)
            => Results.Ok(new { again = FitMarketing.RetryFailed(id) }));
        setup.MapPost("/marketing/send-emails", async () =>
        {
            // The queue is processed inside this request, so the response waits until every send
            // has finished.
            var (sent, failed) = await FitMarketing.ProcessEmailAsync();
            return Results.Ok(new { sent, failed });
        });
        // WhatsApp can't be sent in the background — the desk opens each link, and
        // marks it done as they go.
        desk.MapGet("/campaigns/{id:long}/recipients", (long id) => Results.Ok(FitMarketing.Recipients(id)));
        desk.MapPost("/campaign-recipients/{id:long}/done", (long id, DoneBody b) =>
        {
            FitMarketing.MarkDone(id, b.Done);
            return Results.Ok(new { id, done = b.Done });
        });

        read.MapGet("/surveys", (HttpContext ctx) => Results.Ok(FitMarketing.Surveys().Select(s => new
            { s.Id, s.Title, s.Intro, s.Token, s.Active, s.CreatedBy, s.CreatedAt, s.Responses,
              questions = s.QuestionList, link = FitMarketing.SurveyLink(BaseUrl(ctx), s) })));
        desk.MapGet("/surveys/{id:long}/results", (long id) => Results.Ok(FitMarketing.Results(id)));
        // Walk-in answer from the desk (signed in).
        desk.MapPost("/surveys/{id:long}/answer", (long id, AnswerBody b, HttpContext ctx)
            => Results.Ok(new { response = FitMarketing.Answer(FitMarketing.Survey(id).Token,
                null, b.MemberId, b.Answers, "Desk", User(ctx)) }));
        // An id of 0 tells SaveSurvey to create a survey.
        setup.MapPost("/surveys", (FitSurveyBody b, HttpContext ctx) => Results.Ok(FitMarketing.SaveSurvey(0, b, User(ctx))));
        setup.MapPut("/surveys/{id:long}", (long id, FitSurveyBody b, HttpContext ctx) => Results.Ok(FitMarketing.SaveSurvey(id, b, User(ctx))));
        setup.MapDelete("/surveys/{id:long}", (long id) => { FitMarketing.DeleteSurvey(id); return Results.Ok(new { id }); });

        // ---- Public survey links: answered through their token, anonymous -----
        var public2 = app.MapGroup("/api/public")
            .AllowAnonymous().AddEndpointFilter(async (ctx, next) =>
            {
                // The setting is read on every request, so switching fitness off closes the public
                // links straight away.
                if (!AppSettings.Current.FitnessEnabled) return Results.NotFound();
                // Only validation errors become JSON with their own status. Any other exception
                // passes through.
                try { return await next(ctx); }
                catch (FitValidationException ex) { return Results.Json(new { error = ex.Message }, statusCode: ex.Status); }
            });
        public2.MapGet("/survey/{token}", (string token, string? m) =>
        {
            var s = FitMarketing.PublicSurvey(token, m);
            // A closed survey and an unknown token both get the same 404.
            return s is null ? Results.NotFound(new { error = "This survey is closed or the link is wrong." })
                             : Results.Ok(s);
        });
        // No signed-in member is passed, so the answer is tied to someone only through b.M.
        public2.MapPost("/survey/{token}", (string token, AnswerBody b)
            => Results.Ok(new { response = FitMarketing.Answer(token, b.M, null, b.Answers, "Link") }));
    }

    /// <summary>Logging in and seeing your own record — for the member and for the front desk.</summary>
    static void MapPortalAdmin(RouteGroupBuilder read, RouteGroupBuilder desk, RouteGroupBuilder setup)
    {
        read.MapGet("/portal-settings", (HttpContext ctx) =>
                Results.Ok(new { settings = FitPortalSettings.Load(), link = BaseUrl(ctx) + "/portal" }));
        setup.MapPut("/portal-settings", (FitPortalSettings s) => Results.Ok(FitPortal.SaveSettings(s)));
        read.MapGet("/members/{id:long}/portal", (long id) => Results.Ok(FitPortal.Access(id)));
        desk.MapPost("/members/{id:long}/portal", (long id, PortalAccessBody b, HttpContext ctx) =>
        {
            // "off" in any casing revokes access. Any other action issues a fresh PIN.
            if (string.Equals(b.Action, "off", StringComparison.OrdinalIgnoreCase))
            { FitPortal.Revoke(id); return Results.Ok(new { revoked = true }); }
            // The PIN is issued before the SMS gateway check below. When that check throws, the
            // response does not carry the PIN.
            var pin = FitPortal.Issue(id);
            var sms = false;
            if (b.Sms)
            {
                var mm = FitMembers.Member(id);
                if (FitSms.Config().Provider == "None")
                    throw new FitValidationException("The SMS gateway isn't set up — give the password by hand.", 400);
                sms = FitSms.Queue(mm.Id, mm.Phone, FitSms.Fill(
                    "Your {company} member login: {url} · Member No. {memberno} · Password {pin} (change it after signing in).",
                    new Dictionary<string, string> { ["url"] = BaseUrl(ctx) + "/portal", ["memberno"] = mm.MemberNo, ["pin"] = pin }), "Portal login",
                    user: User(ctx));
            }
            // The PIN is returned whether or not the SMS was queued, so the desk can hand it over.
            return Results.Ok(new { pin, sms, link = BaseUrl(ctx) + "/portal" });
        });
    }

    /// <summary>
    /// True when the user holds any one of the setup roles.
    /// </summary>
    static bool CanGiveSpecial(System.Security.Claims.ClaimsPrincipal u) => Roles.FitnessSetup.Any(u.IsInRole);

    /// <summary>
    /// Adding or changing a member. The server owns what is valid (phones, email,
    /// date of birth, the lists a client may not invent), so the portal and any
    /// other client get the same rules, not the browser's.
    /// </summary>
    static FitMember SaveMember(long id, MemberBody b)
    {
        // An id of 0 means a new member. An unknown id is a 404, not a new record.
        var m = id == 0 ? new FitMember() : FitMembers.Member(id)
            ?? throw new FitValidationException("Member not found.", 404);
        m.Name = Opt(b.Name) ?? throw new FitValidationException("Full name is required.", 400);
        m.Phone = Opt(b.Phone) ?? throw new FitValidationException("Mobile number is required.", 400);
        // Deliberately loose: digits, spaces, + and brackets — what people actually
        // type. No country plan reaches here, so validate shape, not the plan.
        foreach (var (ph, label) in new[] { (m.Phone, "Mobile"), (Opt(b.AltPhone), "Other phone"), (Opt(b.EmergencyPhone), "Emergency phone") })
            if (ph is not null && !PhoneRx.IsMatch(ph))
                throw new FitValidationException($"{label} doesn't look like a phone number.", 400);
        var email = Opt(b.Email);
        if (email is not null && !EmailRx.IsMatch(email))
            throw new FitValidationException("Email doesn't look right.", 400);
        var no = Opt(b.MemberNo);
        // The match ignores case, so "a12" and "A12" count as the same number. The member's own
        // row is excluded, so saving a member without changing the number does not clash with
        // itself.
        if (no is not null && FitMembers.Members().Any(x => x.Id != m.Id && x.MemberNo.Equals(no, StringComparison.OrdinalIgnoreCase)))
            throw new FitValidationException($"Member No. {no} is already used.", 400);
        // On an edit, a blank number keeps the stored one rather than clearing it. A new member
        // given no number is stored with "".
        m.MemberNo = Opt(b.MemberNo) ?? (id == 0 ? "" : m.MemberNo);

        // Dates are checked, not passed through — a bad one would only surface
        // later, in the report that reads it.
        m.Gender = Text(b.Gender, FitMasters.Genders, "Gender");
        m.Dob = Dated(b.Dob, "Date of birth");
        // This runs only after Dated has accepted the yyyy-MM-dd shape, so Parse never sees free
        // text.
        if (m.Dob is not null && DateOnly.Parse(m.Dob) > Today) throw new FitValidationException("Date of birth can't be in the future.", 400);
        m.AltPhone = Opt(b.AltPhone);
        m.Email = Opt(b.Email);
        m.Address = Opt(b.Address);
        m.Occupation = Opt(b.Occupation);
        m.BloodGroup = Text(b.BloodGroup, FitMembers.BloodGroups, "Blood group");
        m.EmergencyName = Opt(b.EmergencyName);
        m.EmergencyPhone = Opt(b.EmergencyPhone);
        m.EmergencyRelation = Opt(b.EmergencyRelation);
        m.IdType = Text(b.IdType, FitMembers.IdTypes, "ID type");
        m.IdNumber = Opt(b.IdNumber);
        // Entries are trimmed, blanks are dropped and exact repeats are removed. For example, ["
        // Asthma ", "", "Asthma", "Knee"] becomes "Asthma, Knee". A list of only blanks gives ""
        // rather than null.
        m.MedicalConditions = b.MedicalConditions is { Count: > 0 }
            ? string.Join(", ", b.MedicalConditions.Select(x => x.Trim()).Where(x => x.Length > 0).Distinct())
            : null;
        m.Medications = Opt(b.Medications);
        m.HealthNotes = Opt(b.HealthNotes);
        m.HealthDeclared = b.HealthDeclared;
        m.Goals = b.Goals is { Count: > 0 }
            ? string.Join(", ", b.Goals.Select(x => x.Trim()).Where(x => x.Length > 0).Distinct())
            : null;
        m.GoalNotes = Opt(b.GoalNotes);
        m.WaiverSigned = b.WaiverSigned;
        // If the waiver is signed with no date, today is used. If it is unsigned, the date is
        // cleared whatever the client sent.
        m.WaiverDate = b.WaiverSigned ? (Dated(b.WaiverDate, "Waiver date") ?? Today.ToString("yyyy-MM-dd")) : null;
        // On an edit, a blank join date keeps the stored one. On a new member, it defaults to
        // today.
        m.JoinDate = Dated(b.JoinDate, "Join date") ?? (id == 0 ? Today.ToString("yyyy-MM-dd") : m.JoinDate);
        m.LeadSourceId = b.LeadSourceId;
        if (b.ReferredBy is { } refBy)
        {
            // A member can't refer themselves, and the referrer has to exist.
            if (refBy == m.Id || FitMembers.Member(refBy) is null)
                throw new FitValidationException("Choose another member as the one who referred them.", 400);
        }
        m.ReferredBy = b.ReferredBy;
        m.Notes = Opt(b.Notes);
        m.Active = b.Active;
        FitMembers.Save(m);
        // This runs after Save and only on creation, so editing a member never fires the
        // new-member hook again.
        if (id == 0) FitSms.OnNewMember(m);
        AppLog.Info($"Fitness member saved: {m.MemberNo} {m.Name}");
        return m;
    }

    /// <summary>An empty optional field from a form is no value, not an empty one.</summary>
    internal static string? Opt(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();

    internal static string? Dated(string? s, string label)
    {
        // Whitespace-only input counts as no date. Otherwise the trimmed text is what gets stored.
        var v = Opt(s);
        if (v is null) return null;
        // The form's own format; the program's whole date idea is yyyy-mm-dd.
        if (!DateOnly.TryParseExact(v, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out _))
            throw new FitValidationException($"{label} must be a date (yyyy-mm-dd).", 400);
        return v;
    }

    /// <summary>
    /// A value the front end picked from a menu it built itself — validated against
    /// the server's own words, so an API client cannot invent a value the server
    /// will not account for.
    /// </summary>
    internal static string? Text(string? v, string[] options, string label)
    {
        var s = Opt(v);
        if (s is null) return null;
        // This returns the option's own spelling, not the client's. If the options hold "Male",
        // "male" is stored as "Male". A value not in the list is refused with the full list in the
        // message.
        return options.FirstOrDefault(o => o.Equals(s, StringComparison.OrdinalIgnoreCase))
            ?? throw new FitValidationException($"{label} must be one of: {string.Join(", ", options)}.", 400);
    }
}
