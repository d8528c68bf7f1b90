/*
 * Serves the member self-service portal as minimal-API endpoints under /api/portal, behind a
 * separate cookie scheme. Login builds a principal carrying the member id, member number, a
 * password stamp and a must-change flag. ValidatePrincipal rejects any cookie whose id and stamp
 * no longer resolve through FitPortal.Current. Two route groups share the prefix: an anonymous one
 * for info, login and logout, and a policy-protected one whose handlers read the member id from
 * the cookie and pass it to the Fit* services. Both groups run Guard, which refuses everything
 * while the portal is off, holds must-change members to /me and /password, and turns
 * FitValidationException into a JSON error.
 */
using System.Security.Claims;
using Dapper;
using DalleVan.Core;
using DalleVan.Data;
using DalleVan.Services;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Http;

namespace DalleVan.Web;

/// <summary>The member portal — its own login, its own API. The cookie scheme has its own name
/// and /api/portal/ has its own guard.</summary>
public static class PortalApi
{
    public const string Scheme = "Member";
    public const string Policy = "member";
    public const string MemberClaim = "ehl:member";
    /// <summary>
    /// Holds the account stamp at sign-in time; ValidatePrincipal and /me compare it with the
    /// current one.
    /// </summary>
    const string StampClaim = "ehl:mstamp";
    /// <summary>
    /// "1" while the member still has to set their own password; Guard reads it to block other
    /// member routes.
    /// </summary>
    const string MustChangeClaim = "ehl:mmust";

    public sealed record LoginBody(string Login, string Password, bool Remember = true);
    public sealed record PasswordBody(string Current, string Next);

    /// <summary>
    /// Parse throws if the claim is missing or not numeric, so these helpers are only used in
    /// handlers of the authorized group.
    /// </summary>
    static long MemberId(this ClaimsPrincipal p) => long.Parse(p.FindFirstValue(ClaimTypes.NameIdentifier)!);
    static string MemberNo(this ClaimsPrincipal p) => p.FindFirstValue(ClaimTypes.Name)!;

    /// <summary>
    /// Remember maps to IsPersistent; a null Stamp is stored as an empty string, so the stamp claim
    /// is always present.
    /// </summary>
    static Task SignIn(HttpContext ctx, FitPortalAccount a, bool remember) => ctx.SignInAsync(
        Scheme,
        new ClaimsPrincipal(new ClaimsIdentity(new[]
        {
            new Claim(ClaimTypes.NameIdentifier, a.MemberId.ToString()), new Claim(ClaimTypes.Name, a.MemberNo),
            new Claim(MemberClaim, "1"), new Claim(StampClaim, a.Stamp ?? ""), new Claim(MustChangeClaim, a.MustChange ? "1" : "0"),
        }, Scheme)),
        new AuthenticationProperties { IsPersistent = remember });

    /// <summary>Runs on every member-portal request: if the member has left, or changed their password
    /// (which rotates the stamp), the cookie is rejected and they're signed out.</summary>
    public static Task ValidatePrincipal(CookieValidatePrincipalContext ctx)
    {
        var p = ctx.Principal;
        // TryParse fails on a missing or malformed id, so such a cookie is rejected before
        // FitPortal.Current is consulted.
        if (p is null || !long.TryParse(p.FindFirstValue(ClaimTypes.NameIdentifier), out var id)
            || FitPortal.Current(id, p.FindFirstValue(StampClaim)) is null)
        {
            // RejectPrincipal leaves this request anonymous; the sign-out also clears the cookie
            // so it is not sent again.
            ctx.RejectPrincipal();
            return ctx.HttpContext.SignOutAsync(Scheme);
        }
        return Task.CompletedTask;
    }

    public static void MapPortal(this WebApplication app)
    {
        // ---- Open endpoints: who we are, and the two ways in ---------------------------------

        var open = app.MapGroup("/api/portal").AllowAnonymous().AddEndpointFilter(Guard(false));

        open.MapGet("/info", () => Results.Ok(new
        {
            company = AppSettings.Current.CompanyName, phone = AppSettings.Current.CompanyPhone,
            welcome = FitPortalSettings.Load().Welcome,
        }));

        open.MapPost("/login", async (LoginBody b, HttpContext ctx) =>
        {
            var a = FitPortal.SignIn(b.Login, b.Password);
            await SignIn(ctx, a, b.Remember);
            AppLog.Info($"Member {a.MemberNo} signed in to the portal");
            // mustChange is returned so the client can go straight to the password form, the only
            // route besides /me that Guard will allow.
            return Results.Ok(new { a.MemberNo, a.Name, mustChange = a.MustChange });
        });

        open.MapPost("/logout", async (HttpContext ctx) => { await ctx.SignOutAsync(Scheme); return Results.Ok(); });

        // ---- Everything below is the signed-in member — and only their own -------------------

        var member = app.MapGroup("/api/portal").RequireAuthorization(Policy).AddEndpointFilter(Guard(true));

        member.MapGet("/me", (HttpContext ctx) =>
        {
            // Same lookup as ValidatePrincipal; the ! assumes it succeeds for an authenticated
            // request.
            var a = FitPortal.Current(ctx.User.MemberId(), ctx.User.FindFirstValue(StampClaim))!;
            return Results.Ok(new { memberId = a.MemberId, memberNo = a.MemberNo, name = a.Name, mustChange = a.MustChange });
        });

        member.MapPost("/password", async (PasswordBody b, HttpContext ctx) =>
        {
            // ChangePassword returns the new stamp.
            var stamp = FitPortal.ChangePassword(ctx.User.MemberId(), b.Current, b.Next);
            // Reissuing the cookie with the new stamp and MustChange false keeps this session
            // valid and lifts Guard's restriction, while other sessions holding the old stamp fail
            // validation. Name is left empty because it is not put into the claims.
            await SignIn(ctx, new FitPortalAccount(ctx.User.MemberId(), ctx.User.MemberNo(), "", stamp, false), remember: true);
            return Results.Ok(new { ok = true });
        });

        member.MapGet("/home", (HttpContext ctx) => Results.Ok(FitPortal.Home(ctx.User.MemberId())));
        member.MapGet("/payments", (HttpContext ctx) => Results.Ok(FitPortal.Payments(ctx.User.MemberId())));
        member.MapGet("/receipts/{id:long}/print", (long id, HttpContext ctx) =>
        {
            var p = FitBilling.Payment(id);
            // Answers the same 404 whether the payment is missing or belongs to another member.
            if (p is null || p.MemberId != ctx.User.MemberId()) return Results.NotFound();
            return Results.Content(FitPrint.Receipt(p, FitMembers.Member(p.MemberId)?.Phone, FitBilling.PaymentAllocations(id), FitBilling.Account(p.MemberId)), "text/html; charset=utf-8");
        });

        // Their own allowed check-ins over the last 180 days.
        member.MapGet("/visits", (HttpContext ctx) =>
        {
            var today = DateOnly.FromDateTime(DateTime.Today);
            // Covers the 180 days before today through today as yyyy-MM-dd strings; only Allowed
            // results are kept, projected to id, date, time and source.
            return Results.Ok(FitCheckins.List(today.AddDays(-180).ToString("yyyy-MM-dd"), today.ToString("yyyy-MM-dd"), ctx.User.MemberId())
                .Where(v => v.Result == "Allowed").Select(v => new { v.Id, v.Date, v.Time, v.Source }));
        });

        member.MapGet("/classes", (HttpContext ctx) => Results.Ok(FitPortal.Classes(ctx.User.MemberId())));
        member.MapPost("/classes/{sessionId:long}/book", (long sessionId, HttpContext ctx) =>
            Results.Ok(FitPortal.Book(ctx.User.MemberId(), ctx.User.MemberNo(), sessionId)));
        member.MapPost("/bookings/{id:long}/cancel", (long id, HttpContext ctx) =>
            Results.Ok(FitPortal.CancelBooking(ctx.User.MemberId(), ctx.User.MemberNo(), id)));

        member.MapGet("/plans", (HttpContext ctx) => Results.Ok(FitPlans.ForMember(ctx.User.MemberId())));
        member.MapGet("/plans/{id:long}/print", (long id, HttpContext ctx) =>
        {
            // FitPortal.Plan is given the member id, and a null result becomes 404.
            var p = FitPortal.Plan(ctx.User.MemberId(), id);
            return p is null ? Results.NotFound() : Results.Content(FitPrint.Plan(p, null), "text/html; charset=utf-8");
        });

        member.MapGet("/progress", (HttpContext ctx) => Results.Ok(FitPortal.Progress(ctx.User.MemberId())));
        member.MapGet("/progress-photos/{id:long}", (long id, HttpContext ctx) =>
        {
            // The photo id must appear in this member's own list and its file must exist; either
            // failure is a 404.
            if (!FitProgress.Photos(ctx.User.MemberId()).Any(p => p.Id == id) || !File.Exists(FitProgress.PhotoFile(id)))
                return Results.NotFound();
            // The whole file is read into memory and always served as JPEG.
            return Results.File(File.ReadAllBytes(FitProgress.PhotoFile(id)), "image/jpeg");
        });

        member.MapGet("/points", (HttpContext ctx) =>
            Results.Ok(new { balance = FitMarketing.Balance(ctx.User.MemberId()), ledger = FitMarketing.Ledger(ctx.User.MemberId(), null, null).Take(100) }));
        member.MapGet("/surveys", (HttpContext ctx) =>
        {
            // Built from the incoming request so survey links point back at the host the member
            // used.
            var baseUrl = $"{ctx.Request.Scheme}://{ctx.Request.Host}";
            using var conn = Db.Open();
            // A set of answered survey ids makes each survey's answered flag a lookup; repeat
            // responses collapse into one entry.
            var answered = conn.Query<long>("SELECT survey_id FROM fit_survey_responses WHERE member_id=@m", new { m = ctx.User.MemberId() }).ToHashSet();
            return Results.Ok(FitMarketing.Surveys().Where(s => s.Active).Select(s => new
            {
                s.Id, s.Title, s.Intro, answered = answered.Contains(s.Id),
                link = FitMarketing.SurveyLink(baseUrl, s, ctx.User.MemberId()),
            }));
        });
    }

    // Admit members only while the portal is open and the fitness module is enabled at all.
    static Func<EndpointFilterInvocationContext, EndpointFilterDelegate, ValueTask<object?>> Guard(bool requireMember) => async (ctx, next) =>
    {
        var http = ctx.HttpContext;
        // Checked on every call, so turning the portal off takes effect without restarting.
        if (!AppSettings.Current.FitnessEnabled || !FitPortalSettings.Load().Enabled)
            return Results.Json(new { error = "The member portal isn't open. Please ask at the front desk." }, statusCode: 403);
        // StartsWithSegments matches whole segments, so /api/portal/me and /api/portal/password
        // and their sub-paths stay reachable.
        if (requireMember && http.User.FindFirstValue(MustChangeClaim) == "1"
            && !http.Request.Path.StartsWithSegments("/api/portal/me")
            && !http.Request.Path.StartsWithSegments("/api/portal/password"))
            return Results.Json(new { error = "Please set your own password first.", mustChange = true }, statusCode: 403);
        // Only FitValidationException is turned into a JSON error with its own status; other
        // exceptions propagate.
        try { return await next(ctx); }
        catch (FitValidationException ex) { return Results.Json(new { error = ex.Message }, statusCode: ex.Status); }
    };
}
