/*
 * Maps the /api endpoints onto four route groups that share the same prefix but differ only in
 * authorization: anonymous, any signed-in user, the "admin" policy and the "attendance" policy.
 * Handlers check their input with small helpers that throw ApiException with a message and HTTP
 * status instead of returning error results. Sign-in runs a fixed sequence of super-login machine
 * check, throttle lock, password check, then a throttle update and cookie issue. The public
 * endpoints serve branding, version and login-ad data that the sign-in screen needs before any
 * cookie exists.
 */
using System.Globalization;
using System.IO;
using DalleVan.Core;
using DalleVan.Data;
using DalleVan.Services;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using System.Data;

namespace DalleVan.Web;

/// <summary>REST endpoints under /api.</summary>
public static partial class Api
{
    /// <summary>
    /// Standard content type for .xlsx spreadsheet downloads.
    /// </summary>
    const string Xlsx = "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet";

    /// <summary>
    /// The policy on each group applies to every endpoint mapped into it, so the group a Map method
    /// receives decides who may call those endpoints; MapCommon gets both the signed-in and the
    /// attendance groups.
    /// </summary>
    public static void MapApi(this WebApplication app)
    {
        var anon = app.MapGroup("/api");   // sign-in and branding
        var auth = app.MapGroup("/api").RequireAuthorization();
        var admin = app.MapGroup("/api").RequireAuthorization("admin");
        var attendance = app.MapGroup("/api").RequireAuthorization("attendance");
        MapAuth(anon, auth);
        MapPublic(anon);
        MapCommon(auth, attendance);
        MapStaff(admin);
        MapSetup(admin);
        MapLeave(admin);
        MapPunches(admin);
        MapDevices(admin);
        AccessApi.MapAccess(admin);
        MapOvertime(admin);
        PayrollApi.MapPayroll(admin);
        MapAdmin(admin);
        FitnessApi.MapFitness(app, admin);
        AdmsApi.MapAdms(app, admin);
    }

    /// <summary>
    /// Whitespace-only counts as missing: "  Ann " becomes "Ann", while "   " or null gives a 400.
    /// </summary>
    static string Req(string? s, string field) =>
        string.IsNullOrWhiteSpace(s) ? throw new ApiException($"{field} is required.", 400) : s.Trim();

    /// <summary>
    /// Blank optional fields become null rather than an empty string.
    /// </summary>
    static string? Opt(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();

    /// <summary>
    /// Only the exact pattern is accepted, so a single-digit month or day, a trailing time, or null
    /// all give a 400.
    /// </summary>
    static DateOnly Date(string? s, string field) =>
        DateOnly.TryParseExact(s, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d)
            ? d : throw new ApiException($"{field} must be a date (yyyy-mm-dd).", 400);

    /// <summary>
    /// 24-hour hours and minutes only; a value with seconds is rejected.
    /// </summary>
    static TimeOnly Time(string? s, string field) =>
        TimeOnly.TryParseExact(s, "HH:mm", CultureInfo.InvariantCulture, DateTimeStyles.None, out var t)
            ? t : throw new ApiException($"{field} must be a time (HH:mm).", 400);

    /// <summary>
    /// Turns a null lookup result into a 404 naming what was missing.
    /// </summary>
    static T Found<T>(T? x, string what) where T : class =>
        x ?? throw new ApiException($"{what} not found.", 404);

    /// <summary>
    /// The employee name is found by scanning Repo.Employees() and is null when the user has no
    /// linked employee or the id matches none.
    /// </summary>
    static object Me(AppUser u) => new
    {
        id = u.Id, username = u.Username, fullName = u.FullName, role = u.Role,
        mustChange = u.MustChange, employeeId = u.EmployeeId,
        hasPhoto = Branding.HasPhoto(u.Id),
        employee = u.EmployeeId is { } eid ? Repo.Employees().FirstOrDefault(e => e.Id == eid)?.Name : null
    };

    static void MapAuth(RouteGroupBuilder anon, RouteGroupBuilder auth)
    {
        auth.MapPost("/me/photo", async (IFormFile file, HttpContext ctx) =>
        {
            // The size cap is checked before the stream is opened, so oversized uploads are never
            // read.
            if (file.Length > 5 * 1024 * 1024) throw new ApiException("Photo must be 5 MB or smaller.", 400);
            await using var stream = file.OpenReadStream();
            // SetPhoto signals a non-image with ArgumentException, which becomes a 400 here.
            try { Branding.SetPhoto(ctx.User.UserId(), stream); }
            catch (ArgumentException) { throw new ApiException("That file isn't an image.", 400); }
            return Results.Ok();
        }).DisableAntiforgery();
        auth.MapDelete("/me/photo", (HttpContext ctx) =>
        {
            Branding.ClearPhoto(ctx.User.UserId());
            return Results.Ok();
        });
        // The whole file is read into memory and always sent as image/png.
        auth.MapGet("/staff/{id:long}/photo", (long id) => Branding.HasStaffPhoto(id)
            ? Results.File(File.ReadAllBytes(Branding.StaffPhotoFile(id)), "image/png") : Results.NotFound());
        auth.MapGet("/users/{id:long}/photo", (long id) => Branding.HasPhoto(id)
            ? Results.File(File.ReadAllBytes(Branding.PhotoFile(id)), "image/png") : Results.NotFound());

        anon.MapPost("/auth/login", async (LoginBody b, HttpContext ctx) =>
        {
            // A missing username becomes empty so the checks below always get a string.
            var username = b.Username ?? "";
            // The super login works only on the computer this dalleVan runs on.
            if (AuthService.IsSuper(username) && !ServerPc.Is(ctx))
            {
                AppLog.Info($"Web sign-in: super refused from another computer ({ctx.Connection.RemoteIpAddress})");
                return Results.Json(new { error = "The super login works only on the computer running dalleVan." },
                    statusCode: 401);
            }
            // The lock is checked before Authenticate, so a locked name gets no password check at
            // all until the wait reaches zero.
            var wait = LoginThrottle.LockedMinutes(username, ctx);
            if (wait > 0) return Results.Json(new { error = $"Too many wrong passwords. Try again in {wait} minute(s)." },
                statusCode: 429);
            var u = AuthService.Authenticate(username, b.Password ?? "");
            if (u is null)
            {
                // Each failure is counted against the username and request, feeding LockedMinutes
                // on the next attempt.
                LoginThrottle.Failed(username, ctx);
                AppLog.Info($"Web sign-in failed: {username} from {ctx.Connection.RemoteIpAddress}");
                // The delay happens only on failure, after the failure is recorded.
                await Task.Delay(600); // stalls a guessing script without inconveniencing people
                return Results.Json(new { error = "Wrong username or password." }, statusCode: 401);
            }
            LoginThrottle.Succeeded(username, ctx);
            await WebAuth.SignIn(ctx, u, b.Remember);
            AppLog.Info($"Web sign-in: {u.Username} from {ctx.Connection.RemoteIpAddress}");
            return Results.Ok(Me(u));
        });
        // Logout sits in the anonymous group so it still succeeds when the cookie has already
        // expired.
        anon.MapPost("/auth/logout", async (HttpContext ctx) =>
        { await ctx.SignOutAsync(CookieAuthenticationDefaults.AuthenticationScheme); return Results.Ok(); });
        // Reloads the user from storage rather than the cookie claims so fields such as mustChange
        // are current; a deleted user gives 404.
        auth.MapGet("/auth/me", (HttpContext ctx) => Results.Ok(Me(Found(
            AuthService.UserById(ctx.User.UserId()), "User"))));
        // Re-checks this machine's support renewal on demand.
        auth.MapPost("/license/support-refresh", async () =>
            Results.Ok(new { refreshed = await LiteLicense.RefreshSupportAsync() }));
        auth.MapPost("/auth/change-password", async (ChangePasswordBody b, HttpContext ctx) =>
        {
            var u = Found(AuthService.UserById(ctx.User.UserId()), "User");
            // While MustChange is set the current password is not asked for, so a forced change
            // needs only the new one.
            if (!u.MustChange && !AuthService.Verify(b.Current ?? "", u.PasswordHash))
                throw new ApiException("Current password is wrong.", 400);
            // A null NewPassword counts as length 0 and is rejected here, which is what lets the
            // later null-forgiving use stand.
            if ((b.NewPassword ?? "").Length < 4) throw new ApiException("Use at least 4 characters.", 400);
            if (b.NewPassword == "admin") throw new ApiException("Choose something other than the default password.", 400);
            AuthService.ChangePassword(u, b.NewPassword!);
            // The cookie is reissued without the remember option after every change.
            await WebAuth.SignIn(ctx, u, false); // refresh the cookie
            return Results.Ok(Me(u));
        });
    }

    /// <summary>The sign-in screen reads these before anyone has logged in.</summary>
    static void MapPublic(RouteGroupBuilder anon)
    {
        anon.MapGet("/public/branding", () => Results.Ok(new
        {
            company = AppSettings.Current.CompanyName,
            address = AppSettings.Current.CompanyAddress,
            hasLogo = Branding.HasLogo,
            // Every banner's file name.
            banners = Branding.BannerFiles().Select(Path.GetFileName),
            // So the system can say which copy this is.
            version = typeof(Api).Assembly.GetName().Version?.ToString(3),
            buildDate = typeof(Api).Assembly.GetCustomAttributes(typeof(System.Reflection.AssemblyMetadataAttribute), false)
                .OfType<System.Reflection.AssemblyMetadataAttribute>()
                .FirstOrDefault(a => a.Key == "BuildDate")?.Value,
            schemaVersion = Db.SchemaVersion
        }));
        // The sign-in advertisement slideshow: the ad images and whether/how fast
        // to cycle through them.
        anon.MapGet("/public/login-ads", () =>
        {
            // Only the count is sent; the browser fetches each image by its index from the route
            // below.
            var set = LoginAds.Get();
            return Results.Ok(new { count = set.Images.Count, autoplay = set.Autoplay, interval = set.Interval });
        });
        anon.MapGet("/public/login-ads/{i:int}", (int i) => LoginAds.Image(i));
        anon.MapGet("/public/logo", () => Branding.HasLogo
            ? Results.File(File.ReadAllBytes(Branding.LogoFile), "image/png") : Results.NotFound());
        anon.MapGet("/public/banners/{name}", (string name) =>
        {
            // Both sides are reduced to their last path segment, so only a name in the banner list
            // is served and anything else gives 404.
            var match = Branding.BannerFiles().FirstOrDefault(f => Path.GetFileName(f) == Path.GetFileName(name));
            return match is null ? Results.NotFound() : Results.File(File.ReadAllBytes(match), "image/png");
        });
    }
}
